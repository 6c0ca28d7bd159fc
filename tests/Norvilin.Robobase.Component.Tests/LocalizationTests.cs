/*
 * Checks that localizers and a particle filter follow a simulated robot. Each test writes chassis
 * parameters to param.jsonl and builds a simulator-mode graph in which a JSON loader component
 * feeds those parameters to the component under test. RunWhileMovingAsync then runs the graph
 * while it moves a true pose. At each step it sends a motion command, and at every third step it
 * sends a fix. The tests compare the last estimate with the truth. Load writes the graph file and
 * loads it with Graph.Load. Drain is shared with MotionTests.
 */
using Norvilin.Robobase.Component.Algorithm;
using Norvilin.Robobase.Component.Algorithm.Localization;
using Norvilin.Robobase.Component.Algorithm.PathTracker;
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;
using Norvilin.Robobase.Component.Driver.Rtk;
using Norvilin.Robobase.Geometry;
using Norvilin.Robobase.Host;
using Xunit;
using static Norvilin.Robobase.Component.Tests.GraphHarness;

namespace Norvilin.Robobase.Component.Tests
{
    public class LocalizationTests
    {
        /// <summary>
        /// Generic loader type name; the data type is appended in angle brackets, and the file it
        /// reads is given through Files.
        /// </summary>
        private const string Loader = "Norvilin.Robobase.Component.Tools.Channel.ChannelJsonLoader";

        [Fact]
        public async Task AckermanLocalizerFollowsOdometryAndTheShiftedRtkPose()
        {
            using var harness = new GraphHarness();
            harness.WriteLines("param.jsonl", new RobotAckermanParameters(1.0, 0.5, 0.1, 0.5, 0.6, 0.05));
            // The antenna sits 1 m behind the chassis origin: rtk.localX moves each fix 1 m ahead.
            var graph = Load(harness, new object[]
            {
                new { id = "loc", type = "Norvilin.Robobase.Component.Algorithm.AckermanLocalizer", properties = new Dictionary<string, object> { ["rtk.localX"] = 1.0 } },
                new { id = "param", type = Loader + "<Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype.RobotAckermanParameters>", properties = Files(harness, "param.jsonl") }
            }, new[] { new[] { "param.Output", "loc.InputRobotParam" } });
            // Components are keyed by the ids in the graph JSON; the cast exposes the concrete
            // ports that the test writes to and listens on.
            var loc = (AckermanLocalizer)graph.Components["loc"];
            var motion = new RobotAckermanMotion(1.0, 0.3);
            // Truth starts at (5, 3, 0.5) and moves by Ackerman odometry with motion (1.0, 0.3) on
            // a 0.6 m base. Each fix is the true pose moved 1 m backwards, so the estimate matches
            // the truth only if the localizer applies its offset.
            var (truth, estimate) = await RunWhileMovingAsync(graph, Listen(loc.OutputCurPose2D), new Pose2D(5, 3, 0.5),
                (pose, dt) => OdometerUtils.AckermanMoveByOdometer(pose, motion, 0.6, dt),
                () => loc.InputCurMotion.WriteAsync(StampFactory.Make(motion)),
                pose => loc.InputRtkPose2D.WriteAsync(StampFactory.Make(pose.MoveForward(-1))));

            // Guards against a trivial pass: the truth has moved more than 1 m from its start, so
            // an estimate that stayed at the start would fail the next check.
            Assert.True(truth.DistanceTo(new Pose2D(5, 3)) > 1.0);
            Assert.True(estimate.DistanceTo(truth) < 0.3, $"estimate {estimate}, truth {truth}");
            Assert.InRange(MathExtend.AngleDifference(estimate.Direction, truth.Direction), -0.2, 0.2);
        }

        [Fact]
        public async Task DifferenceLocalizerAndSingleRtkFilterFollowTheirMotion()
        {
            using var harness = new GraphHarness();
            harness.WriteLines("param.jsonl", new RobotAckermanParameters(1.0, 0.5, 0.1, 0.5, 0.6, 0.05));
            var properties = new Dictionary<string, object>();
            // Fills the particle filter's properties by name; the antenna offsets are all zero,
            // and the fixes below are sent at the chassis pose itself.
            foreach (var (name, value) in new (string, object)[] { ("RtkPosSigma", 0.05), ("OdomPosSigma", 0.2), ("OdomAngleSigma", 0.1),
                         ("ThresholdSigma", 1.5), ("MemoryRate", 0.5), ("ParticleNum", 100), ("AntennaRelativePoseX", 0.0),
                         ("AntennaRelativePoseY", 0.0), ("AntennaRelativePoseTheta", 0.0) })
                properties[name] = value;
            var graph = Load(harness, new object[]
            {
                new { id = "loc", type = "Norvilin.Robobase.Component.Algorithm.DifferenceLocalizer" },
                new { id = "single", type = "Norvilin.Robobase.Component.Algorithm.Localization.ParticleFilterSingle", properties },
                new { id = "param", type = Loader + "<Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype.RobotAckermanParameters>", properties = Files(harness, "param.jsonl") }
            }, new[] { new[] { "param.Output", "single.InputAckermanParameters" } });
            var loc = (DifferenceLocalizer)graph.Components["loc"];
            var single = (ParticleFilterSingle)graph.Components["single"];
            // Listening before the graph runs queues every estimate of the single filter, so Drain
            // later returns them from the first one on.
            var singleEstimates = Listen(single.OutputCurPose2D);
            // Forward 0.5 m/s turning left at 1 rad/s; the single filter steps 0.05 s per motion on a 0.6 m wheelbase.
            var motion = new RobotDifferenceMotion(0.5, 1.0);
            var steer = new RobotAckermanMotion(0.5, 0.3);
            // Kept apart from the difference truth because it moves by Ackerman odometry with a
            // fixed 0.05 s per motion, not by measured time. The fix lambda reads it after the
            // motion lambda has updated it.
            var singleTruth = new Pose2D(-4, 2, Math.PI / 2);
            var (truth, estimate) = await RunWhileMovingAsync(graph, Listen(loc.OutputCurPose2D), new Pose2D(-4, 2, Math.PI / 2),
                (pose, dt) => OdometerUtils.DifferenceMoveByOdometer(pose, motion, dt),
                async () =>
                {
                    await loc.InputCurMotion.WriteAsync(StampFactory.Make(motion));
                    await single.InputCurMotion.WriteAsync(StampFactory.Make(steer));
                    singleTruth = OdometerUtils.AckermanMoveByOdometer(singleTruth, steer, 0.6, 0.05);
                },
                async pose =>
                {
                    await loc.InputRtkPose2D.WriteAsync(StampFactory.Make(pose));
                    // HasDirection marks the fix as carrying a heading, which the tight heading
                    // check at the end relies on.
                    await single.InputRtkPose2D.WriteAsync(StampFactory.Make(new RtkPose2D { Pose = singleTruth, HasDirection = true, FixQuality = 4 }));
                });

            // At 1 rad/s the truth turns well away from its start heading, so the heading check
            // that follows is not trivially met.
            Assert.True(MathExtend.AngleDifference(Math.PI / 2, truth.Direction) > 0.5);
            Assert.True(estimate.DistanceTo(truth) < 0.3, $"estimate {estimate}, truth {truth}");
            Assert.InRange(MathExtend.AngleDifference(estimate.Direction, truth.Direction), -0.2, 0.2);
            // A directed fix gives every particle its heading (new ones within a hundredth of a
            // radian), and all turn alike after it.
            var singleAll = Drain(singleEstimates);
            // The start cloud at the origin does not outlive the first fix, 4.5 m away.
            Assert.True(singleAll[0].DistanceTo(new Pose2D(-4, 2)) < 0.5, $"first estimate {singleAll[0]}");
            var single1 = singleAll.Last();
            Assert.True(single1.DistanceTo(singleTruth) < 0.3, $"estimate {single1}, truth {singleTruth}");
            // Tolerance is a hundredth of the 0.2 rad allowed for the difference localizer, since
            // directed fixes set the particles' heading.
            Assert.InRange(MathExtend.AngleDifference(singleTruth.Direction, single1.Direction), -0.02, 0.02);
        }

        /// <summary>
        /// Loader properties: the folder and file name from which the loader reads its JSON lines.
        /// </summary>
        private static Dictionary<string, object> Files(GraphHarness harness, string file) =>
            new Dictionary<string, object> { ["Directory"] = harness.Folder, ["FileName"] = file };

        /// <summary>
        /// Each call overwrites the same localization.graph.json. A connection is a pair
        /// "source.Port", "target.Port".
        /// </summary>
        private static Graph Load(GraphHarness harness, object[] components, string[][] connections)
        {
            var file = harness.PathOf("localization.graph.json");
            File.WriteAllText(file, Newtonsoft.Json.JsonConvert.SerializeObject(new { mode = "simulator", components, connections }));
            return Graph.Load(file);
        }

        /// <summary>
        /// Runs the graph while a true pose moves by move every 50 ms: sends the motion at each step and
        /// the true pose as a fix at every third. Returns the last true pose and the last estimate.
        /// </summary>
        private static async Task<(Pose2D, Pose2D)> RunWhileMovingAsync(Graph graph, InputPort<Stamp<Pose2D>> estimates, Pose2D truth,
            Func<Pose2D, double, Pose2D> move, Func<Task> sendMotion, Func<Pose2D, Task> sendFix)
        {
            using var stop = new CancellationTokenSource();
            var run = graph.RunAsync(stop.Token);
            try
            {
                // Gives the graph time to start and the parameter loader to deliver before the
                // first motion is sent.
                await Task.Delay(100);
                var watch = System.Diagnostics.Stopwatch.StartNew();
                var last = 0L;
                for (var step = 0; step < 40; step++)
                {
                    // dt is the measured time since the previous step, so the truth follows how
                    // long each motion was really in effect. On the first step the watch has just
                    // started, so dt is about 0.
                    truth = move(truth, (watch.ElapsedMilliseconds - last) / 1000.0);
                    last = watch.ElapsedMilliseconds;
                    await sendMotion();
                    // Steps 0, 3, …, 39 send fixes: 14 fixes over the 40 steps.
                    if (step % 3 == 0) await sendFix(truth);
                    await Task.Delay(50);
                }
                // Covers the last 50 ms delay, so the truth includes the time the final motion was
                // in effect.
                truth = move(truth, (watch.ElapsedMilliseconds - last) / 1000.0);
                // Lets the components publish the estimates for the last inputs before the graph
                // stops.
                await Task.Delay(100);
            }
            finally
            {
                // Runs in finally so the graph is cancelled and awaited even when a send or a
                // delay throws.
                stop.Cancel();
                await run;
            }
            // Drained after the graph has stopped, so no further estimate can arrive.
            var all = Drain(estimates);
            Assert.True(all.Length > 5, $"only {all.Length} estimates");
            return (truth, all.Last());
        }

        /// <summary>
        /// Shared with MotionTests, which holds the implementation.
        /// </summary>
        private static T[] Drain<T>(InputPort<Stamp<T>> port) => MotionTests.Drain(port);
    }
}
