using System;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Ext
{
    using System.Numerics;

    public static class Vector2Ext
    {
        public static float[] ToArray(this Vector2 vector2)
        {
            return new[] {vector2.X, vector2.Y};
        }

        /// <summary>
        /// 二维向量叉乘
        /// </summary>
        /// <param name="v1"></param>
        /// <param name="v2"></param>
        /// <returns></returns>
        public static double CrossTo(this Vector2 v1, Vector2 v2)
        {
            // The sign gives the turn direction from v1 to v2: positive is counter-clockwise.
            return v1.X * v2.Y - v1.Y * v2.X;
        }

        /// <summary>
        /// 二维向量点乘
        /// </summary>
        /// <param name="v1"></param>
        /// <param name="v2"></param>
        /// <returns></returns>
        public static double DotTo(this Vector2 v1, Vector2 v2)
        {
            return v1.X * v2.X + v1.Y * v2.Y;
        }

        /// <summary>
        /// 二维向量方向差
        /// </summary>
        /// <param name="v1"></param>
        /// <param name="v2"></param>
        /// <returns></returns>
        public static double DirectionTo(this Vector2 v1, Vector2 v2)
        {
            // This is the bearing of the direction from point v1 to point v2, not the angle
            // between two vectors.
            return MathExtend.NormalizeRadian(Math.Atan2(v2.Y - v1.Y, v2.X - v1.X));
        }
    }
}
