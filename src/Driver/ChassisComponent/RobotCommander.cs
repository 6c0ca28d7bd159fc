/*
 * Forwards the emergency-stop flag to the microcontroller as a SoftEmergencySet broadcast. Each
 * incoming value produces exactly one message: McuState.Stop for true and McuState.Running for
 * false.
 */
using System;
using JetBrains.Annotations;
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;
namespace Norvilin.Robobase.Component.Driver.ChassisComponent
{

    /// <summary>
    /// 机器人控制
    /// </summary>
    [Serializable]
    public class RobotCommander : BaseComponent
    {

        /// <summary>
        /// 急停标志输入端口
        /// </summary>
        [UsedImplicitly]
        public InputPort<Stamp<bool>> InputEmergencyStop = new InputPort<Stamp<bool>>();
        /// <summary>
        /// 软件急停指令输出端口
        /// </summary>
        [UsedImplicitly]
        public OutputPort<Stamp<IAcMessage>> OutputBroadMsg = new OutputPort<Stamp<IAcMessage>>();

        public override async System.Threading.Tasks.Task ExecuteAsync(System.Threading.CancellationToken token)
        {
            // Nothing is remembered between calls, so a repeated value is broadcast again.
            if ((await InputEmergencyStop.ReadAsync(token)).Data)
            {
                await OutputBroadMsg.WriteAsync(
                    StampFactory.Make<IAcMessage> (
                        new BroadMsg<McuState>(BroadMsgType.SoftEmergencySet, McuState.Stop)    
                    ), token);
            }
            else
            {
                // False re-enables motion by setting the soft emergency state back to Running.
                await OutputBroadMsg.WriteAsync(
                    StampFactory.Make<IAcMessage>(
                        new BroadMsg<McuState>(BroadMsgType.SoftEmergencySet, McuState.Running)
                        ), token);
            }
        }
    }
}
