/*
 * Turns two opposite corners into a four-vertex rectangle in leftUp, leftDown, rightDown, rightUp
 * order, all with heading 0, and hands it to LidarRoi; e.g. (0,2,3,0) gives
 * (0,2),(0,0),(3,0),(3,2).
 */
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Algorithm.LidarDetection.DataType
{
    public static class LidarRoiFactory
    {
        public static LidarRoi Make(double leftUpX, double leftUpY, double rightDownX, double rightDownY)
        {
            var leftUpPose = new Pose2D(leftUpX, leftUpY, 0);
            var leftDownPose = new Pose2D(leftUpX, rightDownY, 0);
            var rightDownPose = new Pose2D(rightDownX, rightDownY, 0);
            var rightUpPose = new Pose2D(rightDownX, leftUpY, 0);
            var pointArray = new Pose2D[] { leftUpPose, leftDownPose, rightDownPose, rightUpPose };
            return new LidarRoi(pointArray);
        }
    }
}
