/*
 * Converts a local pose path with key points into WGS84 coordinates and yaw angles. The reference
 * point starts from the required Refer property on enable and is replaced whenever InputRtkRefer
 * delivers a new one. Each call handles either such an update or one path, never both. Every pose
 * is converted against whichever reference is current when the path is read, and the key indices
 * pass through unchanged.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Algorithm.PathRecordAndLoad.DataType;
using Norvilin.Robobase.Component.Coordinate.Tools;
using Norvilin.Robobase.Component.Driver.Rtk.DataType;

namespace Norvilin.Robobase.Component.Algorithm.PathRecordAndLoad
{
    [Serializable]
    public class PathPoseToWgs84Converter : BaseComponent
    {
        public InputPort<Stamp<PathKeyPoints>> InputPathKey = new InputPort<Stamp<PathKeyPoints>>();
        public InputPort<Stamp<Wgs84>> InputRtkRefer = new InputPort<Stamp<Wgs84>>();

        public OutputPort<Stamp<Wgs84PathKey>> OutputWgs84PathKey = new OutputPort<Stamp<Wgs84PathKey>>();

        /// <summary>
        /// Shared between calls, so a reference received after a path only affects paths read
        /// later.
        /// </summary>
        private Wgs84 _refer;

        public PathPoseToWgs84Converter()
        {
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Range,
                PropertyName = "Refer",
                PropertyType = typeof(Wgs84),
                Required = true
            });
        }

        protected override void OnEnable()
        {
            _refer = (Wgs84) GetProperty("Refer");
        }

        public override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            var recReferTask = InputRtkRefer.WaitToReadAsync(cancellationToken);
            var recPathTask = InputPathKey.WaitToReadAsync(cancellationToken);

            Task task = await Task.WhenAny(recPathTask, recReferTask);
            if (task == recReferTask)
            {
                var referStamp = await InputRtkRefer.ReadAsync(cancellationToken);
                _refer = referStamp.Data;
            }
            else if (task == recPathTask)
            {
                // Poses map to ENU and yaw as Pose2DToEnuYawConvertor does (east = -Y, north = X,
                // yaw = -heading), then to WGS84 against the current reference.
                var pathKey = (await InputPathKey.ReadAsync(cancellationToken)).Data;
                // Example: a pose at X = 2, Y = 3 becomes east -3, north 2, up 0 before
                // conversion, and a direction of π/2 becomes yaw -π/2. Height is always zero
                // relative to the reference.
                var path = pathKey.Path.Select(p => CoordinateConverter.EnuToWgs84(new Enu(-p.Position.Y, p.Position.X, 0), _refer)).ToArray();
                var yaw = pathKey.Path.Select(p => -p.Direction).ToArray();
                await OutputWgs84PathKey.WriteAsync(StampFactory.Make(new Wgs84PathKey(path, yaw, pathKey.KeyIndex)), cancellationToken);
            }
        }
    }
}
