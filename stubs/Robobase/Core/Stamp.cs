// Stand-in of the Robobase host SDK: time-stamped data, triggers, switches and the clock.
using System.Diagnostics;

namespace Norvilin.Robobase
{
    [Serializable]
    public class Stamp<T>
    {
        public T Data;
        /// <summary>Milliseconds from <see cref="Time.GetTimeInMilliSeconds"/> when the data was made.</summary>
        public long BornTime;
        public int Mark;
    }

    public static class StampFactory
    {
        public static Stamp<T> Make<T>(T data) => new Stamp<T> { Data = data, BornTime = Time.GetTimeInMilliSeconds() };

        public static Stamp<T> MakeWithMark<T>(T data, int mark)
        {
            var stamp = Make(data);
            stamp.Mark = mark;
            return stamp;
        }

        /// <summary>Makes a Stamp&lt;type&gt; around a value known only at run time.</summary>
        public static object MakeByType(object data, System.Type type)
        {
            var stamp = Activator.CreateInstance(typeof(Stamp<>).MakeGenericType(type));
            stamp.GetType().GetField(nameof(Stamp<int>.Data)).SetValue(stamp, data);
            stamp.GetType().GetField(nameof(Stamp<int>.BornTime)).SetValue(stamp, Time.GetTimeInMilliSeconds());
            return stamp;
        }

        public static Stamp<T> MakeStamp<T>(this T data) => Make(data);
    }

    [Serializable]
    public class Trigger
    {
    }

    public enum Switch
    {
        Switch1 = 1,
        Switch2 = 2
    }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static readonly long Origin = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        /// <summary>Monotonic milliseconds on the Unix time scale.</summary>
        public static long GetTimeInMilliSeconds() => Origin + Clock.ElapsedMilliseconds;

        /// <summary>Wall-clock milliseconds since the Unix epoch.</summary>
        public static long GetRealTimeInMilliSeconds() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }
}
