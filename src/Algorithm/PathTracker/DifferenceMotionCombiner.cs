/*
 * Turns the latest forward speed and path radius into a differential-drive command of speed plus
 * angular velocity when a trigger arrives. Each ExecuteAsync call waits on the five input ports,
 * serves only the one that completes first, and updates the stored state. Parameters, speed,
 * radius and the tracking flag persist across calls. A trigger yields output only while tracking,
 * with both speed and radius present, each no more than TimeoutMs older than the trigger, and with
 * parameters loaded. Turning tracking off clears the stored speed and radius.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;
using Norvilin.Robobase.Component.Algorithm.PID;

namespace Norvilin.Robobase.Component.Algorithm.PathTracker
{
    /// <summary>
    /// 差分运动合成器
    /// </summary>
    [Serializable]
    public class DifferenceMotionCombiner : BaseComponent
    {
        /// <summary>
        /// 线速度输入端口
        /// </summary>
        public InputPort<Stamp<double>> InputVelocity = new InputPort<Stamp<double>>();

        /// <summary>
        /// 路径半径输入端口
        /// </summary>
        public InputPort<Stamp<double>> InputPathRadius = new InputPort<Stamp<double>>();

        /// <summary>
        /// 差分参数输入端口
        /// </summary>
        public InputPort<Stamp<RobotDifferenceParameters>> InputRobotParameters = new InputPort<Stamp<RobotDifferenceParameters>>();

        /// <summary>
        /// 目标运动输出端口
        /// </summary>
        public OutputPort<Stamp<RobotDifferenceMotion>> OutputTargetMotion = new OutputPort<Stamp<RobotDifferenceMotion>>();

        /// <summary>
        /// 信号输入端口,触发时输出目标运动
        /// </summary>
        public InputPort<Stamp<Trigger>> InputTrigger = new InputPort<Stamp<Trigger>>();

        /// <summary>
        /// 跟踪信号端口
        /// </summary>
        public InputPort<Stamp<bool>> InputTrackSignal = new InputPort<Stamp<bool>>();


        private int _timeoutMs = 1000; //超时时长

        private RobotDifferenceParameters _parameters;

        private bool _isTracking;
        /// <summary>
        /// Whole stamps are kept so their BornTime can be compared with the trigger's. Null means
        /// not received since start or since tracking last stopped.
        /// </summary>
        private Stamp<double> latestPathRadius;
        private Stamp<double> latestVelocity;

        #region 生命周期

        public DifferenceMotionCombiner()
        {
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Property,
                PropertyName = "TimeoutMs",
                PropertyType = typeof(int),
                Required = true
            });
        }

        protected override void OnEnable()
        {
            _timeoutMs = (int)GetProperty("TimeoutMs");
        }

        #endregion

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var readParamTask = InputRobotParameters.WaitToReadAsync(token);
            var readVelocityTask = InputVelocity.WaitToReadAsync(token);
            var readPathRadiusTask = InputPathRadius.WaitToReadAsync(token);
            var readTriggerTask = InputTrigger.WaitToReadAsync(token);
            var readTrackTask = InputTrackSignal.WaitToReadAsync(token);
            // Only the branch whose task equals the one WhenAny returned runs, so each call
            // consumes one message from one port.
            Task[] t = { readParamTask, readVelocityTask, readPathRadiusTask, readTriggerTask, readTrackTask };
            t.Shuffle();
            var completeTask = await Task.WhenAny(t);

            #region 参数更新

            if (completeTask == readParamTask)
            {
                var parameters = await InputRobotParameters.ReadAsync(token);
                _parameters = parameters.Data;
            }

            if (completeTask == readVelocityTask)
            {
                latestVelocity = await InputVelocity.ReadAsync(token);
            }

            if (completeTask == readPathRadiusTask)
            {
                var pathRadius = await InputPathRadius.ReadAsync(token);
                latestPathRadius = pathRadius;
            }

            if (completeTask == readTrackTask)
            {
                var trackSignal = await InputTrackSignal.ReadAsync(token);
                _isTracking = trackSignal.Data;
                //跟踪终止复位
                if (!_isTracking)
                {
                    latestPathRadius = null;
                    latestVelocity = null;
                }
            }
            #endregion

            #region 转弯半径合成

            if (completeTask == readTriggerTask)
            {
                var trigger = await InputTrigger.ReadAsync(token);
                var triggerProduceTime = trigger.BornTime;

                if (!_isTracking)
                    return;
                if (latestPathRadius == null || latestVelocity == null)
                    return;

                //超时检测
                if (triggerProduceTime - latestVelocity.BornTime > _timeoutMs)
                    return;
                // Both stamps must be fresh. With TimeoutMs 500 and a trigger at 2000, a speed
                // born at 1600 passes (400 apart) but a radius born at 1400 fails (600 apart).
                if (triggerProduceTime - latestPathRadius.BornTime > _timeoutMs)
                    return;

                if (_parameters == null)
                    return;

                // 速度
                double velocity = latestVelocity.Data;
                //小于最大速度
                velocity = velocity.Clamp(-_parameters.MaxLinearVelocity, _parameters.MaxLinearVelocity);

                // The angular velocity is the already clamped speed divided by the radius.
                // Example: speed 0.4 and radius 2 give 0.2, while radius -2 gives -0.2 and turns
                // the other way.
                double theta = 0;//角速度
                // A zero radius uses a fixed divisor of 0.01 instead. Speed 0.4 then gives 40
                // before the angular clamp cuts it to MaxAngularVelocity; speed 0 gives 0.
                if (latestPathRadius.Data == 0)
                {
                    //差分机器人在原地自转
                    theta = velocity / 0.01;
                }
                else
                {
                    theta = velocity / latestPathRadius.Data;
                }

                //设置角速度限制
                theta = Convert.ToSingle(theta.Clamp(-_parameters.MaxAngularVelocity, _parameters.MaxAngularVelocity));

                // The speed is not reduced when the angular limit cuts in, so the radius actually
                // followed (speed / angular velocity) is then larger than requested.
                await OutputTargetMotion.WriteAsync(StampFactory.Make(new RobotDifferenceMotion(velocity, theta)), token);
            }
            #endregion
        }
    }
}
