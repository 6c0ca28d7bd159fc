/*
 * Converts 2D poses between a reference frame, given as a pose, and the coordinates that frame
 * lives in. LocalToGlobal rotates a local position by the frame's direction and then translates
 * it. GlobalToLocal undoes this. Directions are added or subtracted without wrapping.
 */
using System;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Coordinate.Tools;

public class CoordinateTransform2D
{
    /// <summary>
    /// With a frame of (1, 2, π/2) and a local pose of (1, 0, 0), the rotated offset is (0, 1), so
    /// the result is (1, 3, π/2).
    /// </summary>
    public static Pose2D LocalToGlobal(Pose2D globalPose, Pose2D localPose)
    {
        var x = globalPose.Position.X +
                (localPose.Position.X * Math.Cos(globalPose.Direction) -
                 localPose.Position.Y * Math.Sin(globalPose.Direction));

        var y = globalPose.Position.Y +
                (localPose.Position.X * Math.Sin(globalPose.Direction) +
                 localPose.Position.Y * Math.Cos(globalPose.Direction));

        var direction = globalPose.Direction + localPose.Direction;

        return new Pose2D(x, y, direction);
    }

    /// <summary>
    /// Translates by the frame origin, then rotates by the negative direction. The frame (1, 2,
    /// π/2) and the pose (1, 3, π/2) give (1, 0, 0), which reverses the LocalToGlobal example.
    /// </summary>
    public static Pose2D GlobalToLocal(Pose2D globalPose, Pose2D transformedGlobalPose)
    {
        var x = (transformedGlobalPose.Position.X - globalPose.Position.X) * Math.Cos(-globalPose.Direction) -
                (transformedGlobalPose.Position.Y - globalPose.Position.Y) * Math.Sin(-globalPose.Direction);

        var y = (transformedGlobalPose.Position.X - globalPose.Position.X) * Math.Sin(-globalPose.Direction) +
                (transformedGlobalPose.Position.Y - globalPose.Position.Y) * Math.Cos(-globalPose.Direction);

        var direction = transformedGlobalPose.Direction - globalPose.Direction;

        return new Pose2D(x, y, direction);
    }
}
