/*
 * Holds one IMU sample: a timestamp plus gyroscope and accelerometer vectors, printable on one
 * line.
 */
using MathNet.Spatial.Euclidean;

namespace Norvilin.Robobase.Component.Driver.Lidar.DataType;

public class ImuFrame
{
    public long Timestamp;
    public Vector3D Gyro;
    public Vector3D Acc;

    public override string ToString()
    {
        return $"Timestamp: {Timestamp}, Gyro: {Gyro}, Acc: {Acc}";
    }
}
