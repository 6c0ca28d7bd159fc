/*
 * Acts as a collision gate on the motion command. Each cycle waits until a predicted path, an
 * estimated motion and a set of grid obstacles are all available, then reads one of each. It asks
 * a CollisionDetector whether the path hits the obstacles within the configured number of steps.
 * On a hit it publishes a zero motion, the collision list and true; otherwise it forwards the
 * incoming motion unchanged and publishes false. The detector is built in OnEnable from configured
 * properties, so OnEnable must run before ExecuteAsync.
 */
using Norvilin.Robobase.Component.Algorithm.LidarDetection.DataType;
using Norvilin.Robobase.Component.Algorithm.LidarDetection.Tools.Discrete;
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;
using Norvilin.Robobase.Geometry;
using System.Threading;
using System.Threading.Tasks;

namespace Norvilin.Robobase.Component.Algorithm.LidarDetection
{
    /// <summary>
    /// 检测轨迹是否会发生碰撞
    /// 输出的是一个车辆运动速度，根据碰撞不同算法不同
    /// </summary>
    [System.Serializable]
    public class AckermanCollisionDetect : BaseComponent
    {

        /// <summary>
        /// Registers the three properties that OnEnable reads; each is marked Required, and
        /// OnEnable casts them directly with no fallback for a missing value.
        /// </summary>
        public AckermanCollisionDetect()
        {
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Property,
                PropertyName = "VehicleVertex",
                Description = "车辆顶点",
                PropertyType = typeof(Pose2D[]),
                Required = true
            });
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Property,
                PropertyName = "MinCollisionPointNumber",
                Description = "最小碰撞点数",
                PropertyType = typeof(int),
                Required = true
            });
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Property,
                PropertyName = "ExamineStep",
                Description = "检查步数",
                PropertyType = typeof(int),
                Required = true
            });
        }

        #region 初始化

        /// <summary>
        /// Builds the detector from the vehicle outline and the minimum hit count; ExecuteAsync
        /// dereferences _collisionDetector, so this must run before the first cycle.
        /// </summary>
        protected override void OnEnable()
        {
            var vehicleVertex = (Pose2D[])GetProperty("VehicleVertex");
            var minCollisionPointNumber = (int)GetProperty("MinCollisionPointNumber");

            // Replaces the default of 10 with the configured step count, which is handed to Detect
            // on every cycle.
            _examineStep = (int)GetProperty("ExamineStep");
            _collisionDetector = new CollisionDetector(vehicleVertex, minCollisionPointNumber);
        }

        #endregion

        private CollisionDetector _collisionDetector;

        #region 端口
        /// <summary>
        /// Predicted path poses, passed to Detect as the trajectory to test.
        /// </summary>
        public InputPort<Stamp<Pose2D[]>> InputEstimatePoses = new InputPort<Stamp<Pose2D[]>>();

        public InputPort<Stamp<GridObstacle[]>> InputObstacles = new InputPort<Stamp<GridObstacle[]>>();

        /// <summary>
        /// Motion command that is forwarded as-is when no collision is found.
        /// </summary>
        public InputPort<Stamp<RobotAckermanMotion>> InputEstimateMotion = new InputPort<Stamp<RobotAckermanMotion>>();

        public OutputPort<Stamp<RobotAckermanMotion>> OutputRobotMotion = new OutputPort<Stamp<RobotAckermanMotion>>();

        /// <summary>
        /// Written only on a detected collision, so consumers get no item on clear cycles.
        /// </summary>
        public OutputPort<Stamp<Collision[]>> OutputCollisions = new OutputPort<Stamp<Collision[]>>();

        public OutputPort<Stamp<bool>> OutputIsCollision = new OutputPort<Stamp<bool>>();

        #endregion

        private int _examineStep = 10;

        public override async Task ExecuteAsync(CancellationToken token)
        {
            // All three waits are started together and awaited as a group, so no input is read
            // until every port has data.
            var readPosesTask = InputEstimatePoses.WaitToReadAsync(token);
            var readMotionTask = InputEstimateMotion.WaitToReadAsync(token);
            var readObstacleTask = InputObstacles.WaitToReadAsync(token);

            await Task.WhenAll(readPosesTask, readMotionTask, readObstacleTask);

            // Each ReadAsync consumes one item. The three stamps are never compared, so path,
            // motion and obstacles pair by arrival order rather than by time.
            var estimatePathsStamp = await InputEstimatePoses.ReadAsync(token);
            var estimateMotionsStamp = await InputEstimateMotion.ReadAsync(token);

            var stampObstacles = await InputObstacles.ReadAsync(token);
            var estimatePaths = estimatePathsStamp.Data;
            var motion = estimateMotionsStamp.Data;
            var obs = stampObstacles.Data;

            // Detect returns true on a hit and fills collisions, which is then published; on
            // false, collisions is not used.
            if (_collisionDetector.Detect(obs, estimatePaths, _examineStep, out Collision[] collisions))
            {
                // A hit overrides whatever motion was requested with a zero motion, and the
                // collision list and true flag follow it.
                await OutputRobotMotion.WriteAsync(StampFactory.Make(new RobotAckermanMotion(0, 0)), token);
                await OutputCollisions.WriteAsync(StampFactory.Make(collisions), token);
                await OutputIsCollision.WriteAsync(StampFactory.Make(true), token);

                TestKit.Logger.Trace("可能发生碰撞！！");
            }
            else
            {
          
                // Clear path: the estimated motion passes through unchanged, and only the motion
                // and the false flag are written.
                await OutputRobotMotion.WriteAsync(StampFactory.Make(motion), token);
                await OutputIsCollision.WriteAsync(StampFactory.Make(false), token);
            }
        }
    }
}
