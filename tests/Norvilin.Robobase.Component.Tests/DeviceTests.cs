/*
 * Tests operator-device drivers by playing the device. A PtyPair gives the driver one end of a
 * socat pseudo-terminal pair while the test reads and writes device-framed bytes on the other, or
 * else a simulator input or mock replaces the hardware. RunAsync here loads a graph built from
 * anonymous objects and can set inputs before start. It then runs a device loop in parallel until
 * a condition over recorder files holds or nine seconds pass, and cancels both. Healthy and Codes
 * read the recorded diagnostics, which most tests check along with the recorder outputs.
 */
using System.Diagnostics;
using System.IO.Ports;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Norvilin.Robobase.Component.Communication.ByteStream;
using Norvilin.Robobase.Component.Communication.ByteStream.Tools;
using Norvilin.Robobase.Component.Driver;
using Norvilin.Robobase.Component.Driver.ControlPanel;
using Norvilin.Robobase.Component.Driver.Joystick.Mk12.DataType;
using Norvilin.Robobase.Component.Driver.Logitech;
using Norvilin.Robobase.Component.Driver.PantilCamera;
using Norvilin.Robobase.Component.Driver.SerialRelay.DataType;
using Norvilin.Robobase.Component.Driver.SerialRelay.Tools;
using Norvilin.Robobase.Host;
using Xunit;

namespace Norvilin.Robobase.Component.Tests
{
    /// <summary>Operator devices: MK12 remote, G29 wheel, pan-tilt camera, carts control panel, serial relay.</summary>
    public class DeviceTests
    {
        private const string Ns = "Norvilin.Robobase.Component.";

        /// <summary>
        /// Anonymous object that serialises to a recorder entry writing to "&lt;id&gt;.jsonl", so
        /// each recorder's file is found by its id.
        /// </summary>
        private static object Recorder(GraphHarness harness, string id, string type) => new
        {
            id,
            type = $"{Ns}Tools.Channel.ChannelJsonRecorder<{type}>",
            properties = new { Directory = harness.Folder, FileName = id + ".jsonl" }
        };

        private static object DiagRecorder(GraphHarness harness) => Recorder(harness, "diag", Ns + "Driver.DataType.Diagnostics");

        /// <summary>Loads and enables the graph, lets the test drive it, waits for done, then disables it.</summary>
        private static async Task RunAsync(GraphHarness harness, object graph, Func<Graph, CancellationToken, Task> drive, Func<bool> done,
            Action<Graph> before = null)
        {
            // The graph goes through a file because Graph.Load takes a path.
            var file = harness.PathOf("device.graph.json");
            File.WriteAllText(file, JsonConvert.SerializeObject(graph));
            var loaded = Graph.Load(file);
            // Runs before RunAsync starts, so inputs written here are already queued when the
            // components start.
            before?.Invoke(loaded);
            using var stop = new CancellationTokenSource();
            var run = loaded.RunAsync(stop.Token);
            // The device loop runs on the thread pool with the same token, so cancelling stops
            // both the graph and the simulated device.
            var driving = Task.Run(() => drive(loaded, stop.Token));
            try
            {
                var watch = Stopwatch.StartNew();
                // Polls every 50 ms. A timeout ends the wait without failing, and the test's own
                // asserts then report what is missing; a faulted device loop ends it early.
                while (!done() && watch.ElapsedMilliseconds < 9000 && !driving.IsFaulted)
                    await Task.Delay(50);
            }
            finally
            {
                // Cancellation comes first so the graph run and the device loop can finish and be
                // awaited.
                stop.Cancel();
                await run;
                try
                {
                    // Cancelled delays end the loop with OperationCanceledException, which is
                    // expected. Any other exception from the loop is rethrown and fails the test.
                    await driving;
                }
                catch (OperationCanceledException)
                {
                }
            }
        }

        /// <summary>
        /// True only when the latest diagnostic succeeded, so an empty file counts as unhealthy.
        /// </summary>
        private static bool Healthy(JToken[] diagnostics) => diagnostics.Length > 0 && (bool)diagnostics[^1]["Success"];

        /// <summary>
        /// Every distinct error code across all recorded diagnostics, in any order.
        /// </summary>
        private static int[] Codes(JToken[] diagnostics) =>
            diagnostics.SelectMany(d => d["ErrorInfos"]).Select(e => (int)e["Code"]).Distinct().ToArray();

        [Fact]
        public async Task Mk12FramesOverSerialBecomeChassisCameraAndStopCommands()
        {
            using var harness = new GraphHarness();
            using var pty = new PtyPair(harness.Folder);
            var graph = new
            {
                mode = "hardware",
                components = new[]
                {
                    new { id = "mk12", type = Ns + "Driver.Mk12Driver", properties = (object)new Dictionary<string, object> { ["mk12.port"] = pty.DriverEnd } },
                    Recorder(harness, "control", Ns + "Driver.Joystick.JoystickChassisControl"),
                    Recorder(harness, "stop", "bool"),
                    Recorder(harness, "target", Ns + "Driver.PantilCamera.PantilCameraTarget"),
                    DiagRecorder(harness)
                },
                connections = new[]
                {
                    new[] { "mk12.OutputJoystickControl", "control.Input" }, new[] { "mk12.OutputEmergencyStop", "stop.Input" },
                    new[] { "mk12.OutputPantilTarget", "target.Input" }, new[] { "mk12.OutputDiagnostic", "diag.Input" }
                }
            };
            var builder = new ByteStreamBuilder(Mk12Utils.Rule, Mk12Utils.CrcValidator);
            // One remote state shared with the loop below, built with the MK12 rule and check so
            // the driver can parse it.
            var frame = new Mk12Data { LeftY = 0.5, RightX = -0.25, SA = 1, SB = 0, S1 = -1, S2 = -1, LD1 = 0.5, RD1 = -0.5 };
            await RunAsync(harness, graph, async (_, token) =>
            {
                // The remote streams its state; the stop button goes down once control has arrived.
                while (!token.IsCancellationRequested)
                {
                    // The stop switch changes only after the first control record, so the driver
                    // sees both switch positions.
                    if (harness.ReadLines("control.jsonl").Length > 0) frame.S1 = 1;
                    pty.Write(builder.Build(Mk12Utils.EncodeToBytes(frame)));
                    await Task.Delay(30, token);
                }
            }, () => harness.ReadLines("stop.jsonl").Length >= 2 && Healthy(harness.ReadLines("diag.jsonl")));

            var control = harness.ReadLines("control.jsonl")[^1];
            Assert.Equal(0.5, (double)control["Vertical"], 2);
            Assert.Equal(-0.25, (double)control["Horizontal"], 2);
            Assert.Equal(2.0 / 3, (double)control["SpeedLevel"], 6);
            // An exact array, so there were exactly two stop records when the run ended.
            Assert.Equal(new[] { true, true }, harness.ReadLines("stop.jsonl").Select(s => (bool)s).ToArray());
            var target = harness.ReadLines("target.jsonl")[0];
            Assert.Equal(80, (double)target["Heading"], 0);
            Assert.Equal(-45, (double)target["Pitch"], 0);
            Assert.True(Healthy(harness.ReadLines("diag.jsonl")));
        }

        [Fact]
        public async Task Mk12SimulatorReportsSerialLinkUpSoDiagnosticsClear()
        {
            using var harness = new GraphHarness();
            // One simulated remote state replayed into the driver's simulator input instead of
            // serial data.
            harness.WriteLines("sim.jsonl", new Mk12Data { SA = 1, SB = 1, S1 = -1, S2 = 1 });
            var graph = new
            {
                mode = "simulator",
                components = new[]
                {
                    new { id = "sim", type = Ns + "Tools.Channel.ChannelJsonLoader<" + Ns + "Driver.Joystick.Mk12.DataType.Mk12Data>",
                          properties = (object)new { Directory = harness.Folder, FileName = "sim.jsonl" } },
                    new { id = "mk12", type = Ns + "Driver.Mk12Driver", properties = (object)new { } },
                    DiagRecorder(harness)
                },
                connections = new[] { new[] { "sim.Output", "mk12.InputSimMk12Data" }, new[] { "mk12.OutputDiagnostic", "diag.Input" } }
            };
            // Nothing to drive; the loaded state alone should make the latest diagnostic succeed.
            await RunAsync(harness, graph, (_, _) => Task.CompletedTask, () => Healthy(harness.ReadLines("diag.jsonl")));
            Assert.True(Healthy(harness.ReadLines("diag.jsonl")));
        }

        [Fact]
        public async Task G29MockCommandsReachRobotOverUdp()
        {
            using var harness = new GraphHarness();
            // The wheel driver sends to the robot driver over local UDP port 47102. The robot side
            // has a 2000 ms listen timeout, so the mock must keep data flowing.
            var graph = new
            {
                mode = "simulator",
                components = new[]
                {
                    new { id = "wheel", type = Ns + "Driver.G29CtrlDriver",
                          properties = (object)new Dictionary<string, object> { ["robot.address"] = "127.0.0.1", ["robot.port"] = 47102 } },
                    new { id = "robot", type = Ns + "Driver.G29RobotDriver",
                          properties = (object)new Dictionary<string, object> { ["listen.port"] = 47102, ["listen.timeout"] = 2000 } },
                    Recorder(harness, "control", Ns + "Driver.Joystick.JoystickChassisControl"),
                    Recorder(harness, "stop", "bool"),
                    Recorder(harness, "camera", Ns + "Driver.PantilCamera.PantilCameraMotion"),
                    DiagRecorder(harness)
                },
                connections = new[]
                {
                    new[] { "robot.OutputJoystickControl", "control.Input" }, new[] { "robot.OutputEmergencyStop", "stop.Input" },
                    new[] { "robot.OutputPantilMotion", "camera.Input" }, new[] { "robot.OutputDiagnostic", "diag.Input" }
                }
            };
            await RunAsync(harness, graph, (loaded, _) =>
            {
                // The drive callback runs once; it takes the wheel component from the loaded graph
                // and drives its mock input sequence.
                var mock = ((G29CtrlDriver)loaded.Components["wheel"]).Mock;
                mock.MockPowerOn();
                mock.MockUsbOn();
                mock.MockButtonClick(G29ButtonEnum.Cross);
                mock.MockAxisTo(G29AxisEnum.Accelerator, -15000);
                mock.MockAxisTo(G29AxisEnum.SteeringWheel, -16000);
                mock.MockHatTo(G29HatEnum.Left);
                mock.MockButtonClick(G29ButtonEnum.L1);
                return Task.CompletedTask;
            }, () => harness.ReadLines("control.jsonl").Any(c => (double)c["Vertical"] > 0.7 && (double)c["Horizontal"] > 0.4)
                     && harness.ReadLines("stop.jsonl").Length > 0 && harness.ReadLines("camera.jsonl").Length > 0);

            var control = harness.ReadLines("control.jsonl")[^1];
            Assert.Equal(0.75, (double)control["Vertical"], 3);
            Assert.Equal(0.5, (double)control["Horizontal"], 2);
            Assert.Equal(0.2, (double)control["SpeedLevel"], 6);
            Assert.True((bool)harness.ReadLines("stop.jsonl")[^1]);
            var camera = harness.ReadLines("camera.jsonl")[^1];
            Assert.Equal(1.0, (double)camera["Heading"]);
            Assert.Equal(0.0, (double)camera["Pitch"]);
            Assert.True(Healthy(harness.ReadLines("diag.jsonl")));

            // Unplugging the wheel in teaching mode hands the right back, so the chassis is no longer driven.
            var controller = new G29Controller();
            // Only the right output is connected; the controller is driven without a graph.
            var rights = new InputPort<Stamp<Driver.Joystick.JoystickChassisRight>>();
            controller.OutputRobotRight.Connect(rights);
            // Enabled after connecting, so the first right message has a port to reach.
            controller.Enable = true;
            try
            {
                // Each read fails with a cancellation after five seconds instead of hanging if no
                // right message comes.
                using var timeout = new CancellationTokenSource(5000);
                await controller.InputG29Event.WriteAsync(StampFactory.Make<IG29Event>(new G29ButtonDownEvent { Button = G29ButtonEnum.Cross }));
                await controller.InputG29Event.WriteAsync(StampFactory.Make<IG29Event>(new G29AxisEvent { Axis = G29AxisEnum.Accelerator, Value = -15000 }));
                await controller.InputG29Event.WriteAsync(StampFactory.Make<IG29Event>(new G29DeviceRemoveEvent()));
                // Taking the wheel first grants the right; removing the device then withdraws it.
                Assert.True((await rights.ReadAsync(timeout.Token)).Data.HasRight);
                Assert.False((await rights.ReadAsync(timeout.Token)).Data.HasRight);
            }
            finally
            {
                // The controller is always disabled, even if a read times out.
                controller.Enable = false;
            }
        }

        [Fact]
        public async Task PantilCameraAnswersQueriesAndTakesTargetAngle()
        {
            using var harness = new GraphHarness();
            using var pty = new PtyPair(harness.Folder);
            // Target heading 30, roll 0, pitch -10 degrees, sent in before any other targets.
            harness.WriteLines("targets.jsonl", new PantilCameraTarget(30, 0, -10));
            var graph = new
            {
                mode = "hardware",
                components = new[]
                {
                    new { id = "targets", type = Ns + "Tools.Channel.ChannelJsonLoader<" + Ns + "Driver.PantilCamera.PantilCameraTarget>",
                          properties = (object)new { Directory = harness.Folder, FileName = "targets.jsonl" } },
                    new { id = "cam", type = Ns + "Driver.PantilCameraDriver", properties = (object)new Dictionary<string, object> { ["pantil.port"] = pty.DriverEnd } },
                    Recorder(harness, "info", Ns + "Driver.PantilCamera.PantilCameraInfo"),
                    Recorder(harness, "angle", Ns + "Driver.PantilCamera.PantilAngleInfo")
                },
                connections = new[]
                {
                    new[] { "targets.Output", "cam.InputPantilAngle" }, new[] { "cam.OutputPantiCameraInfo", "info.Input" },
                    new[] { "cam.OutputPantilAngle", "angle.Input" }
                }
            };
            var commands = new List<byte[]>();
            // The two commands expected from the inputs set before start: back to centre and
            // target (0, 0, 20). Pitch 20 in tenths is 200, stored as 0x00C8.
            byte[] backCenter = [0x05, 0x02], pitchUp = [0x05, 0x05, 0, 0, 0, 0, 0x00, 0xC8, 0x01];
            // The device loop adds commands while the done condition reads them on another thread,
            // hence the lock.
            bool Sent(byte[] command) { lock (commands) return commands.Any(c => c.SequenceEqual(command)); }
            await RunAsync(harness, graph, async (_, token) =>
            {
                // The camera: commands come framed by the encoder's rule, replies go out framed by the decoder's.
                var parser = new ByteStreamParser(PantilCameraUtils.BuilderRule, PantilCameraUtils.CrcValidator);
                var reply = new ByteStreamBuilder(PantilCameraUtils.ParserRule, PantilCameraUtils.CrcValidator);
                while (!token.IsCancellationRequested)
                {
                    parser.NotifyReceived(await pty.ReadAsync(token));
                    // Results with a null payload are skipped, so parse failures are not recorded
                    // as commands.
                    foreach (var (command, _) in parser.Process().Where(p => p.Item1 != null))
                    {
                        lock (commands) commands.Add(command);
                        // List patterns match whole commands. Unknown commands get no answer,
                        // which Sent still records.
                        byte[] answer = command switch
                        {
                            [0x00, 0x01] => [0x00, 0x01, 0x02, .. "CAM-2.1.0-A"u8, 0x00],
                            [0x00, 0x02] => [0x00, 0x02, 0x00, .. "PTZ-v1.4"u8, 0x00, 0x00],
                            [0x00, 0x05, 0x01] => [0x00, 0x05, 0x01, (byte)PantilMode.HeadingFollow],
                            // Heading 30.00, roll 0, pitch -10.00, base heading 1.50, in 0.01 degree big endian.
                            [0x00, 0x05, 0x02] => [0x00, 0x05, 0x01, 0x0B, 0xB8, 0, 0, 0xFC, 0x18, 0x00, 0x96, 0, 0, 0, 0],
                            _ => null
                        };
                        if (answer != null) pty.Write(reply.Build(answer));
                    }
                }
            }, () => harness.ReadLines("angle.jsonl").Length > 0 && Sent(backCenter) && Sent(pitchUp), loaded =>
            {
                // Back to centre and a new target, waiting together when the camera starts, both go out.
                var cam = (PantilCameraDriver)loaded.Components["cam"];
                // These inputs are queued before the graph starts, so they wait alongside the
                // loaded target.
                cam.InputBackToCenter.WriteAsync(StampFactory.Make(new Trigger()));
                cam.InputPantilAngle.WriteAsync(StampFactory.Make(new PantilCameraTarget(0, 0, 20)));
            });

            var info = harness.ReadLines("info.jsonl").Single();
            // The trailing NUL bytes of the reply are kept in the version strings.
            Assert.Equal("CAM-2.1.0-A\0", (string)info["CameraVersion"]);
            Assert.Equal("PTZ-v1.4\0\0", (string)info["ProtocolVersion"]);
            Assert.Equal((int)PantilMode.HeadingFollow, (int)info["Mode"]);
            var angle = harness.ReadLines("angle.jsonl")[0];
            Assert.Equal(30.0, (double)angle["Heading"], 6);
            Assert.Equal(-10.0, (double)angle["Pitch"], 6);
            Assert.Equal(1.5, (double)angle["BaseHeading"], 6);
            // Target 30 / 0 / -10 degrees goes out in tenths: heading, roll, pitch, then the slow-speed flag.
            Assert.True(Sent([0x05, 0x05, 0x01, 0x2C, 0, 0, 0xFF, 0x9C, 0x01]) && Sent(backCenter) && Sent(pitchUp));
        }

        [Fact]
        public async Task PantilCameraErrorReplyAndCorruptFrameReachDiagnostics()
        {
            using var harness = new GraphHarness();
            using var pty = new PtyPair(harness.Folder);
            var graph = new
            {
                mode = "hardware",
                components = new[]
                {
                    new { id = "cam", type = Ns + "Driver.PantilCameraDriver", properties = (object)new Dictionary<string, object> { ["pantil.port"] = pty.DriverEnd } },
                    DiagRecorder(harness)
                },
                connections = new[] { new[] { "cam.OutputDiagnostics", "diag.Input" } }
            };
            // Replies are framed with the rule the driver parses, so only the deliberate damage
            // produces errors.
            var reply = new ByteStreamBuilder(PantilCameraUtils.ParserRule, PantilCameraUtils.CrcValidator);
            await RunAsync(harness, graph, async (_, token) =>
            {
                while (!token.IsCancellationRequested)
                {
                    // The camera answers "length error", then sends a frame whose check byte is damaged.
                    pty.Write(reply.Build([0x00, (byte)PantilCameraErrorType.ErrorLength]));
                    var damaged = reply.Build([0x00, 0x05, 0x01, 0x01]);
                    // Flipping every bit of the last byte breaks the frame check.
                    damaged[^1] ^= 0xFF;
                    pty.Write(damaged);
                    await Task.Delay(50, token);
                }
            }, () => Codes(harness.ReadLines("diag.jsonl")).Contains(LengthError) && Codes(harness.ReadLines("diag.jsonl")).Contains(DecodeCrc));

            Assert.Contains(LengthError, Codes(harness.ReadLines("diag.jsonl")));
            Assert.Contains(DecodeCrc, Codes(harness.ReadLines("diag.jsonl")));
        }

        private const int LengthError = (int)Driver.DataType.DriverErrorCode.PantilCameraErrorLength;
        private const int DecodeCrc = (int)Driver.DataType.DriverErrorCode.ByteStreamDecodeCrcError;

        /// <summary>
        /// Payload of three 16-bit values, high byte first (left, right, speed), then a buttons
        /// byte and a status byte, framed with the panel decoder's rule.
        /// </summary>
        private static byte[] PanelFrame(int left, int right, int speed, byte buttons, byte status = 0) =>
            new ByteStreamBuilder(CartsControlPanelDecoder.Rule, CartsControlPanelDecoder.CrcValidator).Build(
                [(byte)(left >> 8), (byte)left, (byte)(right >> 8), (byte)right, (byte)(speed >> 8), (byte)speed, buttons, status]);

        /// <summary>
        /// Both panel tests use this graph: control, right and diagnostics each go to their own
        /// recorder.
        /// </summary>
        private static object PanelGraph(GraphHarness harness, PtyPair pty) => new
        {
            mode = "hardware",
            components = new[]
            {
                new { id = "panel", type = Ns + "Driver.CartsControlPanelDriver",
                      properties = (object)new Dictionary<string, object> { ["controlpanel.port"] = pty.DriverEnd } },
                Recorder(harness, "control", Ns + "Driver.Joystick.JoystickChassisControl"),
                Recorder(harness, "right", Ns + "Driver.Joystick.JoystickChassisRight"),
                DiagRecorder(harness)
            },
            connections = new[]
            {
                new[] { "panel.OutputControl", "control.Input" }, new[] { "panel.OutputRight", "right.Input" },
                new[] { "panel.OutputDiagnostics", "diag.Input" }
            }
        };

        [Fact]
        public async Task CartsPanelLeversBecomeChassisControl()
        {
            using var harness = new GraphHarness();
            using var pty = new PtyPair(harness.Folder);
            // Left lever 600, right 400 of 1000: forward 0.5, turning right 0.2; backward button held; speed lever 500.
            await RunAsync(harness, PanelGraph(harness, pty), async (_, token) =>
            {
                while (!token.IsCancellationRequested)
                {
                    pty.Write(PanelFrame(600, 400, 500, 0x10));
                    await Task.Delay(40, token);
                }
            }, () => harness.ReadLines("control.jsonl").Length > 0 && Healthy(harness.ReadLines("diag.jsonl")));

            var control = harness.ReadLines("control.jsonl")[^1];
            Assert.Equal(-0.5, (double)control["Vertical"], 6);
            Assert.Equal(-0.2, (double)control["Horizontal"], 6);
            Assert.Equal(0.5, (double)control["SpeedLevel"], 6);
            // Single() means the right was reported once across all the repeated frames.
            Assert.True((bool)harness.ReadLines("right.jsonl").Single()["HasRight"]);
        }

        private const int InvalidValue = (int)Driver.DataType.DriverErrorCode.CartsControllerInvalidValue;
        private const int DeviceFailed = (int)Driver.DataType.DriverErrorCode.CartsControllerDeviceFailed;

        [Fact]
        public async Task CartsPanelReportsBadLeverAndBoardFault()
        {
            using var harness = new GraphHarness();
            using var pty = new PtyPair(harness.Folder);
            await RunAsync(harness, PanelGraph(harness, pty), async (_, token) =>
            {
                while (!token.IsCancellationRequested)
                {
                    // A lever past full scale, then a board fault with a near-even pair inside the turn dead band.
                    pty.Write(PanelFrame(1200, 400, 500, 0x00));
                    await Task.Delay(40, token);
                    pty.Write(PanelFrame(500, 530, 1000, 0x08, 0x01));
                    await Task.Delay(40, token);
                }
            }, () => new[] { InvalidValue, DeviceFailed }.All(Codes(harness.ReadLines("diag.jsonl")).Contains)
                     && harness.ReadLines("right.jsonl").Length > 0);

            Assert.Contains(InvalidValue, Codes(harness.ReadLines("diag.jsonl")));
            Assert.Contains(DeviceFailed, Codes(harness.ReadLines("diag.jsonl")));
            // Only the valid frame drives: straight ahead, and auto mode hands the right away.
            Assert.All(harness.ReadLines("control.jsonl"), c => Assert.Equal(0.0, (double)c["Horizontal"]));
            // The fault frame's buttons byte 0x08 is the auto mode that, per the comment above,
            // withdraws the right; one false record is expected.
            Assert.False((bool)harness.ReadLines("right.jsonl").Single()["HasRight"]);
        }

        [Fact]
        public async Task SerialRelayMirrorsInputsOntoRelays()
        {
            using var harness = new GraphHarness();
            using var pty = new PtyPair(harness.Folder);
            var graph = new
            {
                mode = "hardware",
                components = new[]
                {
                    new { id = "relay", type = Ns + "Driver.SerialRelay.SerialRelayDriver",
                          properties = (object)new Dictionary<string, object> { ["serial.relay.port"] = pty.DriverEnd } },
                    new { id = "controller", type = Ns + "Driver.SerialRelay.SerialRelayController", properties = (object)new { } }
                },
                connections = new[]
                {
                    new[] { "controller.OutputCouplerQuery", "relay.InputCouplerQuery" },
                    new[] { "relay.OutputCouplerFeedback", "controller.InputCouplerFeedback" },
                    new[] { "controller.OutputRelayControl", "relay.InputRelayControl" }
                }
            };
            // The simulated board's input states; the controller should copy them onto the six
            // relays.
            var inputs = new[] { true, false, true, false, false, false };
            var relays = new bool[6];
            // Counts input queries; the board changes its inputs on the fourth.
            var queries = 0;
            await RunAsync(harness, graph, async (_, token) =>
            {
                // The relay board: Modbus-style requests in, replies framed with the driver's own rule.
                var builder = new ByteStreamBuilder(SerialRelayUtils.GetStreamRule(), new Crc16ModbusValidator());
                var buffer = new List<byte>();
                while (!token.IsCancellationRequested)
                {
                    buffer.AddRange(await pty.ReadAsync(token));
                    // Requests are handled as fixed 8-byte blocks. Leftover bytes stay in the
                    // buffer until the next read completes a block.
                    while (buffer.Count >= 8)
                    {
                        var frame = buffer.Take(8).ToArray();
                        buffer.RemoveRange(0, 8);
                        // The second byte holds the command and picks the kind of request.
                        if (frame[1] == RelayInputQuery.Command)
                        {
                            // After a few polls the inputs change: channel 0 goes off, channel 1 on.
                            if (++queries == 4) inputs = new[] { false, true, true, false, false, false };
                            // A copy goes into the reply, so swapping inputs later cannot change a
                            // reply already built.
                            pty.Write(builder.Build(new RelayInputFeedback((bool[])inputs.Clone()).ToBytes()));
                        }
                        else if (frame[1] == RelayOutputControl.Command)
                        {
                            // Parsing starts at the command byte, and the decoded control is
                            // echoed back as the reply.
                            var control = RelayOutputControl.FromBytes(frame[1..]);
                            lock (relays) relays[control.Address] = control.IsOn;
                            pty.Write(builder.Build(control.ToBytes()));
                        }
                    }
                }
            }, () => queries > 5 && relays.SequenceEqual(inputs));

            Assert.Equal(new[] { false, true, true, false, false, false }, relays);
        }
    }

    /// <summary>A pseudo-terminal pair from socat: the driver opens one end, the test plays the device on the other.</summary>
    internal sealed class PtyPair : IDisposable
    {
        /// <summary>
        /// socat process that owns both pseudo-terminals; it is killed on dispose.
        /// </summary>
        private readonly Process _socat;
        /// <summary>
        /// Device end of the pair, opened by the test; the driver opens DriverEnd itself.
        /// </summary>
        private readonly SerialPort _device;

        public PtyPair(string folder)
        {
            DriverEnd = Path.Combine(folder, "tty-driver");
            var deviceEnd = Path.Combine(folder, "tty-device");
            // Raw mode with echo off passes bytes unchanged in both directions.
            _socat = Process.Start(new ProcessStartInfo("socat",
                $"pty,raw,echo=0,link={DriverEnd} pty,raw,echo=0,link={deviceEnd}") { UseShellExecute = false });
            var watch = Stopwatch.StartNew();
            // Waits up to five seconds for the links. If they never appear, opening the port below
            // throws.
            while (!(File.Exists(DriverEnd) && File.Exists(deviceEnd)) && watch.ElapsedMilliseconds < 5000)
                Thread.Sleep(20);
            _device = new SerialPort(deviceEnd, 115200);
            _device.Open();
        }

        public string DriverEnd { get; }

        public void Write(byte[] bytes)
        {
            // Device loops write from the thread pool, and the lock keeps each frame's bytes
            // together.
            lock (_device) _device.Write(bytes, 0, bytes.Length);
        }

        /// <summary>Waits for bytes from the driver and returns what has arrived.</summary>
        public async Task<byte[]> ReadAsync(CancellationToken token)
        {
            // Polls every 5 ms. Cancelling the token makes Task.Delay throw, which ends the
            // caller's loop.
            while (_device.BytesToRead == 0)
                await Task.Delay(5, token);
            var buffer = new byte[_device.BytesToRead];
            // Read may return fewer bytes than were waiting, so only the bytes actually read are
            // returned.
            return buffer[.._device.Read(buffer, 0, buffer.Length)];
        }

        public void Dispose()
        {
            // The port is closed before socat is killed, and WaitForExit makes sure socat is gone
            // before the harness folder is cleaned up.
            _device.Close();
            _socat.Kill();
            _socat.WaitForExit();
        }
    }
}
