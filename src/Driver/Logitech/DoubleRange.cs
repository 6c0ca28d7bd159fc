namespace Norvilin.Robobase.Component.Driver.Logitech
{
    /// <summary>
    /// A range that keeps Min &lt;= Max and also records the direction it was given in, so From and
    /// To can run high to low.
    /// </summary>
    public readonly struct DoubleRange
    {

        /// <summary>
        /// 范围最小值
        /// </summary>
        public readonly double Min;

        /// <summary>
        /// 范围最大值
        /// </summary>
        public readonly double Max;

        /// <summary>
        /// 范围开始值
        /// </summary>
        public double From => DataDirection == RangeDataDirection.MinToMax ? Min : Max;

        /// <summary>
        /// 范围结束值
        /// </summary>
        public double To => DataDirection == RangeDataDirection.MinToMax ? Max : Min;

        /// <summary>
        /// 初始化范围(值自动转换成有效范围)
        /// </summary>
        /// <param name="min">范围最小值/边界</param>
        /// <param name="max">范围最大值/边界</param>
        /// <param name="dataDirection">数据方向</param>
        private DoubleRange(double min = double.MinValue, double max = double.MaxValue, RangeDataDirection dataDirection = RangeDataDirection.MinToMax)
        {
            // Swapped bounds are put back in order, so Min is never greater than Max.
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
        /// 初始化范围
        /// </summary>
        /// <param name="from">范围开始值</param>
        /// <param name="to">范围结束值</param>
        public DoubleRange(double from, double to) : this(from, to, from <= to ? RangeDataDirection.MinToMax : RangeDataDirection.MaxToMin)
        {
        }

        /// <summary>
        /// 数据方向
        /// </summary>
        public readonly RangeDataDirection DataDirection;

        #region 指定范围

        /// <summary>
        /// 指定数值是否在范围内
        /// </summary>
        /// <param name="value">指定数值</param>
        /// <returns>指定数值是否在范围内</returns>
        public bool IsInRange(double value)
        {
            return value >= Min && value <= Max;
        }

        /// <summary>
        /// 指定数值是否超出范围
        /// </summary>
        /// <param name="value">指定数值</param>
        /// <returns>指定数值是否超出范围</returns>
        public bool IsOutRange(double value)
        {
            return value < Min || value > Max;
        }

        /// <summary>
        /// 指定数值是否大于范围
        /// </summary>
        /// <param name="value">指定数值</param>
        /// <returns>指定数值是否大于范围</returns>
        public bool IsGreaterThanRange(double value)
        {
            return value > Max;
        }

        /// <summary>
        /// 指定数值是否小于范围
        /// </summary>
        /// <param name="value">指定数值</param>
        /// <returns>指定数值是否小于范围</returns>
        public bool IsLessThanRange(double value)
        {
            return value < Min;
        }

        /// <summary>
        /// 指定数值是否在数据方向之前
        /// </summary>
        /// <param name="value">指定数值</param>
        /// <returns>指定数值是否在数据方向之前</returns>
        public bool IsBeforeRange(double value)
        {
            // Before means outside the start end: below Min for MinToMax, above Max for MaxToMin.
            return DataDirection == RangeDataDirection.MinToMax ? value < Min : value > Max;
        }

        /// <summary>
        /// 指定数值是否在数据方向之后
        /// </summary>
        /// <param name="value">指定数值</param>
        /// <returns>指定数值是否在数据方向之后</returns>
        public bool IsAfterRange(double value)
        {
            // After means past the To end, the mirror of IsBeforeRange.
            return DataDirection == RangeDataDirection.MinToMax ? value > Max : value < Min;
        }

        #endregion

    }
}
