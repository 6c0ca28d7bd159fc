/*
 * Holds the tracking state that the controller publishes. IsError and ErrorInfo are computed from
 * the three failure flags and have no storage of their own. Reset prepares the message for a new
 * path. Equals compares Progress within a tolerance and all other members exactly.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace Norvilin.Robobase.Component.Business.HandCart
{
    [Serializable]
    public class HandcartTrackMessage
    {
        /// <summary>
        /// 路径名称
        /// </summary>
        public String PathName;

        /// <summary>
        /// 是否跟踪中
        /// </summary>
        public Boolean IsTracking;

        /// <summary>
        /// 是否到达终点
        /// </summary>
        public Boolean IsArrival;

        /// <summary>
        /// 进度
        /// </summary>
        public double Progress;

        /// <summary>
        /// 是否脱离路线
        /// </summary>
        public Boolean IsOffPath;

        /// <summary>
        /// 是否搜索相交点失败
        /// </summary>
        public Boolean IsIntersectFindFailed;

        /// <summary>
        /// 是否搜索跟踪点失败
        /// </summary>
        public Boolean IsTrackPointFindFailed;

        /// <summary>
        /// 是否错误
        /// </summary>
        public Boolean IsError
        {
            // Arrival and IsTracking do not count: a message with only IsArrival set still has
            // IsError false.
            get => IsOffPath || IsIntersectFindFailed || IsTrackPointFindFailed;
        }

        /// <summary>
        /// 错误类型文字
        /// </summary>
        public string ErrorInfo
        {
            get
            {
                // Texts are added in a fixed order: off path, track point, intersect. For example,
                // with off path and intersect set the result is "Current Position Off Path,
                // LightRayTracker IntersectFindFailed".
                var errors = new List<string>();                  //错误类型集合

                if (IsOffPath)
                {
                    errors.Add("Current Position Off Path");
                }

                if (IsTrackPointFindFailed)
                {
                    errors.Add("Current TargetPath Not trackable");
                }

                if (IsIntersectFindFailed)
                {
                    errors.Add("LightRayTracker IntersectFindFailed");
                }

                // With no failure flag set, a fixed normal-state text is returned instead of an
                // empty string.
                if (!errors.Any())
                {
                    return "Tracking State Normal";
                }
                return String.Join(", ", errors);
            }
        }

        /// <summary>
        /// 重置载具跟踪消息
        /// </summary>
        /// <param name="name"></param>
        public void Reset(string name)
        {
            PathName = name;
            // Reset also marks the message as tracking, so it is the only place in this type that
            // starts a session.
            IsTracking = true;
            IsArrival = false;
            Progress = 0.0;
            IsOffPath = false;
            IsIntersectFindFailed = false;
            IsTrackPointFindFailed = false;
        }

        public override string ToString()
        {
            // Progress is shown with two decimals, for example 0.456 appears as 0.46.
            return "PathName: " + PathName + ", "
                 + $"IsTracking: {IsTracking}, "
                 + $"IsArrival: {IsArrival}, "
                 + $"Progress: {Progress:0.00}, "
                 + $"IsError: {IsError}, "
                 + "ErrorInfo: " + ErrorInfo;
        }

        public override bool Equals(object obj)
        {
            var message2 = obj as HandcartTrackMessage;

            // Progress values differing by less than 0.000001 count as equal. IsError is compared
            // too, although it follows from the three flags.
            return message2 != null
                && PathName == message2.PathName
                && IsTracking == message2.IsTracking
                && IsArrival == message2.IsArrival
                && Math.Abs(Progress - message2.Progress) < 0.000001
                && IsError == message2.IsError
                && IsOffPath == message2.IsOffPath
                && IsIntersectFindFailed == message2.IsIntersectFindFailed
                && IsTrackPointFindFailed == message2.IsTrackPointFindFailed;
        }

        public override int GetHashCode()
        {
            // Members are combined with XOR, and a null PathName contributes 0.
            return (PathName?.GetHashCode() ?? 0)
                 ^ IsTracking.GetHashCode()
                 ^ IsArrival.GetHashCode()
                 ^ Progress.GetHashCode()
                 ^ IsError.GetHashCode()
                 ^ IsOffPath.GetHashCode()
                 ^ IsIntersectFindFailed.GetHashCode()
                 ^ IsTrackPointFindFailed.GetHashCode();
        }
    }
}
