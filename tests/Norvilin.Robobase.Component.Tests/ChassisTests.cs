/*
 * Tests of the chassis drivers and the parts of their codec. Four tests run example graphs from
 * the repository's examples folder through RunExampleAsync, writing driver inputs by reflection
 * from a step callback and checking the JSON-lines files the graphs record. The rest wire a frame
 * buffer, encoder and decoder, joystick motion controller or encoder monitor by hand, switch them
 * on with Enable, read results through InputPort with a timeout, and switch them off in finally.
 */
using System.Diagnostics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Norvilin.Robobase.Component.Driver.ChassisComponent;
using Norvilin.Robobase.Component.Driver;
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;
using Norvilin.Robobase.Component.Driver.Joystick;
using Norvilin.Robobase.Component.Simulator.Chassis;
using Norvilin.Robobase.Component.Simulator.Chassis.Wellanix;
using Norvilin.Robobase.Geometry;
using Norvilin.Robobase.Host;
using Xunit;

namespace Norvilin.Robobase.Component.Tests
{
    public class ChassisTests
    {
        /// <summary>
        /// Five levels above the test output directory, which is where the examples folder is
        /// looked up.
        /// </summary>
        private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));

        /// <summary>
        /// Runs an example graph with its files in the harness folder and without its timed emergency
        /// stop; step(graph) is called every 50 ms until it returns true.
        /// </summary>
        private static async Task RunExampleAsync(GraphHarness harness, string name, Func<Graph, bool> step)
        {
            // The quoted string literals "examples" and "out" in the graph become absolute paths.
            // JsonConvert.ToString quotes them and escapes backslashes so the JSON stays valid.
            var json = JObject.Parse(File.ReadAllText(Path.Combine(Root, "examples", name))
                .Replace("\"examples\"", JsonConvert.ToString(Path.Combine(Root, "examples")))
                .Replace("\"out\"", JsonConvert.ToString(harness.Folder)));
            // seconds is set to 0, and the stopAfter component and its connections are removed, so
            // that the test decides when the run ends.
            json["seconds"] = 0;
            json["components"].Where(c => (string)c["id"] == "stopAfter").ToList().ForEach(c => c.Remove());
            json["connections"].Where(c => ((string)c[0]).StartsWith("stopAfter.")).ToList().ForEach(c => c.Remove());
            var file = harness.PathOf(name);
            File.WriteAllText(file, json.ToString());
            var graph = Graph.Load(file);
            using var stop = new CancellationTokenSource();
            var run = graph.RunAsync(stop.Token);
            var watch = Stopwatch.StartNew();
            // step is called before every 50 ms wait; the loop ends when step returns true, when
            // the graph stops by itself, or after 15 s, and the graph is then cancelled either
            // way.
            while (!run.IsCompleted && watch.ElapsedMilliseconds < 15000 && !step(graph))
                await Task.Delay(50);
            stop.Cancel();
            await run;
        }

        /// <summary>
        /// Ackerman motion carries its turn as Theta and difference motion as W, so whichever one
        /// is present is compared, each within 1e-3.
        /// </summary>
        private static bool Moves(JToken motion, double v, double turn) =>
            Math.Abs((double)motion["V"] - v) < 1e-3 && Math.Abs((double)(motion["Theta"] ?? motion["W"]) - turn) < 1e-3;

        /// <summary>
        /// Looks up the public field with the given name on the "driver" component. T must be that
        /// port's exact stamp type or the cast throws; the write is started but not awaited.
        /// </summary>
        private static void Write<T>(Graph graph, string port, T value)
        {
            var driver = graph.Components["driver"];
            ((InputPort<Stamp<T>>)driver.GetType().GetField(port).GetValue(driver)).WriteAsync(StampFactory.Make(value));
        }

        [Fact]
        public async Task AckermanChassisFollowsTargetMotionAndJoystickAndStopsOnEmergency()
        {
            using var harness = new GraphHarness();
            // The step sends the joystick frame once the target motion (1.0, 0.2) has been
            // recorded, then sends the emergency stop once the joystick motion (0.6, 0.25) has
            // been recorded.
            var stopped = false;
            InputPort<Stamp<Pose2D[]>> trajectories = null;
            await RunExampleAsync(harness, "chassis-ackerman.graph.json", graph =>
            {
                // ??= subscribes to the predicted trajectory only on the first step call, once the
                // graph exists.
                trajectories ??= GraphHarness.Listen(((ChassisAckermanDriver)graph.Components["driver"]).OutputPredictTrajectory);
                var motion = harness.ReadLines("ackerman-motion.jsonl");
                // After the target motion, the joystick takes over while its frames keep coming.
                if (motion.Any(m => Moves(m, 1.0, 0.2)) && !motion.Any(m => Moves(m, 0.6, 0.25)))
                    Write(graph, "InputJoystickControl", new JoystickChassisControl(0.6, 0.5, 0.5));
                else if (!stopped && motion.Any(m => Moves(m, 0.6, 0.25)))
                {
                    Write(graph, "InputEmergencyStop", true);
                    stopped = true;
                }
                // The run ends once the stop was sent, the last motion is zero, a battery line
                // exists and a diagnostic with code 301 was recorded.
                return stopped && Moves(motion.Last(), 0, 0) && harness.ReadLines("ackerman-battery.jsonl").Length > 0 &&
                       harness.ReadLines("ackerman-diagnostics.jsonl").Any(d => (int?)d["ErrorInfos"].FirstOrDefault()?["Code"] == 301);
            });

            var lines = harness.ReadLines("ackerman-motion.jsonl");
            // The target 1.0 m/s is sent as half of MaxSpeed 2 and comes back as 1.0 m/s; joystick
            // 0.6 forward at speed level 0.5 is 0.6 m/s, steering 0.5 of MaxSteer 0.5; then it stops.
            var moving = Array.FindIndex(lines, m => Moves(m, 1.0, 0.2));
            // The target motion must appear, the joystick motion must come after it, and the last
            // motion must be zero.
            Assert.True(moving >= 0);
            Assert.True(Array.FindIndex(lines, m => Moves(m, 0.6, 0.25)) > moving);
            Assert.True(Moves(lines.Last(), 0, 0));
            // The joystick motion is predicted 3 s ahead, 15 poses of 0.2 s.
            Assert.Equal(15, MotionTests.Drain(trajectories).LastOrDefault()?.Length);
            Assert.Equal(2.0, (double)harness.ReadLines("ackerman-parameters.jsonl")[0]["MaxSpeed"]);
            var battery = JObject.Parse((string)harness.ReadLines("ackerman-battery.jsonl")[0]);
            // The battery line is stored as a JSON string, so it is parsed again before its fields
            // are read.
            Assert.Equal(25.9, (double)battery["BatteryVoltage"], 3);
            Assert.Equal(-5.0, (double)battery["BatteryCurrent"], 3);
            var diagnostics = harness.ReadLines("ackerman-diagnostics.jsonl");
            Assert.Contains(diagnostics, d => (bool)d["Success"]);
            // The last diagnostic carries code 301, the code this test waits for after the stop.
            Assert.Equal(301, (int)diagnostics.Last()["ErrorInfos"][0]["Code"]);
        }

        [Fact]
        public async Task DifferenceChassisFollowsJoystickPredictsAndStopsOnEmergency()
        {
            using var harness = new GraphHarness();
            var stopped = false;
            // The emergency stop is sent once the joystick motion (0.5, 0.5) has been recorded,
            // and the run ends when the motion has returned to zero and a battery line exists.
            await RunExampleAsync(harness, "chassis-difference.graph.json", graph =>
            {
                var motion = harness.ReadLines("difference-motion.jsonl");
                if (!stopped && motion.Any(m => Moves(m, 0.5, 0.5)))
                {
                    Write(graph, "InputEmergencyStop", true);
                    stopped = true;
                }
                return stopped && Moves(motion.Last(), 0, 0) && harness.ReadLines("difference-battery.jsonl").Length > 0;
            });

            // Joystick 0.5 forward, 0.5 turn: 0.5 m/s, and the turn limited by the 1 rad/s maximum.
            var lines = harness.ReadLines("difference-motion.jsonl");
            Assert.Contains(lines, m => Moves(m, 0.5, 0.5));
            Assert.True(Moves(lines.Last(), 0, 0));
            // 15 predicted poses; at a turn of 0.5 rad/s the first pose, 0.2 s ahead, faces 0.5 ×
            // 0.2 = 0.1 rad.
            var trajectory = harness.ReadLines("difference-trajectory.jsonl")[0];
            Assert.Equal(15, trajectory.Count());
            Assert.Equal(0.1, (double)trajectory[0]["Direction"], 6);
            Assert.Equal(25.9, (double)JObject.Parse((string)harness.ReadLines("difference-battery.jsonl")[0])["BatteryVoltage"], 3);
        }

        [Fact]
        public async Task WellanixChassisFollowsJoystickOverCanFrames()
        {
            using var harness = new GraphHarness();
            // Commands reaching the simulated chassis are drained on every step, and those seen
            // more than 300 ms after the stop are counted.
            InputPort<Stamp<RobotDifferenceMotion>> commands = null;
            var sinceStop = new Stopwatch();
            var lateCommands = 0;
            await RunExampleAsync(harness, "chassis-wellanix.graph.json", graph =>
            {
                commands ??= GraphHarness.Listen(((SimWellanixRpcServer)graph.Components["sim"]).OutputDiffMotion);
                var sent = MotionTests.Drain(commands).Length;
                // The stop is sent once, after forward motion and a battery line have both been
                // recorded.
                if (!sinceStop.IsRunning && harness.ReadLines("wellanix-motion.jsonl").Any(m => (double)m["V"] > 0) &&
                    harness.ReadLines("wellanix-battery.jsonl").Length > 0)
                {
                    // The joystick frames keep coming; an emergency stop cuts the commands to the chassis.
                    Write(graph, "InputEmergencyStop", true);
                    sinceStop.Start();
                }
                else if (sinceStop.ElapsedMilliseconds > 300)
                    lateCommands += sent;
                // The run ends 1 s after the stop, and no command may have reached the chassis
                // after its first 300 ms.
                return sinceStop.ElapsedMilliseconds > 1000;
            });
            Assert.Equal(0, lateCommands);

            // Joystick 0.5 forward on a 0.25 m wide chassis: 0.5 m/s and the 1 rad/s turn limit,
            // sent in degrees per second and read back in radians.
            var moving = harness.ReadLines("wellanix-motion.jsonl").First(m => (double)m["V"] > 0);
            Assert.Equal(0.5, (double)moving["V"], 3);
            Assert.Equal(1.0, (double)moving["W"], 3);
            Assert.Equal(2.0, (double)harness.ReadLines("wellanix-parameters.jsonl")[0]["MaxAngularVelocity"]);
            Assert.Equal(25.9, (double)JObject.Parse((string)harness.ReadLines("wellanix-battery.jsonl")[0])["BatteryVoltage"], 3);
        }

        [Fact]
        public async Task EncoderOdometryAndEmergencySimulatorsReportThroughTheCodec()
        {
            using var harness = new GraphHarness();
            // Waits for the encoder motion, an odometry message with X 1.5, and an MCU state line.
            await RunExampleAsync(harness, "chassis-encoders.graph.json", _ =>
                harness.ReadLines("encoder-motion.jsonl").Any(m => Moves(m, 0.8, 0.3)) &&
                harness.ReadLines("odometry.jsonl").Any(m => (double?)m["Content"]?["X"] == 1.5) &&
                harness.ReadLines("mcu-state.jsonl").Length > 0);

            // 0.8 m/s on 0.2 m wheels is 4 rad/s on each wheel encoder, which gives 0.8 m/s back.
            Assert.Contains(harness.ReadLines("encoder-motion.jsonl"), m => Moves(m, 0.8, 0.3));
            var odometry = harness.ReadLines("odometry.jsonl");
            // The odometry must include an XY message with Y −2.0 and a heading message with 0.25.
            Assert.Contains(odometry, m => (int)m["Type"] == (int)McuMsgType.OdomXY && (double)m["Content"]["Y"] == -2.0);
            Assert.Contains(odometry, m => (int)m["Type"] == (int)McuMsgType.OdomTheta && (double)m["Content"] == 0.25);
            var state = harness.ReadLines("mcu-state.jsonl")[0];
            // The simulator reports the soft emergency as pressed and the MCU as not running.
            Assert.True((bool)state["IsSoftEmergencyPressed"]);
            Assert.False((bool)state["IsMcuRunning"]);
        }

        [Fact]
        public void FramesSplitAcrossReadsAreJoinedAndCorruptOnesDropped()
        {
            // A request frame with no data, and a data frame that carries the battery percent 80
            // as four bytes.
            var request = Message.Create(0, false, 3, Autocan.AckermanVcu.Type, 0, Autocan.State).as_bytes();
            var data = Message.Create(0, true, 3, Autocan.DifferenceVcu.Type, 0, Autocan.DifferenceVcu.BatteryPercent, BitConverter.GetBytes(80)).as_bytes();
            var corrupt = (byte[])data.Clone();
            // Flipping one bit of byte 7 in a copy gives a frame that must be rejected.
            corrupt[7] ^= 0x01;
            var buffer = new MessageBuffer(256);

            // The stream holds the request, the corrupt copy and the intact data frame;
            // NotifyReceived takes a buffer and the count of valid bytes.
            var stream = request.Concat(corrupt).Concat(data).ToArray();
            // Only the first ten bytes arrive in the first read, so the rest of the stream arrives
            // later and must be joined to what the buffer still holds.
            buffer.NotifyReceived(stream, 10);
            var first = buffer.ProcessBuffer().ToArray();
            buffer.NotifyReceived(stream.Skip(10).ToArray(), stream.Length - 10);
            var rest = buffer.ProcessBuffer().ToArray();

            // The request is decoded from the first read; from the rest only the intact data frame
            // comes out, so the corrupt copy was dropped.
            Assert.Equal(Autocan.State, Assert.Single(first).Header.MsgType);
            var message = Assert.Single(rest);
            Assert.Equal(Autocan.DifferenceVcu.Type, message.Header.NodeType);
            Assert.Equal(80, BitConverter.ToInt32(message.Data, 0));
        }

        [Fact]
        public async Task SimulatorRepliesDecodeToTheKindsTheDriverAskedFor()
        {
            // The simulator encoder feeds the decoder directly, and the decoder sorts its messages
            // into Ackerman and difference outputs.
            var encoder = new SimAutocanEncoder();
            var decoder = new AutocanDecoder();
            decoder.SetProperty("BufferSize", 1024);
            var ackerman = new InputPort<Stamp<IAcMessage>>();
            var difference = new InputPort<Stamp<IAcMessage>>();
            encoder.OutputByteArray.Connect(decoder.InputByteArray);
            decoder.OutputAckermanMsg.Connect(ackerman);
            decoder.OutputDifferenceMsg.Connect(difference);
            encoder.Enable = decoder.Enable = true;
            try
            {
                // Three requests to the Ackerman VCU and two to the difference VCU, each with a
                // distinct value to find in the replies.
                await encoder.InputAckermanVcuMsg.WriteAsync(StampFactory.Make<IAcMessage>(new McuMsg<McuState>(McuMsgType.StateReq, McuState.Stop)));
                await encoder.InputAckermanVcuMsg.WriteAsync(StampFactory.Make<IAcMessage>(new McuMsg<EmergencyState>(McuMsgType.EmergencyButtonReq, EmergencyState.Stop)));
                await encoder.InputAckermanVcuMsg.WriteAsync(StampFactory.Make<IAcMessage>(new McuMsg<float>(McuMsgType.MaxSteerReq, 0.5f)));
                await encoder.InputDiffVcuMsg.WriteAsync(StampFactory.Make<IAcMessage>(new McuMsg<float>(McuMsgType.MaxAngularVelocityReq, 1.5f)));
                await encoder.InputDiffVcuMsg.WriteAsync(StampFactory.Make<IAcMessage>(new McuMsg<short>(McuMsgType.BatteryVoltageReq, 2590)));

                // One 5 s timeout covers all five reads, so a missing reply fails the test instead
                // of hanging it.
                using var timeout = new CancellationTokenSource(5000);
                var replies = new List<IAcMessage>();
                for (var i = 0; i < 3; i++) replies.Add((await ackerman.ReadAsync(timeout.Token)).Data);
                for (var i = 0; i < 2; i++) replies.Add((await difference.ReadAsync(timeout.Token)).Data);

                // Contains is used because the order of the replies is not asserted.
                Assert.Contains(replies, r => (McuMsgType)r.Type == McuMsgType.StateReq && (McuState)r.Content == McuState.Stop);
                Assert.Contains(replies, r => (McuMsgType)r.Type == McuMsgType.EmergencyButtonReq && (EmergencyState)r.Content == EmergencyState.Stop);
                Assert.Contains(replies, r => (McuMsgType)r.Type == McuMsgType.MaxSteerReq && (float)r.Content == 0.5f);
                Assert.Contains(replies, r => (McuMsgType)r.Type == McuMsgType.MaxAngularVelocityReq && (float)r.Content == 1.5f);
                Assert.Contains(replies, r => (McuMsgType)r.Type == McuMsgType.BatteryVoltageReq && (short)r.Content == 2590);
            }
            finally
            {
                encoder.Enable = decoder.Enable = false;
            }
        }

        [Fact]
        public async Task AckermanJoystickWaitsForACompleteParameterSet()
        {
            // The controller is used alone, so the test controls exactly which parameters it has
            // seen.
            var controller = new Driver.ChassisComponent.AckermanModel.AckermanJoystickMotionController();
            var motions = GraphHarness.Listen(controller.OutputJoystickMotion);
            controller.Enable = true;
            try
            {
                // Only the speed limit is known yet: the frame is dropped, not sent without a steer limit.
                await controller.InputRobotParam.WriteAsync(StampFactory.Make(new RobotAckermanParameters { MaxSpeed = 2 }));
                await controller.InputJoystickControl.WriteAsync(StampFactory.Make(new JoystickChassisControl(0.5, 0.5, 1)));
                await Task.Delay(200);
                // The full parameter set; the assertions below show MaxSpeed 2.0 and a steer limit
                // of 0.5.
                await controller.InputRobotParam.WriteAsync(StampFactory.Make(new RobotAckermanParameters(2.0, 0.5, 0.1, 0.5, 1.0, 0.02)));
                await Task.Delay(200);
                await controller.InputJoystickControl.WriteAsync(StampFactory.Make(new JoystickChassisControl(0.25, 0.5, 1)));
                var motion = await GraphHarness.NextAsync(motions);
                // V is 0.25 forward × MaxSpeed 2 × speed level 1 = 0.5, and Theta is 0.5 × steer
                // limit 0.5 = 0.25.
                Assert.Equal(0.5, motion.V, 3);
                Assert.Equal(0.25, motion.Theta, 3);
            }
            finally
            {
                controller.Enable = false;
            }
        }

        [Fact]
        public async Task EncoderMonitorFlagsTimeoutsByNodeUntilMotionArrives()
        {
            // The monitor turns raw timeout messages and motion into encoder reports, read here
            // with a 5 s timeout.
            var monitor = new EncoderMonitor(new global::TestKit.NLogComponentLogger("encoders"));
            var reports = new InputPort<Stamp<EncoderReport>>();
            monitor.OutputEncoderReport.Connect(reports);
            monitor.Enable = true;
            try
            {
                using var timeout = new CancellationTokenSource(5000);
                // A timeout from the left ECU node marks only the left side as timed out.
                await monitor.InputRawMsg.WriteAsync(StampFactory.Make<IAcRawMessage>(new AcRawInfoMessage(Autocan.Ecu.Type, Autocan.Ecu.Node.Left, Autocan.Ecu.CurrentTimeout)));
                var left = (await reports.ReadAsync(timeout.Token)).Data;
                Assert.True(left.IsLeftEcuTimeout);
                Assert.False(left.IsRightEcuTimeout);
                // A TCU timeout sets IsTcuTimeout in the next report.
                await monitor.InputRawMsg.WriteAsync(StampFactory.Make<IAcRawMessage>(new AcRawInfoMessage(Autocan.Tcu.Type, 0, Autocan.Tcu.CurrentTimeout)));
                Assert.True((await reports.ReadAsync(timeout.Token)).Data.IsTcuTimeout);

                // A motion message produces a report that is normal again.
                await monitor.InputCurrentMotion.WriteAsync(StampFactory.Make(new RobotAckermanMotion(0.1, 0)));
                Assert.True((await reports.ReadAsync(timeout.Token)).Data.IsNormal);
            }
            finally
            {
                monitor.Enable = false;
            }
        }
    }
}
