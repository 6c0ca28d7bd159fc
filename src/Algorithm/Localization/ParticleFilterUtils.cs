/*
 * Stateless helpers for a 2D particle filter over poses. Particles are seeded around a pose and
 * moved with an Ackermann or differential odometry model. They are then reweighted against an RTK
 * fix by blending old weight with a Gaussian tail score, filtered by a weight threshold, topped
 * back up by resampling, and reduced to a weighted mean pose. Every step returns a new list rather
 * than editing the input in place. The resampler assumes its input is sorted by descending weight,
 * as SortAndFilterParticles leaves it. The only shared state is one Random, guarded by a lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Norvilin.Robobase.Geometry;
using Norvilin.Robobase.Component.Coordinate.Tools;

using MathNet.Spatial.Euclidean;
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;
using Norvilin.Robobase.Component.Algorithm.PathTracker;

namespace Norvilin.Robobase.Component.Algorithm.Localization
{
    public static class ParticleFilterUtils
    {
        /// <summary>
        /// Shared by all callers of GetRandomParticle; System.Random is not thread-safe, hence the
        /// lock around its use.
        /// </summary>
        private static readonly Random _random = new Random();

        #region 初始化粒子

        /// <summary>
        /// Spreads particles around center using both a position and a heading spread, so headings
        /// cluster near center's direction.
        /// </summary>
        public static List<Particle2D> InitialParticles(Pose2D center, int number, double posSigma, double angleSigma, double weight)
        {
            List<Particle2D> result = new List<Particle2D>();
            for (int i = 0; i < number; i++)
            {
                Particle2D particle = Particle2D.GetRandomParticle(center, Convert.ToSingle(posSigma), Convert.ToSingle(angleSigma), weight);
                result.Add(particle);
            }
            return result;
        }



        /// <summary>
        /// Heading unknown: positions are Gaussian around center, but each heading is drawn
        /// uniformly from the full circle by the private GetRandomParticle.
        /// </summary>
        public static List<Particle2D> InitialParticles(Pose2D center, int number, double posSigma, double weight)
        {
            List<Particle2D> result = new List<Particle2D>();
            for (int i = 0; i < number; i++)
            {
                Particle2D particle = GetRandomParticle(center, Convert.ToSingle(posSigma), weight);
                result.Add(particle);
            }
            return result;
        }
        #endregion


        #region 运动更新

        /// <summary>
        /// Moves every particle by the same Ackermann command over deltaTime, with length passed to
        /// the odometry model; weights are carried over unchanged.
        /// </summary>
        public static List<Particle2D> MoveParticles(List<Particle2D> particles, RobotAckermanMotion movement, double length, double deltaTime)
        {
            return particles.Select(p => new Particle2D(OdometerUtils.AckermanMoveByOdometer(p.Pose, movement, length, deltaTime), p.Weight)).ToList();
        }

        public static List<Particle2D> MoveParticles(List<Particle2D> particles, RobotDifferenceMotion movement, double deltaTime)
        {
            return particles.Select(p => new Particle2D(OdometerUtils.DifferenceMoveByOdometer(p.Pose, movement, deltaTime), p.Weight)).ToList();
        }

        #endregion

        #region 权重更新

        /// <summary>
        /// Scores each particle by its distance to the RTK pose and blends that score with its
        /// previous weight.
        /// </summary>
        public static List<Particle2D> EvaluateParticleWeights(List<Particle2D> particles, Pose2D rtkPose, double posSigma, double memoryRate)
        {
            return particles.Select(p => {
                var dist = p.Pose.DistanceTo(rtkPose);
                // This equals 2 * (1 - Φ(d/σ)), the two-sided tail probability: d = 0 gives 1, and
                // d = σ gives 2 * (1 - 0.8413) ≈ 0.317, falling toward 0 as distance grows.
                var prob = 1 - (MathExtend.StandardGuassianCDF(dist / posSigma) - 0.5) * 2;
                // Exponential memory: with memoryRate 0.8, old weight 0.5 and prob 0.317, the new
                // weight is 0.4 + 0.2 * 0.317 ≈ 0.463; memoryRate 0 uses only the new score.
                var weight = p.Weight * memoryRate + (1 - memoryRate) * prob;
                return new Particle2D(p.Pose, weight);
            }).ToList();
        }

        /// <summary>
        /// Variant for an antenna mounted away from the particle's reference point: relativePose2D
        /// is the antenna offset in the vehicle frame.
        /// </summary>
        public static List<Particle2D> EvaluateParticleWeights(List<Particle2D> particles, Pose2D antennaPose, Pose2D relativePose2D, double posSigma, double memoryRate)
        {
            return particles.Select(p =>
            {
                // Places the antenna in the world as each particle would see it, so the score
                // compares like with like; the stored pose stays the vehicle pose.
                var antPose = CoordinateTransform2D.LocalToGlobal(p.Pose, relativePose2D);

                var dist = antPose.DistanceTo(antennaPose);
                var prob = 1 - (MathExtend.StandardGuassianCDF(dist / posSigma) - 0.5) * 2;
                var weight = p.Weight * memoryRate + (1 - memoryRate) * prob;
                return new Particle2D(p.Pose, weight);
            }).ToList();
        }

        #endregion

        #region 粒子筛选与重采样

        /// <summary>
        /// 对粒子进行筛选，保留低于指定的标准差上限的粒子
        /// </summary>
        /// <param name="particles"></param>
        /// <param name="thresholdSigma"></param>
        /// <returns></returns>
        public static List<Particle2D> SortAndFilterParticles(List<Particle2D> particles, double thresholdSigma)
        {
            // Sorting descending leaves the strongest particles first, which the resampler's early
            // break relies on. With thresholdSigma 2 the cut-off is 1 - Φ(2) ≈ 0.0228, so lower
            // weights are dropped.
            var sortedParticles = particles.OrderByDescending(p => p.Weight).ToList();
            //计算阈值概率
            var threshold = 1 - MathExtend.StandardGuassianCDF(thresholdSigma);
            //将概率最低的粒子滤除
            return sortedParticles.Where(p => p.Weight >= threshold).ToList();
        }

        /// <summary>
        /// 复制原有的粒子, 重采样至指定数量
        /// </summary>
        /// <param name="particles"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        /// 根据剩余粒子数量, 进行有放回的重采样到所需的数量
        /// 实现参照rust_amcl
        public static List<Particle2D> ResampleParticlesRustVersion(List<Particle2D> particles, int count, Pose2D rtkPose = null)
        {
            // The result holds the new particles first, followed by the surviving originals.
            List<Particle2D> resampledParticles = new List<Particle2D>();

            double weightSum = particles.Sum(p => p.Weight);

            // When residual reaches count, no new particles are made and only the originals,
            // possibly re-headed, are returned. An empty input returns an empty list.
            int residual = particles.Count; // 在filter后剩余的粒子数

            if (residual < count)
            {
                // The jitter shrinks as more particles survive. With 20 survivors out of 100,
                // randomRate is 0.8, giving spreads of 0.08 for position and 0.008 for angle.
                float randomRate = 1 - (float)residual / count;

                for (int i = 0; i < residual; ++i)
                {
                    Particle2D p = particles[i];

                    // 乘上一个放大系数
                    int number = (int)Math.Round(p.Weight / weightSum * (count - residual));

                    // Because input is sorted by descending weight, the first particle whose share
                    // rounds to zero ends the loop. Rounding means the total produced can differ
                    // from count - residual; for example, a weight share of 0.1 with 80 free slots
                    // gives 8 copies.
                    if (number <= 0) break; // 如果粒子权重过低, 相互乘的结果是又生出新的低权重的粒子, 要排除这个错误

                    for (int j = 0; j < number; ++j)
                    {

                        // With an RTK pose, offspring keep the parent position but take the RTK
                        // heading before jitter; otherwise they are spread around the parent pose.
                        Particle2D newParticle = Particle2D.GetRandomParticle(rtkPose == null ? p.Pose : new Pose2D(p.Pose.Position, rtkPose.Direction), (float)randomRate * 0.1f,(float)randomRate * 0.01f, p.Weight);

                        resampledParticles.Add(newParticle);

                    }
                }
            }

            // The originals are appended after the offspring; with an RTK pose each keeps its
            // position and weight but takes the RTK heading.
            if (rtkPose != null)
            {
                particles.Select(p => new Particle2D(new Pose2D(p.Pose.Position, rtkPose.Direction), p.Weight)).ToList().ForEach(p => resampledParticles.Add(p)); //首先保留原来的粒子个体防止粒子滤波的过度收敛
            }
            else
            {
                resampledParticles.AddRange(particles);
            }

            return resampledParticles;
        }

        #endregion

        /// <summary>
        /// Weights must sum to non-zero. Position is a weighted average; heading is a circular mean
        /// from averaged cos and sin. For example, equal weights at 170° and -170° give 180°, where
        /// a plain average would give 0°.
        /// </summary>
        public static Pose2D GetParticlesCenterGpt(List<Particle2D> particles)
        {
            var weightSum = particles.Sum(p => p.Weight);

            var avgX = particles.Sum(p => p.Pose.Position.X * p.Weight / weightSum);
            var avgY = particles.Sum(p => p.Pose.Position.Y * p.Weight / weightSum);
            var avgCos = particles.Sum(p => Math.Cos(p.Pose.Direction) * p.Weight / weightSum);
            var avgSin = particles.Sum(p => Math.Sin(p.Pose.Direction) * p.Weight / weightSum);
            return new Pose2D(avgX, avgY, Math.Atan2(avgSin, avgCos));
        }

        /// <summary>
        /// 根据均值和标准差，生成想要的粒子。
        /// </summary>
        /// <returns></returns>
        private static Particle2D GetRandomParticle(Pose2D center, float posSigma, double weight)
        {
            // Both axes use the same spread; MathExtend.NextGaussian draws around the given mean.
            var xpos = MathExtend.NextGaussian(center.Position.X, posSigma);
            var ypos = MathExtend.NextGaussian(center.Position.Y, posSigma);

            double randomAngle;
            lock (_random)
            {
                // Uniform heading in [-π, π), since NextDouble is in [0, 1).
                randomAngle = -Math.PI + _random.NextDouble() * (2 * Math.PI);
            }
            return new Particle2D(xpos, ypos, randomAngle, weight);
        }
    }
}
