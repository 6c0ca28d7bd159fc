/*
 * Plain data holders for pan-tilt camera requests: a motion pair and a three-angle target that the
 * encoder turns into command bytes, plus an empty center type.
 */
using System;

namespace Norvilin.Robobase.Component.Driver.PantilCamera
{
    [Serializable]
    public class PantilCameraCenter
    {
    }

    [Serializable]
    public class PantilCameraMotion
    {
        /// <summary>
        /// The encoder passes these to SetSpeedCommand, which clamps each one to [-1, 1] as a speed
        /// ratio.
        /// </summary>
        public double Heading;
        public double Pitch;
        
        public override string ToString()
        {
            return $"Motion: Heading-${Heading}, Pitch-${Pitch}";
        }

        public PantilCameraMotion(){}

        public PantilCameraMotion(double heading, double pitch)
        {
            Heading = heading;
            Pitch = pitch;
        }
    }

    [Serializable]
    public class PantilCameraTarget
    {
        public double Heading;
        public double Roll;
        public double Pitch;
        public PantilCameraTarget(){}

        public PantilCameraTarget(double heading, double roll, double pitch)
        {
            Heading = heading;
            Roll = roll;
            Pitch = pitch;
        }
    }
}
