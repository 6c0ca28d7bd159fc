/*
 * Provides ShortRange, an immutable range of shorts that also records which way it runs. RangeExt
 * adds extensions that remap a value from one range to another, pick random values inside, above
 * or below a range, and find its midpoint. Remapping turns the value into a fraction measured from
 * the old range's From end, then places that fraction from the new range's From end. Construction
 * sorts the bounds and takes the direction from the argument order.
 */
using System;
using System.Linq;

namespace Norvilin.Robobase.Component.Driver.Logitech
{
    public static class RangeExt
    {
        /// <summary>
        /// 将旧的数值及其范围转换到新的范围内，并根据新的范围的数据方向转换数值。
        /// </summary>
        /// <param name="oldRange">原有的范围。</param>
        /// <param name="value">原有的数值。</param>
        /// <param name="newRange">新的范围。</param>
        /// <returns>重映射后的数值。</returns>
        public static short ToRange(this ShortRange oldRange, short value, ShortRange newRange)
        {
            // A zero-width source range would make the normalizing divisor zero, so the value is
            // returned as it is (widened to double in the overload below).
            if (oldRange.Max == oldRange.Min)
            {
                return value;
            }

            var normal = oldRange.ToNormalize(value);
            // Example: old range 0 to 100 with value 25 gives 0.25; a new range 100 to 0
            // (MaxToMin) gives 100 - 0.25*100 = 75. Values outside the old range are not clamped
            // and land beyond the new range's ends.
            return newRange.DataDirection == RangeDataDirection.MinToMax
                ? (short)(newRange.Min + normal * (newRange.Max - newRange.Min))
                : (short)(newRange.Max - normal * (newRange.Max - newRange.Min));
        }

        public static double ToRange(this ShortRange oldRange, short value, DoubleRange newRange)
        {
            if (oldRange.Max == oldRange.Min)
            {
                return value;
            }

            var normal = oldRange.ToNormalize(value);
            return newRange.DataDirection == RangeDataDirection.MinToMax
                ? (newRange.Min + normal * (newRange.Max - newRange.Min))
                : (newRange.Max - normal * (newRange.Max - newRange.Min));
        }

        private static double ToNormalize(this ShortRange range, short value)
        {
            // The fraction is measured from the From end: for a MaxToMin range 100 to 0, value 100
            // gives 0 and value 0 gives 1.
            return range.DataDirection == RangeDataDirection.MinToMax
                ? (value - range.Min) / (double)(range.Max - range.Min)
                : (range.Max - value) / (double)(range.Max - range.Min);
        }

        private static readonly Random Random = new Random();

        public static short RandomInRange(this ShortRange range)
        {
            if (range.Min == range.Max)
            {
                return range.Min;
            }

            // Random.Next excludes its upper bound, so Max + 1 makes Max reachable. The sum is
            // computed in int, so Max equal to short.MaxValue does not overflow.
            return (short)Random.Next(range.Min, range.Max + 1);
        }

        public static short RandomGreaterThanRange(this ShortRange range)
        {
            // When Max is below short.MaxValue, the draw lies in Max+1 to short.MaxValue and the
            // modulo by 32768 leaves it unchanged.
            var randomValue = range.Max >= short.MaxValue ? Random.Next(short.MaxValue + 1, int.MaxValue) : Random.Next(range.Max + 1, short.MaxValue + 1);
            return (short)(randomValue % (short.MaxValue + 1));
        }

        public static short RandomLessThanRange(this ShortRange range)
        {
            var min = range.Min <= short.MinValue ? short.MinValue : range.Min;
            // The upper bound is exclusive, so for Min above short.MinValue the result lies in
            // short.MinValue to Min - 1.
            var randomValue = Random.Next(short.MinValue, min);
            return (short)randomValue;
        }

        public static short Center(this ShortRange range)
        {
            // Averages the two bounds as a double, then the cast truncates toward zero: Min -3 and
            // Max 0 give -1.5, which becomes -1.
            return (short)new int[]
            {
                range.Min,
                range.Max
            }.Average();
        }
    }

    public readonly struct ShortRange
    {
        public readonly short Min;
        public readonly short Max;
        public readonly RangeDataDirection DataDirection;

        private ShortRange(short min = short.MinValue, short max = short.MaxValue,
            RangeDataDirection dataDirection = RangeDataDirection.MinToMax)
        {
            // Bounds are always stored sorted, whatever the argument order; the direction is kept
            // separately.
            if (min <= max)
            {
                Min = min;
                Max = max;
            }
            else
            {
                Min = max;
                Max = min;
            }

            DataDirection = dataDirection;
        }

        /// <summary>
        /// Argument order sets the direction: new ShortRange(100, 0) stores Min 0, Max 100 and
        /// MaxToMin, so From is 100 and To is 0. Equal arguments count as MinToMax.
        /// </summary>
        public ShortRange(short from, short to) : this(from, to, from <= to ? RangeDataDirection.MinToMax : RangeDataDirection.MaxToMin)
        {
        }

        public bool IsInRange(short value)
        {
            return value >= Min && value <= Max;
        }

        public bool IsOutRange(short value)
        {
            return value < Min || value > Max;
        }

        public bool IsGreaterThanRange(short value)
        {
            return value > Max;
        }

        public bool IsLessThanRange(short value)
        {
            return value < Min;
        }

        /// <summary>
        /// Before and After follow the direction, unlike Less and Greater. For a MaxToMin range
        /// 0..100, 150 is before the range and -5 is after it.
        /// </summary>
        public bool IsBeforeRange(short value)
        {
            return DataDirection == RangeDataDirection.MinToMax ? value < Min : value > Max;
        }

        public bool IsAfterRange(short value)
        {
            return DataDirection == RangeDataDirection.MinToMax ? value > Max : value < Min;
        }

        public short From => DataDirection == RangeDataDirection.MinToMax ? Min : Max;
        public short To => DataDirection == RangeDataDirection.MinToMax ? Max : Min;
    }
}
