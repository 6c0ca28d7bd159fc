/*
 * Merges the latest forward speed and path radius into one Ackerman motion command (speed plus
 * steering angle) each time a trigger arrives. Each ExecuteAsync call waits on the five input
 * ports, handles only the one whose wait completes first, and stores its value in the fields, so
 * state builds up over many calls. A trigger produces a command only when four conditions hold:
 * tracking is on, both speed and radius are present, each is no more than TimeoutMs older than the
 * trigger, and parameters have arrived. Otherwise the trigger is consumed with no output.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;
using Norvilin.Robobase.Component.Algorithm.PID;

namespace Norvilin.Robobase.Component.Algorithm.PathTracker
{
    /// <summary>
    /// 阿克曼运动合成器
    /// </summary>
    [Serializable]
    public class AckermanMotionCombiner : BaseComponent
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
        /// 阿克曼参数输入端口
        /// </summary>
        public InputPort<Stamp<RobotAckermanParameters>> InputRobotParameters = new InputPort<Stamp<RobotAckermanParameters>>();

        /// <summary>
        /// 目标运动输出端口
        /// </summary>
        public OutputPort<Stamp<RobotAckermanMotion>> OutputTargetMotion = new OutputPort<Stamp<RobotAckermanMotion>>();

        /// <summary>
        /// 信号输入端口,触发时输出目标运动
        /// </summary>
        public InputPort<Stamp<Trigger>> InputTrigger = new InputPort<Stamp<Trigger>>();

        /// <summary>
        /// 跟踪信号
        /// </summary>
        public InputPort<Stamp<bool>> InputTrackSignal = new InputPort<Stamp<bool>>();

        /// <summary>
        /// Largest allowed gap between a trigger's BornTime and the BornTime of the stored speed or
        /// radius. OnEnable replaces it with the required TimeoutMs property.
        /// </summary>
        private int _timeoutMs = 1000; //超时时长

        private RobotAckermanParameters _parameters;
        private bool _isTracking;
        /// <summary>
        /// The whole stamps are kept because their BornTime is needed for the timeout check. They
        /// are null until first received and again after a false track signal, so old values cannot
        /// be reused when tracking restarts.
        /// </summary>
        private Stamp<double> latestPathRadius;
        private Stamp<double> latestVelocity;

        #region 生命周期

        public AckermanMotionCombiner()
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
            var readTrackSignal = InputTrackSignal.WaitToReadAsync(token);
            var readParamTask = InputRobotParameters.WaitToReadAsync(token);
            var readVelocityTask = InputVelocity.WaitToReadAsync(token);
            var readPathRadiusTask = InputPathRadius.WaitToReadAsync(token);
            var readTriggerTask = InputTrigger.WaitToReadAsync(token);
            // WhenAny returns a single task, and only the branch whose task equals it runs below,
            // so each call consumes exactly one message from one port.
            Task[] t = { readTrackSignal, readParamTask, readVelocityTask, readPathRadiusTask, readTriggerTask };
            t.Shuffle();
            var completeTask = await Task.WhenAny(t);

            #region 参数更新

            if (completeTask == readTrackSignal)
            {
                var trackSignal = await InputTrackSignal.ReadAsync(token);
                _isTracking = trackSignal.Data;
                if (!_isTracking)
                {
                    latestPathRadius = null;
                    latestVelocity = null;
                }
            }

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
                // Example with TimeoutMs 1000: a trigger born at 5000 and a radius born at 3800
                // differ by 1200, so no command is sent. A difference of exactly 1000 still
                // passes.
                if (triggerProduceTime - latestPathRadius.BornTime > _timeoutMs)
                    return;

                if (_parameters == null)
                    return;

                //weelBase reference (here)：https://zh.wikipedia.org/wiki/%E9%98%BF%E5%85%8B%E6%9B%BC%E8%BD%AC%E5%90%91
                double theta = Math.Atan(_parameters.RobotLength / latestPathRadius.Data);
                // The steering angle is atan(RobotLength / radius), then limited to ±MaxSteer and
                // rounded to single precision. Example: length 0.6 and radius 2 give atan(0.3) ≈
                // 0.29 rad. A negative radius gives a negative angle. Radius 0 with a positive
                // length gives π/2 before the clamp.
                theta = Convert.ToSingle(theta.Clamp(-_parameters.MaxSteer, _parameters.MaxSteer)); //设置转角限制

                // The speed is only limited to ±MaxSpeed, so reverse speeds pass through with
                // their sign.
                double velocity = latestVelocity.Data;        // 速度
                velocity = velocity.Clamp(-_parameters.MaxSpeed, _parameters.MaxSpeed);//小于最大速度

                await OutputTargetMotion.WriteAsync(StampFactory.Make(new RobotAckermanMotion(velocity, theta)), token);
            }
            #endregion
        }
    }
}
