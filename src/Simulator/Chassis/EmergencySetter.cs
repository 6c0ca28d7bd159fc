/*
 * Turns soft-emergency broadcasts into an emergency-stop signal and an MCU state report. Each call
 * reads one broadcast. For SoftEmergencySet, a Stop content marks the MCU as not running with the
 * soft emergency pressed and emits true; any other content clears both flags and emits false. The
 * single report object is created in OnEnable and mutated in place, so ExecuteAsync needs OnEnable
 * to have run first.
 */
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Norvilin.Robobase.Component.Simulator.Chassis
{
    [Serializable]
    public class EmergencySetter : BaseComponent
    {
        public InputPort<Stamp<IAcMessage>> InputBroadMsg = new InputPort<Stamp<IAcMessage>>();
        public OutputPort<Stamp<bool>> OutputEmgStopSignal = new OutputPort<Stamp<bool>>();

        public OutputPort<Stamp<McuStateReport>> OutputVcuStateReport = new OutputPort<Stamp<McuStateReport>>();

        //:!:>doc.wiki.components模拟器_底盘组件_紧急模式
        private McuStateReport _mcuStateReport;

        protected override void OnEnable()
        {
            _mcuStateReport = new McuStateReport();
        }

        /// <summary>
        /// Only SoftEmergencySet messages are handled. Every other broadcast type is read and then
        /// dropped.
        /// </summary>
        public override async Task ExecuteAsync(CancellationToken token)
        {
            var msg = (await InputBroadMsg.ReadAsync(token)).Data;
            if ((BroadMsgType)msg.Type == BroadMsgType.SoftEmergencySet)
            {
                // Any content other than Stop, not only an explicit running state, releases the
                // emergency.
                if ((McuState)msg.Content == McuState.Stop)
                {
                    _mcuStateReport.IsMcuRunning = false;
                    _mcuStateReport.IsSoftEmergencyPressed = true;
                    // The stop signal is written before the state report, so consumers see the two
                    // outputs in that order.
                    await OutputEmgStopSignal.WriteAsync(true.MakeStamp(), token);
                    await OutputVcuStateReport.WriteAsync(_mcuStateReport.MakeStamp(), token);
                }
                else
                {
                    _mcuStateReport.IsMcuRunning = true;
                    _mcuStateReport.IsSoftEmergencyPressed = false;
                    await OutputEmgStopSignal.WriteAsync(false.MakeStamp(), token);
                    await OutputVcuStateReport.WriteAsync(_mcuStateReport.MakeStamp(), token);
                }
            }
        }
    }
}
