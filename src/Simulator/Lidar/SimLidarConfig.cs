/*
 * Holds the lidar scan window and mounting settings that SimLidarRpcServer copies into its
 * composite. The double overload narrows each angle to float, so every stored value has float
 * precision.
 */
using System;

namespace Norvilin.Robobase.Component.Simulator.Lidar
{
    [Serializable]
    public class SimLidarConfig
    {
        public float StartRad;

        public float RangeRad;

        public float Rotation;

        /// <summary>
        /// Passed through unchanged to the encoder's Flip property.
        /// </summary>
        public bool Flip;

        public SimLidarConfig(float startRad, float rangeRad, float rotation, bool flip)
        {
            StartRad = startRad;
            RangeRad = rangeRad;
            Rotation = rotation;
            Flip = flip;
        }

        public SimLidarConfig(double startRad, double rangeRad, double rotation, bool flip)
        {
            StartRad = (float)startRad;
            RangeRad = (float)rangeRad;
            Rotation = (float)rotation;
            Flip = flip;
        }
    }
}
