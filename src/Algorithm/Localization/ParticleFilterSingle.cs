/*
 * Estimates a 2D robot pose with a particle filter that is moved by Ackermann odometry and
 * corrected by RTK fixes, and it publishes both the estimated pose and the particle set. Each
 * ExecuteAsync call waits on all three input ports and serves exactly one message. Chassis
 * parameters are stored, an odometry step moves the particles and outputs their weighted mean, and
 * an RTK fix reweights, prunes and refills the particles. The particle list, the stored parameters
 * and the fix flag persist between calls. OnEnable must run first because it loads the properties
 * and seeds the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase;
using Norvilin.Robobase.Component.Algorithm.PathTracker;
using Norvilin.Robobase.Component.Coordinate.Tools;
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;
using Norvilin.Robobase.Component.Driver.Rtk;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Algorithm.Localization
{
    [Serializable]
    public class ParticleFilterSingle : BaseComponent
    {
        /// <summary>
        /// The three inputs drive the filter. Particles and the pose are written only after an
        /// odometry step, not after an RTK update.
        /// </summary>
        public InputPort<Stamp<RobotAckermanMotion>> InputCurMotion = new InputPort<Stamp<RobotAckermanMotion>>();
        public InputPort<Stamp<RobotAckermanParameters>> InputAckermanParameters = new InputPort<Stamp<RobotAckermanParameters>>();
        public InputPort<Stamp<RtkPose2D>> InputRtkPose2D = new InputPort<Stamp<RtkPose2D>>();
        public OutputPort<Stamp<Particle2D[]>> OutputParticles = new OutputPort<Stamp<Particle2D[]>>();
        public OutputPort<Stamp<Pose2D>> OutputCurPose2D = new OutputPort<Stamp<Pose2D>>();

        /// <summary>
        /// Every property below is marked required. OnEnable unboxes each one with a direct cast,
        /// so each value must be stored as exactly the listed type: a boxed int under a double
        /// property would throw InvalidCastException.
        /// </summary>
        public ParticleFilterSingle()
        {
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Property,
                PropertyName = "RtkPosSigma",
                PropertyType = typeof(double),
                Required = true
            });

            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Property,
                PropertyName = "OdomPosSigma",
                PropertyType = typeof(double),
                Required = true
            });

            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Property,
                PropertyName = "OdomAngleSigma",
                PropertyType = typeof(double),
                Required = true
            });

            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Property,
                PropertyName = "ThresholdSigma",
                PropertyType = typeof(double),
                Required = true
            });

            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Property,
                PropertyName = "MemoryRate",
                PropertyType = typeof(double),
                Required = true
            });

            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Property,
                PropertyName = "ParticleNum",
                PropertyType = typeof(int),
                Required = true
            });

            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Property,
                PropertyName = "AntennaRelativePoseX",
                PropertyType = typeof(double),
                Required = true
            });

            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Property,
                PropertyName = "AntennaRelativePoseY",
                PropertyType = typeof(double),
                Required = true
            });

            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Property,
                PropertyName = "AntennaRelativePoseTheta",
                PropertyType = typeof(double),
                Required = true
            });
        }

        /// <summary>
        /// Pose of the RTK antenna in the robot frame. Each particle pose is mapped through it
        /// before being compared with a fix.
        /// </summary>
        private Pose2D _antennaRelativePose;

        /// <summary>
        /// 单Rtk坐标测量误差
        /// </summary>
        private double _rtkPosSigma = 0.05f;

        /// <summary>
        /// 里程计坐标测量误差
        /// </summary>
        private double _odomPosSigma = 0.2f;

        /// <summary>
        /// 里程计朝向角测量误差
        /// </summary>
        private double _odomAngleSigma = 0.17453292519943295;

        /// <summary>
        /// 阈值西格玛（以这个为下限，保留剩余的粒子）
        /// </summary>
        private double _thresholdSigma = 1.5f;

        /// <summary>
        /// 记忆保留率
        /// </summary>
        private double _memoryRate = 0.5f;

        /// <summary>
        /// 粒子个数
        /// </summary>
        private int _particleCount = 100;

        /// <summary>
        /// 初始化粒子砝码权重
        /// </summary>
        private const double InitWeight = 0.5;

        /// <summary>
        /// Used only by the private GetRandomParticle to draw headings. Being static, it is shared
        /// by every instance of the component.
        /// </summary>
        private static readonly Random _random = new Random();

        /// <summary>
        /// 模块使能响应
        /// </summary>
        protected override void OnEnable()
        {
            // These reads replace the field defaults above, so the defaults only matter before the
            // first enable.
            _rtkPosSigma = (double)GetProperty("RtkPosSigma");
            _odomPosSigma = (double)GetProperty("OdomPosSigma");
            _odomAngleSigma = (double)GetProperty("OdomAngleSigma");
            _thresholdSigma = (double)GetProperty("ThresholdSigma");
            _memoryRate = (double)GetProperty("MemoryRate");
            _particleCount = (int)GetProperty("ParticleNum");

            var x = (double)GetProperty("AntennaRelativePoseX");
            var y = (double)GetProperty("AntennaRelativePoseY");
            var t = (double)GetProperty("AntennaRelativePoseTheta");
            _antennaRelativePose = new Pose2D(x, y, t);

            // Seeds the filter around the origin with weight 0 and random headings. On the first
            // RTK update the prior weight therefore contributes nothing, and each weight becomes
            // (1 - memory rate) times the fit.
            _particles = InitialParticles(center: Pose2D.Zero, _particleCount, _odomPosSigma, 0);
            _isGetRtkPose = false;
        }

        /// <summary>
        /// Set by either fix path. It is cleared when the component is enabled.
        /// </summary>
        private bool _isGetRtkPose = false;
        private RobotAckermanParameters _ackermanParameters;

        /// <summary>
        /// Replaced as a whole by each step rather than edited in place. After an RTK update it is
        /// sorted by descending weight.
        /// </summary>
        private List<Particle2D> _particles;

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var readOdomTask = InputCurMotion.WaitToReadAsync(token);
            var readAckermanParamTask = InputAckermanParameters.WaitToReadAsync(token);
            var readRtkTask = InputRtkPose2D.WaitToReadAsync(token);
            // When several waits are already complete, Task.WhenAny returns the earliest one in
            // this array. The array order therefore decides which port is served first.
            var tasks = new Task[] { readOdomTask, readAckermanParamTask, readRtkTask };
            tasks.Shuffle();

            // Only one branch below runs per call. The remaining ports are served by later calls.
            var completeTask = await Task.WhenAny(tasks);
            if (completeTask == readAckermanParamTask)
            {
                var data = await InputAckermanParameters.ReadAsync(token);
                _ackermanParameters = data.Data;
            }

            if (completeTask == readOdomTask)  //进入里程计处理流程
            {
                // The message is read before the guards. Odometry that arrives before parameters
                // or a first fix is consumed and dropped, not queued.
                var data = await InputCurMotion.ReadAsync(token);
                if (_ackermanParameters == null)
                    return;

                //没收到RTK结果前，不计算里程计
                if (!_isGetRtkPose)
                {
                    return;
                }

                // The time step is fixed at 0.05 here rather than taken from the message stamp.
                _particles = MoveParticles(_particles, data.Data, _ackermanParameters.RobotLength, 0.05f);

                // Computed from the moved particles, whose weights are still those set by the last
                // RTK update.
                var estimate = GetParticlesCenterGpt(_particles);
                await OutputCurPose2D.WriteAsync(StampFactory.Make(estimate), token);
                await OutputParticles.WriteAsync(StampFactory.Make(_particles.ToArray()), token);
            }
            else if (completeTask == readRtkTask)   //进入RTK处理流程
            {
                var data = await InputRtkPose2D.ReadAsync(token);
                // Only fixes that carry a direction and report FixQuality 4 take the directional
                // path. Every other fix is used as position only.
                if (data.Data.HasDirection && data.Data.FixQuality == 4)   //使用带方向的RTK数据
                    await ApplyDifferenceRtkPoseAsync(data.Data.Pose);
                else
                {
                    Console.WriteLine("Single Rtk Pose");
                    await ApplySingleRtkPoseAsync(data.Data.Pose);
                }
            }
        }

        /// <summary>
        /// 应用一个无单向的RTK观测（单向误差为正方形）
        /// </summary>
        /// <param name="rtkPose"></param>
        public async Task ApplySingleRtkPoseAsync(Pose2D rtkPose)
        {
            // Setting the flag first enables odometry from the next call onward, even if every
            // particle is pruned below.
            _isGetRtkPose = true;

            _particles = EvaluateParticleWeights(_particles, rtkPose, _antennaRelativePose, _rtkPosSigma);
            _particles = SortAndFilterParticles(_particles, _thresholdSigma);
            // If no particle clears the threshold, the cloud is rebuilt around the antenna fix
            // with a weight of 0.5. Headings are uniform random because this overload takes no
            // angle sigma.
            if (_particles.Count == 0)  //所有粒子被滤掉了，重新生成
            {
                _particles = InitialParticles(rtkPose, _particleCount, _odomPosSigma, InitWeight);
            }
            else
            {
                _particles = ResampleParticlesRustVersion(_particles, _particleCount);
            }
        }

        /// <summary>
        /// 应用一个带角度的RTK观测
        /// </summary>
        /// <param name="rtkPose"></param>
        public async Task ApplyDifferenceRtkPoseAsync(Pose2D rtkPose)
        {
            // Same weighting and pruning as the single path. It differs only in how the list is
            // rebuilt and refilled, where the measured direction is used.
            _isGetRtkPose = true;

            _particles = EvaluateParticleWeights(_particles, rtkPose, _antennaRelativePose, _rtkPosSigma);
            _particles = SortAndFilterParticles(_particles, _thresholdSigma);
            if (_particles.Count == 0)  //所有粒子被滤掉了，重新生成
            {
                // Rebuilt with an angle sigma so headings are drawn around the fix direction
                // rather than uniformly.
                _particles = InitialParticles(rtkPose, _particleCount, _odomPosSigma, _odomAngleSigma, InitWeight);
            }
            else
            {
                // Passing the fix replaces the heading of every surviving and new particle with
                // the measured direction, while keeping their positions.
                _particles = ResampleParticlesRustVersion(_particles, _particleCount, rtkPose);
            }
        }

        /// <summary>
        /// 初始化粒子，方向是随机值
        /// </summary>
        /// <param name="center"> RTK定位的结果，当做粒子群的中心 </param>
        /// <param name="number"> 产生的例子数目 </param>
        /// <param name="posSigma"> 设置粒子分布的标准差 </param>
        /// <param name="angleSigma"> 角度误差正态分布标准差 </param>
        /// <param name="weight"></param>
        public List<Particle2D> InitialParticles(Pose2D center, int number, double posSigma, double angleSigma, double weight)
        {
            var list = new List<Particle2D>();
            for (int i = 0; i < number; i++)
            {
                // Each particle is drawn independently around the center, and all of them start
                // with the same weight.
                var part = Particle2D.GetRandomParticle(center, Convert.ToSingle(posSigma), Convert.ToSingle(angleSigma), weight);
                list.Add(part);
            }

            return list;
        }

        /// <summary>
        /// 初始化粒子，方向是随机值
        /// </summary>
        /// <param name="center"> RTK定位的结果，当做粒子群的中心 </param>
        /// <param name="number"> 产生的例子数目 </param>
        /// <param name="posSigma"> 设置粒子分布的标准差 </param>
        /// <param name="weight"></param>
        public List<Particle2D> InitialParticles(Pose2D center, int number, double posSigma, double weight)
        {
            var list = new List<Particle2D>();

            for (int i = 0; i < number; i++)
            {
                // Uses the private helper, so only positions are spread while each heading is
                // uniform over the full circle.
                var part = GetRandomParticle(center, Convert.ToSingle(posSigma), weight);
                list.Add(part);
            }

            return list;
        }

        public List<Particle2D> MoveParticles(List<Particle2D> particles, RobotAckermanMotion movement, double length, double deltaTime)
        {
            // Each particle is moved by the same motion and keeps its weight. The result is a new
            // list of new particles.
            return particles.Select(p => new Particle2D(OdometerUtils.AckermanMoveByOdometer(p.Pose, movement, length, deltaTime),
                p.Weight)).ToList();
        }

        public List<Particle2D> EvaluateParticleWeights(List<Particle2D> particles, Pose2D antennaPose, Pose2D relativePose2D, double posSigma)
        {
            return particles.Select(p =>
            {
                // Distance between the fix and where the antenna would be if the robot stood at
                // this particle.
                var distance = CoordinateTransform2D.LocalToGlobal(p.Pose, relativePose2D).DistanceTo(antennaPose);
                // Two-sided tail probability of the distance in sigma units: 1 at zero distance,
                // falling toward 0. For example, distance 0.05 with sigma 0.05 gives 1 - (0.8413 -
                // 0.5) * 2 ≈ 0.317.
                var possibility = 1 - (MathExtend.StandardGuassianCDF(distance / posSigma) - 0.5) * 2;
                // Blends the old weight with the new fit by MemoryRate. With rate 0.5, old weight
                // 0.5 and fit 0.317, this gives 0.25 + 0.159 ≈ 0.409.
                var memoryWeight = p.Weight * _memoryRate + (1 - _memoryRate) * possibility;
                return new Particle2D(p.Pose, memoryWeight);
            }).ToList();
        }

        public List<Particle2D> SortAndFilterParticles(List<Particle2D> particles, double thresholdSigma)
        {
            // The descending order is relied on by the resampler, which stops at the first
            // particle that earns no children.
            var sortParticles = particles.OrderByDescending(p => p.Weight).ToList();
            // The cut is the upper-tail probability at ThresholdSigma. For 1.5 this is 1 - 0.9332
            // ≈ 0.067, so weights below that are dropped.
            var threshold = 1 - MathExtend.StandardGuassianCDF(thresholdSigma);
            return sortParticles.Where(p => p.Weight >= threshold).ToList();
        }

        /// <summary>
        /// 重采样新粒子
        /// </summary>
        /// <param name="count"> 采样数量 </param>
        /// <param name="rtkPose"> 用于替换掉方向 </param>
        public List<Particle2D> ResampleParticlesRustVersion(List<Particle2D> particles, int count, Pose2D rtkPose = null)
        {
            var resampledParticles = new List<Particle2D>();

            // Every survivor's weight is at least the pruning threshold, so with a positive
            // threshold this sum is positive.
            var sum = particles.Sum(p => p.Weight);
            var curNum = particles.Count;
            // Children are added only when pruning left fewer than count particles. Otherwise the
            // survivors are returned unchanged apart from any heading replacement.
            if (curNum < count)
            {
                //噪声的减小根据已有粒子数决定
                float wArc = 1 - (float)curNum / count;
                // 添加随机粒子。
                for (var i = 0; i < curNum; i++)
                {
                    // Noise shrinks as more survivors remain. With 40 of 100 left, the noise scale
                    // is 0.6, giving a position sigma of 0.06 and an angle sigma of 0.006.
                    var p = particles[i];
                    //产生的粒子数和权重相关。
                    int new_genes_count = (int)Math.Round(p.Weight / sum * (count - curNum));
                    // A particle gets round(weight share × missing count) children; for example,
                    // share 0.1 with 60 missing gives 6. Later particles weigh no more because the
                    // list is sorted, so the loop stops at the first zero. Rounding means the
                    // final total need not equal count.
                    if (new_genes_count <= 0)
                        break;
                    //根据每个粒子重要性产生新粒子
                    for (var j = 0; j < new_genes_count; j++)
                    {
                        // Children inherit the parent's weight and are centered on its pose. On
                        // the directional path the heading is taken from the fix.
                        var part = Particle2D.GetRandomParticle(rtkPose == null ? p.Pose :
                            new Pose2D(p.Pose.Position, rtkPose.Direction), wArc * 0.1F, wArc * 0.01F, p.Weight);
                        resampledParticles.Add(part);
                    }
                }
            }

            // Survivors are appended after the new children, so the list holds both.
            if (rtkPose != null)
                particles.Select(p => new Particle2D(new Pose2D(p.Pose.Position, rtkPose.Direction), p.Weight)).ToList().ForEach(p => { resampledParticles.Add(p); });
            else
                resampledParticles.AddRange(particles);
            return resampledParticles;
        }

        public Pose2D GetParticlesCenterGpt(List<Particle2D> particles)
        {
            // Position is the weight-normalised mean. This divides by the total weight, so the
            // weights must not sum to zero.
            var sum = particles.Sum(p => p.Weight);
            var posX = particles.Sum(p => p.Pose.Position.X * p.Weight / sum);
            var posY = particles.Sum(p => p.Pose.Position.Y * p.Weight / sum);

            // Headings are averaged as unit vectors so that wrap-around is handled. Two equal
            // weights at 170° and -170° give 180°, not the 0° a plain average would give.
            var sumCos = particles.Sum(p => Math.Cos(p.Pose.Direction) * p.Weight / sum);
            var sumSin = particles.Sum(p => Math.Sin(p.Pose.Direction) * p.Weight / sum);

            var direction = Math.Atan2(sumSin, sumCos);

            return new Pose2D(posX, posY, direction);
        }

        /// <summary>
        /// 虚拟粒子，用于对粒子补充
        /// </summary>
        /// <param name="center">该粒子用RTK测得width</param>
        /// <param name="posSigma"></param>
        /// <param name="weight"></param>
        private Particle2D GetRandomParticle(Pose2D center, float posSigma, double weight)
        {
            var x = MathExtend.NextGaussian(center.Position.X, posSigma);
            var y = MathExtend.NextGaussian(center.Position.Y, posSigma);
            var rand = _random;
            // Draws a uniform heading in [-π, π), independent of the center's direction.
            var direction = -Math.PI + rand.NextDouble() * 2 * Math.PI;

            return new Particle2D(x, y, direction, weight);
        }
    }
}
