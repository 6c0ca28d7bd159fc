/*
 * Closed-loop and step-by-step tests of path-following components. The driving tests write chassis
 * parameters and build a simulator graph in which a path manager passes its track index to a
 * controller. DriveAsync then gives the start pose, Route and a true track signal, moves the robot
 * by each motion command for 0.2 s and feeds the new pose back until the robot stops near the end,
 * a stop or arrival is seen, or time runs out. The remaining tests feed a target generator,
 * reporter and simple trackers with hand-made poses and compare their outputs with worked numbers.
 * Output ports are listened on before the graph runs so messages queue for Drain.
 */
using Newtonsoft.Json;
using Norvilin.Robobase.Component.Algorithm;
using Norvilin.Robobase.Component.Algorithm.PathTracker;
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;
using Norvilin.Robobase.Geometry;
using Norvilin.Robobase.Host;
using Xunit;
using static Norvilin.Robobase.Component.Tests.GraphHarness;

namespace Norvilin.Robobase.Component.Tests
{
    public class MotionTests
    {
        /// <summary>
        /// Generic loader type name; the data type goes in angle brackets after it, and Files gives
        /// its file.
        /// </summary>
        private const string Loader = "Norvilin.Robobase.Component.Tools.Channel.ChannelJsonLoader";
        /// <summary>
        /// Namespace prefix for the chassis data types that are appended to Loader.
        /// </summary>
        private const string Types = "Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype.";

        /// <summary>3 m straight along x, then a left arc of radius 3 m over 60 degrees, a pose every 0.2 m.</summary>
        private static readonly Pose2D[] Route = Enumerable.Range(0, 15).Select(i => new Pose2D(i * 0.2, 0, 0))
            .Concat(Enumerable.Range(0, 16).Select(i => i * 0.2 / 3).Select(a => new Pose2D(3 + 3 * Math.Sin(a), 3 - 3 * Math.Cos(a), a)))
            .ToArray();

        /// <summary>The robot starts 0.5 m to the right of the route, turned 0.2 rad off it.</summary>
        private static readonly Pose2D Start = new Pose2D(0.2, -0.5, 0.2);

        /// <summary>
        /// RobotLength of these parameters is the wheelbase that the Ackerman odometry in the tests
        /// uses.
        /// </summary>
        private static readonly RobotAckermanParameters Ackerman = new RobotAckermanParameters(1.0, 0.6, 0.1, 0.5, 0.6, 0.05);

        /// <summary>Position weighs more than steering; full speed until the slow-down 1 m before the end.</summary>
        private static readonly Dictionary<string, object> MpcTuning = new Dictionary<string, object>
        {
            ["mpc.positionWeight"] = 10.0, ["mpc.sigmaWight"] = 0.1, ["mpc.decentDistance"] = 1.0, ["mpc.targetSpeedRatio"] = 1.0,
            ["mpc.predictStep"] = 10
        };

        /// <summary>The stop point checker judges the robot settled over 0.5 s rather than 3 s.</summary>
        private static readonly Dictionary<string, object> ShortStopWindow = new Dictionary<string, object> { ["track.observeTimeMs"] = 500 };

        private static readonly RobotDifferenceParameters Difference = new RobotDifferenceParameters(1.0, 1.0, 0.1, 0.5, 0.05);

        [Fact]
        public async Task AckermanMotionControllerDrivesTheRobotToTheRouteEnd()
        {
            using var harness = new GraphHarness();
            harness.WriteLines("param.jsonl", Ackerman);
            var graph = Load(harness, new object[]
            {
                new { id = "manager", type = "Norvilin.Robobase.Component.Algorithm.LocalPathManager", properties = ShortStopWindow },
                new { id = "ctl", type = "Norvilin.Robobase.Component.Algorithm.AckermanMotionController" },
                new { id = "param", type = Loader + "<" + Types + "RobotAckermanParameters>", properties = Files(harness, "param.jsonl") }
            }, new[]
            {
                new[] { "param.Output", "ctl.InputRobotParameters" }, new[] { "manager.OutputTrackIndex", "ctl.InputTrackIndex" }
            });
            // Casts give access to the concrete ports; both are listened on before DriveAsync
            // starts the graph.
            var manager = (LocalPathManager)graph.Components["manager"];
            var ctl = (AckermanMotionController)graph.Components["ctl"];
            var indexes = Listen(manager.OutputTrackIndex);
            var stops = Listen(manager.OutputStopTrigger);
            // The manager and the controller both receive every pose, the route and the signal.
            // The loop ends at the first stop trigger read from the manager.
            var end = await DriveAsync(graph, new[] { manager.InputCurPose, ctl.InputCurPose },
                new[] { manager.InputLocalPath, ctl.InputLocalPath }, new[] { manager.InputTrackSignal, ctl.InputTrackSignal },
                Listen(ctl.OutputRobotMotion), (pose, motion, dt) => OdometerUtils.AckermanMoveByOdometer(pose, motion, Ackerman.RobotLength, dt),
                () => stops.TryRead(out _));

            // The stop point checker fired, near the end within its bias of 0.2 m.
            Assert.True(end.DistanceTo(Route[^1]) < 0.2, $"stopped at {end}");
            // The last track index sent is 30, the final index of the 31-pose Route.
            Assert.Equal(Route.Length - 1, Drain(indexes).Last());
        }

        [Fact]
        public async Task DifferenceMotionControllerDrivesTheRobotToTheRouteEnd()
        {
            using var harness = new GraphHarness();
            harness.WriteLines("param.jsonl", Difference);
            var graph = Load(harness, new object[]
            {
                new { id = "manager", type = "Norvilin.Robobase.Component.Algorithm.LocalPathManager", properties = ShortStopWindow },
                new { id = "ctl", type = "Norvilin.Robobase.Component.Algorithm.DifferenceMotionController" },
                new { id = "param", type = Loader + "<" + Types + "RobotDifferenceParameters>", properties = Files(harness, "param.jsonl") }
            }, new[]
            {
                new[] { "param.Output", "ctl.InputRobotParameters" }, new[] { "manager.OutputTrackIndex", "ctl.InputTrackIndex" }
            });
            var manager = (LocalPathManager)graph.Components["manager"];
            var ctl = (DifferenceMotionController)graph.Components["ctl"];
            var stops = Listen(manager.OutputStopTrigger);
            // Predicted paths are queued from the start; only the last one is checked.
            var predicted = Listen(ctl.OutputPredictPath);
            var end = await DriveAsync(graph, new[] { manager.InputCurPose, ctl.InputCurPose },
                new[] { manager.InputLocalPath, ctl.InputLocalPath }, new[] { manager.InputTrackSignal, ctl.InputTrackSignal },
                Listen(ctl.OutputRobotMotion), (pose, motion, dt) => OdometerUtils.DifferenceMoveByOdometer(pose, motion, dt),
                () => stops.TryRead(out _));

            Assert.True(end.DistanceTo(Route[^1]) < 0.2, $"stopped at {end}");
            // 15 predicted poses of 0.2 s each, placed in the route frame from a pose on the way.
            var lastPrediction = Drain(predicted).Last();
            Assert.Equal(15, lastPrediction.Length);
            // Only within 1 m, since the prediction was made from a pose on the way and not at the
            // end.
            Assert.True(lastPrediction[0].DistanceTo(Route[^1]) < 1.0);
        }

        [Fact]
        public async Task AckermanMpcControllerDrivesTheRobotToTheRouteEndAndReportsArrival()
        {
            using var harness = new GraphHarness();
            harness.WriteLines("param.jsonl", Ackerman);
            // Ackerman parameters and odometry, the route on InputLocalPath, and no map connected;
            // the tolerance is 0.3 m here instead of 0.2 m.
            var end = await DriveMpcAsync(harness, "AckermanMpcController", true, "InputLocalPath", false);
            Assert.True(end.DistanceTo(Route[^1]) < 0.3, $"stopped at {end}");
        }

        [Theory]
        [InlineData("AckermanNMpcController")]
        [InlineData("DifferenceNMpcController")]
        public async Task NMpcControllersDriveTheRobotToTheRouteEndAndReportArrival(string controller)
        {
            using var harness = new GraphHarness();
            // The name prefix picks both the parameter file contents and, in DriveMpcAsync, the
            // odometry and port types. The NMpc groups take the route on InputTargetPath and take
            // a map.
            var ackerman = controller.StartsWith("Ackerman");
            harness.WriteLines("param.jsonl", ackerman ? Ackerman : Difference);
            var end = await DriveMpcAsync(harness, controller, ackerman, "InputTargetPath", true);
            Assert.True(end.DistanceTo(Route[^1]) < 0.3, $"stopped at {end}");
        }

        [Theory]
        [InlineData("DifferenceMpcController")]
        [InlineData("DifferenceMpcControllerObstacle")]
        public async Task DifferenceMpcControllersDriveTheRobotToTheRouteEndAndReportArrival(string controller)
        {
            using var harness = new GraphHarness();
            harness.WriteLines("param.jsonl", Difference);
            // Only the Obstacle variant has the map connected.
            var end = await DriveMpcAsync(harness, controller, false, "InputLocalPath", controller.EndsWith("Obstacle"));
            Assert.True(end.DistanceTo(Route[^1]) < 0.3, $"stopped at {end}");
        }

        [Fact]
        public async Task ForwardTargetIsTrackedToItsStopPointAndReported()
        {
            using var harness = new GraphHarness();
            // The generator's targets feed the manager's route, and each manager output is wired
            // to the matching reporter input.
            var graph = Load(harness, new object[]
            {
                new { id = "gen", type = "Norvilin.Robobase.Component.Algorithm.TargetGenerator", properties = new Dictionary<string, object> { ["target.interpolateNumber"] = 17 } },
                new { id = "manager", type = "Norvilin.Robobase.Component.Algorithm.LocalPathManager", properties = ShortStopWindow },
                new { id = "reporter", type = "Norvilin.Robobase.Component.Algorithm.TrackTaskReporter" }
            }, new[]
            {
                new[] { "gen.OutputTargets", "manager.InputLocalPath" }, new[] { "manager.OutputTrackIndex", "reporter.InputNextIndex" },
                new[] { "manager.OutputProgress", "reporter.InputProgress" }, new[] { "manager.OutputStopTrigger", "reporter.InputStopTrigger" },
                new[] { "manager.OutputOffPath", "reporter.InputOffPathTrigger" }, new[] { "manager.OutputPointFindFailed", "reporter.InputTrackPointFindFailed" }
            });
            var gen = (TargetGenerator)graph.Components["gen"];
            var manager = (LocalPathManager)graph.Components["manager"];
            var reporter = (TrackTaskReporter)graph.Components["reporter"];
            var targets = Listen(gen.OutputTargets);
            var messages = Listen(reporter.OutputJsonTrackMsg);
            var progress = Listen(reporter.OutputJsonTrackProgress);
            var stops = Listen(manager.OutputStopTrigger);
            using var stop = new CancellationTokenSource();
            var run = graph.RunAsync(stop.Token);
            try
            {
                // The manager needs a pose before the route. Then 4 m forward from (0, 1) facing +y,
                // in 17 interpolated poses, made at the generator's next pose.
                var start = new Pose2D(0, 1, Math.PI / 2);
                await manager.InputCurPose.WriteAsync(StampFactory.Make(start));
                await Task.Delay(100);
                // Asks for 4 m forward. The path is produced only once the generator gets a pose,
                // hence the retry loop below.
                await gen.InputForwardDistance.WriteAsync(StampFactory.Make(4.0));
                Pose2D[] path = null;
                // Up to 50 rounds of 50 ms, about 2.5 s. Each round resends the pose to both
                // components. LastOrDefault stays null while nothing has been drained.
                for (var i = 0; i < 50 && path == null; i++)
                {
                    await manager.InputCurPose.WriteAsync(StampFactory.Make(start));
                    await gen.InputCurPose.WriteAsync(StampFactory.Make(start));
                    await Task.Delay(50);
                    path = Drain(targets).LastOrDefault();
                }
                Assert.NotNull(path);
                Assert.Equal(17, path.Length);
                // 17 poses over 4 m are spaced 0.25 m apart. For example, index 8 is at y = 1 + 8
                // × 0.25 = 3, and index 16 is at y = 5.
                Assert.True(path[8].DistanceTo(new Pose2D(0, 3)) < 1e-6 && path[16].DistanceTo(new Pose2D(0, 5)) < 1e-6);
                // Gives the manager time to take the path through the connection before the track
                // signal arrives.
                await Task.Delay(200);
                await manager.InputTrackSignal.WriteAsync(StampFactory.Make(true));
                // Walks the robot along the path in 0.2 m steps, one every 50 ms.
                for (var y = 1.0; y <= 5.0; y += 0.2)
                {
                    await manager.InputCurPose.WriteAsync(StampFactory.Make(new Pose2D(0, y, Math.PI / 2)));
                    await Task.Delay(50);
                }
                var last = new List<Newtonsoft.Json.Linq.JObject>();
                var progressed = 0.0;
                var watch = System.Diagnostics.Stopwatch.StartNew();
                // The robot stands at the end until the stop point checker fires and progress reaches 1.
                var stopped = false;
                // Up to 5 s. It stops only when a stop trigger has been seen and the progress has
                // reached 1.
                while (watch.ElapsedMilliseconds < 5000 && (!stopped || progressed < 1))
                {
                    await manager.InputCurPose.WriteAsync(StampFactory.Make(new Pose2D(0, 5, Math.PI / 2)));
                    await Task.Delay(50);
                    last.AddRange(Drain(messages).Select(Newtonsoft.Json.Linq.JObject.Parse));
                    stopped |= stops.TryRead(out _);
                    // DefaultIfEmpty keeps the previous progress when no progress message came
                    // this round.
                    progressed = Drain(progress).Select(m => (double)Newtonsoft.Json.Linq.JObject.Parse(m)["Progress"]).DefaultIfEmpty(progressed).Last();
                }
                // The last message reports index 16, the final index of the 17 poses.
                Assert.Equal(16, (int)last[^1]["NextPointIndex"]);
                Assert.True(stopped);
                Assert.DoesNotContain(last, m => (bool)m["IsError"]);
                Assert.Equal(1.0, progressed);
                // The route again, started without a false signal between: its stop fires too.
                await manager.InputLocalPath.WriteAsync(StampFactory.Make(path));
                await Task.Delay(200);
                await manager.InputTrackSignal.WriteAsync(StampFactory.Make(true));
                stopped = false;
                watch.Restart();
                // Math.Min holds y at 5, so the robot walks to the end and then stands there, for
                // up to 8 s.
                for (var y = 1.0; watch.ElapsedMilliseconds < 8000 && !stopped; y = Math.Min(y + 0.2, 5.0))
                {
                    await manager.InputCurPose.WriteAsync(StampFactory.Make(new Pose2D(0, y, Math.PI / 2)));
                    await Task.Delay(50);
                    stopped |= stops.TryRead(out _);
                }
                Assert.True(stopped);
            }
            finally
            {
                stop.Cancel();
                await run;
            }
        }

        [Fact]
        public async Task OtherTrackersSteerTowardsTheirLookAheadPoints()
        {
            using var harness = new GraphHarness();
            const string Tracker = "Norvilin.Robobase.Component.Algorithm.PathTracker.";
            // No connections: each component is fed directly on its own ports.
            var graph = Load(harness, new object[]
            {
                new { id = "ahead", type = Tracker + "Horizonal.LookAheadTracker" },
                new { id = "pid", type = Tracker + "Horizonal.DoublePidTracker" },
                new { id = "fix", type = Tracker + "FixMotionSender", properties = new Dictionary<string, object> { ["V"] = 0.3, ["Theta"] = 0.1 } },
                new { id = "corrector", type = Tracker + "DifferenceRadiusCorrector", properties = new Dictionary<string, object> { ["PredictTimeMs"] = 1000 } }
            }, Array.Empty<string[]>());
            var ahead = (Algorithm.PathTracker.Horizonal.LookAheadTracker)graph.Components["ahead"];
            var pid = (Algorithm.PathTracker.Horizonal.DoublePidTracker)graph.Components["pid"];
            var fix = (FixMotionSender)graph.Components["fix"];
            var corrector = (DifferenceRadiusCorrector)graph.Components["corrector"];
            var aheadMotions = Listen(ahead.OutputTargetVM);
            var pidMotions = Listen(pid.OutputTargetVM);
            var pidTargets = Listen(pid.OutputTargetPose);
            var fixMotions = Listen(fix.OutputMotion);
            var radii = Listen(corrector.OutputCorrectedRadius);
            // A straight route along x, a pose every 0.1 m; the robot at x = 2, 0.5 m right of it, heading 0.2 rad right.
            var line = Enumerable.Range(0, 101).Select(i => new Pose2D(i * 0.1, 0, 0)).ToArray();
            var pose = new Pose2D(2, -0.5, -0.2);
            using var stop = new CancellationTokenSource();
            var run = graph.RunAsync(stop.Token);
            try
            {
                // Without a route and a pose the corrector passes the radius on.
                await corrector.InputTurnRadius.WriteAsync(StampFactory.Make(5.0));
                // NextAsync fails the test if nothing comes within 5 s.
                Assert.Equal(5.0, await NextAsync(radii));
                foreach (var input in new[] { ahead.InputTargetPath, pid.InputTargetPath, corrector.InputTargetPath })
                    await input.WriteAsync(StampFactory.Make(line));
                await corrector.InputCurrentPose.WriteAsync(StampFactory.Make(pose));
                // Lets the components take the route before the poses arrive.
                await Task.Delay(100);
                await ahead.InputCurPos.WriteAsync(StampFactory.Make(pose));
                await pid.InputCurPos.WriteAsync(StampFactory.Make(pose));
                await fix.InputTrigger.WriteAsync(StampFactory.Make(new Trigger()));
                await corrector.InputTurnRadius.WriteAsync(StampFactory.Make(5.0));

                // Look-ahead point 20 poses on, (4, 0): an arc through it, in degrees, on a 0.65 m base.
                var chord = Math.Sqrt(2 * 2 + 0.5 * 0.5);
                var aheadMotion = await NextAsync(aheadMotions);
                Assert.Equal(1.0, aheadMotion.V);
                Assert.Equal(Math.Atan(0.65 / (chord / (2 * Math.Sin(0.1)))) * 180 / Math.PI, aheadMotion.Theta, 3);
                // The mirror image along -x, headings either side of plus/minus pi, steers the other way as much.
                await ahead.InputTargetPath.WriteAsync(StampFactory.Make(line.Select(p => new Pose2D(-p.Position.X, 0, Math.PI)).ToArray()));
                await Task.Delay(100);
                await ahead.InputCurPos.WriteAsync(StampFactory.Make(new Pose2D(-2, -0.5, 0.2 - Math.PI)));
                Assert.Equal(-aheadMotion.Theta, (await NextAsync(aheadMotions)).Theta, 3);
                // 50 poses on, (7, 0), lies 7 sin 0.2 + 0.5 cos 0.2 - 2 sin 0.2 to the left of the heading line; P = 1.
                Assert.True((await NextAsync(pidTargets)).DistanceTo(new Pose2D(7, 0)) < 1e-6);
                var pidMotion = await NextAsync(pidMotions);
                Assert.Equal(0.5f, pidMotion.V);
                // 5 sin 0.2 + 0.5 cos 0.2 ≈ 0.993 + 0.490 ≈ 1.483.
                Assert.Equal(5 * Math.Sin(0.2) + 0.5 * Math.Cos(0.2), pidMotion.Theta, 4);
                // The same pose again gives the same steering: the output does not add up.
                await pid.InputCurPos.WriteAsync(StampFactory.Make(pose));
                Assert.Equal(pidMotion.Theta, (await NextAsync(pidMotions)).Theta, 4);
                var fixMotion = await NextAsync(fixMotions);
                // The fix sender replies to the trigger with its configured V and Theta as floats.
                Assert.Equal((0.3f, 0.1f), (fixMotion.V, fixMotion.Theta));
                // One second at 1 m/s on a 5 m left arc turns the heading from -0.2 to 0, ending
                // 0.5 + 5 (1 - cos 0.2) m right of the route.
                var offset = -(0.5 + 5 * (1 - Math.Cos(0.2)));
                // offset ≈ −(0.5 + 5 × 0.0199) ≈ −0.600, so the expected radius is 1.2 × 5.600 ≈
                // 6.72, checked to 2 decimals.
                Assert.Equal(1.2 * (5 - offset), await NextAsync(radii), 2);
            }
            finally
            {
                stop.Cancel();
                await run;
            }
        }

        /// <summary>
        /// Drives a predictive controller group named controller with a HandcartLocalPathManager for its
        /// track index, param.jsonl for its chassis parameters and, when it takes one, an empty obstacle
        /// map, until it reports arrival.
        /// </summary>
        private static async Task<Pose2D> DriveMpcAsync(GraphHarness harness, string controller, bool ackerman, string pathPort, bool takesMap)
        {
            // An empty 20 m x 20 m obstacle map centred on the route.
            harness.WriteLines("map.jsonl", new GridMap2D(20, 20, 0.1, new Pose2D(3, 0, 0)));
            var connections = new List<string[]>
            {
                new[] { "param.Output", "ctl.InputRobotParameters" }, new[] { "manager.OutputTrackIndex", "ctl.InputTrackIndex" }
            };
            // The map loader is always in the graph; it is connected only for controllers that
            // take a map.
            if (takesMap) connections.Add(new[] { "map.Output", "ctl.InputObstacleMap" });
            var graph = Load(harness, new object[]
            {
                new { id = "manager", type = "Norvilin.Robobase.Component.Algorithm.HandcartLocalPathManager" },
                new { id = "ctl", type = "Norvilin.Robobase.Component.Algorithm." + controller, properties = MpcTuning },
                new { id = "param", type = Loader + "<" + Types + (ackerman ? "RobotAckermanParameters>" : "RobotDifferenceParameters>"), properties = Files(harness, "param.jsonl") },
                new { id = "map", type = Loader + "<Norvilin.Robobase.Geometry.GridMap2D>", properties = Files(harness, "map.jsonl") }
            }, connections.ToArray());
            var manager = (HandcartLocalPathManager)graph.Components["manager"];
            var ctl = graph.Components["ctl"];
            // Reads a public field of the controller by name, since its type depends on
            // controller. A missing name makes GetValue throw.
            T Port<T>(string name) => (T)ctl.GetType().GetField(name).GetValue(ctl);
            var arrivals = Listen(Port<OutputPort<Stamp<Trigger>>>("OutputArriveTrigger"));
            var arrived = false;
            // Latches: once an arrival trigger has been read it stays true. It is also checked
            // after the drive, which catches an arrival that came after the loop ended.
            bool Arrived() => arrived |= arrivals.TryRead(out _);
            // Only the Ackerman groups are listened on for a predicted path; it is null otherwise
            // and never read then.
            var predicted = ackerman ? Listen(Port<OutputPort<Stamp<Pose2D[]>>>("OutputLocalPredictPath")) : null;
            var poses = new[] { manager.InputCurPose, Port<InputPort<Stamp<Pose2D>>>("InputCurPose") };
            var paths = new[] { manager.InputLocalPath, Port<InputPort<Stamp<Pose2D[]>>>(pathPort) };
            var signals = new[] { manager.InputTrackSignal, Port<InputPort<Stamp<bool>>>("InputTrackSignal") };
            var end = ackerman
                ? await DriveAsync(graph, poses, paths, signals, Listen(Port<OutputPort<Stamp<RobotAckermanMotion>>>("OutputRobotMotion")),
                    (pose, motion, dt) => OdometerUtils.AckermanMoveByOdometer(pose, motion, Ackerman.RobotLength, dt), Arrived)
                : await DriveAsync(graph, poses, paths, signals, Listen(Port<OutputPort<Stamp<RobotDifferenceMotion>>>("OutputRobotMotion")),
                    (pose, motion, dt) => OdometerUtils.DifferenceMoveByOdometer(pose, motion, dt), Arrived);
            Assert.True(Arrived(), "no arrival reported");
            // The Ackerman groups also predict 3 s of the command, 15 poses of 0.2 s.
            if (ackerman) Assert.Equal(15, Drain(predicted).LastOrDefault()?.Length);
            return end;
        }

        /// <summary>
        /// Non-blocking: reads until TryRead finds nothing queued and returns the data in arrival
        /// order, or an empty array.
        /// </summary>
        internal static T[] Drain<T>(InputPort<Stamp<T>> port)
        {
            var list = new List<T>();
            while (port.TryRead(out var item)) list.Add(item.Data);
            return list.ToArray();
        }

        private static Dictionary<string, object> Files(GraphHarness harness, string file) =>
            new Dictionary<string, object> { ["Directory"] = harness.Folder, ["FileName"] = file };

        /// <summary>
        /// Each call overwrites the same motion.graph.json.
        /// </summary>
        private static Graph Load(GraphHarness harness, object[] components, string[][] connections)
        {
            var file = harness.PathOf("motion.graph.json");
            File.WriteAllText(file, JsonConvert.SerializeObject(new { mode = "simulator", components, connections }));
            return Graph.Load(file);
        }

        /// <summary>
        /// Runs the graph as a closed loop: gives the start pose, the route and the track signal, then
        /// moves the robot by each command for dt = 0.2 s and feeds the new pose back, until the
        /// robot stands still near the end, done holds or time runs out. Returns the last pose.
        /// </summary>
        private static async Task<Pose2D> DriveAsync<TMotion>(Graph graph, InputPort<Stamp<Pose2D>>[] poseInputs,
            InputPort<Stamp<Pose2D[]>>[] pathInputs, InputPort<Stamp<bool>>[] signalInputs,
            InputPort<Stamp<TMotion>> motions, Func<Pose2D, TMotion, double, Pose2D> move, Func<bool> done = null, Pose2D[] route = null)
        {
            // Every test here passes no route, so Route is used, and the robot always starts at
            // Start.
            route ??= Route;
            using var stop = new CancellationTokenSource();
            var run = graph.RunAsync(stop.Token);
            var pose = Start;
            try
            {
                // Order matters: the pose goes first, the route 100 ms later and the signal 200 ms
                // after that, since the manager needs a pose before the route.
                foreach (var input in poseInputs) await input.WriteAsync(StampFactory.Make(pose));
                await Task.Delay(100);
                foreach (var input in pathInputs) await input.WriteAsync(StampFactory.Make(route));
                await Task.Delay(200);
                foreach (var input in signalInputs) await input.WriteAsync(StampFactory.Make(true));
                var watch = System.Diagnostics.Stopwatch.StartNew();
                var still = 0;
                // Stops after 8 s, after five consecutive still steps near the end, or when done
                // returns true.
                while (watch.ElapsedMilliseconds < 8000 && still < 5 && done?.Invoke() != true)
                {
                        foreach (var input in poseInputs) await input.WriteAsync(StampFactory.Make(pose));
                    // Discards commands answering older poses, so the command read next belongs to
                    // the pose just sent.
                    Drain(motions);
                    // A 300 ms wait for a command; no command in that time counts as silence and
                    // is handled below.
                    using var timeout = new CancellationTokenSource(300);
                    TMotion motion;
                    try
                    {
                        motion = (await motions.ReadAsync(timeout.Token)).Data;
                    }
                    catch (OperationCanceledException)
                    {
                        // A controller that has arrived sends nothing more.
                        still = pose.DistanceTo(route[^1]) < 0.5 ? still + 1 : 0;
                        continue;
                    }
                    // Simulated time advances a fixed 0.2 s per command, however long the real
                    // round took.
                    var next = move(pose, motion, 0.2);
                    // A step counts as still only if the robot moved under 2 mm and is within 0.5
                    // m of the route end. Any other step resets the count.
                    still = next.DistanceTo(pose) < 0.002 && pose.DistanceTo(route[^1]) < 0.5 ? still + 1 : 0;
                    pose = next;
                }
            }
            finally
            {
                // Runs in finally so the graph is cancelled and awaited even when a write or read
                // throws.
                stop.Cancel();
                await run;
            }
            return pose;
        }
    }
}
