/*
 * Regroups incoming points into LD19 messages. Each call waits for either a pose array or a polar
 * array and appends it to that input's own buffer. While twelve or more points are buffered, it
 * emits one Ld19Message built from the oldest twelve, stamped with the input's BornTime, and
 * leftovers wait for the next call. StartRad and RangeRad are required properties read in
 * OnEnable, and polar groups outside that range are sent as placeholder points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Coordinate.DataType;
using Norvilin.Robobase.Component.Driver.Lidar.DataType;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Driver.Lidar;

[Serializable]
public class Ld19FrameUnpacker : BaseComponent
{
    private double _startRad;

    public Ld19FrameUnpacker()
    {
        Constraints.Add(new Constraint
                        {
                            Type = ConstraintType.Required,
                            PropertyName = "StartRad",
                            PropertyType = typeof(double),
                            Required = true
                        });
                            
        Constraints.Add(new Constraint
                        {
                            Type = ConstraintType.Required,
                            PropertyName = "RangeRad",
                            PropertyType = typeof(double),
                            Required = true
                        });
    }

    public InputPort<Stamp<PolarPoint[]>> InputPolarArray = new InputPort<Stamp<PolarPoint[]>>();
    public InputPort<Stamp<Pose2D[]>> InputPoseArray = new InputPort<Stamp<Pose2D[]>>();


    public OutputPort<Stamp<Ld19Message>> OutputLdMsg = new OutputPort<Stamp<Ld19Message>>();
    private List<PolarPoint> _framePolar = new List<PolarPoint>();
    private List<Pose2D> _framePoses = new List<Pose2D>();
    /// <summary>
    /// Fixed rotation value and per-point intensity (230 for all twelve) put into every generated
    /// message.
    /// </summary>
    private double _angular = 40.68362486398782;
    private double[] _fixedIntensity = Enumerable.Repeat(230.0, 12).ToArray();
    private double _rangeRad = 2 * Math.PI;

    /// <summary>
    /// Both properties are declared required in the constructor; unboxing throws if either does not
    /// hold a double.
    /// </summary>
    protected override void OnEnable()
    {
        _startRad = (double)GetProperty("StartRad");
        _rangeRad = (double)GetProperty("RangeRad");
    }

    public override async Task ExecuteAsync(CancellationToken token)
    {
        var recPoseTask = InputPoseArray.WaitToReadAsync(token);
        var recPolarTask = InputPolarArray.WaitToReadAsync(token);
        // Whichever port has data first decides the single branch that runs; the other wait is
        // dropped and recreated on the next call.
        var task = await Task.WhenAny(recPoseTask, recPolarTask);
        uint captureTimeMs;
        if (task == recPoseTask)
        {
            var pointsStamp = await InputPoseArray.ReadAsync(token);
            _framePoses.AddRange(pointsStamp.Data);
            // The message capture time is BornTime truncated to uint, while the output stamp keeps
            // the full BornTime.
            captureTimeMs = (uint)pointsStamp.BornTime;
            // Drains every complete group, removing the twelve only after the write, e.g. 30
            // buffered points give two messages and leave 6.
            while (_framePoses.Count >= 12)
            {
                var msg = Ld19MessageFactory.FromPose2D(_framePoses.Take(12).ToArray(), _fixedIntensity, _angular, captureTimeMs);
                var stamp = new Stamp<Ld19Message>
                            {
                                Data = msg,
                                BornTime = pointsStamp.BornTime
                            };
                await OutputLdMsg.WriteAsync(stamp, token);
                _framePoses.RemoveRange(0, 12);
            }
        }

        if (task == recPolarTask)
        {
            var pointsStamp = await InputPolarArray.ReadAsync(token);
            _framePolar.AddRange(pointsStamp.Data);
            captureTimeMs = (uint)pointsStamp.BornTime;
            while (_framePolar.Count >= 12)
            {
                var polarPoints = _framePolar.Take(12).ToArray();
                // Only the first point decides whether the whole group of twelve is in range.
                var inRange = MathExtend.IsAngleInRange(_startRad, _rangeRad, polarPoints[0].Theta);
                Ld19Message msg = null;
                if (!inRange)
                {
                    // Out-of-range groups keep their angles but get radius 0.1 and intensity 50 on
                    // every point.
                    var polars = polarPoints.Select(p => new PolarPoint(0.1, p.Theta)).ToArray();
                    var intensities = Enumerable.Repeat(50.0, 12).ToArray();
                    msg = Ld19MessageFactory.FromPolar(polars, intensities, _angular, captureTimeMs);
                }
                else
                {
                    msg = Ld19MessageFactory.FromPolar(polarPoints, _fixedIntensity, _angular, captureTimeMs);
                }

                var stamp = new Stamp<Ld19Message>
                            {
                                Data = msg,
                                BornTime = pointsStamp.BornTime
                            };
                await OutputLdMsg.WriteAsync(stamp, token);
                _framePolar.RemoveRange(0, 12);
            }
        }
    }
}
