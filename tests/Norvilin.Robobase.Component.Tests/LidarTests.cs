/*
 * Tests for lidar drivers, simulators and detectors, mostly run end to end. Most tests describe a
 * component graph as an anonymous object, write its input data as JSON lines into a per-test
 * GraphHarness folder, and run the graph until recorder files show output. They then read the
 * recorded lines back and check the values. The Part and Lines helpers build each component entry,
 * adding the namespace prefix to short type names. The last four tests build components directly
 * instead: they set properties, connect ports and switch Enable on and off in a set order, always
 * turning everything off in a finally block.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Norvilin.Robobase.Geometry;
using Norvilin.Robobase.Host;
using Norvilin.Robobase.Component.Driver.Lidar.DataType;
using System.Runtime.InteropServices;
using Norvilin.Robobase.Component.Communication.ByteStream;
using Norvilin.Robobase.Component.Coordinate.DataType;
using Norvilin.Robobase.Component.Driver.Lidar.LivoxMid360;
using Xunit;

namespace Norvilin.Robobase.Component.Tests
{
    /// <summary>
    /// Each test uses its own fixed TCP and UDP port numbers, so the port numbers in different
    /// tests do not overlap.
    /// </summary>
    public class LidarTests
    {
        /// <summary>
        /// Prefix that Part puts in front of every type name that does not already start with
        /// "Norvilin".
        /// </summary>
        private const string Ns = "Norvilin.Robobase.Component.";

        /// <summary>
        /// Builds one graph component entry. For example, "Simulator.SimulatorTcpServer" becomes
        /// "Norvilin.Robobase.Component.Simulator.SimulatorTcpServer", while a full name starting
        /// with "Norvilin" is kept. A null properties argument becomes an empty object, so every
        /// entry has a properties object.
        /// </summary>
        private static object Part(string id, string type, object properties = null) =>
            new { id, type = type.StartsWith("Norvilin") ? type : Ns + type, properties = properties ?? new { } };

        /// <summary>A JSON lines loader or recorder of the given data type on a file in the harness folder.</summary>
        private static object Lines(GraphHarness harness, string id, string kind, string type, string file) =>
            Part(id, $"Tools.Channel.ChannelJson{kind}<{(type.StartsWith("DataType.") ? Ns + "Algorithm.LidarDetection." + type : type)}>",
                new { Directory = harness.Folder, FileName = file });

        /// <summary>
        /// Planar distance of a recorded pose from the origin, ignoring heading; for example, a
        /// point at (0.9, 1.2) gives 1.5.
        /// </summary>
        private static double Length(JToken pose) => Math.Sqrt(Math.Pow((double)pose["Position"]["X"], 2) + Math.Pow((double)pose["Position"]["Y"], 2));

        /// <summary>
        /// Runs once per driver type, each case with its own RPC and UDP ports.
        /// </summary>
        [Theory]
        [InlineData("Driver.Ld19Driver", 47141, 47102)]
        [InlineData("Driver.Ld19DriverNew", 47241, 47202)]
        public async Task Ld19DriverTurnsSimulatedPolarScansIntoPointClouds(string driver, int rpcPort, int udpPort)
        {
            // Only the driver named with "New" gets the saver, loader and raw recorder wired in.
            // The three parts are declared in both cases, but their connections are added only
            // when this flag is set.
            var saves = driver.EndsWith("New");
            // Disposing the harness at the end of the test releases its folder.
            using var harness = new GraphHarness();
            // Three turns at 1 degree: 1.5 m on the left half, 3 m on the right half.
            var scans = Enumerable.Range(0, 3).Select(_ => Enumerable.Range(0, 360)
                .Select(d => new PolarPoint(d < 180 ? 1.5 : 3.0, d * Math.PI / 180)).ToArray()).ToArray();
            // Cast<object> spreads the three scans over the params array, so each scan becomes its
            // own line and the loader emits three arrays.
            harness.WriteLines("polar.jsonl", scans.Cast<object>().ToArray());
            // Data path: the loader feeds the simulator's polar input, and the simulator sends
            // scans over UDP to udpPort. The driver reaches the simulator through the TCP server's
            // RpcPort and emits Pose2D points to the recorder. The driver's two port properties
            // must match the tcp RpcPort and the sim SendPort.
            var graph = new
            {
                mode = "simulator",
                components = new[]
                {
                    Part("tcp", "Simulator.SimulatorTcpServer", new { RpcPort = rpcPort }),
                    Part("sim", "Simulator.Lidar.SimLidarRpcServer", new
                    {
                        SendPort = udpPort,
                        LidarConfig = new { StartRad = 0.0, RangeRad = 2 * Math.PI, Rotation = 0.0, Flip = false }
                    }),
                    Part("scan", $"Tools.Channel.ChannelJsonLoader<{Ns}Coordinate.DataType.PolarPoint[]>",
                        new { Directory = harness.Folder, FileName = "polar.jsonl" }),
                    Part("lidar", driver, new JObject { ["sim.lidar.rpc.port"] = rpcPort, ["sim.lidar.listen.port"] = udpPort }),
                    Part("points", "Tools.Channel.ChannelJsonRecorder<Norvilin.Robobase.Geometry.Pose2D[]>",
                        new { Directory = harness.Folder, FileName = "points.jsonl" }),
                    // The new driver's raw scans go through the frame saver and back through the loader.
                    Part("saver", "Driver.Lidar.Ld19FrameSaver", new { FolderLocation = "frames", FrameCount = 1 }),
                    Part("loader", "Driver.Lidar.Ld19FrameLoader"),
                    Part("raw", $"Tools.Channel.ChannelJsonRecorder<System.ValueTuple<{Ns}Coordinate.DataType.PolarPoint[],double[]>>",
                        new { Directory = harness.Folder, FileName = "raw.jsonl" })
                },
                connections = new[]
                {
                    new[] { "tcp.OutputTcpClient", "sim.InputTcpClient" },
                    new[] { "scan.Output", "sim.InputPolarArray" },
                    new[] { "lidar.OutputLocalLidarPose2D", "points.Input" }
                }.Concat(saves ? new[] { new[] { "lidar.OutputRawData", "saver.InputLd19Polars" }, new[] { "saver.OutputFileName", "loader.InputFileName" },
                    new[] { "loader.OutputLd19Polars", "raw.Input" } } : []).ToArray()
            };
            // Stops once a point cloud is recorded and, for the saving driver, once a raw frame
            // has also come back through the loader.
            await harness.RunAsync(graph, () => harness.ReadLines("points.jsonl").Length > 0 && (!saves || harness.ReadLines("raw.jsonl").Length > 0));
            var cloud = harness.ReadLines("points.jsonl")[0];
            // Requires most of the 360 points, not every one.
            Assert.True(cloud.Count() > 300);
            // Both range changes, at 0 and 180 degrees, lie on the X axis, so points within 0.2 m
            // of it are left out. Each remaining point must then match its half: 1.5 m where Y is
            // positive, 3 m where it is negative, compared to one decimal place.
            foreach (var point in cloud.Where(p => Math.Abs((double)p["Position"]["Y"]) > 0.2))
                Assert.Equal((double)point["Position"]["Y"] > 0 ? 1.5 : 3.0, Length(point), 1);
            // The older driver has no raw output, so its checks end here.
            if (!saves) return;
            // With FrameCount 1, exactly one frame file is expected under the harness folder's
            // data/frames directory.
            Assert.Single(Directory.GetFiles(Path.Combine(harness.Folder, "data", "frames")));
            var raw = harness.ReadLines("raw.jsonl")[0];
            // The reloaded tuple must pair every polar point with one value in the double array.
            Assert.Equal(raw["Item1"].Count(), raw["Item2"].Count());
            // At least one 3 m return must survive the save and reload.
            Assert.Contains(raw["Item1"], p => Math.Abs((double)p["Radius"] - 3.0) < 0.01);
        }
    
        /// <summary>
        /// Copies a struct's marshalled layout into a new byte array of Marshal.SizeOf bytes. The
        /// array is pinned so StructureToPtr can write straight into it, and the pin is released
        /// before the array is returned. The false argument skips freeing old contents, since the
        /// buffer is new.
        /// </summary>
        private static byte[] Bytes<T>(T value) where T : struct
        {
            var data = new byte[Marshal.SizeOf<T>()];
            var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            Marshal.StructureToPtr(value, handle.AddrOfPinnedObject(), false);
            handle.Free();
            return data;
        }

        /// <summary>
        /// Builds a packet from a marshalled header followed by the marshalled bodies. DotNum is
        /// the number of bodies for data type 1, the point cloud, and 1 for any other type, such as
        /// the IMU packet. TimeInterval 20000 is what gives the 2 ms gap checked at the end of the
        /// test.
        /// </summary>
        private static byte[] LivoxPacket(byte dataType, params byte[][] body) =>
            Bytes(new LivoxPointCloudFrameHeader
            {
                DataType = dataType, DotNum = (ushort)(dataType == 1 ? body.Length : 1), Reserved = new byte[12], TimeInterval = 20000,
                Timestamp = 5_000_000_000
            }).Concat(body.SelectMany(b => b)).ToArray();

        /// <summary>
        /// Packets travel over a real loopback UDP socket, so the driver sees the same datagrams a
        /// device would send.
        /// </summary>
        [Fact]
        public async Task LivoxMid360DriverParsesPointCloudAndImuPackets()
        {
            // One point-cloud packet with two points and one IMU packet are written as two lines,
            // so the loader sends them as two datagrams.
            using var harness = new GraphHarness();
            // The device stand-in: packets built from the driver's own structures, sent over UDP by the project's sender.
            harness.WriteLines("packets.jsonl",
                LivoxPacket(1, Bytes(new LivoxPointCloud { X = 1000, Y = -2000, Z = 500, Reflectivity = 80 }),
                    Bytes(new LivoxPointCloud { X = 3000, Y = 0, Z = 0, Reflectivity = 7 })),
                LivoxPacket(0, Bytes(new LivoxImu { GyroZ = 0.5f, AccZ = 1f })));
            var graph = new
            {
                components = new[]
                {
                    Part("receive", "Communication.Udp.UdpReceiver", new { listenPort = 47301 }),
                    Part("livox", "Driver.Lidar.LivoxMid360.LivoxMid360Driver"),
                    Part("cloud", $"Tools.Channel.ChannelJsonRecorder<{Ns}Driver.Lidar.DataType.PointCloudFrame>",
                        new { Directory = harness.Folder, FileName = "cloud.jsonl" }),
                    Part("send", "Communication.Udp.UdpSender", new { remoteAddress = "127.0.0.1", remotePort = 47301 }),
                    Part("device", "Tools.Channel.ChannelJsonLoader<byte[]>", new { Directory = harness.Folder, FileName = "packets.jsonl" })
                },
                connections = new[]
                {
                    new[] { "device.Output", "send.BytesInputPort" },
                    new[] { "receive.OutputBytes", "livox.InputLidar" },
                    new[] { "receive.OutputBytes", "livox.InputImu" },
                    new[] { "livox.OutputPointCloud", "cloud.Input" }
                }
            };
            // IMU vectors do not serialize to JSON, so the test reads the IMU port itself.
            File.WriteAllText(harness.PathOf("livox.graph.json"), JsonConvert.SerializeObject(graph));
            // The graph is loaded rather than run through the harness, so the test can reach the
            // driver instance and attach its own IMU port before the run starts.
            var loaded = Graph.Load(harness.PathOf("livox.graph.json"));
            var imuPort = new InputPort<Stamp<ImuFrame>>();
            ((LivoxMid360Driver)loaded.Components["livox"]).OutputImu.Connect(imuPort);
            using (var stop = new CancellationTokenSource())
            {
                // The run is started without awaiting it, so the test can read the IMU port while
                // the graph is running.
                var run = loaded.RunAsync(stop.Token);
                // Waits at most 10 seconds for the first IMU frame; after that the read is
                // cancelled.
                var imu = (await imuPort.ReadAsync(new CancellationTokenSource(10000).Token)).Data;
                while (harness.ReadLines("cloud.jsonl").Length == 0 && !run.IsCompleted) await Task.Delay(50);
                // Reached once a cloud line has been recorded or the run has ended on its own.
                stop.Cancel();
                // The run is awaited after cancelling, so the graph has stopped before the file is
                // read below.
                await run;
                // 0.5 and 1.0 are exact as floats, so six decimal places leave no rounding slack
                // to worry about.
                Assert.Equal(0.5, imu.Gyro.Z, 6);
                Assert.Equal(1.0, imu.Acc.Z, 6);
            }
            // The first recorded frame holds the two points from the single point-cloud packet.
            var points = harness.ReadLines("cloud.jsonl")[0]["Points"];
            Assert.Equal(2, points.Count());
            // Raw values 1000, -2000 and 500 are expected as 1.0, -2.0 and 0.5, a scale of 1/1000.
            Assert.Equal(new[] { 1.0, -2.0, 0.5 }, new[] { "X", "Y", "Z" }.Select(a => (double)points[0]["Point"][a]));
            // The intensity is the second point's reflectivity, 7.
            Assert.Equal(7, (int)points[1]["Intensity"]);
            // The point interval is 20,000 tenths of a microsecond: the second point comes 2 ms later.
            Assert.Equal(2, (long)points[1]["Timestamp"] - (long)points[0]["Timestamp"]);
        }

        [Fact]
        public async Task LocalOccupancyMapMarksTheEndOfEachRayInTheVehicleFrame()
        {
            // Each loader below sends a single value from its file.
            using var harness = new GraphHarness();
            // The lidar sits 0.55 m ahead and 0.05 m left of the centre, turned to the left.
            harness.WriteLines("origin.jsonl", new Pose2D(0.55, 0.05, Math.PI / 2));
            // Vehicle pose in the world; the map's WorldOrigin is expected to equal this pose, not
            // the lidar origin.
            harness.WriteLines("pose.jsonl", new Pose2D(10, 5, 0.3));
            // Casting to object keeps the array as one line, one scan. The 0.1 m return at 1 rad
            // is below MinValidRange 0.2 and must leave no mark.
            harness.WriteLines("polar.jsonl", (object)new[] { new PolarPoint(1.0, 0), new PolarPoint(0.1, 1) });
            // Vehicle footprint, 0.8 m long and 0.6 m wide, centred on the vehicle.
            var vertex = new[] { new Pose2D(-0.4, -0.3), new Pose2D(0.4, -0.3), new Pose2D(0.4, 0.3), new Pose2D(-0.4, 0.3) };
            // A 4 m map at 0.1 m resolution is 40 by 40 cells, with the vehicle at cell (20, 20).
            // The lidar turned by 90 degrees sends the 1 m ray at angle 0 along +Y. It starts at
            // (0.55, 0.05), which is cell (25, 20), and ends at (0.55, 1.05), which is cell (25,
            // 30).
            var graph = new
            {
                components = new[]
                {
                    Part("map", "Algorithm.GridMap.LocalOccupancyMapBuilder", new
                    {
                        LocalWidth = 4.0, LocalHeight = 4.0, Resolution = 0.1, OccupyProbability = 0.8, FreeProbability = 0.2,
                        ObstacleThreshold = 0.7, MinValidRange = 0.2, VehicleVertex = vertex
                    }),
                    Part("origin", "Tools.Channel.ChannelJsonLoader<Norvilin.Robobase.Geometry.Pose2D>", new { Directory = harness.Folder, FileName = "origin.jsonl" }),
                    Part("pose", "Tools.Channel.ChannelJsonLoader<Norvilin.Robobase.Geometry.Pose2D>", new { Directory = harness.Folder, FileName = "pose.jsonl" }),
                    Part("scan", $"Tools.Channel.ChannelJsonLoader<{Ns}Coordinate.DataType.PolarPoint[]>", new { Directory = harness.Folder, FileName = "polar.jsonl" }),
                    // The scan comes after the poses, as it does from a running driver.
                    Part("later", $"Tools.TimeComponent.SpeedLimiter<{Ns}Coordinate.DataType.PolarPoint[]>", new { OutputIntervalMs = 300 }),
                    Part("out", "Tools.Channel.ChannelJsonRecorder<Norvilin.Robobase.Geometry.GridMap2D>", new { Directory = harness.Folder, FileName = "map.jsonl" })
                },
                connections = new[]
                {
                    new[] { "origin.Output", "map.InputLidarOrigin" },
                    new[] { "pose.Output", "map.InputCurPose" },
                    new[] { "scan.Output", "later.Input" },
                    new[] { "later.Output", "map.InputPolarPoints" },
                    new[] { "map.OutputLocalOccupancyMap", "out.Input" }
                }
            };
            // Stops at the first recorded map.
            await harness.RunAsync(graph, () => harness.ReadLines("map.jsonl").Length > 0);
            // The JSON line is turned back into a GridMap2D, so the test can walk its cells.
            var map = harness.ReadLines("map.jsonl")[0].ToObject<GridMap2D>();
            Assert.Equal(new Pose2D(10, 5, 0.3), map.WorldOrigin);
            var occupied = new List<(int, int)>();
            // Only cells whose value is exactly 1.0 count as occupied. The expected list is in the
            // order Each visits the cells.
            map.Each((cell, value) => { if (value == 1.0) occupied.Add((cell.X, cell.Y)); });
            // The ray from cell (25, 20) ends at (0.55, 1.05): its last three cells are occupied, the short return is skipped.
            Assert.Equal(new[] { (25, 28), (25, 29), (25, 30) }, occupied);
        }

        [Fact]
        public async Task SceneObstacleClientHandsCubePosesToTheSimulatorServer()
        {
            // The client sends poses over RPC on port 47441 to the scene server, and the test
            // checks that the server republishes them unchanged.
            using var harness = new GraphHarness();
            // The object cast keeps both poses in one line, so they travel as one array.
            harness.WriteLines("abs.jsonl", (object)new[] { new Pose2D(3, 4, 0.5), new Pose2D(-1, 2) });
            harness.WriteLines("rel.jsonl", (object)new[] { new Pose2D(1, 0) });
            var graph = new
            {
                components = new[]
                {
                    Part("tcp", "Simulator.SimulatorTcpServer", new { RpcPort = 47441 }),
                    Part("scene", "Simulator.Scene.SimObstacleRpcServer"),
                    Part("client", "Simulator.Scene.SimObstacleRpcClient", new { ServerIp = "127.0.0.1", RpcPort = 47441, TimeoutMs = 3000 }),
                    Part("abs", "Tools.Channel.ChannelJsonLoader<Norvilin.Robobase.Geometry.Pose2D[]>", new { Directory = harness.Folder, FileName = "abs.jsonl" }),
                    Part("rel", "Tools.Channel.ChannelJsonLoader<Norvilin.Robobase.Geometry.Pose2D[]>", new { Directory = harness.Folder, FileName = "rel.jsonl" }),
                    Part("absOut", "Tools.Channel.ChannelJsonRecorder<Norvilin.Robobase.Geometry.Pose2D[]>", new { Directory = harness.Folder, FileName = "absOut.jsonl" }),
                    Part("relOut", "Tools.Channel.ChannelJsonRecorder<Norvilin.Robobase.Geometry.Pose2D[]>", new { Directory = harness.Folder, FileName = "relOut.jsonl" })
                },
                connections = new[]
                {
                    new[] { "tcp.OutputTcpClient", "scene.InputTcpClient" },
                    new[] { "abs.Output", "client.InputAbsCubePoses" },
                    new[] { "rel.Output", "client.InputRelativeCubePoses" },
                    new[] { "scene.OutputAbsCubePoses", "absOut.Input" },
                    new[] { "scene.OutputRelativeCubePoses", "relOut.Input" }
                }
            };
            // Waits until both kinds of poses have reached the scene server's outputs.
            await harness.RunAsync(graph, () => harness.ReadLines("absOut.jsonl").Length > 0 && harness.ReadLines("relOut.jsonl").Length > 0);
            var abs = harness.ReadLines("absOut.jsonl")[0].ToObject<Pose2D[]>();
            // Compared with Pose2D equality, so all values and the order must match.
            Assert.Equal(new[] { new Pose2D(3, 4, 0.5), new Pose2D(-1, 2) }, abs);
            // The single relative pose must come through as sent.
            Assert.Equal(new Pose2D(1, 0), harness.ReadLines("relOut.jsonl")[0].ToObject<Pose2D[]>().Single());
        }

        [Fact]
        public async Task ObstacleDetectionGuardsMotionAndDetectorsFindObstaclesAndCollisions()
        {
            // Front and rear scans feed one detector; filtered points, a path and grid obstacles
            // feed the other two.
            using var harness = new GraphHarness();
            // Full type names reused by the Lines helper for the loaders and recorders below.
            const string Motion = Ns + "Driver.ChassisComponent.Datatype.RobotAckermanMotion", Poses = "Norvilin.Robobase.Geometry.Pose2D[]";
            // Builds 30 points spaced 0.2 rad apart, from 0 to 5.8 rad. The first four are at the
            // near range and the rest at 3 m.
            PolarPoint[] Scan(double near) => Enumerable.Range(0, 30).Select(i => new PolarPoint(i < 4 ? near : 3.0, i * 0.2)).ToArray();
            // 0.1 m is below both the front emergency limit (0.2) and the warning limit (0.5), so
            // both front flags are expected.
            harness.WriteLines("front.jsonl", (object)Scan(0.1));
            // 0.4 m is below the rear warning limit of 0.5 but above the emergency limit of 0.2,
            // so only the rear warning is expected.
            harness.WriteLines("rear.jsonl", (object)Scan(0.4));
            // One motion with V 0.5; the collision detector reads it directly, while
            // ObstacleDetection gets it through the SpeedLimiter.
            harness.WriteLines("motion.jsonl", new { V = 0.5, Theta = 0.1 });
            // A cluster of five inside the region of interest, one stray point inside, a cluster outside.
            var cluster = new[] { new Pose2D(2.0, 0), new Pose2D(2.06, 0), new Pose2D(2.06, 0.06), new Pose2D(2.0, 0.06), new Pose2D(2.03, 0.03) };
            // The five-point cluster and the stray point at (1, -0.5) lie inside the region of
            // interest, from 0 to 4 in X and -1 to 1 in Y. The copy shifted by 3 in Y lies outside
            // it. With MinClusterSize 3, the stray point cannot form an obstacle on its own.
            harness.WriteLines("points.jsonl", (object)cluster.Append(new Pose2D(1, -0.5)).Concat(cluster.Select(p => new Pose2D(p.Position.X, p.Position.Y + 3))).ToArray());
            // A straight path along X that ends at (2, 0), the centre of the grid obstacle.
            harness.WriteLines("path.jsonl", (object)new[] { new Pose2D(0, 0), new Pose2D(1, 0), new Pose2D(2, 0) });
            // One grid obstacle at (2, 0) with radius 0.2. Two of its raw points lie near the path
            // end and one is far away, at (5, 5). MinCollisionPointNumber is 2.
            harness.WriteLines("grid.jsonl", (object)new[] { new { Center = new Pose2D(2, 0), Radius = 0.2, RawPoints = new[] { new Pose2D(2.1, 0.1), new Pose2D(1.9, -0.1), new Pose2D(5, 5) } } });
            // The motion loader's output feeds both the SpeedLimiter in front of the
            // ObstacleDetection and the collision detector directly.
            var graph = new
            {
                components = new[]
                {
                    Part("detect", "Algorithm.ObstacleDetection", new JObject
                    {
                        ["lidar.front.warning"] = 0.5, ["lidar.front.emergency"] = 0.2, ["lidar.rear.warning"] = 0.5, ["lidar.rear.emergency"] = 0.2
                    }),
                    Part("later", $"Tools.TimeComponent.SpeedLimiter<{Motion}>", new { OutputIntervalMs = 300 }),
                    Part("roi", "Algorithm.LidarDetection.LidarRoiFilter", new { roiArray = new[] { new { Vertices = new[] { new Pose2D(0, -1), new Pose2D(4, -1), new Pose2D(4, 1), new Pose2D(0, 1) } } } }),
                    Part("obstacles", "Algorithm.LidarDetection.ObstacleDetector", new { MinClusterDistance = 0.1, MinClusterSize = 3, MaxPrjDistance = 0.05, GuessDistance = 0.5 }),
                    Part("collide", "Algorithm.LidarDetection.AckermanCollisionDetect", new
                    {
                        VehicleVertex = new[] { new Pose2D(-0.4, -0.3), new Pose2D(0.4, -0.3), new Pose2D(0.4, 0.3), new Pose2D(-0.4, 0.3) },
                        MinCollisionPointNumber = 2, ExamineStep = 10
                    }),
                    Lines(harness, "front", "Loader", $"{Ns}Coordinate.DataType.PolarPoint[]", "front.jsonl"),
                    Lines(harness, "rear", "Loader", $"{Ns}Coordinate.DataType.PolarPoint[]", "rear.jsonl"),
                    Lines(harness, "motion", "Loader", Motion, "motion.jsonl"),
                    Lines(harness, "points", "Loader", Poses, "points.jsonl"),
                    Lines(harness, "path", "Loader", Poses, "path.jsonl"),
                    Lines(harness, "grid", "Loader", "DataType.GridObstacle[]", "grid.jsonl"),
                    Lines(harness, "report", "Recorder", "string", "report.jsonl"),
                    Lines(harness, "guarded", "Recorder", Motion, "guarded.jsonl"),
                    Lines(harness, "found", "Recorder", "DataType.Obstacle[]", "found.jsonl"),
                    Lines(harness, "stop", "Recorder", Motion, "stop.jsonl"),
                    Lines(harness, "hits", "Recorder", "DataType.Collision[]", "hits.jsonl")
                },
                connections = new[]
                {
                    new[] { "front.Output", "detect.InputFrontLidarPolar" }, new[] { "rear.Output", "detect.InputRearLidarPolar" },
                    new[] { "motion.Output", "later.Input" }, new[] { "later.Output", "detect.InputAckermanMotion" },
                    new[] { "detect.OutputJsonReport", "report.Input" }, new[] { "detect.OutputAckermanMotion", "guarded.Input" },
                    new[] { "points.Output", "roi.InputLidarPoints" }, new[] { "roi.OutputFilteredPoints", "obstacles.InputLidarPoints" },
                    new[] { "obstacles.OutputObstacles", "found.Input" },
                    new[] { "path.Output", "collide.InputEstimatePoses" }, new[] { "grid.Output", "collide.InputObstacles" },
                    new[] { "motion.Output", "collide.InputEstimateMotion" },
                    new[] { "collide.OutputRobotMotion", "stop.Input" }, new[] { "collide.OutputCollisions", "hits.Input" }
                }
            };
            // Waits for exactly three reports and at least one line from each other recorder. Only
            // the last report is checked.
            await harness.RunAsync(graph, () => harness.ReadLines("report.jsonl").Length == 3 && harness.ReadLines("guarded.jsonl").Length > 0 &&
                                                harness.ReadLines("found.jsonl").Length > 0 && harness.ReadLines("hits.jsonl").Length > 0);
            // Each report is recorded as a JSON string, so it is parsed a second time.
            var report = JObject.Parse((string)harness.ReadLines("report.jsonl").Last());
            // Follows from the thresholds: front 0.1 m trips both limits, while rear 0.4 m trips
            // only the warning limit.
            Assert.Equal(new[] { true, true, true, false }, new[] { "IsFrontLidarWarning", "IsFrontLidarEmergency", "IsRearLidarWarning", "IsRearLidarEmergency" }.Select(k => (bool)report[k]));
            // With a front emergency reported, the guarded motion's V is expected to be 0 instead
            // of the loaded 0.5.
            Assert.Equal(0.0, (double)harness.ReadLines("guarded.jsonl")[0]["V"]);
            // The ROI and the minimum cluster size leave a single obstacle.
            var obstacle = harness.ReadLines("found.jsonl")[0].Single();
            // The lower bound is the cluster's near edge at X = 2.0. The upper bound, 2.56, is its
            // far edge at 2.06 plus the GuessDistance of 0.5.
            Assert.InRange((double)obstacle["Center"]["Position"]["X"], 2.0, 2.56);
            Assert.InRange((double)obstacle["Center"]["Position"]["Y"], 0.0, 0.06);
            // The collision detector also sets V to 0 in the motion it sends out.
            Assert.Equal(0.0, (double)harness.ReadLines("stop.jsonl")[0]["V"]);
            // The one expected collision is at the last path pose, X = 2.
            Assert.Equal(2.0, (double)harness.ReadLines("hits.jsonl")[0].Single()["CurPose"]["Position"]["X"]);
        }

        [Fact]
        public async Task Ld19DecoderPassesGoodFramesAndReportsCrcFailures()
        {
            // A good frame followed by a copy with one flipped bit: one frame should be decoded
            // and one CRC error reported.
            using var harness = new GraphHarness();
            // Twelve points with radii from 0.5 to 6 m and angles from 0.01 to 0.12 rad, each with
            // intensity 200.
            var message = Ld19MessageFactory.FromPolar(Enumerable.Range(1, 12).Select(i => new PolarPoint(i * 0.5, 0.01 * i)).ToArray(),
                Enumerable.Repeat(200.0, 12).ToArray(), 40.0, 1234);
            // The encoded message is framed by the Ld19 rule with its CRC validator, giving the
            // bytes a device would send.
            var frame = new ByteStreamBuilder(Ld19MessageUtils.Rule, Ld19MessageUtils.CrcValidator).Build(Ld19MessageUtils.Encode(message, 0, false));
            // The good frame is cloned, so flipping a bit in the copy leaves the original intact.
            var broken = (byte[])frame.Clone();
            // Flipping the lowest bit of byte 10 keeps the frame's length but breaks its checksum.
            broken[10] ^= 0x01;
            // A byte[] is not an object[], so both frames are written as one line and reach the
            // decoder as one chunk.
            harness.WriteLines("bytes.jsonl", frame.Concat(broken).ToArray());
            var graph = new
            {
                components = new[]
                {
                    Lines(harness, "bytes", "Loader", "byte[]", "bytes.jsonl"),
                    Part("decode", "Driver.Lidar.Ld19Decoder", new { BufferSize = 4096, Rotation = 0.0, Flip = false }),
                    Lines(harness, "frames", "Recorder", $"{Ns}Driver.Lidar.DataType.Ld19Message", "frames.jsonl"),
                    Lines(harness, "errors", "Recorder", $"{Ns}Communication.ByteStream.ByteStreamPackerError", "errors.jsonl")
                },
                connections = new[]
                {
                    new[] { "bytes.Output", "decode.InputByteArray" },
                    new[] { "decode.OutputLdMsg", "frames.Input" },
                    new[] { "decode.OutputDecodeError", "errors.Input" }
                }
            };
            // Waits for the error, which comes from the second frame in the chunk.
            await harness.RunAsync(graph, () => harness.ReadLines("errors.jsonl").Length > 0);
            // Single requires exactly one decoded frame; the broken one must not get through.
            var decoded = harness.ReadLines("frames.jsonl").Single().ToObject<Ld19Message>();
            // The raw distances must come through the encode and decode round trip unchanged.
            Assert.Equal(message.LdPointsRaw.Select(p => p.distance), decoded.LdPointsRaw.Select(p => p.distance));
            // The start angle matches the first point's angle, 0.01 rad, to three decimals.
            Assert.Equal(0.01, decoded.StartAngle, 3);
            // The broken frame must be reported as a CRC failure, not some other packing error.
            Assert.Equal(ByteStreamPackerError.CrcFailure, harness.ReadLines("errors.jsonl").Single().ToObject<ByteStreamPackerError>());
        }

        [Fact]
        public void SceneSimulatorServesOneClientAtATime()
        {
            // Components are built directly here, so that Enable can be switched on each one in
            // turn.
            var tcp = new Simulator.SimulatorTcpServer();
            var scene = new Simulator.Scene.SimObstacleRpcServer();
            tcp.SetProperty("RpcPort", 47541);
            // The TCP server hands each accepted client to the scene server.
            tcp.OutputTcpClient.Connect(scene.InputTcpClient);
            // Two clients set up the same way, competing for the one simulator.
            var clients = Enumerable.Range(0, 2).Select(_ => new Simulator.Scene.SimObstacleRpcClient()).ToArray();
            foreach (var client in clients)
            {
                client.SetProperty("ServerIp", "127.0.0.1");
                client.SetProperty("RpcPort", 47541);
                client.SetProperty("TimeoutMs", 3000);
            }
            // The chained assignment enables both the TCP server and the scene server before any
            // client starts.
            tcp.Enable = scene.Enable = true;
            try
            {
                // The first client takes the simulator.
                clients[0].Enable = true;
                // While the first client holds the simulator, enabling the second throws a
                // TimeoutException. Its message must contain the text checked next.
                var refused = Assert.Throws<TimeoutException>(() => clients[1].Enable = true);
                Assert.Contains("启动失败", refused.Message);
                // Stopping the first client frees the simulator for the next one.
                clients[0].Enable = false;
                // After the first client is disabled, the second client must start without an
                // exception.
                clients[1].Enable = true;
                Assert.True(clients[1].Enable);
            }
            finally
            {
                // Disables in reverse order: the clients last to first, then the scene server,
                // then the TCP server. The generic argument lets the two servers be appended to
                // the list of clients.
                foreach (var component in clients.Reverse().Append<BaseComponent>(scene).Append(tcp)) component.Enable = false;
            }
        }

        [Fact]
        public async Task LidarSimulatorKeepsScanningForItsClientWhenAnotherClientStops()
        {
            // Checks that scans keep flowing to the active client after a refused second session
            // stops.
            var tcp = new Simulator.SimulatorTcpServer();
            var sim = new Simulator.Lidar.SimLidarRpcServer();
            var client = new Simulator.Lidar.SimLidarRpcClient();
            tcp.SetProperty("RpcPort", 47551);
            sim.SetProperty("SendPort", 47552);
            // Start angle 0, a full turn, no rotation and no flip, the same values the graph test
            // uses.
            sim.SetProperty("LidarConfig", new Simulator.Lidar.SimLidarConfig(0.0, 2 * Math.PI, 0.0, false));
            client.SetProperty("ServerIp", "127.0.0.1");
            client.SetProperty("RpcPort", 47551);
            client.SetProperty("TimeoutMs", 3000);
            tcp.OutputTcpClient.Connect(sim.InputTcpClient);
            // The UDP socket is bound to the simulator's SendPort before anything starts, so the
            // scans sent there can be received.
            using var scans = new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 47552));
            tcp.Enable = sim.Enable = true;
            try
            {
                // The first client takes the simulator and its scans.
                client.Enable = true;
                // A second client that the simulator refused stops with its own session id.
                using var other = new System.Net.Sockets.TcpClient("127.0.0.1", 47551);
                // The server's first four bytes on a new connection are read as the session id.
                int id;
                // leaveOpen is true, so disposing the reader leaves the stream open for the RPC
                // channel.
                using (var reader = new BinaryReader(other.GetStream(), System.Text.Encoding.UTF8, true)) id = reader.ReadInt32();
                // JSON-RPC is attached to the same stream, after the id bytes have been read.
                var rpc = StreamJsonRpc.JsonRpc.Attach<Communication.ISimulatorLidarRpc>(other.GetStream());
                // The simulator is already taken, so Start with this id must return false, while
                // Stop with the same id must return true.
                Assert.False(await rpc.Start(id));
                Assert.True(await rpc.Stop(id));

                // A 360-point scan at 2 m is written straight into the simulator's input to
                // trigger a send.
                await sim.InputPolarArray.WriteAsync(StampFactory.Make(Enumerable.Range(0, 360).Select(d => new PolarPoint(2.0, d * Math.PI / 180)).ToArray()));
                // The receive starts after the write, so the check depends on the datagram still
                // waiting in the socket's buffer.
                var received = scans.ReceiveAsync();
                // The receive must finish before the 5 second delay, which shows the first
                // client's scans survived the other session's Stop.
                Assert.Same(received, await Task.WhenAny(received, Task.Delay(5000)));
            }
            finally
            {
                // Disables the client first, then the simulator, then the TCP server.
                foreach (var component in new BaseComponent[] { client, sim, tcp }) component.Enable = false;
            }
        }

        [Fact]
        public async Task Ld19PackerKeepsWholePacketsInsideTheSectorAndSplitsThoseOnItsEdges()
        {
            // Radians per degree, used to state the sector and the packet angles.
            const double Degree = Math.PI / 180;
            var packer = new Driver.Lidar.Ld19FramePacker();
            // The sector runs from 5 to 85 degrees.
            packer.SetProperty("StartRad", 5 * Degree);
            packer.SetProperty("RangeRad", 80 * Degree);
            packer.SetProperty("OriginName", "lidar.origin");
            // The test reads packed scans from this port.
            var scans = new InputPort<Stamp<PolarPoint[]>>();
            packer.OutputPolarPoints.Connect(scans);
            // 37 packets of 12 points, each spanning 9.9 degrees from k * 10 degrees: a scan closes past a full turn.
            for (var k = 0; k < 37; k++)
                await packer.InputLdMsg.WriteAsync(new Ld19Message
                {
                    Angular = 40, StartAngle = k * 10 * Degree, EndAngle = (k * 10 + 9.9) * Degree,
                    LdPointsRaw = Enumerable.Range(0, 12).Select(_ => new LdPoint { distance = 6, intensity = 230 }).ToArray()
                }.MakeStamp());
            // Every message is already waiting in the input when the packer is enabled.
            packer.Enable = true;
            try
            {
                // Waits at most 5 seconds for the first packed scan.
                var scan = (await scans.ReadAsync(new CancellationTokenSource(5000).Token)).Data;
                // Packets 1-7 whole, the six points past 5 degrees of packets 0 and 36, the six up to 85 degrees of packet 8.
                Assert.Equal(7 * 12 + 6 + 6 + 6, scan.Length);
                // Every angle must fall inside the sector, which includes packet 36's points after
                // they wrap past a full turn.
                Assert.All(scan, p => Assert.InRange(p.Theta, 5 * Degree, 85 * Degree));
            }
            finally
            {
                // The packer is disabled even when an assertion fails.
                packer.Enable = false;
            }

            // A near object seen after weak far returns is judged by its own intensities and stays where it is.
            var filtered = Driver.Lidar.Tools.Ld19Utils.FilterPoints(
                new[] { new PolarPoint(8, 0), new PolarPoint(8, 0.01), new PolarPoint(8, 0.02), new PolarPoint(1, 0.1), new PolarPoint(1, 0.11), new PolarPoint(1, 0.12) },
                new double[] { 10, 10, 10, 200, 200, 200 }, 3600, 15);
            // All six radii must come out unchanged and in order: three 8 m returns with intensity
            // 10, then three 1 m returns with intensity 200.
            Assert.Equal(new[] { 8.0, 8, 8, 1, 1, 1 }, filtered.Select(p => p.Radius));
        }
    }
}
