/*
 * Adjusts a requested differential-drive turn radius by looking ahead along the target path. It
 * stores the latest target path, as a FrenetBase, and the current pose from their ports. Each
 * incoming turn radius starts a simulation from the current pose at unit speed, for PredictTimeMs
 * in 50 ms steps. The end pose's lateral Frenet offset is then subtracted from the radius and the
 * result scaled by 1.2. Each radius is answered with one output, which is the unchanged radius
 * when the path or pose is missing or the Frenet conversion fails.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Coordinate.Frenet;
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;
using Norvilin.Robobase.Component.Algorithm.PID;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Algorithm.PathTracker
{
    [Serializable]
    public class DifferenceRadiusCorrector : BaseComponent
    {
        /// <summary>
        /// 目标路径输入端口
        /// </summary>
        public InputPort<Stamp<Pose2D[]>> InputTargetPath = new InputPort<Stamp<Pose2D[]>>();
        public InputPort<Stamp<Pose2D>> InputCurrentPose = new InputPort<Stamp<Pose2D>>();
        public InputPort<Stamp<double>> InputTurnRadius = new InputPort<Stamp<double>>();

        public OutputPort<Stamp<double>> OutputCorrectedRadius = new OutputPort<Stamp<double>>();

        /// <summary>
        /// Set from an int property and divided by the 50 ms step to give the number of simulation
        /// steps.
        /// </summary>
        private double _predictTimeMs = 1000;

        private FrenetBase _frenetBase;
        private Pose2D _currentPose;
        private PidController _pidController;

        public DifferenceRadiusCorrector()
        {
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Property,
                PropertyName = "PredictTimeMs",
                PropertyType = typeof(int),
                Required = true
            });
        }
        protected override void OnEnable()
        {
            _predictTimeMs = (int)GetProperty("PredictTimeMs");
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            Task recTargetTask = InputTargetPath.WaitToReadAsync(token);
            Task recPoseTask = InputCurrentPose.WaitToReadAsync(token);
            Task recRadiusTask = InputTurnRadius.WaitToReadAsync(token);
            var completedTask = await Task.WhenAny(recTargetTask, recPoseTask, recRadiusTask);
            //目标路径接收
            if (completedTask == recTargetTask)
            {
                var recResult = await InputTargetPath.ReadAsync(token);
                _frenetBase = new FrenetBase(recResult.Data);
            }

            //当前位姿接收
            else if (completedTask == recPoseTask)
            {
                var recResult = await InputCurrentPose.ReadAsync(token);
                _currentPose = recResult.Data;
            }
            //转弯半径矫正
            else if (completedTask == recRadiusTask)
            {
                var recResult = await InputTurnRadius.ReadAsync(token);
                double radius = recResult.Data;

                //pose和path没有同时到达
                if (_frenetBase == null || _currentPose == null)
                {
                    await OutputCorrectedRadius.WriteAsync(StampFactory.Make(radius), token);
                    return;
                }

                //差速机器人线速度假设为1
                float linearVelocity = 1f;

                // With unit speed the angular velocity is 1 / radius: radius 2 gives 0.5, and
                // radius -2 gives -0.5, turning the other way.
                double wAngularSpeed = linearVelocity / radius; //真实的角速度

                RobotDifferenceMotion motion = new RobotDifferenceMotion(linearVelocity, wAngularSpeed);

                int intervalMs=50; //时间间隔50ms
                // Convert.ToInt32 rounds to the nearest integer with ties to even: 1000 ms gives
                // 20 steps, and 1030 ms gives 20.6, which rounds to 21.
                int predictIntervalNum = Convert.ToInt32(_predictTimeMs / intervalMs);

                Pose2D pose2D = _currentPose;

                for (int i = 0; i < predictIntervalNum; i++)
                {
                    // Each step advances 0.05 s from the previous pose, so the loop ends near the
                    // pose reached after PredictTimeMs.
                    pose2D = OdometerUtils.DifferenceMoveByOdometer(pose2D, motion, intervalMs/1000d);
                }

                Pose2D frenetPose;
                if (!_frenetBase.CartesianToFrenet(pose2D, out frenetPose))
                {
                    //转换不成功,返回原结果
                    await OutputCorrectedRadius.WriteAsync(StampFactory.Make(radius), token);
                    return;
                }

                //frenet偏差纠正矫正
                float frenetOffset = frenetPose.Position.Y;

                // Example: radius 3 with a lateral offset of 0.5 gives 1.2 × 2.5 = 3.0, and an
                // offset of -0.5 gives 1.2 × 3.5 = 4.2.
                double correctedRadius = 1.2* (radius- frenetOffset);

                await OutputCorrectedRadius.WriteAsync(StampFactory.Make(correctedRadius), token);

                Console.WriteLine(string.Format("radius: {0},after correct:{1}",radius,correctedRadius));
            }
        }
    }
}
