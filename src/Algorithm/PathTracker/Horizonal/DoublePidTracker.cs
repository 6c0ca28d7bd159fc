/*
 * Steers the vehicle along a stored path with a lateral PID loop. Path messages replace the Frenet
 * projector's reference path. Position messages pick a look-ahead target on that path, measure the
 * signed sideways offset of the target from the robot's heading line, and emit a fixed-speed
 * Ackermann command together with the chosen target pose. Gain, look-ahead and reset messages
 * retune the lateral controller between position updates. Each ExecuteAsync call serves exactly
 * one message, and OnEnable must run before any call because it creates the controllers and the
 * projector.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Algorithm.PID;
using Norvilin.Robobase.Component.Coordinate.Frenet;
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Algorithm.PathTracker.Horizonal
{
    [Serializable]
    public class DoublePidTracker : BaseComponent
    {
        public InputPort<Stamp<Pose2D>> InputCurPos = new InputPort<Stamp<Pose2D>>();

        public InputPort<Stamp<float>> InputKd = new InputPort<Stamp<float>>();

        public InputPort<Stamp<float>> InputKi = new InputPort<Stamp<float>>();

        public InputPort<Stamp<float>> InputKp = new InputPort<Stamp<float>>();

        public InputPort<Stamp<bool>> InputResetSignal = new InputPort<Stamp<bool>>();

        public InputPort<Stamp<Pose2D[]>> InputTargetPath = new InputPort<Stamp<Pose2D[]>>();

        public OutputPort<Stamp<Pose2D>> OutputTargetPose = new OutputPort<Stamp<Pose2D>>();

        public InputPort<Stamp<int>> InputAheadIndex = new InputPort<Stamp<int>>();

        public OutputPort<Stamp<RobotAckermanMotion>> OutputTargetVM = new OutputPort<Stamp<RobotAckermanMotion>>();

        public DoublePidTracker(IComponentLogger NLogger) : base(NLogger) => Init();

        public DoublePidTracker(IComponentLogger NLogger, string id) : base(NLogger, id) => Init();

        private void Init()
        {
            RegisterInputPort(InputTargetPath);
            RegisterInputPort(InputCurPos);
            RegisterInputPort(InputKp);
            RegisterInputPort(InputKi);
            RegisterInputPort(InputKd);
            RegisterInputPort(InputAheadIndex);
            RegisterInputPort(InputResetSignal);

            RegisterOutputPort(OutputTargetVM);
            RegisterOutputPort(OutputTargetPose);
        }

        /// <summary>
        /// Each OnEnable replaces both controllers and the projector, so gains received earlier are
        /// lost and the lateral loop restarts from (1, 0, 0). The projector has no path until a
        /// path message arrives.
        /// </summary>
        protected override void OnEnable()
        {
            var maxDelta = 30f;
            var pidParamLateral = new PidParam(1, 0, 0);
            var pidParamHeading = new PidParam(0, 0, 0);

            _pidLateral = new PidController(pidParamLateral, maxDelta, new PositionalCalculator());
            _pidHeading = new PidController(pidParamHeading, maxDelta, new PositionalCalculator());
            _frenetBase = new FrenetBase(null);
        } 

        /// <summary>
        /// A wait is started on every input, but only the port whose wait wins WhenAny is read in
        /// this call; the other messages stay queued for later calls.
        /// </summary>
        public override async Task ExecuteAsync(CancellationToken token)
        {
            var readTargetPath = InputTargetPath.WaitToReadAsync(token);
            var readCurPos = InputCurPos.WaitToReadAsync(token);
            var readInputKp = InputKp.WaitToReadAsync(token);
            var readInputKi = InputKi.WaitToReadAsync(token);
            var readInputKd = InputKd.WaitToReadAsync(token);
            var readInputAheadIndex = InputAheadIndex.WaitToReadAsync(token);
            var readResetSignal = InputResetSignal.WaitToReadAsync(token);
            var tasks = new[]
            {
                readTargetPath,
                readCurPos,
                readInputKp,
                readInputKi,
                readInputKd,
                readInputAheadIndex,
                readResetSignal
            };

            // When several waits have already completed, WhenAny returns the earliest one in array
            // order, so the order left by Shuffle decides which ready port is served.
            tasks.Shuffle();
            var task = await Task.WhenAny(tasks);

            if (task == readTargetPath)
            {
                var targetPath = (await InputTargetPath.ReadAsync(token)).Data;
                TargetPath = targetPath;
                _frenetBase.UpdateReferencePath(TargetPath);
            }
            else if (task == readCurPos)
            {
                var curPos = (await InputCurPos.ReadAsync(token)).Data;
                // Positions that arrive before any path are consumed and dropped.
                if (TargetPath == null) return;

                //计算侧向偏差
                _frenetBase.CartesianToFrenet(curPos, out var frenetPose);
                // The projected Frenet X is treated as a path index, offset by LookAheadIndex,
                // rounded by Convert.ToInt32 (halves go to the even neighbour), and wrapped modulo
                // Length - 1. For example, X = 12.4 with 50 ahead on a 41-point path gives 62.4,
                // then 62, then 62 % 40 = 22.
                var idx = Convert.ToInt32(frenetPose.Position.X + LookAheadIndex) % (TargetPath.Length - 1);
                var targetPose = TargetPath[idx];

                OutputTargetPose.WriteAsync(StampFactory.Make(targetPose), token);

                var curPosHeading = curPos.Direction;

                var headingOutput = 0.0;

                // These coefficients describe the line through the current position along its
                // heading θ. Because A² + B² is 1, the division below leaves |error| unchanged,
                // and error equals sin θ·(x − x0) − cos θ·(y − y0).
                var lineA = Math.Sin(curPosHeading);
                var lineB = -Math.Cos(curPosHeading);
                var lineC = Math.Cos(curPosHeading) * curPos.Position.Y - Math.Sin(curPosHeading) * curPos.Position.X;

                var error = lineA * targetPose.Position.X + lineB * targetPose.Position.Y + lineC;
                var distance = Math.Abs(error) / Math.Sqrt(lineA * lineA + lineB * lineB);

                // With counterclockwise angles, negating makes targets left of the heading
                // positive. For example, at (0,0) with heading 0, target (5,2) gives error -2 and
                // distance +2, while target (5,-2) gives distance -2.
                if (error > 0)
                {
                    distance = -distance;
                }
                var lateralOutput = _pidLateral.AbsCalculate((float)distance);
                // The steering value is clamped to ±30, the same limit passed as maxDelta in
                // OnEnable, and is paired with a fixed speed of 0.5.
                var outputDelta = MathExtend.Clamp(headingOutput + lateralOutput, -30, 30);
                var rm = new RobotAckermanMotion(0.5f, (float)outputDelta);

                OutputTargetVM.WriteAsync(StampFactory.Make(rm), token);
            }
            else if (task == readInputKp)
            {
                var kp = (await InputKp.ReadAsync(token)).Data;
                // The gain ports retune only the lateral controller.
                _pidLateral.UpdateKp(kp);
            }
            else if (task == readInputKi)
            {
                var ki = (await InputKi.ReadAsync(token)).Data;
                _pidLateral.UpdateKi(ki);
            }
            else if (task == readInputKd)
            {
                var kd = (await InputKd.ReadAsync(token)).Data;
                _pidLateral.UpdateKd(kd);
            }
            else if (task == readInputAheadIndex)
            {
                var v = (await InputAheadIndex.ReadAsync(token)).Data;
                LookAheadIndex = v;
            }
            else if (task == readResetSignal)
            {
                // The payload is read only to consume the message; any value, true or false,
                // resets the lateral controller.
                await InputResetSignal.ReadAsync(token);
                _pidLateral.Reset();
            }
        }

        private FrenetBase                    _frenetBase;
        private int                           LookAheadIndex = 50;
        private Pose2D[]                      TargetPath;
        private PidController        _pidHeading;
        private PidController        _pidLateral;
    }
}
