/*
 * Bounded counter: Next adds one until the count reaches the limit given to Create (default
 * int.MaxValue), then returns false. Index is the zero-based last step, -1 before any Next.
 */
using System;

namespace Norvilin.Robobase.Component.Ext
{
    public class Counter
    {
        private readonly int Max;
        public int Count { get; private set; }
        public int Index => Count - 1;
        public static Counter Create(int length = int.MaxValue)
        {
            return new Counter(length);
        }
        /// <summary>
        /// 计数加一，已达到最大计数值时返回false
        /// </summary>
        public bool Next()
        {
            if (Count >= Max)
            {
                return false;
            }
            Count++;
            return true;
        }
        private Counter(int length)
        {
            Max = length;
        }
    }
}
