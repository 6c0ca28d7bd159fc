using System;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;

namespace Norvilin.Robobase.Component.Driver.WellanixChassis.Utils
{
    /// <summary>
    /// Wheel kinematics, with x and y giving each wheel's position relative to the robot center.
    /// </summary>
    public static class FDFSModel
    {
        /// <summary>
        /// Calculate the velocity and steering angle of a wheel.
        /// </summary>
        /// <param name="vCenter">Velocity of the robot.</param>
        /// <param name="wCenter">Angular velocity of the robot.</param>
        /// <param name="x">The x coordinate position of the wheel.</param>
        /// <param name="y">The y coordinate position of the wheel.</param>
        /// <returns>The linear velocity and steering angle of the wheel.</returns>
        public static (double v, double w) GetWheelMotion(double vCenter, double wCenter, double x, double y)
        {
            double vWheel;
            double sWheel;
            // When moving in reverse, the speed is negated and the steering angle is turned by PI.
            // This keeps the angle facing the direction of travel instead of flipping the wheel,
            // e.g. an angle of 0.1 becomes 0.1 + PI - 2PI ≈ -3.04.
            if (vCenter >= 0)
            {
                vWheel = Math.Sqrt((vCenter - wCenter * y) * (vCenter - wCenter * y) + wCenter * wCenter * x * x);
                sWheel = Math.Atan2(wCenter * x, (vCenter - wCenter * y));
            }
            else
            {
                vWheel = -Math.Sqrt((vCenter - wCenter * y) * (vCenter - wCenter * y) + wCenter * wCenter * x * x);
                sWheel = MathExtend.NormalizeRadian(Math.Atan2(wCenter * x, (vCenter - wCenter * y)) + Math.PI); // -PI~PI
            }

            return (vWheel, sWheel);
        }

        /// <summary>
        /// Calculate the robot velocity through its wheel data by Least squares method.
        /// </summary>
        public static (double v, double w) CalculateCenterMotion((double, double, double, double)[] wheelData)
        {
            int length = wheelData.Length;
            // Each wheel contributes two rows: vx = v - w·y and vy = w·x. The normal equations
            // need at least one wheel with x ≠ 0, otherwise the matrix is singular.
            var dataMat = DenseMatrix.OfArray(new double[2 * length, 2]);
            var vecLeft = new DenseVector(2 * length);
            for (var i = 0; i < length; i++)
            {
                var vWheel = wheelData[i].Item1;
                var sWheel = wheelData[i].Item2;
                var x = wheelData[i].Item3;
                var y = wheelData[i].Item4;

                dataMat[2 * i, 0] = 1;
                dataMat[2 * i, 1] = -y;
                vecLeft[2 * i] = vWheel * Math.Cos(sWheel);

                dataMat[2 * i + 1, 0] = 0;
                dataMat[2 * i + 1, 1] = x;
                vecLeft[2 * i + 1] = vWheel * Math.Sin(sWheel);
            }

            // Least squares is solved through AᵀA·r = Aᵀb, which gives r = (v, w).
            var dataMatTran = dataMat.TransposeThisAndMultiply(dataMat);
            var dataVec = dataMat.TransposeThisAndMultiply(vecLeft);
            Vector<double> res = dataMatTran.Solve(dataVec);

            return (res[0], res[1]);
        }
    }
}
