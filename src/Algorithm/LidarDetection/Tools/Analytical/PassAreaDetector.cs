/*
 * Finds lateral gaps between obstacles across a corridor beside the robot, then picks one to drive
 * through. DetectPassAreaArray shifts the pose to the corridor's left edge and casts a
 * right-pointing ray from there across the stored obstacles. It then scans the ordered crossings
 * with a two-state machine that opens a gap at each leaving crossing and closes it at the next
 * entering one. SelectPassArea chooses one gap and shrinks it by the margin on both sides. Until
 * UpdateObstacles is called, the whole corridor is a single gap.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Norvilin.Robobase.Geometry;
using Norvilin.Robobase.Component.Algorithm.LidarDetection.DataType;
using Norvilin.Robobase.Component.Ext;

namespace Norvilin.Robobase.Component.Algorithm.LidarDetection.Tools.Analytical
{
    public class PassAreaDetector
    {
        // 配置参数
        private double _maxLeftWidth;      // 道路期望的宽度 并不是小车要求的安全距离
        private double _maxRightWidth;     // 道路期望的宽度 并不是小车要求的安全距离
        private double _minPassWidth;      // 最小可通行宽度
        private double _safeMargin;        // 安全边距

        // 障碍物存储
        private Obstacle[] _obstacles;

        /// <summary>
        /// 构造函数
        /// </summary>
        public PassAreaDetector(double maxLeftWidth, double maxRightWidth, double carLength, double safeMargin)
        {
            _maxLeftWidth = maxLeftWidth;
            _maxRightWidth = maxRightWidth;
            // The required gap width is carLength plus a margin on each side, so a gap that
            // SelectPassArea later shrinks is still at least carLength wide.
            _minPassWidth = carLength + 2 * safeMargin;
            _safeMargin = safeMargin;
            _obstacles = Array.Empty<Obstacle>();
        }

        /// <summary>
        /// 更新障碍物列表
        /// </summary>
        /// <param name="obstacles">障碍物列表</param>
        public void UpdateObstacles(Obstacle[] obstacles)
        {
            _obstacles = obstacles;
        }

        /// <summary>
        /// 检测通行区域
        /// </summary>
        /// <returns>所有可行驶通道</returns>
        public PassArea[] DetectPassAreaArray(Pose2D pose)
        {
            // 计算边界交点数据
            List<IntersectPoint> intersectPoints = new List<IntersectPoint>();
            // 加入左边界的点数据
            Pose2D lateLeftPose = pose.LateralMove(_maxLeftWidth);
            // The left corridor edge is added as a synthetic leaving crossing at distance 0, so
            // the scan opens a gap there.
            intersectPoints.Add(new IntersectPoint
            {
                Distance = 0,
                IsIntoObstacle = false,
                Pose = lateLeftPose
            });
            if (_obstacles.Length != 0)
            {
                // 加入障碍物的点数据
                var driverRightIntersectDatas = ObstacleKits.DetectRightObstacles(_obstacles.ToArray(), lateLeftPose);
                if(driverRightIntersectDatas.Length != 0)
                {
                    driverRightIntersectDatas = driverRightIntersectDatas
                       .Where(p => p.Distance >= -(_maxRightWidth + _maxLeftWidth))
                       .ToArray();
                    intersectPoints.AddRange(driverRightIntersectDatas);
                }                                                                                                                           
            }
            // 加入右边界的点数据
            Pose2D lateRightPose = pose.LateralMove(-_maxRightWidth);
            // The right corridor edge is a synthetic entering crossing, so a gap still open at the
            // end of the scan is closed there.
            intersectPoints.Add(new IntersectPoint
            {
                Distance = -(_maxRightWidth + _maxLeftWidth),
                IsIntoObstacle = true,
                Pose = lateRightPose
            });

            // 查找不碰撞区域
            bool stage = true;
            double curMaxLeftPassDistance = 0;
            Pose2D temp_leftLateralPose = new Pose2D(0, 0, 0);
            var passAreas = new List<PassArea>();
            foreach (var pd in intersectPoints)
            {
                // stage true means inside an obstacle or before the left edge, and entering
                // crossings are ignored until a leaving one opens a gap. While a gap is open,
                // another leaving crossing moves its left side to that point.
                if (stage)
                {
                    if (!pd.IsIntoObstacle)
                    {
                        stage = false;
                        curMaxLeftPassDistance = pd.Distance;
                        temp_leftLateralPose = pd.Pose;
                    }
                }
                else
                {
                    if (pd.IsIntoObstacle)
                    {
                        double distance = pd.Distance;
                        // Distances fall along the scan, so the width is positive. Example:
                        // maxLeft = maxRight = 2, carLength 1 and safeMargin 0.2 (minimum 1.4),
                        // with one obstacle entered at −1.5 and left at −2.5, give gaps 0 to −1.5
                        // and −2.5 to −4, both 1.5 wide, so both are kept.
                        var passWidth = curMaxLeftPassDistance - distance;
                        if (passWidth >= _minPassWidth)
                        {
                            passAreas.Add(new PassArea
                            {
                                LeftBoundary = temp_leftLateralPose,
                                RightBoundary = pd.Pose,
                                Width = passWidth,
                            });
                         }
                        stage = true;
                    }
                    else
                    {
                        curMaxLeftPassDistance = pd.Distance;
                        temp_leftLateralPose = pd.Pose;
                    }
                }
            }
            return passAreas.ToArray();
        }

        /// <summary>
        /// 从一堆区域选择一个
        /// </summary>
        /// <param name="passAreas">通行区域数组</param>
        /// <param name="pose">机器人当前的位姿</param>
        public PassArea SelectPassArea(PassArea[] passAreas, Pose2D pose)
        {
            if (passAreas.Length == 0) return null;

            PassArea bestArea = null;
            double maxDistance = double.MaxValue;
            foreach (var area in passAreas)
            {
                // An area whose boundaries lie on either side of the pose is taken at once.
                // Otherwise the area whose nearer boundary is closest to the pose wins;
                // maxDistance holds the smallest distance found so far.
                if (area.LeftBoundary.IsLeftSideOf(pose) && area.RightBoundary.IsRightSideOf(pose))
                {
                    bestArea = area;
                    break;
                }
                double distance = Math.Min(area.LeftBoundary.DistanceTo(pose), area.RightBoundary.DistanceTo(pose));
                if (distance < maxDistance)
                {
                    maxDistance = distance;
                    bestArea = area;
                }
            }

            if (bestArea != null)
            {
                // Both boundaries take the robot's heading before being moved inward by the
                // margin, the left one by −safeMargin and the right one by +safeMargin. The width
                // drops by 2·safeMargin, so 1.5 becomes 1.1 with a margin of 0.2.
                Pose2D leftPose = new Pose2D(bestArea.LeftBoundary.Position, pose.Direction);
                Pose2D rightPose = new Pose2D(bestArea.RightBoundary.Position, pose.Direction);
                return new PassArea
                {
                    LeftBoundary = leftPose.LateralMove(-_safeMargin),
                    RightBoundary = rightPose.LateralMove(_safeMargin),
                    Width = bestArea.Width - 2 * _safeMargin
                };
            }

            return null;
        }
    }
}
