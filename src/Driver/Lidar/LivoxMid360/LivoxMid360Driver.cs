/*
 * Parses raw packets from two input ports into point clouds and IMU frames. Both packet kinds
 * begin with a LivoxPointCloudFrameHeader. Only DataType 1 on the lidar port and 0 on the IMU port
 * are processed, and anything else is dropped. Device nanosecond timestamps become milliseconds
 * shifted by _startTime, an offset fixed from the first lidar packet, so both outputs share one
 * millisecond time base.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Driver.Lidar.DataType;
using MathNet.Spatial.Euclidean;

namespace Norvilin.Robobase.Component.Driver.Lidar.LivoxMid360;

[Serializable]
public class LivoxMid360Driver : BaseComponent
{
    public InputPort<Stamp<byte[]>> InputLidar = new InputPort<Stamp<byte[]>>();
    public InputPort<Stamp<byte[]>> InputImu = new InputPort<Stamp<byte[]>>();


    public OutputPort<Stamp<PointCloudFrame>> OutputPointCloud = new OutputPort<Stamp<PointCloudFrame>>();
    public OutputPort<Stamp<PointCloudFrame>> OutputCorrectionPointCloud = new OutputPort<Stamp<PointCloudFrame>>();
    public OutputPort<Stamp<ImuFrame>> OutputImu = new OutputPort<Stamp<ImuFrame>>();

    /// <summary>
    /// Set once from the first lidar-port packet, even one later dropped for its DataType; until
    /// then _startTime is 0 and IMU frames carry device time only.
    /// </summary>
    private bool _firstLidarFrame = true;
    
    /// <summary>
    /// Cached struct sizes: the header size is where payload begins and the point size is the
    /// stride between points.
    /// </summary>
    private int _pointSize = Marshal.SizeOf(typeof(LivoxPointCloud));
    private int _frameSize = Marshal.SizeOf(typeof(LivoxPointCloudFrameHeader));
    

    private long _startTime;
    

    public override async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        var lidarTask = InputLidar.WaitToReadAsync(cancellationToken);
        var imuTask = InputImu.WaitToReadAsync(cancellationToken);

        var task = await Task.WhenAny(lidarTask, imuTask);
        if (task == lidarTask)
        {
            var lidarBytes = await InputLidar.ReadAsync(cancellationToken);
            await ProcessLidarDataAsync(cancellationToken, lidarBytes);
        }
        else
        {
            var imuBytes = await InputImu.ReadAsync(cancellationToken);
            await ProcessImuDataAsync(cancellationToken, imuBytes);
        }
    }

    private async Task ProcessImuDataAsync(CancellationToken cancellationToken, Stamp<byte[]> imuBytes)
    {
        var frame = LivoxDataParser.ByteArrayToStruct<LivoxPointCloudFrameHeader>(imuBytes.Data);
        // Only DataType 0 is handled as IMU data here.
        if (frame.DataType != 0)
        {
            return;
        }

        // The IMU values follow the header.
        var imu = LivoxDataParser.ByteArrayToStruct<LivoxImu>(imuBytes.Data.AsSpan(_frameSize).ToArray());

        var imuFrame = new ImuFrame()
        {
            Timestamp = _startTime + (long)frame.Timestamp / NsToMs,
            Gyro = new Vector3D(imu.GyroX, imu.GyroY, imu.GyroZ),
            Acc = new Vector3D(imu.AccX, imu.AccY, imu.AccZ)
        };
        await OutputImu.WriteAsync(StampFactory.Make(imuFrame), cancellationToken);
    }

    private async Task ProcessLidarDataAsync(CancellationToken cancellationToken, Stamp<byte[]> lidarBytes)
    {
        var frame = LivoxDataParser.ByteArrayToStruct<LivoxPointCloudFrameHeader>(lidarBytes.Data);
        if (_firstLidarFrame)
        {
            // Offset equals wall-clock ms minus device ms, e.g. wall 1,000,500 ms with device
            // 500,000,000 ns (500 ms) gives 1,000,000.
            _startTime = Time.GetRealTimeInMilliSeconds() - (long)frame.Timestamp / NsToMs;
            _firstLidarFrame = false;
        }

        if (frame.DataType != 1) return;
        // Drops packets too short for DotNum points after the header; the long cast keeps the
        // product from overflowing int.
        if (lidarBytes.Data.Length < _frameSize + (long)frame.DotNum * _pointSize) return;
        var index = _frameSize;

        var pointCloud = new PointCloudFrame();
        pointCloud.Timestamp = _startTime + (long)frame.Timestamp / NsToMs;
        // The interval is in 0.1 us units; in whole ms it is 0 below 1 ms, so each point's offset
        // is taken from the raw interval.
        pointCloud.Interval = frame.TimeInterval / TenthUsToMs;
        for (int i = 0; i < frame.DotNum; i++)
        {
            var pointSpan = lidarBytes.Data.AsSpan(index, _pointSize);
            var pointData = pointSpan.ToArray();
            var point = LivoxDataParser.ByteArrayToStruct<LivoxPointCloud>(pointData);
            index += _pointSize;
            var livoxPoint = new LidarPoint()
            {
                Point = new Point3D(point.X / 1000.0, point.Y / 1000.0, point.Z / 1000.0),
                Intensity = point.Reflectivity,
                Timestamp = pointCloud.Timestamp + (long)i * frame.TimeInterval / TenthUsToMs
            };
            pointCloud.Points.Add(livoxPoint);
        }

        await OutputPointCloud.WriteAsync(StampFactory.Make(pointCloud), cancellationToken);
    }

    private const int NsToMs = 1000000;
    private const int TenthUsToMs = 10000;
}
