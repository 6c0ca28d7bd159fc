/*
 * Exercises the path components: recording poses into a key-indexed route, saving and listing it
 * as a WGS84 file, loading it back, and splitting, smoothing and converting a path to WGS84. The
 * first two tests run a simulator graph of a PathKeyRecorder "rec" and a PathKeyLoader "load"
 * through RunGraphAsync. They feed that graph with RecordRouteAsync, which drives the recorder
 * along Route and returns the saved file's location. The other tests each build one component, set
 * its properties and enable it. They then write stamped inputs and read its outputs through the
 * GraphHarness helpers Listen and NextAsync, disabling the component in a finally block.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Norvilin.Robobase.Component.Algorithm;
using Norvilin.Robobase.Component.Algorithm.PathRecordAndLoad;
using Norvilin.Robobase.Component.Algorithm.PathRecordAndLoad.DataType;
using Norvilin.Robobase.Component.Driver.Rtk.DataType;
using Norvilin.Robobase.Component.Tools.FileOperate.DataType;
using Norvilin.Robobase.Geometry;
using Norvilin.Robobase.Host;
using Xunit;
using static Norvilin.Robobase.Component.Tests.GraphHarness;

namespace Norvilin.Robobase.Component.Tests
{
    public class PathTests
    {
        // The reference point of src/userdata.json ("recorder.wgs84Refer" and "path.loader.refer").
        private const double ReferLatitude = 39.8415866;
        private const double ReferLongitude = 116.3233647;
        /// <summary>
        /// Equatorial radius of the WGS84 ellipsoid in metres; a degree offset becomes metres as
        /// degrees·π/180·radius, so 0.001° of latitude is about 111.3 m.
        /// </summary>
        private const double MetresPerRadian = 6378137.0;

        /// <summary>
        /// Five poses 1 to about 1.6 m apart, each with the heading of the step that leads into it:
        /// (1,0)→(2,0.5) gives atan2(0.5, 1) ≈ 0.464, and (2,0.5)→(3,1.5) gives π/4.
        /// </summary>
        private static readonly Pose2D[] Route =
        {
            new Pose2D(0, 0, 0), new Pose2D(1, 0, 0), new Pose2D(2, 0.5, Math.Atan2(0.5, 1)),
            new Pose2D(3, 1.5, Math.PI / 4), new Pose2D(3.5, 3, Math.Atan2(1.5, 0.5))
        };

        [Fact]
        public async Task RecordedRouteIsSavedAsWgs84WithKeyIndexes()
        {
            using var harness = new GraphHarness();
            await RunGraphAsync(harness, async graph =>
            {
                var location = await RecordRouteAsync((PathKeyRecorder)graph.Components["rec"]);
                // The recorder is expected to write into a paths folder under the folder named by
                // the ROBOBASE_DATA environment variable.
                var dataFolder = Environment.GetEnvironmentVariable("ROBOBASE_DATA");
                Assert.Equal(Path.Combine(dataFolder, "paths"), Path.GetDirectoryName(location));
                var saved = JObject.Parse(File.ReadAllText(location));
                // Only the third pose was triggered as a key point; the test also expects the
                // first and last poses, indexes 0 and 4, to be marked as keys.
                Assert.Equal(new[] { 0, 2, 4 }, saved["KeyIndex"].ToObject<int[]>());
                var yaw = saved["Yaw"].ToObject<double[]>();
                var path = saved["Path"].ToObject<Wgs84[]>();
                Assert.Equal(Route.Length, path.Length);
                for (var i = 0; i < Route.Length; i++)
                {
                    // North is X, east is -Y, yaw is the negated heading.
                    var north = (path[i].Latitude - ReferLatitude) * Math.PI / 180 * MetresPerRadian;
                    // A degree of longitude shrinks with the cosine of latitude, about 0.768 at
                    // the reference, so the east offset is scaled by it.
                    var east = (path[i].Longitude - ReferLongitude) * Math.PI / 180 * MetresPerRadian *
                               Math.Cos(ReferLatitude * Math.PI / 180);
                    // Both values are rounded to four decimals, so they must agree to about 0.1 mm
                    // after the round trip through degrees.
                    Assert.Equal(Route[i].Position.X, north, 4);
                    Assert.Equal(-Route[i].Position.Y, east, 4);
                    Assert.Equal(-Route[i].Direction, yaw[i], 9);
                }
            });
        }

        [Fact]
        public async Task RecordedRouteIsListedAndLoadsBackToThePosesThatWentIn()
        {
            using var harness = new GraphHarness();
            await RunGraphAsync(harness, async graph =>
            {
                var location = await RecordRouteAsync((PathKeyRecorder)graph.Components["rec"]);
                var loader = (PathKeyLoader)graph.Components["load"];
                // The outputs are listened to before any input is written, so values published in
                // reply are not missed.
                var files = Listen(loader.OutputFileList);
                var path = Listen(loader.OutputRecordPath);
                var keyPoses = Listen(loader.OutputRecordKeyPose);

                // A scan operation makes the loader publish its file list; the test expects
                // exactly the one file just saved, given by file name only.
                await loader.InputPathOperation.WriteAsync(StampFactory.Make(PathOperation.CreateScanOperation()));
                var name = Assert.Single((await NextAsync(files)).Files);
                Assert.Equal(Path.GetFileName(location), name);

                // Sending a listed name loads that file and publishes both the full path and its
                // key poses.
                await loader.InputFileName.WriteAsync(StampFactory.Make(name));
                AssertPoses(Route, (await NextAsync(path)).Path);
                // The key poses must be Route at the saved indexes 0, 2 and 4, so loading undoes
                // the WGS84 conversion.
                AssertPoses(new[] { Route[0], Route[2], Route[4] }, (await NextAsync(keyPoses)).KeyPose);
            });
        }

        [Fact]
        public async Task RecorderThinsPosesAndDropsPathsOfTwoPointsOrFewer()
        {
            var recorder = new PathRecorder();
            // Poses closer than 0.5 m to the last stored one are not stored.
            recorder.SetProperty("IntervalDistance", 0.5);
            var paths = Listen(recorder.OutputRecordPath);
            var reports = Listen(recorder.OutputRecordReport);
            var poses = Listen(recorder.OutputRecordPose);
            recorder.Enable = true;
            try
            {
                await recorder.InputRecordSignal.WriteAsync(StampFactory.Make(true));
                Assert.Equal(RecordState.Recording, (await NextAsync(reports)).State);
                // Kept; too close; heading against the travel direction; kept; kept.
                foreach (var pose in new[] { new Pose2D(0, 0, 0), new Pose2D(0.3, 0, 0), new Pose2D(1, 0, Math.PI),
                             new Pose2D(2, 0, 0), new Pose2D(3, 0, 0) })
                    await recorder.InputCurrentPose.WriteAsync(StampFactory.Make(pose));
                // Only the three stored poses, (0,0), (2,0) and (3,0), are echoed on
                // OutputRecordPose. The 0.3 m step and the pose facing π, against travel along +x,
                // produce nothing.
                for (var i = 0; i < 3; i++)
                    Assert.False((await NextAsync(poses)).IsKeyPoint);
                // A key point on the last stored pose replaces it rather than adding a point.
                await recorder.InputKeyTrigger.WriteAsync(StampFactory.Make(new Trigger()));
                Assert.True((await NextAsync(poses)).IsKeyPoint);
                // Stopping publishes the stored path. Its key indexes are the first pose, the
                // triggered pose 2 and, again, the last pose 2, so the duplicate index is
                // expected.
                await recorder.InputRecordSignal.WriteAsync(StampFactory.Make(false));
                var recorded = await NextAsync(paths);
                // Position.X is compared as float values.
                Assert.Equal(new float[] { 0, 2, 3 }, recorded.Path.Select(p => p.Position.X));
                Assert.Equal(new[] { 0, 2, 2 }, recorded.KeyIndex);
                Assert.Equal(RecordState.Idle, (await NextAsync(reports)).State);

                // A new recording starts empty; two points are not published.
                await recorder.InputRecordSignal.WriteAsync(StampFactory.Make(true));
                // Discards the Recording report of the second run.
                await NextAsync(reports);
                await recorder.InputCurrentPose.WriteAsync(StampFactory.Make(new Pose2D(5, 0, 0)));
                await recorder.InputCurrentPose.WriteAsync(StampFactory.Make(new Pose2D(6, 0, 0)));
                // The two poses are 1 m apart, so both are stored and echoed, leaving a path of
                // only two points.
                await NextAsync(poses);
                await NextAsync(poses);
                await recorder.InputRecordSignal.WriteAsync(StampFactory.Make(false));
                Assert.Equal(RecordState.Idle, (await NextAsync(reports)).State);
                // The Idle report has already arrived with no path before it, and the test takes
                // the empty channel to mean that no path was published.
                Assert.False(paths.TryRead(out _));
            }
            finally
            {
                // Disabled in finally so the component stops even when an assertion throws.
                recorder.Enable = false;
            }
        }

        [Fact]
        public async Task LoaderSkipsNamesOutsideItsFolderAndMissingFiles()
        {
            using var harness = new GraphHarness();
            var data = Environment.GetEnvironmentVariable("ROBOBASE_DATA");
            var route = JsonConvert.SerializeObject(new Wgs84PathKey(new[] { new Wgs84(1.0, 2.0, 3.0) }, new[] { 0.5 }, new[] { 0 }));
            // The same one-point route with yaw 0.5 goes above the folder, into the sibling folder
            // pathsOld (whose name begins with paths), and inside paths.
            foreach (var file in new[] { "outside.json", "pathsOld/route.json", "paths/inside.json" })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(data, file)));
                File.WriteAllText(Path.Combine(data, file), route);
            }
            var loader = new PathDataLoader();
            loader.SetProperty("FolderLocation", "paths");
            var names = Listen(loader.OutputPathName);
            var yaws = Listen(loader.OutputYawArray);
            loader.Enable = true;
            try
            {
                // Each name is taken relative to the paths folder: the first two climb out of it,
                // missing.json does not exist, and only inside.json should load.
                foreach (var name in new[] { "../outside.json", "../pathsOld/route.json", "missing.json", "inside.json" })
                    await loader.InputFileName.WriteAsync(StampFactory.Make(name));
                Assert.Equal("inside.json", await NextAsync(names));
                Assert.Equal(new[] { 0.5 }, await NextAsync(yaws));
                // No second name means all three other inputs were skipped without output.
                Assert.False(names.TryRead(out _));
            }
            finally
            {
                loader.Enable = false;
            }
        }

        [Fact]
        public async Task SplitterSendsKeyPosesThenPathInChunksOfSplitCount()
        {
            var path = Enumerable.Range(0, 5).Select(i => new Pose2D(i, 0, 0)).ToArray();
            // With SplitCount 2, the five poses are expected as chunks of 2, 2 and 1; with -1, as
            // one chunk of 5.
            foreach (var (splitCount, chunks) in new[] { (2, new[] { 2, 2, 1 }), (-1, new[] { 5 }) })
            {
                var splitter = new PathKeySplitter();
                splitter.SetProperty("SplitCount", splitCount);
                var keyPoses = Listen(splitter.OutputRecordKeyPose);
                var parts = Listen(splitter.OutputRecordPath);
                splitter.Enable = true;
                try
                {
                    // Key indexes 0 and 4 select the first and last poses, which are published
                    // before any chunk.
                    await splitter.InputPathKey.WriteAsync(StampFactory.Make(new PathKeyPoints(path, new[] { 0, 4 })));
                    AssertPoses(new[] { path[0], path[4] }, (await NextAsync(keyPoses)).KeyPose);
                    var received = new List<Pose2D[]>();
                    foreach (var _ in chunks)
                        received.Add((await NextAsync(parts)).Path);
                    // The chunk sizes match, and joined in order the chunks give back the whole
                    // path.
                    Assert.Equal(chunks, received.Select(c => c.Length));
                    AssertPoses(path, received.SelectMany(c => c).ToArray());
                }
                finally
                {
                    splitter.Enable = false;
                }
            }
        }

        [Fact]
        public async Task SmootherKeepsPointsOnACircleAndOnlyWindowMiddlesOfAStraightLine()
        {
            var smoother = new PathSmoother();
            smoother.SetProperty("WindowSize", 5);
            var output = Listen(smoother.OutputPath);
            smoother.Enable = true;
            try
            {
                // Six points 0.2 rad apart on a circle of radius 5 around the origin, all with
                // direction 0.
                var arc = Enumerable.Range(0, 6).Select(i => new Pose2D(5 * Math.Cos(i * 0.2), 5 * Math.Sin(i * 0.2), 0)).ToArray();
                await smoother.InputPath.WriteAsync(StampFactory.Make(arc));
                // Two windows of five points, each middle point near the fitted circle.
                AssertPoses(new[] { arc[2], arc[3] }, await NextAsync(output));

                var line = Enumerable.Range(0, 6).Select(i => new Pose2D(i, 0, 0)).ToArray();
                await smoother.InputPath.WriteAsync(StampFactory.Make(line));
                // A straight line gives the same two middle points, indexes 2 and 3, unchanged.
                AssertPoses(new[] { line[2], line[3] }, await NextAsync(output));
            }
            finally
            {
                smoother.Enable = false;
            }
        }

        [Fact]
        public async Task PoseToWgs84ConverterMatchesTheSavedRouteConvention()
        {
            var converter = new PathPoseToWgs84Converter();
            converter.SetProperty("Refer", new Wgs84(ReferLatitude, ReferLongitude, 10.0));
            var output = Listen(converter.OutputWgs84PathKey);
            converter.Enable = true;
            try
            {
                // The first pose sits on the reference; the second is 100 m along x, which is
                // north, and -50 m along y, which becomes 50 m east.
                var path = new[] { new Pose2D(0, 0, 0.3), new Pose2D(100, -50, -1) };
                await converter.InputPathKey.WriteAsync(StampFactory.Make(new PathKeyPoints(path, new[] { 0, 1 })));
                var result = await NextAsync(output);
                Assert.Equal(ReferLatitude, result.Path[0].Latitude, 12);
                Assert.Equal(ReferLongitude, result.Path[0].Longitude, 12);
                // The latitude offset turned back into metres gives the 100 m of x.
                Assert.Equal(100, (result.Path[1].Latitude - ReferLatitude) * Math.PI / 180 * MetresPerRadian, 4);
                Assert.True(result.Path[1].Longitude > ReferLongitude);
                // Yaw is the negated direction (0.3 becomes -0.3, and -1 becomes 1), while key
                // indexes pass through unchanged.
                Assert.Equal(new[] { -0.3, 1 }, result.Yaw);
                Assert.Equal(new[] { 0, 1 }, result.KeyIndex);
            }
            finally
            {
                converter.Enable = false;
            }
        }

        /// <summary>Loads a graph of a PathKeyRecorder and a PathKeyLoader on user data, runs it while feed works on it.</summary>
        private static async Task RunGraphAsync(GraphHarness harness, Func<Graph, Task> feed)
        {
            var file = harness.PathOf("paths.graph.json");
            File.WriteAllText(file, JsonConvert.SerializeObject(new
            {
                mode = "simulator",
                components = new[]
                {
                    new { id = "rec", type = "Norvilin.Robobase.Component.Algorithm.PathKeyRecorder" },
                    new { id = "load", type = "Norvilin.Robobase.Component.Algorithm.PathKeyLoader" }
                }
            }));
            var graph = Graph.Load(file);
            using var stop = new CancellationTokenSource();
            // The graph starts running before feed writes anything, so its components are live
            // when inputs arrive.
            var run = graph.RunAsync(stop.Token);
            try
            {
                await feed(graph);
            }
            finally
            {
                // Cancelled and awaited even when feed fails, so the graph stops before the
                // harness is disposed and any fault in the run surfaces here.
                stop.Cancel();
                await run;
            }
        }

        /// <summary>Records Route with a key trigger at its third pose and returns the saved file.</summary>
        private static async Task<string> RecordRouteAsync(PathKeyRecorder recorder)
        {
            var reports = Listen(recorder.OutputJsonRecordReport);
            var poses = Listen(recorder.OutputJsonRecordPose);
            var location = Listen(recorder.OutputPathLocation);
            await recorder.InputRecordSignal.WriteAsync(StampFactory.Make(true));
            // State 1 in the JSON report is the recording state the test expects after the start
            // signal.
            Assert.Equal(1, (int)JObject.Parse(await NextAsync(reports))["State"]);
            for (var i = 0; i < Route.Length; i++)
            {
                await recorder.InputCurrentPose.WriteAsync(StampFactory.Make(Route[i]));
                // Each pose echo is awaited, so the trigger after the third pose marks that pose
                // rather than a later one.
                await NextAsync(poses);
                if (i != 2) continue;
                await recorder.InputKeyTrigger.WriteAsync(StampFactory.Make(new Trigger()));
                // The trigger produces a further pose output with IsKeyPoint set.
                Assert.True((bool)JObject.Parse(await NextAsync(poses))["IsKeyPoint"]);
            }
            await recorder.InputRecordSignal.WriteAsync(StampFactory.Make(false));
            // The location is published once recording stops.
            return await NextAsync(location);
        }

        private static void AssertPoses(Pose2D[] expected, Pose2D[] actual)
        {
            Assert.Equal(expected.Length, actual.Length);
            for (var i = 0; i < expected.Length; i++)
            {
                // Positions must agree within 1e-4 m and directions to nine decimals.
                Assert.True(expected[i].DistanceTo(actual[i]) < 1e-4, $"pose {i}: {actual[i]} is not {expected[i]}");
                Assert.Equal(expected[i].Direction, actual[i].Direction, 9);
            }
        }
    }
}
