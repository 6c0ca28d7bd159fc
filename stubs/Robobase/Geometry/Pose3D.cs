// Part of the stand-in of the Robobase host geometry: a spatial pose (position in metres, angles in radians).
namespace Norvilin.Robobase.Geometry
{
    [Serializable]
    public class Pose3D
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public double Roll { get; set; }
        public double Pitch { get; set; }
        public double Yaw { get; set; }

        public Pose3D()
        {
        }

        public Pose3D(double x, double y, double z, double roll, double pitch, double yaw)
        {
            X = x;
            Y = y;
            Z = z;
            Roll = roll;
            Pitch = pitch;
            Yaw = yaw;
        }

        public override string ToString() => $"X:{X}, Y:{Y}, Z:{Z}, Roll:{Roll}, Pitch:{Pitch}, Yaw:{Yaw}";
    }
}
