/*
 * Builds a fixed graph of child components that turns JSON command datagrams received over UDP
 * into typed output signals and sends a reply over UDP. Received text and sender address pass
 * through whenAll3_1 into the JSON decoder. Each of the decoder's per-command output ports feeds
 * one DiagnosticSwitch, whose output is published directly or through converters, mergers and
 * trigger translators. The OuputSignal of all 19 switches is merged into one Diagnostics stream,
 * which whenAll3_2 combines with the sender address and command to build the reply. RTK and
 * chassis diagnostics come in from outside and drive the InputSignal of nine switches.
 */
using System.Numerics;
using System.Net;
using Norvilin.Robobase.Component.Communication.Json;
using Norvilin.Robobase.Component.Driver.Rtk;
using Norvilin.Robobase.Component.Tools.FileOperate.DataType;
using Norvilin.Robobase.Component.Driver.Rtk.DataType;
using Norvilin.Robobase.Component.Driver.DataType;
using Norvilin.Robobase.Component.Tools.Logical;

namespace Norvilin.Robobase.Component.Business.AirPortPrj.Server
{
    /// <summary>
    /// Has no members besides its constructor. Each public port field is assigned a port of a child
    /// component. Outside code must connect to these fields after construction, and reassigning a
    /// field cuts it off from the child graph.
    /// </summary>
    public class PrjAirportInterface : GroupComponent
    {
        /// <summary>
        /// Becomes diagnosticAnd.InputN[1], so it affects only the eight switches wired to that
        /// AND's output. It does not reach the setRtkRefer switch.
        /// </summary>
        public InputPort<Stamp<Diagnostics>> InputChassisDiag;
        /// <summary>
        /// Goes straight to setRtkRefer.InputGpgga. The reference computed there is shared by both
        /// WGS84 converters, the JSON transformer and OutputWgs84Ref.
        /// </summary>
        public InputPort<Stamp<Gpgga>> InputGpgga;
        /// <summary>
        /// Becomes passthrough.Input, which feeds both diagnosticAnd.InputN[0] and the InputSignal
        /// of diagnosticSwitchSetRtkRefer5.
        /// </summary>
        public InputPort<Stamp<Diagnostics>> InputRtkDiag;
        public OutputPort<Stamp<double>> OutputAvoidDistance;
        /// <summary>
        /// Back, continue, finish and record-key triggers all follow one chain: a string decoder
        /// port whose JsonPointer is "command", then a BoolTranslator, then a
        /// DiagnosticSwitch&lt;bool&gt;, then a TriggerTranslator&lt;bool&gt;.
        /// </summary>
        public OutputPort<Stamp<Trigger>> OutputBackTrigger;
        public OutputPort<Stamp<Trigger>> OutputContinue;
        public OutputPort<Stamp<Trigger>> OutputFinishTrigger;
        public OutputPort<Stamp<bool>> OutputEmergencyStop;
        public OutputPort<Stamp<double>> OutputForward;
        public OutputPort<Stamp<int>> OutputInterpolateNum;
        public OutputPort<Stamp<bool>> OutputPause;
        /// <summary>
        /// Carries targets from two commands. setTargets arrives already as Vector2[].
        /// setWgs84Targets arrives as Wgs84[] and is converted against the current RTK reference.
        /// merger2_1 joins both onto this one port.
        /// </summary>
        public OutputPort<Stamp<Vector2[]>> OutputSetTargets;
        /// <summary>
        /// Same value as setRtkRefer.Output. OutputJsonWgs84Refer carries that value again after
        /// JsonTransformer&lt;Wgs84&gt;.
        /// </summary>
        public OutputPort<Stamp<Wgs84>> OutputWgs84Ref;
        public OutputPort<Stamp<Vector2[]>> OutputWholeTarget;
        public OutputPort<Stamp<string>> OutputPathFileName;
        public OutputPort<Stamp<PathOperation>> OutputPathOperation;
        public OutputPort<Stamp<Trigger>> OutputRecordKeyTrigger;
        public OutputPort<Stamp<bool>> OutputRecordSuspendSignal;
        public OutputPort<Stamp<bool>> OutputRecordStartSignal;
        public OutputPort<Stamp<string>> OutputJsonWgs84Refer;
        public OutputPort<Stamp<RtkAccount>> OutputRtkAccount;

        public PrjAirportInterface()
        {
            #region 子组件

            // Nineteen switches are created, one for each decoder port except the protocol-level
            // command port. Each switch takes the decoded value on Input, exposes or forwards
            // Output, and sends OuputSignal into mergerN1.
            var diagnosticSwitchSetTargets1 = new DiagnosticSwitch<Vector2[]>(TestKit.Logger) { Id = "diagnosticSwitchSetTargets" };
            var diagnosticSwitchContinue2 = new DiagnosticSwitch<bool>(TestKit.Logger) { Id = "diagnosticSwitchContinue" };
            var diagnosticSwitchEmergStop3 = new DiagnosticSwitch<bool>(TestKit.Logger) { Id = "diagnosticSwitchEmergStop" };
            var diagnosticSwitchPause4 = new DiagnosticSwitch<bool>(TestKit.Logger) { Id = "diagnosticSwitchPause" };
            var diagnosticSwitchSetRtkRefer5 = new DiagnosticSwitch<bool>(TestKit.Logger) { Id = "diagnosticSwitchSetRtkRefer" };
            var diagnosticSwitchQueryRtkRefer6 = new DiagnosticSwitch<bool>(TestKit.Logger) { Id = "diagnosticSwitchQueryRtkRefer" };
            var diagnosticSwitchForward7 = new DiagnosticSwitch<double>(TestKit.Logger) { Id = "diagnosticSwitchForward" };
            var diagnosticSwitchSetWgs84Targets8 = new DiagnosticSwitch<Wgs84[]>(TestKit.Logger) { Id = "diagnosticSwitchSetWgs84Targets" };
            var diagnosticSwitchAvoidDistance9 = new DiagnosticSwitch<double>(TestKit.Logger) { Id = "diagnosticSwitchAvoidDistance" };
            var diagnosticSwitchBackToOrigin10 = new DiagnosticSwitch<bool>(TestKit.Logger) { Id = "diagnosticSwitchBackToOrigin" };
            var diagnosticSwitchFinishTrigger11 = new DiagnosticSwitch<bool>(TestKit.Logger) { Id = "diagnosticSwitchFinishTrigger" };
            var diagnosticSwitchWholeTarget12 = new DiagnosticSwitch<Wgs84[]>(TestKit.Logger) { Id = "diagnosticSwitchWholeTarget" };
            var diagnosticSwitchInterpolateNum13 = new DiagnosticSwitch<int>(TestKit.Logger) { Id = "diagnosticSwitchInterpolateNum" };
            var diagnosticSwitchLoadFile = new DiagnosticSwitch<string>(TestKit.Logger) { Id = "diagSwitchLoadFile" };
            var diagnosticSwitchPathOperation = new DiagnosticSwitch<PathOperation>(TestKit.Logger) { Id = "diagSwitchPathOperation" };
            var diagnosticSwitchRecordKey = new DiagnosticSwitch<bool>(TestKit.Logger) { Id = "diagSwitchRecordKey" };
            var diagnosticSwitchRecordSuspend = new DiagnosticSwitch<bool>(TestKit.Logger) { Id = "diagSwitchRecordSuspend" };
            var diagnosticSwitchRecordStart = new DiagnosticSwitch<bool>(TestKit.Logger) { Id = "diagSwitchRecordStart" };
            var diagnosticSwitchRtkAccount = new DiagnosticSwitch<RtkAccount>(TestKit.Logger);
            // Input1 takes the sender address, Input2 the received text, and Input3 a bool from
            // merger. Outputs 1 and 2 carry the address and text into the decoder.
            var whenAll3_1 = new WhenAll3<IPAddress, string, bool> { Id = "whenAll3Front" };
            // Combines three things for the encoder: the merged switch diagnostics on Input1, the
            // sender address forwarded by the decoder on Input2, and the decoded command string on
            // Input3.
            var whenAll3_2 = new WhenAll3<Diagnostics, IPAddress, string> { Id = "whenAll3Back" };
            var boolTranslator = new BoolTranslator<string, Vector2> { Id = "boolTranslator" };
            var continueBoolTranslator = new BoolTranslator<string, Vector2> { Id = "continueBoolTranslator" };
            var backBoolTranslator = new BoolTranslator<string, string> { Id = "backBoolTranslator" };
            var finishBoolTranslator = new BoolTranslator<string, string> { Id = "finishBoolTranslator" };
            var recordKeyBoolTranslator = new BoolTranslator<string, string> { Id = "recordKeyBoolTranslator" };
            var queryBoolTranslator = new BoolTranslator<string, string> { Id = "queryBoolTranslator" };
            // Input1 takes the Vector2[] setTargets path and Input2 the converted WGS84 path. Both
            // leave through OutputSetTargets.
            var merger2_1 = new Merger<Vector2[]> { Id = "merger2" };
            var setRtkRefer = new SetRtkRefer { Id = "setRtkRefer" };
            var wgs84ToVectorSetTargets = new Wgs84ArrayToVector2Array(TestKit.Logger) { Id = "wgs84ToVectorSetTargets" };
            var wgs84ToVectorSetWholeTargets = new Wgs84ArrayToVector2Array(TestKit.Logger) { Id = "wgs84ToVectorSetWholeTargets" };
            var jsonTransformer = new JsonTransformer<Wgs84>();
            // Has three inputs, all reaching setRtkRefer.InputPushTrigger. Indexes 0 and 1 come
            // from the two WGS84 converters and index 2 from the queryRtkRefer chain.
            var mergerN = new MergerN<Trigger>(3) { Id = "mergerSetRtkReferTrigger" };
            var passthrough = new Passthrough<Diagnostics>();
            // Has two inputs. Index 0 is RTK diagnostics via passthrough and index 1 is chassis
            // diagnostics from InputChassisDiag.
            var diagnosticAnd = new DiagnosticAND(TestKit.Logger, 2);
            var triggerTranslator = new TriggerTranslator<bool>();
            var triggerTranslator1 = new TriggerTranslator<bool>();
            var triggerTranslator2 = new TriggerTranslator<bool>();
            var triggerTranslator3 = new TriggerTranslator<bool>();
            var triggerTranslator4 = new TriggerTranslator<bool>();
            var triggerTranslator5 = new TriggerTranslator<bool>();
            var udp_Receiver = new UdpReceiverArch();
            var jsonDecoder = new JsonDecoder(TestKit.Logger);
            var jsonEncoder = new JsonEncoder(TestKit.Logger);
            var udpSender = new UdpSenderArch(TestKit.Logger);
            // Its size must match the 19 switches. Indexes 0 to 18 are each connected exactly once
            // below, so adding a command means raising this count and wiring the new index.
            var mergerN1 = new MergerN<Diagnostics>(19);
            // Joins jsonDecoder.OutputDecodeSuccess with boolTranslator's output into
            // whenAll3_1.Input3.
            var merger = new Merger<bool>();

            // Each of the 47 components constructed above is added here exactly once. The decoder
            // output ports created further down are not added; they are handed to
            // jsonDecoder.AddOutputPort instead.
            Add(udp_Receiver);
            Add(jsonDecoder);
            Add(diagnosticSwitchSetTargets1);
            Add(diagnosticSwitchSetWgs84Targets8);
            Add(setRtkRefer);
            Add(diagnosticSwitchSetRtkRefer5);
            Add(wgs84ToVectorSetTargets);
            Add(boolTranslator);
            Add(continueBoolTranslator);
            Add(backBoolTranslator);
            Add(finishBoolTranslator);
            Add(recordKeyBoolTranslator);
            Add(diagnosticSwitchForward7);
            Add(diagnosticSwitchContinue2);
            Add(diagnosticSwitchPause4);
            Add(diagnosticSwitchEmergStop3);
            Add(merger);
            Add(whenAll3_1);
            Add(whenAll3_2);
            Add(mergerN1);
            Add(merger2_1);
            Add(jsonEncoder);
            Add(udpSender);
            Add(triggerTranslator4);
            Add(mergerN);
            Add(passthrough);
            Add(diagnosticAnd);
            Add(diagnosticSwitchWholeTarget12);
            Add(wgs84ToVectorSetWholeTargets);
            Add(diagnosticSwitchInterpolateNum13);
            Add(triggerTranslator);
            Add(triggerTranslator1);
            Add(triggerTranslator2);
            Add(triggerTranslator3);
            Add(diagnosticSwitchAvoidDistance9);
            Add(diagnosticSwitchBackToOrigin10);
            Add(diagnosticSwitchFinishTrigger11);
            Add(diagnosticSwitchLoadFile);
            Add(diagnosticSwitchPathOperation);
            Add(diagnosticSwitchRecordKey);
            Add(diagnosticSwitchRecordSuspend);
            Add(diagnosticSwitchRecordStart);
            Add(jsonTransformer);
            Add(diagnosticSwitchQueryRtkRefer6);
            Add(queryBoolTranslator);
            Add(triggerTranslator5);
            Add(diagnosticSwitchRtkAccount);

            #region 子组件属性初始化

            // Listen and reply ports are given as property strings, not numbers. The reply's
            // address is not configured here; it comes from the received datagram through the
            // decoder and whenAll3_2.
            udp_Receiver.SetProperty("listenPort", "{request.port}");
            udpSender.SetProperty("remotePort", "{response.port}");
            // Input3 is fed only by merger, and both of merger's sources lie downstream of
            // whenAll3_1, so the wiring forms a loop. This Default of true is set only on this
            // input, not on Input1 or Input2.
            whenAll3_1.Input3.SetProperty("Default", true);
            // DiffDistance of 2000, given as a double, is the only property set on setRtkRefer.
            setRtkRefer.SetProperty("DiffDistance", 2000d);
            // alwaysPass is set on exactly the ten switches whose InputSignal is never connected:
            // pause, emergStop, interpolateNum, avoidDistance, backToOrigin, finish, loadFile,
            // pathOperation, queryRtkRefer and rtkAccount. The other nine get an InputSignal from
            // diagnosticAnd or passthrough, so each of the 19 has one or the other.
            diagnosticSwitchPause4.SetProperty("alwaysPass", true);
            diagnosticSwitchEmergStop3.SetProperty("alwaysPass", true);
            diagnosticSwitchInterpolateNum13.SetProperty("alwaysPass", true);
            diagnosticSwitchAvoidDistance9.SetProperty("alwaysPass", true);
            diagnosticSwitchBackToOrigin10.SetProperty("alwaysPass", true);
            diagnosticSwitchFinishTrigger11.SetProperty("alwaysPass", true);
            diagnosticSwitchLoadFile.SetProperty("alwaysPass", true);
            diagnosticSwitchPathOperation.SetProperty("alwaysPass", true);
            diagnosticSwitchQueryRtkRefer6.SetProperty("alwaysPass", true);
            diagnosticSwitchRtkAccount.SetProperty("alwaysPass", true);

            #endregion//子组件属性初始化

            #endregion//子组件

            #region 子组件关联

            #region 子组件内部关联

            //关联子组件，A组件的OutputPort指向B组件的InputPort表示A组件的OutputPort产生的数据自动传递给B组件的InputPort
            udp_Receiver.OutputString.Connect(whenAll3_1.Input2); //输入数据关联
            // The received text and sender address are paired in whenAll3_1. The decoder therefore
            // gets both together and can pass the address on for the reply.
            udp_Receiver.OutputRemoteIpAddress.Connect(whenAll3_1.Input1);
            whenAll3_1.Output1.Connect(jsonDecoder.InputIPAddress);
            whenAll3_1.Output2.Connect(jsonDecoder.Input);
            // A successful decode is one of the two sources merged back into whenAll3_1.Input3.
            jsonDecoder.OutputDecodeSuccess.Connect(merger.Input1);
            // The decoder forwards the sender address. It reaches the encoder and udpSender only
            // through whenAll3_2, together with the merged diagnostics and the command.
            jsonDecoder.OutputIPAddress.Connect(whenAll3_2.Input2);
            whenAll3_2.Output1.Connect(jsonEncoder.InputDiagnostic);
            whenAll3_2.Output2.Connect(jsonEncoder.InputIPAddress);
            whenAll3_2.Output3.Connect(jsonEncoder.InputCommand);
            // Output3 also feeds boolTranslator. Its bool travels through merger back to
            // whenAll3_1.Input3, closing the loop between building a reply and the next received
            // datagram.
            whenAll3_2.Output3.Connect(boolTranslator.InputTrue);
            // Every switch's OuputSignal arrives at whenAll3_2 only through this single merged
            // output.
            mergerN1.Output.Connect(whenAll3_2.Input1);
            jsonEncoder.OutputString.Connect(udpSender.StringInputPort);
            jsonEncoder.OutputIPAddress.Connect(udpSender.InputIPAddress);

            //自动生成每个订阅输出端口对应匹配的转换逻辑，【注】端口的命名应尽量代理订阅的数据结构的简称。
            var command = new OutputPort<Stamp<string>> { Id = "command" };
            // Unlike every other decoder port, this one checks the protocol field instead of
            // command. It reads the command string, which becomes whenAll3_2.Input3 and so the
            // command field of the encoded reply.
            command.SetProperty("SimpleValidateField", "protocol");
            command.SetProperty("SimpleValidateValue", "robobase1.0");
            command.SetProperty("JsonPointer", "command");
            jsonDecoder.AddOutputPort<string>(new[] { command });

            command.Connect(whenAll3_2.Input3);

            var setTargets = new OutputPort<Stamp<Vector2[]>> { Id = "setTargets" };
            // The remaining decoder ports share one pattern. SimpleValidateField is "command",
            // SimpleValidateValue is the command name, JsonPointer names the member to read, and
            // the port's generic type sets the value's type. For example, a message whose command
            // is "setTargets" gives its "targets" member here as Vector2[].
            setTargets.SetProperty("SimpleValidateField", "command");
            setTargets.SetProperty("SimpleValidateValue", "setTargets");
            setTargets.SetProperty("JsonPointer", "targets");
            jsonDecoder.AddOutputPort<Vector2[]>(new[] { setTargets });

            setTargets.Connect(diagnosticSwitchSetTargets1.Input);

            // This port carries the continue command despite its variable name. JsonPointer points
            // at command itself, so the payload is the command string, and continueBoolTranslator
            // turns it into a bool for diagnosticSwitchContinue2.
            var properties = new OutputPort<Stamp<string>> { Id = "continue" };
            properties.SetProperty("SimpleValidateField", "command");
            properties.SetProperty("SimpleValidateValue", "continue");
            properties.SetProperty("JsonPointer", "command");
            jsonDecoder.AddOutputPort<string>(new[] { properties });

            properties.Connect(continueBoolTranslator.InputTrue);

            var setWgs84Targets = new OutputPort<Stamp<Wgs84[]>> { Id = "setWgs84Targets" };
            setWgs84Targets.SetProperty("SimpleValidateField", "command");
            setWgs84Targets.SetProperty("SimpleValidateValue", "setWgs84Targets");
            setWgs84Targets.SetProperty("JsonPointer", "targets");
            jsonDecoder.AddOutputPort<Wgs84[]>(new[] { setWgs84Targets });

            setWgs84Targets.Connect(diagnosticSwitchSetWgs84Targets8.Input);

            // Reads enable as a bool. Its switch has alwaysPass set, and its output is published
            // as-is on OutputEmergencyStop.
            var emergStop = new OutputPort<Stamp<bool>> { Id = "emergStop" };
            emergStop.SetProperty("SimpleValidateField", "command");
            emergStop.SetProperty("SimpleValidateValue", "emergStop");
            emergStop.SetProperty("JsonPointer", "enable");
            jsonDecoder.AddOutputPort<bool>(new[] { emergStop });

            emergStop.Connect(diagnosticSwitchEmergStop3.Input);

            var pause = new OutputPort<Stamp<bool>> { Id = "pause" };
            pause.SetProperty("SimpleValidateField", "command");
            pause.SetProperty("SimpleValidateValue", "pause");
            pause.SetProperty("JsonPointer", "enable");
            jsonDecoder.AddOutputPort<bool>(new[] { pause });

            pause.Connect(diagnosticSwitchPause4.Input);

            // The matched value is lower-case "forward" even though the port Id is "Forward". It
            // reads distance as a double.
            var _Forward = new OutputPort<Stamp<double>> { Id = "Forward" };
            _Forward.SetProperty("SimpleValidateField", "command");
            _Forward.SetProperty("SimpleValidateValue", "forward");
            _Forward.SetProperty("JsonPointer", "distance");
            jsonDecoder.AddOutputPort<double>(new[] { _Forward });

            _Forward.Connect(diagnosticSwitchForward7.Input);

            // Reads enable as a bool. The switch output goes through triggerTranslator4 to
            // setRtkRefer.InputSaveReferTrigger. This switch's InputSignal comes from RTK
            // diagnostics alone, via passthrough.
            var setRtkReferCommand = new OutputPort<Stamp<bool>> { Id = "setRtkRefer" };
            setRtkReferCommand.SetProperty("SimpleValidateField", "command");
            setRtkReferCommand.SetProperty("SimpleValidateValue", "setRtkRefer");
            setRtkReferCommand.SetProperty("JsonPointer", "enable");
            jsonDecoder.AddOutputPort<bool>(new[] { setRtkReferCommand });

            setRtkReferCommand.Connect(diagnosticSwitchSetRtkRefer5.Input);

            // Reads the command string. It passes through queryBoolTranslator,
            // diagnosticSwitchQueryRtkRefer6 and triggerTranslator5, and ends as index 2 of
            // mergerN. It therefore reaches InputPushTrigger, not InputSaveReferTrigger.
            var queryRtkRefer = new OutputPort<Stamp<string>> { Id = "queryRtkRefer" };
            queryRtkRefer.SetProperty("SimpleValidateField", "command");
            queryRtkRefer.SetProperty("SimpleValidateValue", "queryRtkRefer");
            queryRtkRefer.SetProperty("JsonPointer", "command");
            jsonDecoder.AddOutputPort<string>(new[] { queryRtkRefer });

            queryRtkRefer.Connect(queryBoolTranslator.InputTrue);

            // Reads targets as Wgs84[], like setWgs84Targets. It has its own converter, though,
            // and is published on OutputWholeTarget instead of being merged into OutputSetTargets.
            var setWholeTarget = new OutputPort<Stamp<Wgs84[]>> { Id = "setWholeTarget" };
            setWholeTarget.SetProperty("SimpleValidateField", "command");
            setWholeTarget.SetProperty("SimpleValidateValue", "setWholeTarget");
            setWholeTarget.SetProperty("JsonPointer", "targets");
            jsonDecoder.AddOutputPort<Wgs84[]>(new[] { setWholeTarget });

            setWholeTarget.Connect(diagnosticSwitchWholeTarget12.Input);

            // Reads num as an int, which is published on OutputInterpolateNum through an
            // alwaysPass switch.
            var setInterpolateNum = new OutputPort<Stamp<int>> { Id = "setInterpolateNum" };
            setInterpolateNum.SetProperty("SimpleValidateField", "command");
            setInterpolateNum.SetProperty("SimpleValidateValue", "setInterpolateNum");
            setInterpolateNum.SetProperty("JsonPointer", "num");
            jsonDecoder.AddOutputPort<int>(new[] { setInterpolateNum });

            setInterpolateNum.Connect(diagnosticSwitchInterpolateNum13.Input);

            var avoidDistance = new OutputPort<Stamp<double>> { Id = "avoidDistance" };
            avoidDistance.SetProperty("SimpleValidateField", "command");
            avoidDistance.SetProperty("SimpleValidateValue", "avoidDistance");
            avoidDistance.SetProperty("JsonPointer", "distance");
            jsonDecoder.AddOutputPort<double>(new[] { avoidDistance });

            avoidDistance.Connect(diagnosticSwitchAvoidDistance9.Input);

            // Follows the command-string pattern. The result is published as OutputBackTrigger
            // through triggerTranslator1.
            var backToOrigin = new OutputPort<Stamp<string>> { Id = "backToOrigin" };
            backToOrigin.SetProperty("SimpleValidateField", "command");
            backToOrigin.SetProperty("SimpleValidateValue", "backToOrigin");
            backToOrigin.SetProperty("JsonPointer", "command");
            jsonDecoder.AddOutputPort<string>(new[] { backToOrigin });

            backToOrigin.Connect(backBoolTranslator.InputTrue);

            var finish = new OutputPort<Stamp<string>> { Id = "finish" };
            finish.SetProperty("SimpleValidateField", "command");
            finish.SetProperty("SimpleValidateValue", "finish");
            finish.SetProperty("JsonPointer", "command");
            jsonDecoder.AddOutputPort<string>(new[] { finish });

            finish.Connect(finishBoolTranslator.InputTrue);

            // Reads fileName as a string, which is published on OutputPathFileName.
            var loadPath = new OutputPort<Stamp<string>> { Id = "loadPath" };
            loadPath.SetProperty("SimpleValidateField", "command");
            loadPath.SetProperty("SimpleValidateValue", "loadPath");
            loadPath.SetProperty("JsonPointer", "fileName");
            jsonDecoder.AddOutputPort<string>(new[] { loadPath });

            loadPath.Connect(diagnosticSwitchLoadFile.Input);

            // Reads operate as a PathOperation, so the JSON value must map onto that type.
            var pathOperation = new OutputPort<Stamp<PathOperation>> { Id = "pathOperation" };
            pathOperation.SetProperty("SimpleValidateField", "command");
            pathOperation.SetProperty("SimpleValidateValue", "pathOperation");
            pathOperation.SetProperty("JsonPointer", "operate");
            jsonDecoder.AddOutputPort<PathOperation>(new[] { pathOperation });

            pathOperation.Connect(diagnosticSwitchPathOperation.Input);

            // Follows the command-string pattern. Its switch is gated by diagnosticAnd, and it
            // leaves through triggerTranslator3.
            var recordKey = new OutputPort<Stamp<string>> { Id = "recordKey" };
            recordKey.SetProperty("SimpleValidateField", "command");
            recordKey.SetProperty("SimpleValidateValue", "recordKey");
            recordKey.SetProperty("JsonPointer", "command");
            jsonDecoder.AddOutputPort<string>(new[] { recordKey });

            recordKey.Connect(recordKeyBoolTranslator.InputTrue);

            // Reads enable as a bool. Unlike recordKey, the switch output is published directly
            // without a trigger translator.
            var recordSuspend = new OutputPort<Stamp<bool>> { Id = "recordSuspend" };
            recordSuspend.SetProperty("SimpleValidateField", "command");
            recordSuspend.SetProperty("SimpleValidateValue", "recordSuspend");
            recordSuspend.SetProperty("JsonPointer", "enable");
            jsonDecoder.AddOutputPort<bool>(new[] { recordSuspend });

            recordSuspend.Connect(diagnosticSwitchRecordSuspend.Input);

            var recordStart = new OutputPort<Stamp<bool>> { Id = "recordStart" };
            recordStart.SetProperty("SimpleValidateField", "command");
            recordStart.SetProperty("SimpleValidateValue", "recordStart");
            recordStart.SetProperty("JsonPointer", "enable");
            jsonDecoder.AddOutputPort<bool>(new[] { recordStart });

            recordStart.Connect(diagnosticSwitchRecordStart.Input);

            // Reads account as an RtkAccount, which is published on OutputRtkAccount through an
            // alwaysPass switch.
            var rtkAccount = new OutputPort<Stamp<RtkAccount>> { Id = "rtkAccount" };
            rtkAccount.SetProperty("SimpleValidateField", "command");
            rtkAccount.SetProperty("SimpleValidateValue", "rtkAccount");
            rtkAccount.SetProperty("JsonPointer", "account");
            jsonDecoder.AddOutputPort<RtkAccount>(new[] { rtkAccount });

            rtkAccount.Connect(diagnosticSwitchRtkAccount.Input);

            // Each switch gets its own mergerN1 index. The index order differs from the order the
            // switches were created, so check the whole list before picking a free index.
            diagnosticSwitchSetWgs84Targets8.OuputSignal.Connect(mergerN1.InputN[0]);

            diagnosticSwitchEmergStop3.OuputSignal.Connect(mergerN1.InputN[1]);

            diagnosticSwitchPause4.OuputSignal.Connect(mergerN1.InputN[2]);

            diagnosticSwitchSetTargets1.OuputSignal.Connect(mergerN1.InputN[3]);

            diagnosticSwitchContinue2.OuputSignal.Connect(mergerN1.InputN[4]);

            diagnosticSwitchSetRtkRefer5.OuputSignal.Connect(mergerN1.InputN[5]);

            diagnosticSwitchForward7.OuputSignal.Connect(mergerN1.InputN[6]);

            diagnosticSwitchWholeTarget12.OuputSignal.Connect(mergerN1.InputN[7]);
            // Both WGS84 target commands are converted against setRtkRefer.Output, which is wired
            // further down. The plain setTargets output skips conversion and enters merger2_1
            // directly.
            diagnosticSwitchWholeTarget12.Output.Connect(wgs84ToVectorSetWholeTargets.InputWgs84);
            diagnosticSwitchSetWgs84Targets8.Output.Connect(wgs84ToVectorSetTargets.InputWgs84);
            diagnosticSwitchSetTargets1.Output.Connect(merger2_1.Input1);

            diagnosticSwitchInterpolateNum13.OuputSignal.Connect(mergerN1.InputN[8]);

            diagnosticSwitchAvoidDistance9.OuputSignal.Connect(mergerN1.InputN[9]);

            diagnosticSwitchBackToOrigin10.OuputSignal.Connect(mergerN1.InputN[10]);

            diagnosticSwitchFinishTrigger11.OuputSignal.Connect(mergerN1.InputN[11]);

            diagnosticSwitchLoadFile.OuputSignal.Connect(mergerN1.InputN[12]);

            diagnosticSwitchPathOperation.OuputSignal.Connect(mergerN1.InputN[13]);

            diagnosticSwitchRecordKey.OuputSignal.Connect(mergerN1.InputN[14]);

            diagnosticSwitchRecordSuspend.OuputSignal.Connect(mergerN1.InputN[15]);

            diagnosticSwitchRecordStart.OuputSignal.Connect(mergerN1.InputN[16]);

            diagnosticSwitchQueryRtkRefer6.OuputSignal.Connect(mergerN1.InputN[17]);

            diagnosticSwitchRtkAccount.OuputSignal.Connect(mergerN1.InputN[18]);

            // The query result leaves the switch as a bool. triggerTranslator5 turns it into a
            // Trigger for mergerN.
            diagnosticSwitchQueryRtkRefer6.Output.Connect(triggerTranslator5.Input);
            triggerTranslator5.Output.Connect(mergerN.InputN[2]);

            // Continue, back-to-origin, finish and record-key switch outputs become Triggers here.
            // Those Triggers are published; the raw bools are not.
            diagnosticSwitchContinue2.Output.Connect(triggerTranslator.Input);

            diagnosticSwitchBackToOrigin10.Output.Connect(triggerTranslator1.Input);
            diagnosticSwitchFinishTrigger11.Output.Connect(triggerTranslator2.Input);

            diagnosticSwitchRecordKey.Output.Connect(triggerTranslator3.Input);

            // Another source of whenAll3_1.Input3, fed from the reply path through
            // whenAll3_2.Output3.
            boolTranslator.OutputBoolean.Connect(merger.Input2); //肯定确定关联的组件

            // Each BoolTranslator bridges a string-typed decoder port to a bool-typed switch. It
            // is needed because these commands read command itself rather than a bool member.
            continueBoolTranslator.OutputBoolean.Connect(diagnosticSwitchContinue2.Input); //肯定确定关联的组件

            backBoolTranslator.OutputBoolean.Connect(diagnosticSwitchBackToOrigin10.Input); //肯定确定关联的组件

            finishBoolTranslator.OutputBoolean.Connect(diagnosticSwitchFinishTrigger11.Input); //肯定确定关联的组件

            recordKeyBoolTranslator.OutputBoolean.Connect(diagnosticSwitchRecordKey.Input); //肯定确定关联的组件

            queryBoolTranslator.OutputBoolean.Connect(diagnosticSwitchQueryRtkRefer6.Input); //肯定确定关联的组件

            // Besides its Vector2 array, each converter emits a push trigger. This one takes
            // mergerN index 0 and the whole-target converter takes index 1.
            wgs84ToVectorSetTargets.Output.Connect(merger2_1.Input2);
            wgs84ToVectorSetTargets.OutputWgs84RefPushTrigger.Connect(mergerN.InputN[0]);

            // Saving and pushing the RTK reference arrive on separate inputs. Saving comes only
            // from the setRtkRefer command; pushing comes from any of mergerN's three sources.
            triggerTranslator4.Output.Connect(setRtkRefer.InputSaveReferTrigger);
            mergerN.Output.Connect(setRtkRefer.InputPushTrigger); //肯定确定关联的组件
            diagnosticSwitchSetRtkRefer5.Output.Connect(triggerTranslator4.Input);

            merger.Output.Connect(whenAll3_1.Input3);

            // The single reference output fans out to both converters, the JSON transformer and
            // OutputWgs84Ref.
            setRtkRefer.Output.Connect(wgs84ToVectorSetTargets.InputWgs84Refer);
            setRtkRefer.Output.Connect(wgs84ToVectorSetWholeTargets.InputWgs84Refer);
            setRtkRefer.Output.Connect(jsonTransformer.Input);

            // RTK diagnostics reach the setRtkRefer switch directly. The eight switches on
            // diagnosticAnd also depend on chassis diagnostics at index 1.
            passthrough.Output.Connect(diagnosticAnd.InputN[0]); //肯定确定关联的组件
            passthrough.Output.Connect(diagnosticSwitchSetRtkRefer5.InputSignal); //肯定确定关联的组件

            // These eight switches share one gate: continue, setTargets, setWgs84Targets, forward,
            // wholeTarget, recordKey, recordSuspend and recordStart.
            diagnosticAnd.Output.Connect(diagnosticSwitchContinue2.InputSignal); //肯定确定关联的组件
            diagnosticAnd.Output.Connect(diagnosticSwitchSetTargets1.InputSignal);
            diagnosticAnd.Output.Connect(diagnosticSwitchSetWgs84Targets8.InputSignal); //肯定确定关联的组件
            diagnosticAnd.Output.Connect(diagnosticSwitchForward7.InputSignal);
            diagnosticAnd.Output.Connect(diagnosticSwitchWholeTarget12.InputSignal);
            diagnosticAnd.Output.Connect(diagnosticSwitchRecordKey.InputSignal);
            diagnosticAnd.Output.Connect(diagnosticSwitchRecordSuspend.InputSignal);
            diagnosticAnd.Output.Connect(diagnosticSwitchRecordStart.InputSignal);

            // Fills mergerN index 1, so conversions from both target commands lead to a push on
            // setRtkRefer.
            wgs84ToVectorSetWholeTargets.OutputWgs84RefPushTrigger.Connect(mergerN.InputN[1]);

            #endregion//子组件内部关联

            #region 组件订阅关联

            // The external inputs are the child ports themselves. Data sent to these fields enters
            // the graph directly.
            InputRtkDiag = passthrough.Input; //订阅组件订阅关联
            InputChassisDiag = diagnosticAnd.InputN[1]; //订阅组件订阅关联
            InputGpgga = setRtkRefer.InputGpgga; //订阅组件订阅关联

            #endregion//组件订阅关联

            #region 组件发布关联
            // Each public output is assigned a child's output port, so publishing happens inside
            // the children with no code of its own here.
            OutputPause = diagnosticSwitchPause4.Output; //发布组件发布关联
            OutputEmergencyStop = diagnosticSwitchEmergStop3.Output; //发布组件发布关联
            OutputContinue = triggerTranslator.Output; //发布组件发布关联

            OutputForward = diagnosticSwitchForward7.Output; //发布组件发布关联
            // Joined from both target paths, so subscribers cannot tell which command produced a
            // given array.
            OutputSetTargets = merger2_1.Output; //发布组件发布关联
            OutputWgs84Ref = setRtkRefer.Output; //发布组件发布关联

            OutputJsonWgs84Refer = jsonTransformer.Output; //发布组件发布关联
            // This is the converted whole-target output. It depends on the reference from
            // setRtkRefer, just like OutputSetTargets' WGS84 path.
            OutputWholeTarget = (wgs84ToVectorSetWholeTargets.Output); //发布组件发布关联
            OutputInterpolateNum = (diagnosticSwitchInterpolateNum13.Output); //发布组件发布关联
            OutputAvoidDistance = diagnosticSwitchAvoidDistance9.Output; //发布组件发布关联
            OutputBackTrigger = triggerTranslator1.Output; //发布组件发布关联

            OutputFinishTrigger = triggerTranslator2.Output; //发布组件发布关联

            // The file name is published as-is from an alwaysPass switch. Nothing here checks it.
            OutputPathFileName = diagnosticSwitchLoadFile.Output; //发布组件发布关联
            OutputPathOperation = diagnosticSwitchPathOperation.Output; //发布组件发布关联
            OutputRecordKeyTrigger = triggerTranslator3.Output; //发布组件发布关联
            OutputRecordSuspendSignal = diagnosticSwitchRecordSuspend.Output; //发布组件发布关联
            OutputRecordStartSignal = diagnosticSwitchRecordStart.Output; //发布组件发布关联

            OutputRtkAccount = diagnosticSwitchRtkAccount.Output; //发布组件发布关联

            #endregion//组件发布关联

            #endregion//子组件关联

        }
    }
}
