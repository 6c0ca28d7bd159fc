/*
 * Tolerant double checks: IsNear allows an absolute 1e-9 gap, and InRange takes bounds in either
 * order and includes them, so 5.0.InRange(10, 0) is true.
 */
using System;

namespace Norvilin.Robobase.Component.Ext
{
    public static class DoubleExt
    {
        public static bool IsNear(this double a, double b)
        {
            return Math.Abs(a - b) < 1e-9;
        }

        public static bool InRange(this double x, double a, double b)
        {
            if (x.IsNear(a) || x.IsNear(b))
            {
                return true;
            }
            return x > Math.Min(a, b) && x < Math.Max(a, b);
        }
    }
}
