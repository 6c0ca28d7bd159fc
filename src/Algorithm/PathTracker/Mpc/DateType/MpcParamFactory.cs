/*
 * Builds MpcParameter objects with a three-by-three Q and Qf and a two-by-two R and P. Make fills
 * fixed weights. MakeByWeight builds diagonal matrices from caller-supplied gains and doubles the
 * Q weights for Qf. Both methods first assign the matrices in an object initialiser and then size
 * COT, and in Make also Lambda, from the T value that the new object holds.
 */
using System.Linq;
using MathNet.Numerics.LinearAlgebra;

namespace Norvilin.Robobase.Component.Algorithm.PathTracker.Mpc.DateType
{
    public static class MpcParamFactory
    {
        public static MpcParameter Make()
        {
            // Q and Qf weigh the first two components at 100 each and leave the third at 0. P is a
            // 2×2 matrix of zeros, since a new double array starts zeroed.
            var parameter = new MpcParameter()
                            {
                                Q = Matrix<double>.Build.DenseOfArray(new double[,]
                                                                      {
                                                                          { 100, 0, 0 },
                                                                          { 0, 100, 0 },
                                                                          { 0, 0, 0 }
                                                                      }),
                                Qf = Matrix<double>.Build.DenseOfArray(new double[,]
                                                                       {
                                                                           { 100, 0, 0 },
                                                                           { 0, 100, 0 },
                                                                           { 0, 0, 0 }
                                                                       }),
                                R = Matrix<double>.Build.DenseOfArray(new double[,]
                                                                      {
                                                                          { 100, 0 },
                                                                          { 0, 100 }
                                                                      }),
                                P = Matrix<double>.Build.DenseOfArray(new double[2, 2])
                            };

            // DenseOfColumnArrays receives a single array here, so COT becomes one column with
            // parameter.T rows, each equal to 100.
            parameter.COT =
                Matrix<double>.Build.DenseOfColumnArrays(Enumerable.Range(0, parameter.T)
                                                                   .Select(i => 100.0)
                                                                   .ToArray());
            // Lambda has one entry of 1 for each of the T steps.
            parameter.Lambda = Enumerable.Range(0, parameter.T).Select(i => 1.0).ToArray();

            return parameter;
        }

        /// <summary>
        /// posK weighs the first two components and angleK the third. For example, posK 10 and
        /// angleK 2 give Q = diag(10, 10, 2) and Qf = diag(20, 20, 4). controlK fills R's diagonal,
        /// deltaControlK fills P's diagonal, and sigmaK fills every row of the COT column.
        /// </summary>
        public static MpcParameter MakeByWeight(double posK,
                                                double angleK,
                                                double controlK,
                                                double deltaControlK,
                                                double sigmaK)
        {
            var parameter = new MpcParameter()
                            {
                                Q = Matrix<double>.Build.DenseOfArray(new double[,]
                                                                      {
                                                                          { posK, 0, 0 },
                                                                          { 0, posK, 0 },
                                                                          { 0, 0, angleK }
                                                                      }),
                                Qf = Matrix<double>.Build.DenseOfArray(new double[,]
                                                                       {
                                                                           { posK * 2, 0, 0 },
                                                                           { 0, posK * 2, 0 },
                                                                           { 0, 0, angleK * 2 }
                                                                       }),
                                R = Matrix<double>.Build.DenseOfArray(new double[,]
                                                                      {
                                                                          { controlK, 0 },
                                                                          { 0, controlK }
                                                                      }),
                                P = Matrix<double>.Build.DenseOfArray(new double[,]
                                                                      {
                                                                          { deltaControlK, 0 },
                                                                          { 0, deltaControlK }
                                                                      })
                            };

            // As in Make, COT is a single column of parameter.T rows, here each equal to sigmaK.
            parameter.COT =
                Matrix<double>.Build.DenseOfColumnArrays(Enumerable.Range(0, parameter.T)
                                                                   .Select(i => sigmaK)
                                                                   .ToArray());
            // Unlike COT, Lambda has three entries of 100000 whatever T is.
            parameter.Lambda = Enumerable.Range(0, 3).Select(i => 100000.0).ToArray();

            return parameter;
        }
    }
}
