/*
 * Converts between three frames of a GridMap2D: world poses, map-local poses taken relative to the
 * map's WorldOrigin, and grid cells. World to grid goes world to local through
 * CoordinateTransform2D, then runs LocalToGrid on the position alone. Grid to world reverses that
 * path and returns a pose with zero heading. DownSample and UpSample build a new map with the same
 * Width, Height and WorldOrigin but a different resolution, and fill each new cell by
 * nearest-neighbour lookup in the source map.
 */
using System.Numerics;
using Norvilin.Robobase.Component.Coordinate.Tools;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Algorithm.GridMap.Ext
{
    public static class GridMap2DExt
    {
        public static Pose2D WorldToLocal(this GridMap2D gridMap2D, Pose2D worldPose)
        {
            return CoordinateTransform2D.GlobalToLocal(gridMap2D.WorldOrigin, worldPose);
        }

        public static Pose2D LocalToWorld(this GridMap2D gridMap2D, Pose2D localPose)
        {
            return CoordinateTransform2D.LocalToGlobal(gridMap2D.WorldOrigin, localPose);
        }


        public static Point2D WorldToGrid(this GridMap2D gridMap2D, Pose2D worldPose)
        {
            // Only the Position of this local pose reaches LocalToGrid, so the heading of the
            // world pose is dropped.
            var pose = gridMap2D.WorldToLocal(worldPose);
            return gridMap2D.LocalToGrid(pose.Position);
        }


        public static Pose2D GridToWorld(this GridMap2D gridMap2D, Point2D gridPoint)
        {
            var lp = gridMap2D.GridToLocal(gridPoint);
            // A grid cell carries no heading, so 0 is supplied before the transform.
            return gridMap2D.LocalToWorld(new Pose2D(lp, 0));
        }
        public static Pose2D GridToWorld(this GridMap2D gridMap2D, GridCell cell)
        {
            var lp = gridMap2D.GridToLocal(cell);
            return gridMap2D.LocalToWorld(new Pose2D(lp, 0));
        }

        public static GridMap2D DownSample(this GridMap2D gridMap, double newResolution)
        {
            // Equal resolution is rejected too. With Resolution 0.05, a new resolution of 0.1
            // proceeds, while 0.05 or 0.02 logs a trace and returns null, so callers must handle a
            // null result.
            if (newResolution <= gridMap.Resolution)
            {
                TestKit.Logger.Trace("降采样的分辨率必须大于原始分辨率");
                return null; //新分辨率必须大于原始分辨率
            }

            var newWidth = gridMap.Width;
            var newHeight = gridMap.Height;

            var newMap = new GridMap2D(newWidth, newHeight, newResolution, gridMap.WorldOrigin);

            newMap.Each(cell =>
            {
                var localPoint = newMap.GridToLocal(cell);
                var oldCell = gridMap.LocalToGrid(localPoint);
                newMap[cell] = gridMap[oldCell]; // 最近邻插值
            });

            return newMap;
        }

        public static GridMap2D UpSample(this GridMap2D gridMap, double newResolution)
        {
            if (newResolution >= gridMap.Resolution)
            {
                TestKit.Logger.Trace("升采样的分辨率必须小于原始分辨率");
                return null; //新分辨率必须小于原始分辨率
            }

            var newWidth = gridMap.Width;
            var newHeight = gridMap.Height;

            var newMap = new GridMap2D(newWidth, newHeight, newResolution, gridMap.WorldOrigin);

            newMap.Each(cell =>
            {
                var localPoint = newMap.GridToLocal(cell);
                var oldCell = gridMap.LocalToGrid(localPoint);
                newMap[cell] = gridMap[oldCell]; // 最近邻插值
            });

            return newMap;
        }
    }
}
