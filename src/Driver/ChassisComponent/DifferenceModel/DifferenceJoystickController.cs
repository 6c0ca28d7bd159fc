/*
 * Turns joystick or steering-wheel input into a differential-drive command. Each pass waits on the
 * control and parameter ports, stores any parameter record it reads, and maps a control record to
 * a linear and an angular velocity. The result goes out twice: wrapped as a DifferenceMotionCtrl
 * microcontroller message, and as a plain motion record. Control input that arrives before any
 * parameters is read and discarded.
 */
using System;
using JetBrains.Annotations;
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;
using Norvilin.Robobase.Component.Driver.Joystick;
namespace Norvilin.Robobase.Component.Driver.ChassisComponent.DifferenceModel
{

    /// <summary>
    /// 使用手柄或方向盘控制差分底盘
    /// </summary>
    [Serializable]
    public class DifferenceJoystickController : BaseComponent
    {
        /// <summary>
        /// 手柄或方向盘控制输入端口
        /// </summary>
        [UsedImplicitly]
        public InputPort<Stamp<JoystickChassisControl>> InputJoystickControl = new InputPort<Stamp<JoystickChassisControl>>();

        /// <summary>
        /// 机器人物理参数
        /// </summary>
        [UsedImplicitly]
        public InputPort<Stamp<RobotDifferenceParameters>> InputRobotParam = new InputPort<Stamp<RobotDifferenceParameters>>();

        /// <summary>
        /// 微控制器消息输出端口
        /// </summary>
        [UsedImplicitly]
        public OutputPort<Stamp<IAcMessage>> OutputMcuMsg = new OutputPort<Stamp<IAcMessage>>();

        /// <summary>
        /// 差分底盘运动状态（线速度、角速度）输出端口
        /// </summary>
        [UsedImplicitly]
        public OutputPort<Stamp<RobotDifferenceMotion>> OutputJoystickMotion = new OutputPort<Stamp<RobotDifferenceMotion>>();

        /// <summary>
        /// 机器人物理属性
        /// </summary>
        private RobotDifferenceParameters _parameters;

        /// <summary>
        /// 最大角速度
        /// </summary>
        private double _maxAngularVelocity = 1;

        /// <summary>
        /// 构造方法
        /// </summary>
        public DifferenceJoystickController()
        {
            // MaxAngularVelocity is declared as a required interval property; OnEnable reads it as
            // the upper limit on turning speed.
            Constraints.Add(new Constraint()
            {
                Type = ConstraintType.Interval,
                PropertyName = "MaxAngularVelocity",
                PropertyType = typeof(double),
                Required = true
            });
        }

        protected override void OnEnable()
        {
            // The unboxing cast only succeeds for a boxed double; an int or float property value
            // would throw here.
            _maxAngularVelocity = (double)GetProperty("MaxAngularVelocity");
        }

        /// <summary>
        /// 区部化执行体
        /// </summary>
        /// <param name="cancellationToken">退出标记</param>
        public override async System.Threading.Tasks.Task ExecuteAsync(System.Threading.CancellationToken cancellationToken)
        {
            var recJoystickTask = InputJoystickControl.WaitToReadAsync(cancellationToken);
            var recRobotParamTask = InputRobotParam.WaitToReadAsync(cancellationToken);
            // Only the port that became readable first is read in this pass; the other stays
            // unread for a later call.
            var ignoredTask = await System.Threading.Tasks.Task.WhenAny(recJoystickTask, recRobotParamTask);
            if (ignoredTask == recRobotParamTask)
            {
                var rec = await InputRobotParam.ReadAsync(cancellationToken);
                _parameters = rec.Data;
            }
            else if (ignoredTask == recJoystickTask)
            {
                var controlStamp = await InputJoystickControl.ReadAsync(cancellationToken);
                if (_parameters == null)
                {
                    // Without parameters there is no speed limit or width to work with, so the
                    // control record is dropped rather than kept.
                    return;
                }

                var controlData = controlStamp.Data;
                // vx
                double vx = controlData.Vertical * _parameters.MaxLinearVelocity * controlData.SpeedLevel;
                // Zero speed counts as reverse, but the angular limit below is then also zero, so
                // vtheta still ends up 0.
                int direction = vx > 0 ? 1 : -1;
                float radius = _parameters.RobotWidth /2;
                // Turning speed is capped both by vx over half the width and by
                // MaxAngularVelocity. Example: Vertical 0.5, MaxLinearVelocity 2 and SpeedLevel 1
                // give vx 1; width 0.5 gives radius 0.25, and 1 / 0.25 = 4, so the cap of 1 wins.
                double mVtA = Math.Min(Math.Abs(vx / radius), _maxAngularVelocity);
                // vtheta
                double vtheta = direction * controlData.Horizontal * mVtA;
                // Multiplying by direction flips the steering sign when reversing: Horizontal 0.3
                // with the cap of 1 gives vtheta 0.3 when vx is 1, and -0.3 when vx is -1.
                var motion = new RobotDifferenceMotion(vx, vtheta);
                // The microcontroller message is written before the motion record, and both carry
                // the same motion instance.
                await OutputMcuMsg.WriteAsync(StampFactory.Make((IAcMessage)new McuMsg<RobotDifferenceMotion>(McuMsgType.DifferenceMotionCtrl, motion)), cancellationToken);
                await OutputJoystickMotion.WriteAsync(StampFactory.Make(motion), cancellationToken);
            }
        }
    }
}
