/*
 * Tests the RTK chain as graphs run by GraphHarness. It covers drivers turning simulated or serial
 * input into poses and diagnostics, relaying corrections from a caster, a beacon parser, heading
 * and turn validators, the reference setter and the monitor. Graphs are built from anonymous
 * objects, or from the shipped examples/rtk-simulator.graph.json, with helpers that prefix short
 * type names, add JSON line recorders and loaders in the harness folder, and write a per-test user
 * data copy with overrides. Hardware-mode tests stand in for serial devices with PtyPeer, which
 * runs socat to make a pseudo-terminal, and the driver tests stand in for the correction service
 * with NtripCaster on port 41151. Each test runs its graph until a condition on recorded lines
 * holds, then asserts on those lines; Dispose restores the shipped user data.
 */
using System.Diagnostics;
using System.Text;
using Newtonsoft.Json.Linq;
using Norvilin.Robobase.Component.Coordinate.Tools;
using Norvilin.Robobase.Component.Driver.Rtk.DataType;
using Xunit;

namespace Norvilin.Robobase.Component.Tests
{
    public class RtkTests : IDisposable
    {
        /// <summary>
        /// Namespace prefix that Component adds to short type names, also used to spell out generic
        /// argument types.
        /// </summary>
        private const string R = "Norvilin.Robobase.Component.";
        private const string Pose = "Norvilin.Robobase.Geometry.Pose2D";
        /// <summary>
        /// Same latitude and longitude as the reference point of the shipped user data, at zero
        /// altitude; ENU offsets are measured from it.
        /// </summary>
        private static readonly Wgs84 Refer = new Wgs84(39.8415866, 116.3233647, 0);

        /// <summary>
        /// xUnit makes a new instance per test, so each test gets its own harness folder, disposed
        /// in Dispose.
        /// </summary>
        private readonly GraphHarness _harness = new GraphHarness();

        /// <summary>A copy of the shipped user data with the given keys changed; graphs point at it.</summary>
        private string UserData(object overrides = null)
        {
            // Reads the user data copied next to the test assembly, so every test starts from the
            // shipped values.
            var data = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "userdata.json")));
            // Dotted names such as "rtk.device.port" become top-level keys, and Merge replaces the
            // shipped values under those keys.
            if (overrides != null) data.Merge(JObject.FromObject(overrides));
            // The copy lives in the harness folder; the reference test reads it back to see what
            // was saved.
            File.WriteAllText(_harness.PathOf("userdata.json"), data.ToString());
            return _harness.PathOf("userdata.json");
        }

        /// <summary>
        /// Short type names get the namespace prefix, names already starting with Norvilin are
        /// kept, and missing properties become an empty object.
        /// </summary>
        private object Component(string id, string type, object properties = null) =>
            new { id, type = type.StartsWith("Norvilin") ? type : R + type, properties = properties ?? new { } };

        /// <summary>
        /// Records what reaches Input into the named file in the harness folder, which the tests
        /// read back line by line with ReadLines.
        /// </summary>
        private object Recorder(string id, string type, string file) =>
            Component(id, $"Tools.Channel.ChannelJsonRecorder<{type}>", new { Directory = _harness.Folder, FileName = file });

        private object Loader(string id, string type, string file, params object[] lines)
        {
            // The lines are written before the component entry is made, so the file exists when
            // the graph loads it.
            _harness.WriteLines(file, lines);
            return Component(id, $"Tools.Channel.ChannelJsonLoader<{type}>", new { Directory = _harness.Folder, FileName = file });
        }

        /// <summary>
        /// Same JSON shape as a Pose2D: a Position with X and Y, plus a Direction.
        /// </summary>
        private static object PoseOf(double x, double y, double direction) => new { Position = new { X = x, Y = y }, Direction = direction };

        /// <summary>The example graph (a pose handed to the RTK simulator every 200 ms) with the driver of the given type.</summary>
        private string SimulatorGraph(string driver)
        {
            // Five directories above the build output, where the examples folder lies.
            var root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
            var graph = JObject.Parse(File.ReadAllText(Path.Combine(root, "examples/rtk-simulator.graph.json")));
            graph["userdata"] = UserData();
            // Components with a Directory property are retargeted: "out" goes to the harness
            // folder so recordings land where ReadLines looks, and any other directory goes to
            // examples so its input files are found.
            foreach (var properties in graph["components"].Select(c => c["properties"]).Where(p => p?["Directory"] != null))
                properties["Directory"] = (string)properties["Directory"] == "out" ? _harness.Folder : Path.Combine(root, "examples");
            // Only the type of the component with id rtk changes, so both driver variants run the
            // same graph.
            graph["components"].Single(c => (string)c["id"] == "rtk")["type"] = R + driver;
            return graph.ToString();
        }

        private async Task AssertSimulatedPoseComesBack(string driver)
        {
            // Healthy means the last recorded diagnostic has Success true; a missing file or field
            // counts as not healthy.
            bool Healthy() => _harness.ReadLines("rtk-diag.jsonl").LastOrDefault()?["Success"]?.Value<bool>() == true;
            // The graph runs until at least two poses are recorded and the driver reports healthy.
            await _harness.RunAsync(SimulatorGraph(driver), () => _harness.ReadLines("rtk-pose.jsonl").Length >= 2 && Healthy());

            var pose = _harness.ReadLines("rtk-pose.jsonl").Last();
            // The test expects x 3, y 4 and direction 0.5 to two decimals. The direction is
            // compared through AngleDifference, so a value wrapped by 2π still matches.
            Assert.Equal(3.0, (double)pose["Position"]["X"], 2);
            Assert.Equal(4.0, (double)pose["Position"]["Y"], 2);
            Assert.Equal(0, MathExtend.AngleDifference((double)pose["Direction"], 0.5), 2);
            // The rtk-real recording keeps x at 3 to six decimals.
            Assert.Equal(3.0, (double)_harness.ReadLines("rtk-real.jsonl").Last()["Position"]["X"], 6);
            Assert.True(Healthy());
            // The GPGGA position is the pose placed on the reference point: north is x, west is y.
            var gpgga = JObject.Parse((string)_harness.ReadLines("rtk-gpgga.jsonl").Last());
            var enu = CoordinateConverter.Wgs84ToEnu(new Wgs84((double)gpgga["Latitude"], (double)gpgga["Longitude"], 0), Refer);
            Assert.Equal(3.0, enu.N, 2);
            // With y 4 pointing west, east is -4.
            Assert.Equal(-4.0, enu.E, 2);
            // Fix quality 4 is RTK fixed in GGA.
            Assert.Equal(4, (int)gpgga["FixQuality"]);
        }

        [Fact]
        public Task RtkDriverTurnsSimulatedPoseIntoPoseDiagnosticsAndJson() => AssertSimulatedPoseComesBack("Driver.RtkDriver");

        [Fact]
        public Task RtkDriverCustomStationTurnsSimulatedPoseIntoPoseAndDiagnostics() => AssertSimulatedPoseComesBack("Driver.RtkDriverCustomStation");

        [Fact]
        public async Task RtkDriverRelaysCasterCorrectionsToReceiver()
        {
            // Bytes the caster serves as corrections; the test only checks that they reach the
            // receiver unchanged.
            var corrections = new byte[] { 0xD3, 0x00, 0x04, 0x4C, 0xE0, 0x00, 0x80, 0x11, 0x22, 0x33 };
            // A local caster on port 41151 accepting account rover with password secret; the user
            // data below points the driver at it.
            using var caster = new NtripCaster.NtripCaster(41151, "AUTO", "rover", "secret", corrections, 100);
            caster.Start();
            // The receiver side of the serial port: the driver opens the pseudo-terminal linked at
            // ttyRtk.
            using var receiver = new PtyPeer(_harness.PathOf("ttyRtk"));
            // A GGA sentence with fix quality 4, written to the driver as if it came from the
            // receiver.
            var gga = Encoding.ASCII.GetBytes(Gga(3954.495196, 11619.401882, 4));
            var graph = new
            {
                mode = "hardware",
                userdata = UserData(new Dictionary<string, object>
                {
                    ["rtk.device.port"] = _harness.PathOf("ttyRtk"), ["qxwz.port"] = 41151,
                    ["qxwz.account"] = "rover", ["qxwz.password"] = "secret"
                }),
                components = new[] { Component("rtk", "Driver.RtkDriver") }
            };
            // Once corrections came, the caster closes the connection: the service connects again.
            using var second = new NtripCaster.NtripCaster(41151, "AUTO", "rover", "secret", corrections, 100);
            var closed = false;
            // The first poll that finds the corrections at the receiver disposes the first caster,
            // freeing the port, and starts the second on it. The run ends once the second caster
            // has received a GGA sentence, meaning the driver connected again and sent its
            // position.
            bool Reconnected()
            {
                if (!closed && receiver.Saw(corrections))
                {
                    closed = true;
                    caster.Dispose();
                    second.Start();
                }
                return second.ReceivedGga.Count > 0;
            }
            using var feed = new CancellationTokenSource();
            // The receiver repeats the GGA sentence every 200 ms, so the driver always has a
            // position to upload.
            var feeding = receiver.FeedAsync(gga, 200, feed.Token);
            await _harness.RunAsync(graph, Reconnected, 25000);
            // Feeding stops only after the run, and is awaited so no write overlaps the disposal
            // of the receiver.
            feed.Cancel();
            await feeding;

            Assert.True(receiver.Saw(corrections));
            // Both casters received the GGA sentence as sent, less its line ending.
            Assert.Equal(Encoding.ASCII.GetString(gga).TrimEnd(), caster.ReceivedGga.First());
            Assert.Equal(Encoding.ASCII.GetString(gga).TrimEnd(), second.ReceivedGga.First());
            // The driver also wrote this command text to the receiver.
            Assert.Contains("MODE ROVER\r\n", receiver.Text);
        }

        [Fact]
        public async Task RtkDriverReportsARefusedCorrectionAccount()
        {
            // The caster expects password secret, while the user data below gives wrong, so the
            // account is refused.
            using var caster = new NtripCaster.NtripCaster(41151, "AUTO", "rover", "secret", new byte[] { 0xD3 }, 100);
            caster.Start();
            using var receiver = new PtyPeer(_harness.PathOf("ttyRtk"));
            var graph = new
            {
                mode = "hardware",
                userdata = UserData(new Dictionary<string, object>
                {
                    ["rtk.device.port"] = _harness.PathOf("ttyRtk"), ["qxwz.port"] = 41151,
                    ["qxwz.account"] = "rover", ["qxwz.password"] = "wrong"
                }),
                components = new[] { Component("rtk", "Driver.RtkDriver"), Recorder("diag", R + "Driver.DataType.Diagnostics", "diag.jsonl") },
                connections = new[] { new[] { "rtk.OutputRtkDiagnostics", "diag.Input" } }
            };
            var serviceError = (int)Driver.DataType.DriverErrorCode.RtkServerConnectError;
            // True once any recorded diagnostic carries the service connection error code.
            bool Reported() => _harness.ReadLines("diag.jsonl").Any(d => d["ErrorInfos"].Any(e => (int)e["Code"] == serviceError));
            using var feed = new CancellationTokenSource();
            var feeding = receiver.FeedAsync(Encoding.ASCII.GetBytes(Gga(3954.495196, 11619.401882, 4)), 200, feed.Token);
            await _harness.RunAsync(graph, Reported, 10000);
            feed.Cancel();
            await feeding;

            Assert.True(Reported());
            // The refused connection delivered none of the caster's bytes to the receiver.
            Assert.False(receiver.Saw(new byte[] { 0xD3 }));
        }

        [Fact]
        public async Task BeaconPositionAndMockHeadingBecomeLocalPose()
        {
            // Stands in for the beacon's serial port, read by the serial component.
            using var beacon = new PtyPeer(_harness.PathOf("ttyBeacon"));
            var graph = new
            {
                mode = "hardware",
                userdata = UserData(),
                components = new[]
                {
                    Component("serial", "Communication.SerialDriver", new { port = _harness.PathOf("ttyBeacon"), baud = 115200 }),
                    Component("beacon", "Driver.Rtk.Beacon.MarvelMindGNSS"),
                    Component("mock", "Driver.Monitor.RTKMonitorMock", new { NormalGnths = true }),
                    Component("pair", "Tools.Logical.Synthesizer<" + R + "Driver.Rtk.DataType.Gpgga," + R + "Driver.Rtk.DataType.Gnhdt>"),
                    Component("toPose", "Driver.Rtk.GpggaToPose2D"),
                    Component("refer", "Driver.Rtk.SetRtkRefer", new { DiffDistance = 2000.0 }),
                    Recorder("recPose", Pose, "pose.jsonl")
                },
                connections = new[]
                {
                    new[] { "serial.ByteOutputPort", "beacon.InputSerial" }, new[] { "beacon.OutputGpgga", "pair.Input1" },
                    new[] { "beacon.OutputGpgga", "refer.InputGpgga" }, new[] { "mock.OutputGnths", "pair.Input2" },
                    new[] { "pair.Output", "toPose.InputPortNmea" }, new[] { "refer.Output", "toPose.InputWgs84Refer" },
                    new[] { "toPose.OutputWgs84RefPushTrigger", "refer.InputPushTrigger" }, new[] { "toPose.OutputPortPose2D", "recPose.Input" }
                }
            };
            // 0.0054' north and 0.007' west of the reference point; a sentence with a broken checksum lies far away,
            // and one cut after the first checksum digit and one without a fix follow.
            const string noFix = "GPGGA,120000.00,,,,,0,00,99.9,,,,,,";
            // Replace puts a 0 before the asterisk, so the checksum no longer matches. [..^3]
            // drops the last checksum digit and the line ending before a new line ending is added.
            // The last sentence has fix quality 0 and a correct checksum.
            var bytes = Encoding.ASCII.GetBytes(Gga(3950.500596, 11619.394882, 4) + Gga(3951.0, 11620.0, 4).Replace("*", "0*")
                + Gga(3951.0, 11620.0, 4)[..^3] + "\r\n" + $"${noFix}*{Gpgga.CalculateChecksum(noFix):X2}\r\n");
            using var feed = new CancellationTokenSource();
            var feeding = beacon.FeedAsync(bytes, 200, feed.Token);
            // Runs until two poses are recorded; every recorded pose must come from the first
            // sentence, since the other three are expected to give none.
            await _harness.RunAsync(graph, () => _harness.ReadLines("pose.jsonl").Length >= 2);
            feed.Cancel();
            await feeding;

            // ddmm.mmmm turns into degrees as dd + mm.mmmm/60, e.g. 39 + 50.500596/60; altitude 10
            // is the one Gga writes.
            var expected = CoordinateConverter.Wgs84ToEnu(new Wgs84(39 + 50.500596 / 60, 116 + 19.394882 / 60, 10), Refer);
            var poses = _harness.ReadLines("pose.jsonl");
            Assert.True(poses.Length >= 2);
            Assert.All(poses, pose =>
            {
                Assert.Equal(expected.N, (double)pose["Position"]["X"], 2);
                // x is north and y is the negated east, as in the path files.
                Assert.Equal(-expected.E, (double)pose["Position"]["Y"], 2);
                // The direction built from the mock heading is expected to be -π.
                Assert.Equal(-Math.PI, (double)pose["Direction"], 6);
            });
            // 0.0054' of latitude is 0.00009°, about 10 m north.
            Assert.InRange(expected.N, 9.9, 10.1);
        }

        [Fact]
        public async Task ValidatorsMeasureHeadingOffsetAndTurnSense()
        {
            var graph = new
            {
                mode = "simulator",
                components = new[]
                {
                    // Driving along x while the heading reads 0.3; standing still while the heading grows.
                    Loader("straight", Pose, "straight.jsonl", Enumerable.Range(0, 40).Select(i => PoseOf(0.2 * i, 0, 0.3)).ToArray()),
                    Loader("turning", Pose, "turning.jsonl", Enumerable.Range(0, 40).Select(i => PoseOf(0, 0, 0.05 * i)).ToArray()),
                    Loader("verify", "bool", "verify.jsonl", true),
                    Component("pace", $"Tools.Logical.WhenAll3<{Pose},{Pose},Norvilin.Robobase.Trigger>"),
                    Component("timer", "Tools.TimeComponent.TimerTrigger", new { IntervalMs = 50 }),
                    Component("angle", "Algorithm.Localization.RtkAngleValidator", new { AheadTimeMs = 500, IntervalMs = 50 }),
                    Component("hand", "Algorithm.Localization.RtkHandValidator", new { TurnTimeMs = 500, IntervalMs = 50 }),
                    Recorder("recDiff", "double", "diff.jsonl"),
                    Recorder("recHand", "bool", "hand.jsonl"),
                    Recorder("recTurn", R + "Driver.ChassisComponent.Datatype.RobotAckermanMotion", "turn.jsonl")
                },
                connections = new[]
                {
                    new[] { "straight.Output", "pace.Input1" }, new[] { "turning.Output", "pace.Input2" }, new[] { "timer.OutputTrigger", "pace.Input3" },
                    new[] { "pace.Output1", "angle.InputRtkPose2D" }, new[] { "pace.Output2", "hand.InputRtkPose2D" },
                    new[] { "verify.Output", "angle.InputAngleVerify" }, new[] { "verify.Output", "hand.InputHandVerify" },
                    new[] { "angle.OutputAngleDiff", "recDiff.Input" }, new[] { "hand.OutputLeftHandVerify", "recHand.Input" },
                    new[] { "hand.OutputVThetaCtrl", "recTurn.Input" }
                }
            };
            // Runs until each validator has written exactly one result.
            await _harness.RunAsync(graph, () => _harness.ReadLines("diff.jsonl").Length == 1 && _harness.ReadLines("hand.jsonl").Length == 1);

            // Travel along x has direction 0 while the heading reads 0.3, and the test expects an
            // offset of -0.3.
            Assert.Equal(-0.3, (double)_harness.ReadLines("diff.jsonl").Single(), 6);
            // The growing heading is expected to pass the left-hand check.
            Assert.True((bool)_harness.ReadLines("hand.jsonl").Single());
            var turn = _harness.ReadLines("turn.jsonl").First();
            Assert.Equal(0.5, (double)turn["V"], 6);
            // The first turn command is expected at speed 0.5 and angle π/9.
            Assert.Equal(Math.PI / 9, (double)turn["Theta"], 5);
        }

        [Fact]
        public async Task ReferenceMovesOnlyForFixFartherThanDiffDistanceAndIsSaved()
        {
            // Metres become degrees using about 111000 m per degree of latitude and 85400 m per
            // degree of longitude near this latitude. This is a rough scale, hence the 10 m
            // tolerance below.
            object Fix(double north, double east) => new
            {
                Latitude = Refer.Latitude + north / 111000, Longitude = Refer.Longitude + east / 85400, FixQuality = 4
            };
            var graph = new
            {
                mode = "simulator",
                userdata = UserData(),
                components = new[]
                {
                    // About 1.9 km away, then 1.5 km north and 1.5 km east: farther than 2 km only together.
                    Loader("fixes", R + "Driver.Rtk.DataType.Gpgga", "fixes.jsonl", Fix(1900, 0), Fix(1500, 1500)),
                    Component("refer", "Driver.Rtk.SetRtkRefer", new { DiffDistance = 2000.0 }),
                    Recorder("recRefer", R + "Driver.Rtk.DataType.Wgs84", "refer.jsonl")
                },
                connections = new[] { new[] { "fixes.Output", "refer.InputGpgga" }, new[] { "refer.Output", "recRefer.Input" } }
            };
            // Runs until two reference values are recorded.
            await _harness.RunAsync(graph, () => _harness.ReadLines("refer.jsonl").Length == 2);

            var refers = _harness.ReadLines("refer.jsonl");
            Assert.Equal(2, refers.Length);
            // The first fix, 1.9 km away, leaves the reference where it was, yet a reference is
            // still published.
            Assert.Equal(Refer.Latitude, (double)refers[0]["Latitude"], 9);
            var moved = CoordinateConverter.Wgs84ToEnu(refers[1].ToObject<Wgs84>(), Refer);
            // The second fix is about 2121 m away, √(1500²+1500²), beyond the 2000 m limit, so the
            // reference moves onto it; ten metres of tolerance allow for the rough scales in Fix.
            Assert.Equal(1500, moved.N, 10.0);
            Assert.Equal(1500, moved.E, 10.0);
            // The moved reference is also written into the user data copy under rtk.refer.
            var saved = JObject.Parse(File.ReadAllText(_harness.PathOf("userdata.json")))["rtk.refer"];
            Assert.Equal((double)refers[1]["Longitude"], (double)saved["Longitude"], 9);
        }

        [Fact]
        public async Task MonitorReportsEachFixChangeAndServiceFailure()
        {
            var graph = new
            {
                mode = "simulator",
                components = new[]
                {
                    Component("mock", "Driver.Monitor.RTKMonitorMock", new { NormalGpgga = true, NoFixtureGpgga = true, RTKServiceConnectError = true }),
                    Component("monitor", "Driver.Rtk.RtkMonitor"),
                    Recorder("recDiag", R + "Driver.DataType.Diagnostics", "diag.jsonl")
                },
                connections = new[]
                {
                    new[] { "mock.OutputGpgga", "monitor.InputGpgga" },
                    new[] { "mock.OutputRtkQxwzServiceConnectSignal", "monitor.InputRtkServiceConnectSignal" },
                    new[] { "monitor.OutputRtkDiagnostic", "recDiag.Input" }
                }
            };
            var notFix = (int)Driver.DataType.DriverErrorCode.RtkNotFix;
            bool HasNotFix(JToken diag) => diag["ErrorInfos"].Any(e => (int)e["Code"] == notFix);
            // Runs until at least two recorded diagnostics are free of the not-fixed code.
            await _harness.RunAsync(graph, () => _harness.ReadLines("diag.jsonl").Count(d => !HasNotFix(d)) >= 2);

            // Each round brings a fixed and then a single-point position: the fix error comes and goes.
            var diags = _harness.ReadLines("diag.jsonl");
            var serviceError = (int)Driver.DataType.DriverErrorCode.RtkServerConnectError;
            Assert.Contains(diags, d => HasNotFix(d));
            Assert.True(diags.Count(d => !HasNotFix(d)) >= 2);
            // The service error is expected to keep every diagnostic unsuccessful, even one whose
            // fix is good.
            Assert.All(diags, d => Assert.False((bool)d["Success"]));
            // The latest diagnostic still carries the service connection error.
            Assert.Contains(diags.Last()["ErrorInfos"], e => (int)e["Code"] == serviceError);
        }

        /// <summary>A GPGGA sentence at the given ddmm.mmmm position, with its checksum.</summary>
        private static string Gga(double latitude, double longitude, int fix)
        {
            // Invariant formatting keeps the decimal point a dot. Latitude is padded to ddmm and
            // longitude to dddmm with six decimals (e.g. 3954.495196 and 11619.401882), followed
            // by fix quality and fixed satellite, precision and altitude fields.
            var body = FormattableString.Invariant($"GPGGA,120000.00,{latitude:0000.000000},N,{longitude:00000.000000},E,{fix},20,0.8,10.0,M,1.0,M,1.0,0000");
            // The checksum of the body between $ and * as two upper-case hex digits, then CRLF.
            return $"${body}*{Gpgga.CalculateChecksum(body):X2}\r\n";
        }

        public void Dispose()
        {
            // Reloads the shipped user data into the shared UserDataManager, so values a test's
            // graph loaded or saved, such as a moved reference, do not carry into later tests.
            UserDataManager.Instance.Load(Path.Combine(AppContext.BaseDirectory, "userdata.json"));
            _harness.Dispose();
        }

        /// <summary>The far end of a pseudo-terminal pair whose near end is linked at the given path.</summary>
        private sealed class PtyPeer : IDisposable
        {
            private readonly Process _socat;
            private readonly List<byte> _received = new List<byte>();

            public PtyPeer(string link)
            {
                // socat creates a raw pseudo-terminal without echo, linked at the path, and joins
                // it to its standard streams. Bytes written to its stdin come out at the device,
                // and what the driver writes to the device arrives on its stdout.
                _socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={link} STDIO")
                {
                    RedirectStandardInput = true, RedirectStandardOutput = true
                });
                // A background loop appends every byte read until stdout closes; the lock guards
                // the list shared with Text and Saw.
                _ = Task.Run(async () =>
                {
                    var buffer = new byte[4096];
                    int count;
                    while ((count = await _socat.StandardOutput.BaseStream.ReadAsync(buffer)) > 0)
                        lock (_received) _received.AddRange(buffer.Take(count));
                });
                // Waits up to 5 s for socat to create the link so the graph can open the device,
                // returning even if the link never appears.
                var watch = Stopwatch.StartNew();
                while (!File.Exists(link) && watch.ElapsedMilliseconds < 5000) Thread.Sleep(20);
            }

            public string Text
            {
                get
                {
                    // A snapshot of everything received so far, decoded as ASCII.
                    lock (_received) return Encoding.ASCII.GetString(_received.ToArray());
                }
            }

            public bool Saw(byte[] pattern)
            {
                // True when the byte sequence appears anywhere in what has been received so far.
                lock (_received) return _received.ToArray().AsSpan().IndexOf(pattern) >= 0;
            }

            public void Write(byte[] bytes)
            {
                _socat.StandardInput.BaseStream.Write(bytes);
                // Flushed so the bytes reach the pseudo-terminal at once.
                _socat.StandardInput.BaseStream.Flush();
            }

            public async Task FeedAsync(byte[] bytes, int intervalMs, CancellationToken token)
            {
                while (!token.IsCancellationRequested)
                {
                    Write(bytes);
                    // The delay ignores the token, so cancellation ends the loop at the next
                    // check, up to one interval later, and the task completes without throwing.
                    await Task.Delay(intervalMs, CancellationToken.None);
                }
            }

            public void Dispose()
            {
                // Kills socat if it still runs, then waits up to 2 s for it to exit before
                // releasing the process.
                if (!_socat.HasExited) _socat.Kill();
                _socat.WaitForExit(2000);
                _socat.Dispose();
            }
        }
    }
}
