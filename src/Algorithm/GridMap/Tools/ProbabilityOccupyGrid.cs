/*
 * Maintains a log-odds occupancy grid from lidar scans. Each scan is ray-traced with
 * BresenhamSearch from the lidar cell to every hit. Cells along the ray are pushed toward free and
 * the last few toward occupied, with every value clamped to [-5, 5]. Before a new scan is applied,
 * the previous map's values are decayed toward 0 (probability 0.5) and re-projected through world
 * coordinates into the new map, so old evidence fades frame by frame. Static helpers convert
 * log-odds to probability or to a 0/1 obstacle map, and force a rectangle toward free.
 */
using System.Linq;
using Norvilin.Robobase.Component.Algorithm.GridMap.Ext;
using Norvilin.Robobase.Component.Coordinate.DataType;
using Norvilin.Robobase.Component.Coordinate.Tools;
using Norvilin.Robobase.Geometry;


namespace Norvilin.Robobase.Component.Algorithm.GridMap.Tools
{
    /// <summary> 概率存储表 </summary>
    public class ProbabilityOccupyGrid
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="minValidRange">有效最小激光雷达量程</param>
        /// <param name="occupiedProb">障碍物存在的估计概率</param>
        /// <param name="freeProb">空闲的估计概率</param>
        public ProbabilityOccupyGrid(double minValidRange = 0.2, double occupiedProb = 0.8, double freeProb = 0.2)
        {
            // The settings go into static fields, so each construction replaces them for every
            // instance and for the static methods that read them.
            _occupiedProbability = occupiedProb;
            _freeOccupiedProbability = freeProb;
            _minValidRange = minValidRange;
        }

        /// <summary>
        /// 处理雷达参数,将雷达数据写入grid内
        /// </summary>
        /// <param name="gridMap2D"></param>
        /// <param name="lidarOrigin"></param>
        /// <param name="polarPoints"></param>
        public void ReceivedLidarData(GridMap2D gridMap2D, Pose2D lidarOrigin, PolarPoint[] polarPoints)
        {
            if (_lastGridMap == null)
            {
                UpdateLidarData(gridMap2D, lidarOrigin, polarPoints);
            }
            else
            {
                // Old cells are moved through world coordinates because the new map can have a
                // different WorldOrigin. Each value is scaled by 0.95 and overwrites its target
                // cell before the new scan is applied.
                _lastGridMap.Each((cell, value) =>
                {
                    var worldPose = GridMap2DExt.GridToWorld(_lastGridMap, cell);
                    var newCell = gridMap2D.WorldToGrid(worldPose);
                    var newValue = DecayLogTerms(value, _decayFactor);
                    gridMap2D[newCell] = newValue;
                });
                UpdateLidarData(gridMap2D, lidarOrigin, polarPoints);
            }

            // Only a reference is kept; the map passed in becomes the source that is re-projected
            // on the next call.
            _lastGridMap = gridMap2D;
        }

        public static void EraseLocalRect(GridMap2D gridMap2D, Pose2D[] localRect, int marginGrid = 1)
        {
            //取一个标准矩形，擦除占位概率
            var grids = localRect.Select(pose => gridMap2D.LocalToGrid(pose.Position)).ToArray();
            // An empty localRect makes Min throw. marginGrid widens the box by that many cells on
            // every side.
            var minX = grids.Min(p => p.X) - marginGrid;
            var minY = grids.Min(p => p.Y) - marginGrid;
            var maxX = grids.Max(p => p.X) + marginGrid;
            var maxY = grids.Max(p => p.Y) + marginGrid;
            var minCell = new GridCell(minX, minY);
            var maxCell = new GridCell(maxX, maxY);
            
            for (var i = minCell.X; i <= maxCell.X; i++)
            {
                for (var j = minCell.Y; j <= maxCell.Y; j++)
                {
                    // Each cell gets logit(0.01), about -4.595, added. Even a cell at the +5 cap
                    // drops to about 0.405 in one call, which is roughly 0.60 probability.
                    gridMap2D[i, j] = UpdateLogTerms(gridMap2D[i, j], 0.01);
                }
            }
            
        }


        static void UpdateLidarData(GridMap2D gridMap2D, Pose2D lidarOrigin, PolarPoint[] polarPoints)
        {
            // The lidar pose is taken in the map-local frame, and so is every hit point it
            // transforms.
            var originPoint = gridMap2D.LocalToGrid(lidarOrigin.Position);

            foreach (var polarPoint in polarPoints)
            {
                // Returns shorter than _minValidRange add no evidence at all, not even free space
                // along the ray.
                if (polarPoint.Radius < _minValidRange)
                {
                    continue;
                }

                var globalPointPose = CoordinateTransform2D.LocalToGlobal(lidarOrigin, new Pose2D(polarPoint.ToCartesian(), 0));
                var obsPoint = gridMap2D.LocalToGrid(globalPointPose.Position);
                var bresenham = BresenhamSearch.GetLine((GridCell)originPoint, (GridCell)obsPoint);

                // With a 10-cell ray, cells 1 to 7 get the free update and the last 3 get the
                // occupied one. For a ray under 3 cells the count becomes negative, so Take yields
                // nothing and Skip yields every cell, marking the whole ray occupied.
                foreach (var gridCell in bresenham.Take(bresenham.Count - _occupyNum))
                {
                    //更新自由
                    if (double.IsNaN(gridMap2D[gridCell]))
                    {
                        // A NaN cell ends the free pass for this ray only; the occupied pass still
                        // runs and checks for NaN on its own.
                        break;
                    }
                    
                    var p = UpdateLogTerms(gridMap2D[gridCell], _freeOccupiedProbability);
                    gridMap2D[gridCell] = p;
                }

                foreach (var gridCell in bresenham.Skip(bresenham.Count - _occupyNum))
                {
                    //更新被占据
                    if (double.IsNaN(gridMap2D[gridCell]))
                    {
                        break;
                    }
                    
                    var p = UpdateLogTerms(gridMap2D[gridCell], _occupiedProbability);
                    gridMap2D[gridCell] = p;
                }
            }
        }

        /// <summary>
        /// 把概率存储表转换为障碍物表
        /// </summary>
        /// <param name="gridMap">转换的地图</param>
        /// <param name="threshold">概率阈值</param>
        /// <returns></returns>
        public static GridMap2D ConvertToObstacleMap(GridMap2D gridMap, double threshold)
        {
            var obstacleGrid = new GridMap2D(gridMap.Width, gridMap.Height, gridMap.Resolution, gridMap.WorldOrigin);
            gridMap.Each((cell, value) =>
            {
                // A probability exactly at the threshold counts as free, and NaN compares false
                // and becomes 0.
                if (LogitToProbability(value) > threshold)
                {
                    obstacleGrid[cell] = 1.0;
                }
                else
                {
                    obstacleGrid[cell] = 0.0;
                }
            });

            return obstacleGrid;
        }

        /// <summary>
        /// 把概率存储表转换为概率表
        /// </summary>
        /// <param name="gridMap">转换的地图</param>
        /// <returns></returns>
        public static GridMap2D ConvertToProbability(GridMap2D gridMap)
        {
            var probabilityGrid = new GridMap2D(gridMap.Width, gridMap.Height, gridMap.Resolution, gridMap.WorldOrigin);
            gridMap.Each((cell, value) =>
            {
                var probability = LogitToProbability(value);
                probabilityGrid[cell] = probability;
            });

            return probabilityGrid;
        }


        /// <summary>
        /// 更新占据栅格中的对数概率
        /// </summary>
        /// <param name="lastLogTerm"></param>
        /// <param name="probability"></param>
        /// <returns></returns>
        public static double UpdateLogTerms(double lastLogTerm, double probability)
        {
            // logit(0.8) is +1.386 and logit(0.2) is -1.386, so one hit and one miss cancel out; a
            // probability of 0.5 adds nothing.
            var logProbability = System.Math.Log(probability / (1 - probability));
            var rawValue = lastLogTerm + logProbability;
            return MathExtend.Clamp(rawValue, _logOddsMin, _logOddsMax);
        }

        /// <summary>
        /// 用Logit公式将概率的对数表达转换到0-1
        /// </summary>
        /// <param name="logTerm"></param>
        /// <returns></returns>
        public static double LogitToProbability(double logTerm)
        {
            // This equals the logistic function: 0 maps to 0.5, +5 to about 0.9933 and -5 to about
            // 0.0067, which are the limits the clamp allows.
            return 1 - 1.0 / (1 + System.Math.Exp(logTerm));
        }


        /// <summary>
        /// 直接按系数衰退
        /// </summary>
        /// <param name="logTerm"></param>
        /// <param name="decayFactor"></param>
        /// <returns></returns>
        public static double DecayLogTerms(double logTerm, double decayFactor)
        {
            // Scaling pulls any value toward 0, that is toward probability 0.5. After 10 frames, 5
            // becomes about 2.99, since 0.95^10 is about 0.599.
            return MathExtend.Clamp(decayFactor * logTerm, _logOddsMin, _logOddsMax);
        }
        
        /// <summary> 对数概率最大值 </summary>
        private static double _logOddsMax = 5;

        /// <summary> 对数概率最小值 </summary>
        private static double _logOddsMin = -5;

        /// <summary> 被占据的判断栅格数量 </summary>
        private static int _occupyNum = 3;

        /// <summary> 概率衰退因子 </summary>
        private static double _decayFactor = 0.95;

        /// <summary> 目标栅格被占据的概率 </summary>
        private static double _occupiedProbability;

        /// <summary> 路径上的栅格空闲的概率 </summary>
        private static double _freeOccupiedProbability;

        /// <summary> 最小有效距离 </summary>
        private static double _minValidRange = 0.2;
        
        /// <summary> 上一帧的占据地图 </summary>
        private GridMap2D _lastGridMap;
    }
}
