/*
 * Fuses Ackermann chassis motion with RTK pose fixes in a particle filter, and publishes both the
 * estimated pose and the particle set. Each ExecuteAsync call waits on the motion, parameter and
 * RTK ports and handles the one message that completes first. Parameters are stored. RTK fixes
 * reweight, prune and resample the particles held in _particles. Motion messages move the
 * particles and publish the result. Motion is ignored until a parameter message and an RTK fix
 * have both arrived, and OnEnable must run first so that the settings and the initial particle
 * list exist.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;
using Norvilin.Robobase.Geometry;
using Norvilin.Robobase.Component.Driver.Rtk.DataType;
using Norvilin.Robobase.GeometryExtension;

namespace Norvilin.Robobase.Component.Algorithm.Localization {
    [Serializable]
    public class AckermanParticleFilter : BaseComponent {
        public InputPort<Stamp<RobotAckermanMotion>> InputAckermanMotion =
            new InputPort<Stamp<RobotAckermanMotion>>();

        public InputPort<Stamp<RobotAckermanParameters>> InputAckermanParameters =
            new InputPort<Stamp<RobotAckermanParameters>>();

        public InputPort<Stamp<Pose2D>> InputRtkPose2D = new InputPort<Stamp<Pose2D>>();

        public OutputPort<Stamp<Particle2D[]>> OutputParticles = new OutputPort<Stamp<Particle2D[]>>();
        public OutputPort<Stamp<Pose2D>> OutputPose = new OutputPort<Stamp<Pose2D>>();

        /// <summary>
        /// 权重历史记忆系数
        /// <para>1：保留最初的权重并累积</para>
        /// <para>0：完全使用最好的权重</para>
        /// </summary>
        private double _memoryRate = 0.5;

        /// <summary>
        /// Heading spread in radians, used with _odomPosSigma when particles are created: 10
        /// degrees gives about 0.1745 rad.
        /// </summary>
        private double _odomAngleSigma = Math.PI / 180 * 10;

        private double _odomPosSigma = 0.2f;

        /// <summary>
        /// Spread used when weighting particles against an RTK pose; like every setting here, the
        /// initializer only holds until OnEnable overwrites it from the component properties.
        /// </summary>
        private double _rtkPosSigma = 0.1f / 2;

        /// <summary>
        /// Passed to SortAndFilterParticles after each RTK weighting; if no particle is kept, the
        /// set is rebuilt around the fix.
        /// </summary>
        private double _thresholdSigma = 3f / 2;

        /// <summary>
        /// Weight given to particles rebuilt around an RTK fix, in place of the 0 used for the set
        /// created in OnEnable.
        /// </summary>
        private const double InitWeight = 0.5;

        private int _particleCount = 100;

        /// <summary>
        /// Current particle set, replaced by a new list at each move, weighting, filtering or
        /// resampling step; null until OnEnable runs.
        /// </summary>
        private List<Particle2D> _particles;

        /// <summary>
        /// Gate for motion updates: cleared in OnEnable and set by the first RTK message, so
        /// particles only move after they have been tied to a fix.
        /// </summary>
        private bool _isGetRtkPose;

        /// <summary>
        /// Latest chassis parameters; motion is ignored while this is null. OnEnable does not clear
        /// it, so a value survives a re-enable.
        /// </summary>
        private RobotAckermanParameters _ackermanParameters;

        /// <summary>
        /// Clock time in milliseconds of the last motion message that passed the parameter and RTK
        /// guards. It is updated before the timeout check, so a dropped message still restarts the
        /// interval.
        /// </summary>
        private long _lastFeedbackTime;

        #region 构造函数

        /// <summary>
        /// Registers six required properties; each name must match a GetProperty key in OnEnable,
        /// as a double for the sigmas and the memory rate and an int for the particle count.
        /// </summary>
        public AckermanParticleFilter() {
            Constraints.Add(new Constraint {
                Type = ConstraintType.Property,
                PropertyName = "RtkPosSigma",
                PropertyType = typeof(double),
                Required = true
            });
            Constraints.Add(new Constraint {
                Type = ConstraintType.Property,
                PropertyName = "OdomPosSigma",
                PropertyType = typeof(double),
                Required = true
            });
            Constraints.Add(new Constraint {
                Type = ConstraintType.Property,
                PropertyName = "OdomAngleSigma",
                PropertyType = typeof(double),
                Required = true
            });
            Constraints.Add(new Constraint {
                Type = ConstraintType.Property,
                PropertyName = "ThresholdSigma",
                PropertyType = typeof(double),
                Required = true
            });
            Constraints.Add(new Constraint {
                Type = ConstraintType.Property,
                PropertyName = "MemoryRate",
                PropertyType = typeof(double),
                Required = true
            });
            Constraints.Add(new Constraint {
                Type = ConstraintType.Property,
                PropertyName = "ParticleNum",
                PropertyType = typeof(int),
                Required = true
            });
        }

        #endregion

        /// <summary>
        /// Loads the settings and starts from _particleCount particles around Pose2D.Zero with
        /// weight 0, clearing the RTK flag so that motion waits for a fresh fix.
        /// </summary>
        protected override void OnEnable() {
            _rtkPosSigma = (double) GetProperty("RtkPosSigma");
            _odomPosSigma = (double) GetProperty("OdomPosSigma");
            _odomAngleSigma = (double) GetProperty("OdomAngleSigma");
            _thresholdSigma = (double) GetProperty("ThresholdSigma");
            _memoryRate = (double) GetProperty("MemoryRate");
            _particleCount = (int) GetProperty("ParticleNum");

            _particles = ParticleFilterUtils.InitialParticles(
                Pose2D.Zero,
                _particleCount, _odomPosSigma, _odomAngleSigma, 0);
            _isGetRtkPose = false;
        }

        public override async Task ExecuteAsync(CancellationToken token) {
            var readAckermanTask = InputAckermanMotion.WaitToReadAsync(token);
            var readAckermanParamTask = InputAckermanParameters.WaitToReadAsync(token);
            var readRtkTask = InputRtkPose2D.WaitToReadAsync(token);
            
            // When several waits are already complete, WhenAny reports the first of them in array
            // order, so the array goes through Shuffle instead of always listing the motion port
            // first.
            var arr = new[] {readAckermanTask, readAckermanParamTask, readRtkTask};
            arr.Shuffle();
            var completeTask = await Task.WhenAny(arr);

            // Each call consumes a single message, from whichever port completed.
            if (completeTask == readAckermanParamTask) {
                var result = await InputAckermanParameters.ReadAsync(token);
                _ackermanParameters = result.Data;
            }

            if (completeTask == readAckermanTask) {
                // The message is read before the guards, so motion that arrives before the
                // parameters or the first fix is consumed and dropped rather than left on the
                // port.
                var result = await InputAckermanMotion.ReadAsync(token);

                if (_ackermanParameters == null) {
                    return;
                }

                if (!_isGetRtkPose) {
                    return;
                }

                // Milliseconds since the previous accepted motion, converted to seconds: a 1500 ms
                // gap gives 1.5.
                double deltaTime = (Time.GetTimeInMilliSeconds() - _lastFeedbackTime) / 1000d;
                _lastFeedbackTime = Time.GetTimeInMilliSeconds();

                // 回调超时，丢弃数据，此时时序出错需要对产生的位姿进行数据滤波
                if (deltaTime > 200)
                    return;

                // Moves the particles by the motion over deltaTime, using the parameters'
                // RobotLength.
                _particles = ParticleFilterUtils.MoveParticles(
                    _particles,
                    result.Data, _ackermanParameters.RobotLength, deltaTime);

                // The estimate and a copied array of the particles are published after each
                // accepted motion step; RTK steps publish nothing.
                Pose2D est = ParticleFilterUtils.GetParticlesCenterGpt(_particles);
                await OutputPose.WriteAsync(StampFactory.Make(est), token);
                await OutputParticles.WriteAsync(StampFactory.Make(_particles.ToArray()), token);
            }
            else if (completeTask == readRtkTask) {
                var result = await InputRtkPose2D.ReadAsync(token);
                Pose2D rtkPose = result.Data;

                // Set before weighting, so the next motion message is allowed to move the
                // particles.
                _isGetRtkPose = true;

                // Weighting comes first, then filtering with _thresholdSigma, then a rebuild or a
                // resample; resampling works on the filtered list.
                _particles = ParticleFilterUtils.EvaluateParticleWeights(
                    _particles, rtkPose, _rtkPosSigma, _memoryRate);
                _particles = ParticleFilterUtils.SortAndFilterParticles(
                    _particles, _thresholdSigma);

                // An empty list means no particle was kept, so a fresh set of _particleCount
                // particles is spread around the fix with InitWeight; otherwise the survivors are
                // resampled with _particleCount and the fix.
                if (_particles.Count == 0) {
                    _particles = ParticleFilterUtils.InitialParticles(
                        rtkPose,
                        _particleCount, _odomPosSigma, _odomAngleSigma, InitWeight);
                }
                else {
                    _particles = ParticleFilterUtils.ResampleParticlesRustVersion(
                        _particles, _particleCount, rtkPose);
                }
            }
        }
    }
}
