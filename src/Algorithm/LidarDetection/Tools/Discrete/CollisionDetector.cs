/*
 * Checks a predicted sequence of vehicle poses against obstacle point sets. The constructor
 * reduces the vehicle outline to a convex hull once. Detect places that hull at each of the first
 * step poses and records a Collision for every obstacle with enough raw points inside it.
 */
using System.Collections.Generic;
using System.Linq;
using Norvilin.Robobase.Component.Algorithm.LidarDetection.DataType;
using Norvilin.Robobase.Component.Algorithm.LidarDetection.Tools.Analytical;
using Norvilin.Robobase.Component.Coordinate.Tools;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Algorithm.LidarDetection.Tools.Discrete
{
    public class CollisionDetector
    {
        // 碰撞检测的最少障碍物点数量
        public double MinPointNum { get; set; }
        // 检测用的机器人形状 ConvexHull，基于机器人自身坐标系的坐标点
        public Pose2D[] LocalVehicleConvexHull { get; set; }
        
        // 构造函数
        public CollisionDetector(Pose2D[] vehicleVertex, double minPointNum=2)
        {
            this.MinPointNum = minPointNum;
            // The hull is computed once, with 0.1 and false as the extra arguments, and reused for
            // every pose.
            this.LocalVehicleConvexHull = ConvexHull.ComputeConvexHull(vehicleVertex,0.1,false);
        }

        // 获取当前车辆坐标系下的凸包点
        public Pose2D[] GetLocalVehicleConvexHull()
        {
            // Returns the stored array itself, so changes a caller makes to it alter later checks.
            return LocalVehicleConvexHull;
        }

        // 给定位姿获取对应的凸包点全局坐标
        public Pose2D[] GetGlobalVehicleConvexHull(Pose2D globalPose)
        {
            // Maps every hull vertex through LocalToGlobal with the given pose, giving a new array
            // in the same vertex order.
            return LocalVehicleConvexHull.Select(p => CoordinateTransform2D.LocalToGlobal(globalPose, p)).ToArray();
        }
        
        // 遍历检查局部规划后的车辆凸包是否与障碍物凸包相碰
        public bool Detect(GridObstacle[] obstacles, Pose2D[] estimatePose, int step, out Collision[] collisions)
        {
            var collisionList = new List<Collision>();
            // Take clips step to the number of poses: step 5 with 3 poses gives 3 hulls, and step
            // 0 gives none, so Detect returns false. Hull i matches estimatePose[i].
            var vehicles = estimatePose.Take(step).Select(this.GetGlobalVehicleConvexHull).ToArray();
            for (int i = 0; i < vehicles.Length; i++)
            {
                Pose2D[] vehicle = vehicles[i];
                
                foreach (GridObstacle obstacle in obstacles)
                {
                    int count = 0;
                    List<Pose2D> collisionPoints = new List<Pose2D>();
                    foreach (Pose2D point in obstacle.RawPoints)
                    {
                        if (ConvexHull.IsPointInConvexHull(point,vehicle,0.001))
                        {
                            count += 1;
                            collisionPoints.Add(point);
                        }
                    }
                      
                    // With the default MinPointNum of 2, two obstacle points inside the hull are
                    // enough. A single pose can yield one Collision per obstacle it overlaps.
                    if (count >= MinPointNum)
                    {
                        collisionList.Add(new Collision()
                        {
                            CurPose = estimatePose[i],
                            ObstaclePoints = collisionPoints.ToArray(),
                        });
                    }
                }
            }

            collisions = collisionList.ToArray();
            return collisionList.Count != 0;
        }
    }
}
