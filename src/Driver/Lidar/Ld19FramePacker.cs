/*
 * Collects decoded LD19 packets into full-turn frames. Each packet's angular span is added to
 * _sumAngle. All its points go into the raw buffers, and those inside the sector go into the frame
 * buffers. Once the sum passes 2π, the component emits the optional raw data, the filtered polar
 * points and those points moved into the car frame, then clears everything. The lidar pose comes
 * from LocalX/LocalY, is overridden by user data stored under OriginName, and can be replaced
 * through InputLidarOrigin. A replacement is saved and restarts accumulation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Coordinate.DataType;
using Norvilin.Robobase.Component.Coordinate.Tools;
using Norvilin.Robobase.Component.Driver.Lidar.DataType;
using Norvilin.Robobase.Component.Driver.Lidar.Tools;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Driver.Lidar
{
    [Serializable]
    public class Ld19FramePacker : BaseComponent
    {
        //上一帧原始数据
        private readonly List<PolarPoint> _framePoints = new List<PolarPoint>();

        /// <summary>
        /// Intensities kept parallel to _framePoints: index i of each list describes the same
        /// point.
        /// </summary>
        private readonly List<double> _pointIntensities = new List<double>();
        /// <summary>
        /// Every point of the current turn regardless of sector, with _rawIntensities in parallel.
        /// Used only for OutputRawData.
        /// </summary>
        private readonly List<PolarPoint> _rawPoints = new List<PolarPoint>();
        private readonly List<double> _rawIntensities = new List<double>();
        
        //计算出来的雷达速度
        private double _currentSpeed;

        /// <summary>
        /// Default level passed to Ld19Utils.FilterPoints; the optional IntensityLevel property
        /// replaces it.
        /// </summary>
        private double _intensityLevel = 220;

        /// <summary>
        /// Pose of the lidar in the car frame. The properties give only x and y, with heading 0.
        /// </summary>
        private Pose2D _ldOrigin;

        private bool _outputRawData = true;
        private double _rangeRad;
        private string _originName;
        /// <summary>
        /// Counts the times the origin was published at the start of ExecuteAsync. It stops after
        /// 3.
        /// </summary>
        private int _originSendCount;
        private double _startRad;

        /// <summary>
        /// Sum of the absolute angular spans of the packets since the last reset. A frame is
        /// emitted once it exceeds 2π.
        /// </summary>
        private double _sumAngle;

        public InputPort<Stamp<Pose2D>> InputLidarOrigin = new InputPort<Stamp<Pose2D>>();
        public InputPort<Stamp<Ld19Message>> InputLdMsg = new InputPort<Stamp<Ld19Message>>();
        public OutputPort<Stamp<PolarPoint[]>> OutputPolarPoints = new OutputPort<Stamp<PolarPoint[]>>();

        public OutputPort<Stamp<Pose2D[]>> OutputLidarPointInCarAxis = new OutputPort<Stamp<Pose2D[]>>();
        public OutputPort<Stamp<Pose2D>> OutputLidarOrigin = new OutputPort<Stamp<Pose2D>>();

        public OutputPort<Stamp<(PolarPoint[] points, double[] intensities)>> OutputRawData =
            new OutputPort<Stamp<(PolarPoint[] points, double[] intensities)>>();

        public Ld19FramePacker()
        {
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Properties,
                PropertyName = "StartRad",
                PropertyType = typeof(double),
                Required = true
            });
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Properties,
                PropertyName = "RangeRad",
                PropertyType = typeof(double),
                Required = true
            });
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Properties,
                PropertyName = "OriginName",
                PropertyType = typeof(string),
                Required = true
            });
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Properties,
                PropertyName = "LocalX",
                PropertyType = typeof(double),
                Required = false
            });
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Properties,
                PropertyName = "LocalY",
                PropertyType = typeof(double),
                Required = false
            });
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Properties,
                PropertyName = "IntensityLevel",
                PropertyType = typeof(double),
                Required = false
            });
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Properties,
                PropertyName = "OutputRawData",
                PropertyType = typeof(bool),
                Required = false
            });
        }

        protected override void OnEnable()
        {
            _startRad = (double) GetProperty("StartRad");
            _rangeRad = (double) GetProperty("RangeRad");
            _originName = (string) GetProperty("OriginName");
            var intensityLevel = GetProperty("IntensityLevel");
            if (intensityLevel != null)
            {
                _intensityLevel = (double) intensityLevel;
            }

            var outputRawData = GetProperty("OutputRawData");
            if (outputRawData != null)
            {
                _outputRawData = (bool) outputRawData;
            }

            var localX = GetProperty("LocalX");
            var localY = GetProperty("LocalY");
            if (localX != null && localY != null)
            {
                _ldOrigin = new Pose2D((double) localX, (double) localY, 0);
            }
            else
            {
                _ldOrigin = new Pose2D(0, 0, 0);
            }

            // A stored value takes priority over LocalX/LocalY. If none is stored, the property
            // pose (or 0,0,0) is saved under OriginName, so later enables load it instead.
            var lidarOrigin = (Pose2D) UserDataManager.Instance.UserData.GetUserData(_originName);
            if (lidarOrigin != null)
            {
                _ldOrigin = lidarOrigin;
            }
            else
            {
                TestKit.Logger.Trace($"设置默认的雷达位置:{_ldOrigin}");
                UserDataManager.Instance.UserData.SetUserData(_originName, _ldOrigin);
                UserDataManager.Instance.UserData.SaveUserData();
            }
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            // The first three calls publish the current origin before waiting for input, whether
            // or not an origin ever arrives.
            if (_originSendCount < 3)
            {
                await OutputLidarOrigin.WriteAsync(StampFactory.Make(_ldOrigin), token);
                _originSendCount++;
            }

            var recOriginTask = InputLidarOrigin.WaitToReadAsync(token);
            var recMsgTask = InputLdMsg.WaitToReadAsync(token);
            // Waiting does not consume; only the port that finished first is read in this call.
            var taskFinish = await Task.WhenAny(recOriginTask, recMsgTask);
            if (taskFinish == recOriginTask)
            {
                var lidarOrigin = await InputLidarOrigin.ReadAsync(token);
                _ldOrigin = lidarOrigin.Data;
                UserDataManager.Instance.UserData.SetUserData(_originName, _ldOrigin);
                UserDataManager.Instance.UserData.SaveUserData();
                TestKit.Logger.Trace($"收到雷达原点，保存到用户数据中:{_ldOrigin}");
                await OutputLidarOrigin.WriteAsync(StampFactory.Make(_ldOrigin), token);
                // Discards the partly built frame, so the next frame holds only points gathered
                // after the origin change.
                ResetData();
            }
            else if (taskFinish == recMsgTask)
            {
                var ldMsgStamp = await InputLdMsg.ReadAsync(token);
                var ldMsg = ldMsgStamp.Data;
                // The span is added for every packet, even those entirely outside the sector, so
                // frame timing follows full turns and not the sector size.
                _sumAngle += Math.Abs(MathExtend.AngleDifference(ldMsg.EndAngle, ldMsg.StartAngle));

                var startAngleValid = MathExtend.IsAngleInRange(_startRad, _rangeRad, ldMsg.StartAngle);
                var endAngleValid = MathExtend.IsAngleInRange(_startRad, _rangeRad, ldMsg.EndAngle);
                var intensities = ldMsg.LdPointsRaw.Select(p => p.intensity).ToList();
                var points = ldMsg.GetPolarPoints();
                
                _rawPoints.AddRange(points);
                _rawIntensities.AddRange(intensities);
                // Both ends in the sector: the whole packet is kept. One end in: points are kept
                // one by one by their own theta. Neither end in: nothing goes to the frame
                // buffers, though the points stay in the raw buffers.
                if (startAngleValid && endAngleValid)
                {
                    _pointIntensities.AddRange(intensities);
                    _framePoints.AddRange(points);
                    // The speed used for filtering is that of the last packet that added to the
                    // frame.
                    _currentSpeed = ldMsg.Angular;
                }
                else if (startAngleValid || endAngleValid)
                {
                    var angleValidPoints = points.Select((p, i) => new {Point = p, Index = i})
                        .Where(x => MathExtend.IsAngleInRange(_startRad, _rangeRad, x.Point.Theta)).ToList();
                    _framePoints.AddRange(angleValidPoints.Select(item => item.Point));
                    _pointIntensities.AddRange(angleValidPoints.Select(item => intensities[item.Index]));
                    _currentSpeed = ldMsg.Angular;
                }

                // The check runs after the packet is added, so the packet that crosses 2π belongs
                // to the frame being emitted.
                if (_sumAngle > Math.PI * 2)
                {
                    if (_outputRawData)
                    {
                        await OutputRawData.WriteAsync(StampFactory.Make((_rawPoints.ToArray(), _rawIntensities.ToArray())), token);
                    }
                    // Filtering uses the frame points, their matching intensities, the last speed
                    // and the intensity level.
                    var afterFilter = Ld19Utils.FilterPoints(_framePoints.ToArray(), _pointIntensities.ToArray(), _currentSpeed, _intensityLevel);
                    await OutputPolarPoints.WriteAsync(StampFactory.Make(afterFilter), token);
                    var globalPoints = afterFilter.Select(p =>
                    {
                        // Each point becomes a pose at its Cartesian position, with heading equal
                        // to its bearing, before being mapped through _ldOrigin.
                        var local = new Pose2D(p.ToCartesian(), p.Theta);
                        //将雷达点从雷达坐标系转换到车的坐标系
                        return CoordinateTransform2D.LocalToGlobal(_ldOrigin, local);
                    }).ToArray();

                    await OutputLidarPointInCarAxis.WriteAsync(StampFactory.Make(globalPoints), token);
                    // The sum restarts at 0, so any span beyond 2π is not carried into the next
                    // frame.
                    ResetData();
                }
            }
        }

        /// <summary>
        /// Clears all four buffers and the angle sum. Called after each emitted frame and after an
        /// origin change.
        /// </summary>
        private void ResetData()
        {
            _framePoints.Clear();
            _pointIntensities.Clear();
            _rawPoints.Clear();
            _rawIntensities.Clear();
            _sumAngle = 0;
        }
    }
}
