/*
 * Pose-stepping helpers for Ackerman and differential-drive motion. Both advance a pose over
 * deltaTime at constant speed and angular velocity. They compute the displacement from the heading
 * at the middle of the interval, then add the full heading change to the yaw. The Ackerman version
 * first derives the angular velocity from the steering angle and length.
 */
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;
using Norvilin.Robobase.Geometry;
using System;

namespace Norvilin.Robobase.Component.Algorithm.PathTracker
{
    public static class OdometerUtils
    {
        /// <summary>
        /// 更加里程计信息,计算下一个Pose
        /// </summary>
        /// <param name="origin">原点Pose</param>
        /// <param name="vTheta">阿克曼线速度角速度</param>
        /// <param name="length">轴距</param>
        /// <param name="deltaTime">时间间隔</param>
        /// <returns>下一时刻的Pose</returns>
        public static Pose2D AckermanMoveByOdometer(Pose2D origin, RobotAckermanMotion vTheta, double length, double deltaTime)
        {
            // Example: length 0.6 and Theta ≈ 0.2915 (tan 0.3) give radius 2, so V 1 yields w 0.5.
            // Theta 0 makes the radius infinite and w 0, so the pose moves straight.
            double radius = length / Math.Tan(vTheta.Theta); //转向半径=轴距/tan(转动角度)
            double w = vTheta.V / radius; //角速度 w = v/radius
            double yaw = origin.Direction;
            // Midpoint heading example: with V 1, w 0.5, deltaTime 0.1 and yaw 0, the angle used
            // is 0.025. This gives deltaX ≈ 0.09997, deltaY ≈ 0.0025 and a new yaw of 0.05.
            double deltaX = vTheta.V * Math.Cos(yaw + w * (deltaTime / 2)) * deltaTime;    // 坐标X变化(坐标变换，单位为m)
            double deltaY = vTheta.V * Math.Sin(yaw + w * (deltaTime / 2)) * deltaTime;    // 坐标Y变化(坐标变换，单位为m)
            double deltaYaw = w * deltaTime;                                               // 弧度变化(坐标变换，单位是弧度)
            double curYaw = yaw + deltaYaw;     // 当前的弧度制角度
            return new Pose2D(origin.Position.X + deltaX, origin.Position.Y + deltaY, curYaw);
        }

        /// <summary>
        /// 更加里程计信息,计算下一个Pose
        /// </summary>
        /// <param name="origin">原点Pose</param>
        /// <param name="vm">差分运动参数</param>
        /// <param name="deltaTime">时间变化量(单位为秒)</param>
        /// <returns>下一时刻的Pose</returns>
        public static Pose2D DifferenceMoveByOdometer(Pose2D origin, RobotDifferenceMotion vm, double deltaTime)
        {
            // Same midpoint step as the Ackerman version, but W is read directly from the motion,
            // so no length is needed. W 0 moves straight along the current yaw.
            float w = vm.W; //角速度
            double yaw = origin.Direction;

            double deltaX = vm.V * Math.Cos(yaw + w * (deltaTime / 2)) * deltaTime;    // 坐标X变化(坐标变换，单位为m)
            double deltaY = vm.V * Math.Sin(yaw + w * (deltaTime / 2)) * deltaTime;    // 坐标Y变化(坐标变换，单位为m)
            double deltaYaw = w * deltaTime;  // 弧度变化(坐标变换，单位是弧度)
            double curYaw = yaw + deltaYaw; // 当前的弧度制角度
            return new Pose2D(origin.Position.X + deltaX, origin.Position.Y + deltaY, curYaw);
        }
    }
}
