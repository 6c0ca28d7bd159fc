/*
 * Clamps a requested differential-drive velocity to the robot's limits and forwards it to the
 * microcontroller. Each pass waits on the target-motion and parameter ports and keeps the latest
 * parameter record. It turns a motion record into a DifferenceMotionCtrl message, while motion
 * that arrives before any parameters is read and dropped.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;
using MathNet.Numerics;
using Math = System.Math;
namespace Norvilin.Robobase.Component.Driver.ChassisComponent.DifferenceModel
{
    /// <summary>
    /// 差分机器人运动控制
    /// </summary>
    [Serializable]
    public class DifferenceMotionController : BaseComponent
    {
        /// <summary>
        /// 目标速度
        /// </summary>
        public InputPort<Stamp<RobotDifferenceMotion>> InputTargetMotion =
            new InputPort<Stamp<RobotDifferenceMotion>>();

        /// <summary>
        /// 机器人参数输入端口
        /// </summary>
        public InputPort<Stamp<RobotDifferenceParameters>> InputRobotParam =
            new InputPort<Stamp<RobotDifferenceParameters>>();

        /// <summary>
        /// Mcu输出端口
        /// </summary>
        public OutputPort<Stamp<IAcMessage>> OutputMcuMsg = new OutputPort<Stamp<IAcMessage>>();

        /// <summary>
        /// 机器人参数
        /// </summary>
        private RobotDifferenceParameters _parameters;

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var recMotionTask = InputTargetMotion.WaitToReadAsync(token);
            var recRobotParamTask = InputRobotParam.WaitToReadAsync(token);

            // Whichever port becomes readable first is the only one read in this pass.
            var finishedTask = await Task.WhenAny(recMotionTask, recRobotParamTask);
            if (finishedTask == recRobotParamTask)
            {
                var stampParam = await InputRobotParam.ReadAsync(token);
                _parameters = stampParam.Data;
            }
            else if (finishedTask == recMotionTask)
            {
                var stampMotion = await InputTargetMotion.ReadAsync(token);
                if (_parameters == null)
                {
                    // No limits are known yet, so the target is discarded instead of being sent
                    // unbounded.
                    return;
                }

                var motion = stampMotion.Data;
                // V and W are each passed through Clamp with bounds of plus and minus the
                // parameter maximum, then stored back as float into the received motion object.
                // For example, with MaxLinearVelocity 1.5, a V of 2 is sent as 1.5 and a V of -0.8
                // passes unchanged.
                motion.V = (float) (MathExtend.Clamp(motion.V, -_parameters.MaxLinearVelocity,
                    _parameters.MaxLinearVelocity));
                motion.W = (float) (MathExtend.Clamp(motion.W, -_parameters.MaxAngularVelocity,
                    _parameters.MaxAngularVelocity));

                await OutputMcuMsg.WriteAsync(
                    StampFactory.Make((IAcMessage) new McuMsg<RobotDifferenceMotion>(
                        McuMsgType.DifferenceMotionCtrl, motion)), token);
            }
        }
    }
}
