/*
 * Turns each lidar scan into a fresh local obstacle grid around the robot. Poses for the lidar
 * frame and the robot arrive on their own ports and are only cached. A scan is processed only once
 * both poses have arrived. For each scan a new GridMap2D is made at the current pose and filled
 * from the polar points by the probability grid built in OnEnable. The vehicle's convex footprint
 * is then cleared, and the result is thresholded into an obstacle map and written to the output
 * port. Properties must be set before OnEnable, and OnEnable must run before ExecuteAsync.
 */
using System;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Algorithm.GridMap.Tools;
using Norvilin.Robobase.Component.Algorithm.LidarDetection.Tools.Analytical;
using Norvilin.Robobase.Component.Coordinate.DataType;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Algorithm.GridMap
{
    /// <summary>
    /// 构建局部2维栅格地图
    /// </summary>
    [Serializable]
    public class LocalOccupancyMapBuilder : BaseComponent
    {
        private double                                  _localWidth;
        private double                                  _localHeight;
        private double                                  _resolution;
        /// <summary>
        /// Default only; OnEnable replaces it with the required ObstacleThreshold property.
        /// </summary>
        private double                                  _obstacleThreshold = 0.7;
        /// <summary>
        /// Made once in OnEnable and reused for every scan, while the map it fills is new each
        /// time.
        /// </summary>
        private ProbabilityOccupyGrid                   _probGrid;
        private Pose2D                                  _lidarOrigin; //雷达坐标系的全局坐标
        /// <summary>
        /// Null until the first pose arrives; scans received before then are dropped.
        /// </summary>
        private Pose2D                                  _curPose;
        private Pose2D[]                                _vehicleVertex;
        /// <summary>
        /// Fixed number of extra cells around the footprint passed to EraseLocalRect; no property
        /// sets it.
        /// </summary>
        private int                                     _safeGridMargin = 1;
        public  InputPort<Stamp<PolarPoint[]>>          InputPolarPoints     = new InputPort<Stamp<PolarPoint[]>>();
        public  InputPort<Stamp<Pose2D>>                InputLidarOrigin     = new InputPort<Stamp<Pose2D>>();
        public  InputPort<Stamp<Pose2D>>                InputCurPose         = new InputPort<Stamp<Pose2D>>();
        public  OutputPort<Stamp<GridMap2D>>            OutputLocalOccupancyMap = new OutputPort<Stamp<GridMap2D>>();

        /// <summary>
        /// Each property registered here is read in OnEnable with an unboxing cast, so it must be
        /// stored as exactly the listed type or the cast throws InvalidCastException.
        /// </summary>
        public LocalOccupancyMapBuilder()
        {
            Constraints.Add(new Constraint
                            {
                                                Type=ConstraintType.MustHave,PropertyName="LocalWidth",PropertyType=typeof (double),Required=true
                            });
            Constraints.Add(new Constraint
                            {
                                                Type = ConstraintType.MustHave, PropertyName = "LocalHeight", PropertyType = typeof(double), Required = true
                            });
            Constraints.Add(new Constraint
                            {
                                                Type = ConstraintType.MustHave, PropertyName = "Resolution", PropertyType = typeof(double), Required = true
                            });
            Constraints.Add(new Constraint
                            {
                                                Type = ConstraintType.MustHave, PropertyName = "OccupyProbability", PropertyType = typeof(double), Required = true
                            });
            Constraints.Add(new Constraint
                            {
                                                Type = ConstraintType.MustHave, PropertyName = "FreeProbability", PropertyType = typeof(double), Required = true
                            });
            Constraints.Add(new Constraint
                            {
                                                Type = ConstraintType.MustHave, PropertyName = "ObstacleThreshold", PropertyType = typeof(double), Required = true
                            });
            Constraints.Add(new Constraint
                            {
                                                Type = ConstraintType.MustHave, PropertyName = "VehicleVertex", PropertyType = typeof(Pose2D[]), Required = true
                            });
            Constraints.Add(new Constraint
                            {
                                                Type = ConstraintType.MustHave, PropertyName = "MinValidRange", PropertyType = typeof(double), Required = true
                            });
        }

        protected override void OnEnable()
        {
            _localWidth = (double) GetProperty("LocalWidth")!;
            _localHeight = (double) GetProperty("LocalHeight")!;
            _resolution = (double) GetProperty("Resolution")!;
            _obstacleThreshold = (double) GetProperty("ObstacleThreshold")!;
            double minValidRange = (double) GetProperty("MinValidRange")!;
            double occupyProb = (double) GetProperty("OccupyProbability")!;
            double freeProb = (double) GetProperty("FreeProbability")!;
            // Minimum valid range and the two probabilities go only to the probability grid, while
            // width, height and resolution are kept in fields for building each map.
            _probGrid = new ProbabilityOccupyGrid(minValidRange,occupyProb,freeProb);
            var vVertexes = (Pose2D[]) GetProperty("VehicleVertex");
            
            _vehicleVertex =
                    ConvexHull.ComputeConvexHull(vVertexes, 0.1, false); //就算配置文件中没有顺序排好也没事
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            // A wait is started on all three ports, but only the first to become ready is read in
            // this call; the others are left unread.
            var recPolarPoints = InputPolarPoints.WaitToReadAsync(token);
            var recLidarOrigin = InputLidarOrigin.WaitToReadAsync(token);
            var recCurPose = InputCurPose.WaitToReadAsync(token);
            var endTask = await Task.WhenAny(recPolarPoints, recLidarOrigin,recCurPose);
            if (endTask == recLidarOrigin)
            {
                var lidarOriginStamp = await InputLidarOrigin.ReadAsync(token);
                _lidarOrigin = lidarOriginStamp.Data;
            }else if (endTask == recCurPose)
            {
                var poseStamp = await InputCurPose.ReadAsync(token);
                _curPose = poseStamp.Data;
            }else if (endTask == recPolarPoints)
            {
                var polarPoints = (await InputPolarPoints.ReadAsync(token)).Data;
                // The scan has already been read from its port, so returning here discards it
                // instead of keeping it for a later call.
                if (_curPose == null || _lidarOrigin == null)
                {
                    return;
                }
                // A new map per scan means no cell evidence carries over from earlier scans.
                GridMap2D m = new GridMap2D(_localWidth, _localHeight, _resolution, _curPose);
                _probGrid.ReceivedLidarData(m, _lidarOrigin, polarPoints);
                // Erasing works on the probability map before thresholding, so the converted map
                // reflects the cleared footprint plus _safeGridMargin cells.
                ProbabilityOccupyGrid.EraseLocalRect(m,_vehicleVertex,_safeGridMargin);

                var gm = ProbabilityOccupyGrid.ConvertToObstacleMap(m, _obstacleThreshold);
                await OutputLocalOccupancyMap.WriteAsync(StampFactory.Make(gm), token);
                // Reached only after the map is written; the early return for missing poses skips
                // it.
                InputPolarPoints.CleanCache();
            }
        }

    }

}
