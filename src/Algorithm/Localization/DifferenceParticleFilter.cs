/*
 * Fuses differential-drive motion with RTK fixes in a particle filter, and publishes both the
 * estimated pose and the particles. Each ExecuteAsync call waits on three ports and handles only
 * the message that completes first. Motion moves _particles and publishes. A full RTK pose
 * reweights the particles directly, and an RTK position reweights them through the antenna offset.
 * Both RTK branches follow the same steps: weigh, filter, then rebuild or resample, and both set
 * the flag that lets motion through. Each branch that runs to its end calls CleanCache on the port
 * it read. OnEnable must run before the first call.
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
    public class DifferenceParticleFilter : BaseComponent {
        public InputPort<Stamp<RobotDifferenceMotion>> InputDifferenceMotion =
            new InputPort<Stamp<RobotDifferenceMotion>>();

        public InputPort<Stamp<Pose2D>> InputRtkPose2D = new InputPort<Stamp<Pose2D>>();
        public InputPort<Stamp<Pose2D>> InputRtkPosition = new InputPort<Stamp<Pose2D>>();

        public OutputPort<Stamp<Particle2D[]>> OutputParticles = new OutputPort<Stamp<Particle2D[]>>();
        public OutputPort<Stamp<Pose2D>> OutputPose = new OutputPort<Stamp<Pose2D>>();

        /// <summary>
        /// 权重历史记忆系数
        /// <para>1：保留最初的权重并累积</para>
        /// <para>0：完全使用最好的权重</para>
        /// </summary>
        private double _memoryRate = 0.5;

        /// <summary>
        /// Heading spread in radians for the full-pose rebuild and for the set made in OnEnable: 10
        /// degrees gives about 0.1745 rad.
        /// </summary>
        private double _odomAngleSigma = Math.PI / 180 * 10;

        /// <summary>
        /// Position spread for particles created in OnEnable or rebuilt after filtering removed
        /// them all; both InitialParticles overloads take it.
        /// </summary>
        private double _odomPosSigma = 0.2f;

        /// <summary>
        /// Spread for both RTK weighting overloads; OnEnable replaces this and the other
        /// initializers from the component properties.
        /// </summary>
        private double _rtkPosSigma = 0.1f / 2;

        private double _thresholdSigma = 3f / 2;

        private const double InitWeight = 0.5;

        private int _particleCount = 100;

        /// <summary>
        /// Current particle set, replaced by a new list at every step; null until OnEnable runs.
        /// </summary>
        private List<Particle2D> _particles;

        /// <summary>
        /// Set by either kind of RTK message; motion is ignored while it is false.
        /// </summary>
        private bool _isGetRtkPose;

        /// <summary>
        /// Milliseconds of the last motion message that passed the RTK guard; 0 means there has
        /// been none yet, and that first message only records the time.
        /// </summary>
        private long _lastFeedbackTime;
        
        /// <summary>
        /// Antenna pose in the chassis frame, passed to the weighting overload for position-only
        /// fixes; it is not a property, so only a code change alters it.
        /// </summary>
        private Pose2D _antennaInChassis = new Pose2D(0.20, 0.17, 0);

        #region 构造函数

        /// <summary>
        /// Registers six required properties whose names must match the GetProperty keys in
        /// OnEnable and whose types must match the casts there.
        /// </summary>
        public DifferenceParticleFilter() {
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
        /// Loads the settings and starts from particles around Pose2D.Zero with weight 0.
        /// _lastFeedbackTime is not reset here, so after a re-enable the first motion step is
        /// measured from the last one before it.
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
            var readDifferenceTask = InputDifferenceMotion.WaitToReadAsync(token);
            var readRtkTask = InputRtkPose2D.WaitToReadAsync(token);
            var readPositionTask = InputRtkPosition.WaitToReadAsync(token);

            // WhenAny reports the earliest ready task in array order, so the order is passed
            // through Shuffle before the wait.
            var arr = new[] {readDifferenceTask, readRtkTask,readPositionTask};
            arr.Shuffle();
            var completeTask = await Task.WhenAny(arr);

            if (completeTask == readDifferenceTask) {
                // Read before the guards, so motion that arrives before any fix is consumed and
                // dropped.
                var result = await InputDifferenceMotion.ReadAsync(token);

                if (!_isGetRtkPose) {
                    return;
                }

                // Seeds the clock on the first motion after a fix, so the first interval is not
                // measured from 0; that message moves nothing.
                if (_lastFeedbackTime == 0) {
                    _lastFeedbackTime = Time.GetTimeInMilliSeconds();
                    return;
                }
                
                // Milliseconds converted to seconds: readings of 10000 and then 10250 give 0.25.
                double deltaTime = (Time.GetTimeInMilliSeconds() - _lastFeedbackTime) / 1000d;
                _lastFeedbackTime = Time.GetTimeInMilliSeconds();

                // 回调超时，丢弃数据，此时时序出错需要对产生的位姿进行数据滤波
                if (deltaTime > 200)
                    return;

                // Unlike the Ackermann filter, the move uses only the motion and the elapsed
                // seconds.
                _particles = ParticleFilterUtils.MoveParticles(
                    _particles,
                    result.Data, deltaTime);

                Pose2D est = ParticleFilterUtils.GetParticlesCenterGpt(_particles);
                await OutputPose.WriteAsync(StampFactory.Make(est), token);
                await OutputParticles.WriteAsync(StampFactory.Make(_particles.ToArray()), token);

                // Reached only when no guard returned early; skipped messages leave the cache
                // untouched.
                InputDifferenceMotion.CleanCache();
            }
            else if (completeTask == readRtkTask) {
                var result = await InputRtkPose2D.ReadAsync(token);
                Pose2D rtkPose = result.Data;

                // Either RTK branch enables motion, whether it received a full pose or only a
                // position.
                _isGetRtkPose = true;

                // Full-pose weighting, then the same threshold filter used by the position branch.
                _particles = ParticleFilterUtils.EvaluateParticleWeights(
                    _particles, rtkPose, _rtkPosSigma, _memoryRate);
                _particles = ParticleFilterUtils.SortAndFilterParticles(
                    _particles, _thresholdSigma);

                // No survivors: a new set is spread around the fix, with both position and heading
                // spread, and InitWeight.
                if (_particles.Count == 0) {
                    _particles = ParticleFilterUtils.InitialParticles(
                        rtkPose,
                        _particleCount, _odomPosSigma, _odomAngleSigma, InitWeight);
                }
                else {
                    _particles = ParticleFilterUtils.ResampleParticlesRustVersion(
                        _particles, _particleCount, rtkPose);
                }

                InputRtkPose2D.CleanCache();
            }
            else if (completeTask == readPositionTask) {
                var result = await InputRtkPosition.ReadAsync(token);
                Pose2D rtkPosition = result.Data;

                _isGetRtkPose = true;

                // The extra _antennaInChassis argument is what separates this weighting from the
                // full-pose one above.
                _particles = ParticleFilterUtils.EvaluateParticleWeights(
                    _particles, rtkPosition, _antennaInChassis, _rtkPosSigma, _memoryRate);
                _particles = ParticleFilterUtils.SortAndFilterParticles(
                    _particles, _thresholdSigma);

                if (_particles.Count == 0) {
                    // The heading is unknown from a position fix, so this overload gets no angle
                    // spread and InitWeight as its last argument.
                    _particles = ParticleFilterUtils.InitialParticles(
                        rtkPosition,_particleCount, _odomPosSigma,InitWeight);
                }
                else {
                    // Resampling here gets no fix, unlike the full-pose branch.
                    _particles = ParticleFilterUtils.ResampleParticlesRustVersion(
                        _particles, _particleCount);
                }

                InputRtkPosition.CleanCache();
            }
        }
    }
}
