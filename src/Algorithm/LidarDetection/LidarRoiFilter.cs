/*
 * Keeps only the lidar points that fall inside at least one configured region of interest.
 * OnEnable reads the regions once from the required roiArray property. Each ExecuteAsync then
 * filters one point array and writes the surviving points in their original order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase;
using Norvilin.Robobase.Component.Algorithm.LidarDetection.DataType;
using Norvilin.Robobase.Component.Algorithm.LidarDetection.Tools.Analytical;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Algorithm.LidarDetection
{
    [Serializable]
    public class LidarRoiFilter : BaseComponent
    {
        public InputPort<Stamp<Norvilin.Robobase.Geometry.Pose2D[]>> InputLidarPoints = new InputPort<Stamp<Geometry.Pose2D[]>>();
        public OutputPort<Stamp<Norvilin.Robobase.Geometry.Pose2D[]>> OutputFilteredPoints = new OutputPort<Stamp<Geometry.Pose2D[]>>();
        
        /// <summary>
        /// Each region is tested through its Vertices as a convex polygon.
        /// </summary>
        private LidarRoi[] _roiArray;

        public LidarRoiFilter()
        {
            this.Constraints.Add(new Constraint() { Type = ConstraintType.Property, PropertyName = "roiArray", PropertyType = typeof(LidarRoi[]), Required = true });
        }

        protected override void OnEnable()
        {
            this._roiArray = (LidarRoi[])GetProperty("roiArray");
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var data = await InputLidarPoints.ReadAsync(token);
            var points = data.Data;
            List<Geometry.Pose2D> filteredPoints = new List<Pose2D>();
            
            
            foreach (var point in points)
            {
                
                // Any stops at the first region that contains the point, so overlapping regions
                // never add a point twice, and an empty region array drops every point. The value
                // 0.001 is the same third argument that CollisionDetector passes to
                // IsPointInConvexHull.
                if (_roiArray.Any(roi => ConvexHull.IsPointInConvexHull(point,roi.Vertices,0.001)))
                {
                    
                    filteredPoints.Add(point);
                }
            }
            
            // An empty result is still written, as an empty array.
            await OutputFilteredPoints.WriteAsync(StampFactory.Make(filteredPoints.ToArray()),token);
        }
    }
}
