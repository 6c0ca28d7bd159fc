/*
 * Holds the four front and rear lidar flags, derives one combined status from them and renders
 * them as multi-line text.
 */
using System;

namespace Norvilin.Robobase.Component.Algorithm.LidarDetection
{
    [Serializable]
    public class LidarDetectReport
    {
        public bool IsNormal
        {
            // True only when all four emergency and warning flags are false. Any single set flag
            // makes the report abnormal.
            get { return !IsFrontLidarEmergency && !IsRearLidarEmergency && !IsFrontLidarWarning && !IsRearLidarWarning; }
        }

        public bool IsFrontLidarEmergency { get; set; }
        public bool IsRearLidarEmergency { get; set; }
        public bool IsFrontLidarWarning { get; set; }
        public bool IsRearLidarWarning { get; set; }
        
        public override string ToString()
        {
            // Puts IsNormal first and then each flag on its own line.
            return $"Lidar Detect Report: " +
                   $"\nIs Normal: {IsNormal}"+
                   $"\nFront Lidar Emergency: {IsFrontLidarEmergency}"+
                   $"\nRear Lidar Emergency: {IsRearLidarEmergency}"+
                   $"\nFront Lidar Warning: {IsFrontLidarWarning}"+
                   $"\nRear Lidar Warning: {IsRearLidarWarning}";
        }
    }
}
