/*
 * Represents a free gap between a left and a right boundary pose, with its width; the center is
 * recomputed from the two boundaries on every read, and equality compares boundaries through
 * Pose2D.Equals but widths within 1e-6.
 */
using System;
using Norvilin.Robobase.Geometry;
using Norvilin.Robobase.Component.Ext;

namespace Norvilin.Robobase.Component.Algorithm.LidarDetection.DataType
{
    [Serializable]
    public class PassArea
    {
        public Pose2D LeftBoundary;
        public Pose2D RightBoundary;
        public double Width;
        public Pose2D Center => Pose2DExt.MiddlePoint(LeftBoundary, RightBoundary);

        public override string ToString()
        {
            return $"PassArea:\n" +
                   $"   Width: {Width:F2}\n" +
                   $"   Center: {Center}\n" +
                   $"   LeftBoundary: {LeftBoundary}\n" +
                   $"   RightBoundary: {RightBoundary}";
        }
        /// <summary>
        /// 判断两个 PassArea 对象是否相等。
        /// </summary>
        /// <param name="other">要比较的另一个 PassArea 对象。</param>
        /// <returns>如果两个对象相等，则返回 true；否则返回 false。</returns>
        public bool Equals(PassArea other)
        {
            // A null argument is unequal; the boundaries are then compared through their own
            // Equals, so this instance's boundaries must be non-null.
            if (other == null) return false;

            // 比较左右边界和宽度
            return LeftBoundary.Equals(other.LeftBoundary) &&
                   RightBoundary.Equals(other.RightBoundary) &&
                   Math.Abs(Width - other.Width) < 1e-6; // 使用浮动点精度
        }

        /// <summary>
        /// 判断当前对象是否与给定的对象相等。
        /// </summary>
        /// <param name="obj">要比较的对象。</param>
        /// <returns>如果两个对象相等，则返回 true；否则返回 false。</returns>
        public override bool Equals(object obj)
        {
            if (obj is PassArea other)
            {
                // Routes to the typed overload so both paths share one rule; null and non-PassArea
                // objects are unequal.
                return Equals(other);
            }
            return false;
        }

        /// <summary>
        /// 计算对象的哈希码。
        /// </summary>
        /// <returns>对象的哈希码。</returns>
        public override int GetHashCode()
        {
            // Combines the three field hashes with the 17/31 multiply-add pattern, so swapping the
            // left and right boundaries changes the result.
            int hash = 17;
            hash = hash * 31 + LeftBoundary.GetHashCode();
            hash = hash * 31 + RightBoundary.GetHashCode();
            hash = hash * 31 + Width.GetHashCode();
            return hash;
        }
    }
}
