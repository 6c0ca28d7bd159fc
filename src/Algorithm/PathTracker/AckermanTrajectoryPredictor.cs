/*
 * Predicts a short Ackerman trajectory from each motion command by repeatedly stepping a pose with
 * OdometerUtils.AckermanMoveByOdometer. Each call handles one message. A parameters message only
 * stores RobotLength. A motion message becomes PredictTimeMs / PredictIntervalMs poses starting
 * from Pose2D.Zero, so the trajectory is relative to the robot's start frame rather than its real
 * pose. Motions that arrive before a nonzero length is known produce nothing.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Algorithm.PathTracker
{
    /// <summary>
    /// 阿克曼轨迹预测器
    /// </summary>
    [Serializable]
    public class AckermanTrajectoryPredictor : BaseComponent
    {
        /// <summary>
        /// 阿克曼运动参数输入端口
        /// </summary>
        public InputPort<Stamp<RobotAckermanMotion>> InputRobotMotion = new InputPort<Stamp<RobotAckermanMotion>>();
        /// <summary>
        /// 机器人运动参数输入端口
        /// </summary>
        public InputPort<Stamp<RobotAckermanParameters>> InputRobotParameters = new InputPort<Stamp<RobotAckermanParameters>>();
        /// <summary>
        /// 位姿预测轨迹输出端口
        /// </summary>
        public OutputPort<Stamp<Pose2D[]>> OutputPredictTraj = new OutputPort<Stamp<Pose2D[]>>();

        private int _predictIntervalMs = 100;   //预测的时间间隔
        private int _predictTimeMs = 1000;      //预测的总时间
        /// <summary>
        /// Stays 0 until a parameters message arrives. The motion branch treats any magnitude below
        /// 1e-6 as not yet set.
        /// </summary>
        private double _length;                 //阿克曼机器人长度

        public AckermanTrajectoryPredictor()
        {
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Property,
                PropertyName = "PredictTimeMs",
                PropertyType = typeof(int),
                Required = true
            });
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Property,
                PropertyName = "PredictIntervalMs",
                PropertyType = typeof(int),
                Required = true
            });
        }
        protected override void OnEnable()
        {
            _predictTimeMs = (int)GetProperty("PredictTimeMs");
            _predictIntervalMs = (int)GetProperty("PredictIntervalMs");
        }



        public override async Task ExecuteAsync(CancellationToken token)
        {
            var recMotionTask = InputRobotMotion.WaitToReadAsync(token);
            var recParamTask = InputRobotParameters.WaitToReadAsync(token);
            Task[] tasks = { recMotionTask, recParamTask };
            tasks.Shuffle();
            var completeTask = await Task.WhenAny(tasks);


            if (completeTask == recParamTask)
            {
                var paramReadResult = await InputRobotParameters.ReadAsync(token);
                RobotAckermanParameters param = paramReadResult.Data;
                _length = param.RobotLength;
            }
            else if (completeTask == recMotionTask)
            {
                var mReadResult = await InputRobotMotion.ReadAsync(token);
                RobotAckermanMotion motion = mReadResult.Data;
                //无阿克曼参数不进行预测
                if (Math.Abs(_length) < 1E-6)
                    return;

                List<Pose2D> predictList = new List<Pose2D>();
                // Integer division drops any remainder: 1000 / 100 gives 10 steps of 0.1 s, and
                // 1000 / 300 gives 3 steps covering 0.9 s. A zero interval throws
                // DivideByZeroException here.
                int count = _predictTimeMs / _predictIntervalMs;
                Pose2D origin = Pose2D.Zero;

                for (int i = 0; i < count; i++)
                {
                    // Each step starts from the previous result, so entry i is the pose after i +
                    // 1 intervals under the same constant speed and steering.
                    Pose2D pose2D = OdometerUtils.AckermanMoveByOdometer(origin, motion, _length, _predictIntervalMs / 1000f);
                    predictList.Add(pose2D.Copy());
                    origin = pose2D;
                }

                // Only the stepped poses are sent; the zero starting pose is not included.
                await OutputPredictTraj.WriteAsync(StampFactory.Make(predictList.ToArray()), token);
            }
        }


    }
}
