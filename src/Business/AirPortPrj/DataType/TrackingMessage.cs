/*
 * Holds the tracking state a path follower reports: the next and stop point indices plus three
 * error flags, with IsError true when any flag is set. ErrorInfo turns the flags into text, and
 * ResetError clears them while keeping both indices. Clone, Equals, GetHashCode and ToString all
 * cover the same five settable values. ToJson and FromJson carry the object through
 * Newtonsoft.Json, with indented output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Norvilin.Robobase.Component.Business.AirPortPrj.DataType
{
    /// <summary>
    /// Wraps a single progress value so that it can travel on its own port, apart from
    /// TrackingMessage.
    /// </summary>
    public class TrackingProgress
    {
        public TrackingProgress(double progress)
        {
            Progress = progress;
        }

        public double Progress { get; set; }
    }

    [Serializable]
    public class TrackingMessage : ICloneable
    {
        /// <summary>
        /// Computed from the three flags, not stored. ToJson writes it and ErrorInfo as read-only
        /// values, and FromJson skips them because they have no setter.
        /// </summary>
        public bool IsError => IsOffPath || IsIntersectFindFailed || IsTrackPointFindFailed;

        public int NextPointIndex { get; set; }
        public int StopPointIndex { get; set; }

        public bool IsOffPath { get; set; }
        public bool IsIntersectFindFailed { get; set; }
        public bool IsTrackPointFindFailed { get; set; }

        /// <summary>
        /// Joins a text for each set flag in a fixed order: off path, then track point, then
        /// intersect. For example, IsOffPath plus IsIntersectFindFailed gives "Current Position Off
        /// Path, LightRayTracker IntersectFindFailed". With no flag set it returns the normal-state
        /// text.
        /// </summary>
        public string ErrorInfo
        {
            get
            {
                var builder = new List<string>();
                if (IsOffPath) builder.Add("Current Position Off Path");
                if (IsTrackPointFindFailed) builder.Add("Current TargetPath Not trackable");
                if (IsIntersectFindFailed) builder.Add("LightRayTracker IntersectFindFailed");
                if (builder.Any() == false) return "Tracking State Normal";
                return string.Join(", ", builder);
            }
        }

        public object Clone()
        {
            return new TrackingMessage
            {
                IsOffPath = IsOffPath,
                IsIntersectFindFailed = IsIntersectFindFailed,
                IsTrackPointFindFailed = IsTrackPointFindFailed,
                NextPointIndex = NextPointIndex,
                StopPointIndex = StopPointIndex,
            };
        }

        /// <summary>
        /// Clears only the flags, so NextPointIndex and StopPointIndex keep their values.
        /// </summary>
        public void ResetError()
        {
            IsOffPath = false;
            IsTrackPointFindFailed = false;
            IsIntersectFindFailed = false;
        }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }

        public static TrackingMessage FromJson(string json)
        {
            return JsonConvert.DeserializeObject<TrackingMessage>(json);
        }

        public override bool Equals(object obj)
        {
            // Requires the exact same runtime type, so an instance of a derived class never equals
            // a base instance. The derived IsError and ErrorInfo are not compared.
            if (obj == null || typeof(TrackingMessage) != obj.GetType()) return false;
            var another = (TrackingMessage)obj;
            if (IsOffPath != another.IsOffPath) return false;
            if (IsIntersectFindFailed != another.IsIntersectFindFailed) return false;
            if (IsTrackPointFindFailed != another.IsTrackPointFindFailed) return false;
            if (NextPointIndex != another.NextPointIndex) return false;
            if (StopPointIndex != another.StopPointIndex) return false;
            return true;
        }

        public override int GetHashCode()
        {
            // Overflow wraps here instead of throwing in a checked build. With all flags false and
            // both indices 0, each term adds 0, which gives 17 * 23^5 = 109417831.
            unchecked
            {
                var hash = 17;
                hash = hash * 23 + IsOffPath.GetHashCode();
                hash = hash * 23 + IsIntersectFindFailed.GetHashCode();
                hash = hash * 23 + IsTrackPointFindFailed.GetHashCode();
                hash = hash * 23 + NextPointIndex.GetHashCode();
                hash = hash * 23 + StopPointIndex.GetHashCode();
                return hash;
            }
        }

        public override string ToString()
        {
            return $"IsOffPath: {IsOffPath}, IsIntersectFindFailed: {IsIntersectFindFailed}, IsTrackPointFindFailed: {IsTrackPointFindFailed}, NextPointIndex: {NextPointIndex}, StopPointIndex: {StopPointIndex}";
        }
    }
}
