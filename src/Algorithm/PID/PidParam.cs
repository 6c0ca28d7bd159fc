/*
 * Value holder for the three PID gains; the double constructor narrows each gain to float, which
 * can lose precision.
 */
using System;

namespace Norvilin.Robobase.Component.Algorithm.PID
{
    public struct PidParam
    {
        public float Kp;
        public float Ki;
        public float Kd;

        public PidParam(float kp, float ki, float kd)
        {
            Kp = kp;
            Ki = ki;
            Kd = kd;
        }

        public PidParam(double kp, double ki, double kd)
        {
            Kp = Convert.ToSingle(kp);
            Ki = Convert.ToSingle(ki);
            Kd = Convert.ToSingle(kd);
        }
    }
}
