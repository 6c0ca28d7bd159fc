/*
 * Holds one lidar point cloud: a frame Timestamp and Interval, plus a list of LidarPoint. Each
 * point carries a 3D position, a byte intensity and its own timestamp. ToString writes the frame
 * header followed by one point per line.
 */
using System.Collections.Generic;
using System.Linq;
using MathNet.Spatial.Euclidean;

namespace Norvilin.Robobase.Component.Driver.Lidar.DataType
{
    public class PointCloudFrame
    {
        public long Timestamp;
        
        public long Interval;
        
        /// <summary>
        /// The readonly modifier fixes only the list reference. Points can still be added to or
        /// cleared from it.
        /// </summary>
        public readonly List<LidarPoint> Points = new List<LidarPoint>();
        
        public override string ToString()
        {
            var points = string.Join("\n", Points.Select(p => p.ToString()));
            return $"Timestamp: {Timestamp}, Interval: {Interval}, Points:\n{points}";
        }
    }
    
    public class LidarPoint
    {
        public Point3D Point;
        
        /// <summary>
        /// This is a byte, so intensity is limited to 0–255, unlike the double intensity in
        /// LdPoint.
        /// </summary>
        public byte Intensity;
        
        public long Timestamp;

        public override string ToString()
        {
            return $"Point: {Point}, Intensity: {Intensity}, Timestamp: {Timestamp}";
        }
    }
    
}
