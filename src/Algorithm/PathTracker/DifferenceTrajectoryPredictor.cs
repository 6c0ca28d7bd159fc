/*
 * Predicts a differential-drive trajectory for each incoming motion command. Each call blocks on
 * the motion port, then steps OdometerUtils.DifferenceMoveByOdometer PredictTimeMs /
 * PredictIntervalMs times from Pose2D.Zero, keeping the speed and angular velocity fixed. It sends
 * the poses as one array, relative to the robot's starting frame.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;
using Norvilin.Robobase.Component.Coordinate.Tools;
using Norvilin.Robobase.Geometry;
using Pose2D = Norvilin.Robobase.Geometry.Pose2D;

namespace Norvilin.Robobase.Component.Algorithm.PathTracker
{
    /// <summary>
    /// 差分轨迹预测器
    /// </summary>
    [Serializable]
    public class DifferenceTrajectoryPredictor : BaseComponent
    {
        /// <summary>
        /// 差分运动参数输入端口
        /// </summary>
        public InputPort<Stamp<RobotDifferenceMotion>> InputRobotMotion = new InputPort<Stamp<RobotDifferenceMotion>>();

        /// <summary>
        /// 位姿预测轨迹输出端口
        /// </summary>
        public OutputPort<Stamp<Pose2D[]>> OutputPredictTraj = new OutputPort<Stamp<Pose2D[]>>();

        private int _predictIntervalMs = 100;   //预测的时间间隔
        private int _predictTimeMs = 1000;      //预测的总时间

        public DifferenceTrajectoryPredictor()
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
            _predictTimeMs = (int) GetProperty("PredictTimeMs");
            _predictIntervalMs = (int)GetProperty("PredictIntervalMs");
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var motion = await InputRobotMotion.ReadAsync(token);

            List<Pose2D> predictList = new List<Pose2D>();
            // Integer division: 1000 / 100 gives 10 poses, and 1000 / 300 gives 3 poses spanning
            // 0.9 s. A zero interval throws DivideByZeroException.
            int count = _predictTimeMs / _predictIntervalMs;
            Pose2D origin = Pose2D.Zero;

            for (int i = 0; i < count; i++)
            {
                // The step length uses double division, so a 100 ms interval becomes 0.1 s. Each
                // step continues from the previous pose.
                Pose2D pose2D = OdometerUtils.DifferenceMoveByOdometer(origin, motion.Data, _predictIntervalMs / 1000d);
                predictList.Add(pose2D.Copy());
                origin = pose2D;
            }

            await OutputPredictTraj.WriteAsync(StampFactory.Make(predictList.ToArray()),token);
        }
    }
}
