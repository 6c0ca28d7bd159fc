/*
 * Converts separate GPGGA position and GNHDT heading streams into planar poses relative to a WGS84
 * reference, pairing each heading with the latest pending position. A GPGGA message becomes a
 * pending RtkPose2D without heading. The next GNHDT writes its yaw into that pending pose,
 * publishes it with HasDirection set and clears it. If a second GPGGA arrives while one is still
 * pending, the new position is published at once without heading. The DiffYaw property, read when
 * the component is enabled, offsets every published heading.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Geometry;
using Norvilin.Robobase.Component.Driver.Rtk.DataType;
using Norvilin.Robobase.Component.Driver.Rtk;
using Norvilin.Robobase.Component.Coordinate.Tools;

namespace Norvilin.Robobase.Component.Driver.Rtk
{
    /// <summary>
    /// Planar pose plus the GPGGA fix quality and a flag telling whether Direction has been filled
    /// from a heading message.
    /// </summary>
    [Serializable]
    public class RtkPose2D
    {
        public Pose2D Pose;
        public bool HasDirection;
        public int FixQuality;

        public override string ToString()
        {
            return $"Pose: {Pose}, HasDirection: {HasDirection}, FixQuality: {FixQuality}";
        }

        public override bool Equals(object obj)
        {
            // Requires the exact same runtime type, so a subclass instance never equals a base
            // instance.
            if (ReferenceEquals(obj, null) || GetType() != obj.GetType()) return false;
            var rp = (RtkPose2D)obj;
            return Pose.Equals(rp.Pose) &&
                   HasDirection == rp.HasDirection &&
                   FixQuality == rp.FixQuality;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Combines the same three fields that Equals compares, so equal objects hash
                // alike.
                int result = 17;
                result = result * 31 + Pose.GetHashCode();
                result = result * 31 + HasDirection.GetHashCode();
                result = result * 31 + FixQuality.GetHashCode();
                return result;
            }
        }
    }

    [Serializable]
    public class NmeaToPose2D : BaseComponent
    {
        public InputPort<Stamp<Wgs84>> InputWgs84Refer = new InputPort<Stamp<Wgs84>>();
        public InputPort<Stamp<Gpgga>> InputGpgga = new InputPort<Stamp<Gpgga>>();
        public InputPort<Stamp<Gnhdt>> InputGnths = new InputPort<Stamp<Gnhdt>>();

        public OutputPort<Stamp<Pose2D>> OutputPose2D = new OutputPort<Stamp<Pose2D>>();
        public OutputPort<Stamp<Pose2D>> OutputPosition = new OutputPort<Stamp<Pose2D>>();
        public OutputPort<Stamp<RtkPose2D>> OutputRtkPose2D = new OutputPort<Stamp<RtkPose2D>>();
        public OutputPort<Stamp<Trigger>> OutputWgs84RefPushTrigger = new OutputPort<Stamp<Trigger>>();

        private Wgs84 _refer;
        private Task _delayTimerTask;
        private RtkPose2D _lastRtkPose2D;
        private double _diffYaw;

        private CancellationTokenSource _delayCancelToken;


        public NmeaToPose2D()
        {
            Constraints.Add(new Constraint() { Type = ConstraintType.Forbidden, PropertyName = "DiffYaw", PropertyType = typeof(double), Required = true });
        }

        protected override void OnEnable()
        {
            // Unboxing cast: the property must hold a double, otherwise this throws before the
            // component runs.
            _diffYaw =  (double)GetProperty("DiffYaw");

        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var recWgs84Task = InputWgs84Refer.WaitToReadAsync(token);
            var recGpggaTask = InputGpgga.WaitToReadAsync(token);
            var recGnthsTask = InputGnths.WaitToReadAsync(token);

            var task = await Task.WhenAny(new List<Task>()
            {
                recWgs84Task,
                recGpggaTask,
                recGnthsTask
            });

            // A cancelled or faulted wait ends the run without reading any port.
            if (task.Status != TaskStatus.RanToCompletion) return;

            if (ReferenceEquals(task, recWgs84Task))
            {
                var wgs84RefValue = await InputWgs84Refer.ReadAsync(token);
                this._refer = wgs84RefValue.Data;
            }
            else if (ReferenceEquals(task, recGnthsTask))
            {
                var st = await InputGnths.ReadAsync(token);
                // A heading with no pending position is read and discarded.
                if (_lastRtkPose2D == null)
                {
                    return;
                }

                // Yaw is the negated heading in radians plus DiffYaw, e.g. 90 degrees with DiffYaw
                // 0.1 gives -1.5708 + 0.1 = -1.4708.
                _lastRtkPose2D.Pose.Direction = -st.Data.Direction * (Math.PI / 180.0) + _diffYaw;
                _lastRtkPose2D.HasDirection = true;
                
                await OutputRtkPose2D.WriteAsync(StampFactory.Make(_lastRtkPose2D), token);
                await OutputPose2D.WriteAsync(StampFactory.Make(_lastRtkPose2D.Pose), token);

                
                // With the pending pose cleared, the next GPGGA is only stored, not published as
                // position-only.
                _lastRtkPose2D = default;
            }
            else if (ReferenceEquals(task, recGpggaTask))
            {
                var rep = await InputGpgga.ReadAsync(token);
                if (_refer == null)
                {
                    TestKit.Logger.Trace($"收到Gpgga，但是没有Refer");
                    await OutputWgs84RefPushTrigger.WriteAsync(StampFactory.Make(new Trigger()), token);
                    return;
                }

                var enu = CoordinateConverter.Wgs84ToEnu(rep.Data.GetWgs84(), _refer);
                // Heading starts at 0 with HasDirection false until a GNHDT fills it.
                var currentRtkPose2D = new RtkPose2D()
                {
                    Pose = new Pose2D(enu.N, -enu.E, 0),
                    FixQuality = rep.Data.FixQuality,
                    HasDirection = false
                };
                // A non-null pending pose means no heading came since the previous GPGGA, so the
                // current position is published right away without heading. The first GPGGA after
                // a heading, or after start-up, is only stored.
                if (_lastRtkPose2D != null)
                {
                    await OutputRtkPose2D.WriteAsync(StampFactory.Make(currentRtkPose2D), token);
                    await OutputPosition.WriteAsync(StampFactory.Make(currentRtkPose2D.Pose), token);
                }

                _lastRtkPose2D = currentRtkPose2D;//最新的数据先保存着，等待下一次Gnths到来，把_lastRtkPose2D下一次收到Gnths时，修改成true再发出来
            }
        }
    }
}
