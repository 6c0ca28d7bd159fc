/*
 * Turns a lidar point array into obstacle polygons. Each ExecuteAsync clusters the points by
 * distance and extends every cluster with copies of its points moved forward. The convex hull of
 * each combined set becomes one Obstacle, and both the obstacles and the raw points of all
 * clusters are written out. OnEnable reads the clustering and hull parameters from four required
 * properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase;
using Norvilin.Robobase.Component.Algorithm.LidarDetection.DataType;
using Norvilin.Robobase.Component.Algorithm.LidarDetection.Tools.Analytical;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Algorithm.LidarDetection
{
    [Serializable]
    public class ObstacleDetector : BaseComponent
    {
        public InputPort<Stamp<Norvilin.Robobase.Geometry.Pose2D[]>> InputLidarPoints = new InputPort<Stamp<Geometry.Pose2D[]>>();
        public OutputPort<Stamp<Norvilin.Robobase.Component.Algorithm.LidarDetection.DataType.Obstacle[]>> OutputObstacles = new OutputPort<Stamp<Obstacle[]>>();
        public OutputPort<Stamp<Norvilin.Robobase.Geometry.Pose2D[]>> OutputObstaclePoses = new OutputPort<Stamp<Geometry.Pose2D[]>>();
        

        /// <summary>
        /// These defaults apply until OnEnable overwrites them. The casts need MinClusterSize
        /// stored as int and the other three as double.
        /// </summary>
        private double _minClusterDistance = 0.1;
        private int _minClusterSize = 3; 
        private double _maxPrjDistance = 0.05;
        private double _guessDistance = 1.0;
        
        public ObstacleDetector()
        {
            this.Constraints.Add(new Constraint() { Type = ConstraintType.Property, PropertyName = "MinClusterDistance", PropertyType = typeof(double), Required = true });
            this.Constraints.Add(new Constraint() { Type = ConstraintType.Property, PropertyName = "MinClusterSize", PropertyType = typeof(int), Required = true });
            this.Constraints.Add(new Constraint() { Type = ConstraintType.Property, PropertyName = "MaxPrjDistance", PropertyType = typeof(double), Required = true });
            this.Constraints.Add(new Constraint() { Type = ConstraintType.Property, PropertyName = "GuessDistance", PropertyType = typeof(double), Required = true });
        }

        protected override void OnEnable()
        {
            this._minClusterDistance = (double)GetProperty("MinClusterDistance");
            this._minClusterSize = (int)GetProperty("MinClusterSize");
            this._maxPrjDistance = (double)GetProperty("MaxPrjDistance");
            this._guessDistance = (double)GetProperty("GuessDistance");
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var data = await InputLidarPoints.ReadAsync(token);
            var points = data.Data;
            List<Obstacle> obstacleList = new List<Obstacle>();
            List<Geometry.Pose2D> obstaclePoint = new List<Geometry.Pose2D>();
            // An empty scan skips clustering, but both outputs are still written as empty arrays,
            // so each scan yields one message on each port.
            if (points.Length != 0)
            {
                // The distance and size limits are passed to EuclideanCluster2D, and each group it
                // returns becomes one obstacle.
                var obstacles = Tools.Analytical.EuclideanCluster.EuclideanCluster2D(points, _minClusterDistance, _minClusterSize);
                foreach (var obstaclePoints in obstacles)
                {
                    // Each cluster point is also moved forward by _guessDistance with MoveForward
                    // and placed before the originals, so the hull covers both sets. Example: a
                    // 3-point cluster gives 6 hull inputs.
                    var pseudoPoints = obstaclePoints.Select(p => p.MoveForward(_guessDistance)).ToList();
                    pseudoPoints.AddRange(obstaclePoints);
                    var convexVertices = ConvexHull.ComputeConvexHull(pseudoPoints.ToArray(), _maxPrjDistance);
                    obstacleList.Add(new Obstacle(convexVertices));
                    // The pose output holds only points that were part of a returned cluster, in
                    // cluster order.
                    obstaclePoint.AddRange(obstaclePoints);
                }
            }
            
            await OutputObstacles.WriteAsync(StampFactory.Make(obstacleList.ToArray()),token);
            await OutputObstaclePoses.WriteAsync(StampFactory.Make(obstaclePoint.ToArray()),token);
        }
    }
}
