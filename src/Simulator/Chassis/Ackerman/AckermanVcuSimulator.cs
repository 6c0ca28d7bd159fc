/*
 * Simulates the vehicle control unit of an Ackerman chassis, one message per ExecuteAsync call.
 * The call waits on three inputs at once and serves whichever has data first. Motion feedback is
 * forwarded as a feedback message. State reports replace the cached flags. VCU messages without
 * content are queries, answered from the battery info, the chassis parameters or the cached state.
 * A motion-control message becomes a limited RobotAckermanMotion on OutputRobotMotion. The
 * configuration fields are filled in OnEnable and read by ExecuteAsync, so the component must be
 * enabled before it runs.
 */
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Norvilin.Robobase.Component.Simulator.Chassis.Ackerman
{
    [Serializable]
    public class AckermanVcuSimulator : BaseComponent
    {
        #region ports
        public InputPort<Stamp<RobotAckermanMotion>> InputMotionFeedBack = new InputPort<Stamp<RobotAckermanMotion>>();
        public InputPort<Stamp<IAcMessage>> InputAckermanVcuMsg = new InputPort<Stamp<IAcMessage>>();
        public InputPort<Stamp<McuStateReport>> InputMcuStateReport = new InputPort<Stamp<McuStateReport>>();

        public OutputPort<Stamp<RobotAckermanMotion>> OutputRobotMotion = new OutputPort<Stamp<RobotAckermanMotion>>();
        public OutputPort<Stamp<IAcMessage>> OutputAckermanVcuMsg = new OutputPort<Stamp<IAcMessage>>();
        #endregion

        #region Config
        private RobotBatteryInfo _robotBatteryInfo;
        private RobotAckermanParameters _robotAckermanParameters;
        #endregion

        private McuStateReport _mcuStateReport;

        public AckermanVcuSimulator()
        {
            // Declares the two configuration properties that OnEnable casts; these names must
            // match the GetProperty keys exactly.
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Must,
                PropertyName = "RobotBatteryInfo",
                PropertyType = typeof(RobotBatteryInfo),
                Required = true
            });
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Must,
                PropertyName = "RobotAckermanParameters",
                PropertyType = typeof(RobotAckermanParameters),
                Required = true
            });
        }
        protected override void OnEnable()
        {
            _robotAckermanParameters = (RobotAckermanParameters)GetProperty("RobotAckermanParameters");
            _robotBatteryInfo = (RobotBatteryInfo)GetProperty("RobotBatteryInfo");

            // Initial report built from three false arguments; queries answer from it until the
            // first report arrives on InputMcuStateReport.
            _mcuStateReport = new McuStateReport(false, false, false);
        }
        public override async Task ExecuteAsync(CancellationToken token)
        {

            // All three waits start together and Task.WhenAny picks the first one ready. Only that
            // port is read in this pass, so data waiting on the other ports is handled on later
            // calls.
            var recMotionTask = InputMotionFeedBack.WaitToReadAsync(token);
            var recVcuMsgTask = InputAckermanVcuMsg.WaitToReadAsync(token);
            var recVcuStateReportTask = InputMcuStateReport.WaitToReadAsync(token);
            var monitorTask = await Task.WhenAny(recMotionTask, recVcuMsgTask, recVcuStateReportTask);
            if (monitorTask == recMotionTask)
            {
                // Feedback is passed on unchanged, wrapped as an AckermanMotionFeedback message
                // for the encoder.
                var recData = (await InputMotionFeedBack.ReadAsync(token)).Data;
                await WriteVcuRequestAsync(McuMsgType.AckermanMotionFeedback, recData, token);

            }
            else if (monitorTask == recVcuStateReportTask)
            {
                var stateReport = await InputMcuStateReport.ReadAsync(token);
                // The whole cached report is replaced, and later state and emergency queries read
                // from it.
                _mcuStateReport = stateReport.Data;
            }
            else if (monitorTask == recVcuMsgTask)
            {
                var recData = (await InputAckermanVcuMsg.ReadAsync(token)).Data;
                // A message with null Content is a query, and the reply reuses its type code.
                // Types not listed reach default and send nothing back.
                if (recData.Content == null)
                {
                    switch (recData.Type)
                    {
                        case McuMsgType.StateReq:
                            var currentState = _mcuStateReport.IsMcuRunning ? McuState.Running : McuState.Stop;
                            await WriteVcuRequestAsync(McuMsgType.StateReq, currentState, token);
                            break;
                        case McuMsgType.BatteryPercentReq:
                            await WriteVcuRequestAsync(McuMsgType.BatteryPercentReq, _robotBatteryInfo.BatteryPercent, token);
                            break;
                        case McuMsgType.RemainSecReq:
                            await WriteVcuRequestAsync(McuMsgType.RemainSecReq, _robotBatteryInfo.RemainSec, token);
                            break;
                        case McuMsgType.RemainMAhReq:
                            await WriteVcuRequestAsync(McuMsgType.RemainMAhReq, _robotBatteryInfo.RemainMAh, token);
                            break;
                        case McuMsgType.BatteryVoltageReq:
                            // Voltage is scaled by 100 into a short, e.g. 24.5 becomes 2450.
                            // Convert.ToInt16 rounds rather than truncates and throws
                            // OverflowException for values above 327.67.
                            await WriteVcuRequestAsync(McuMsgType.BatteryVoltageReq, Convert.ToInt16(_robotBatteryInfo.BatteryVoltage * 100), token);
                            break;
                        case McuMsgType.BatteryCurrentReq:
                            // Current is scaled by 1000 into an int, e.g. 1.25 becomes 1250,
                            // rounded by Convert.ToInt32.
                            await WriteVcuRequestAsync(McuMsgType.BatteryCurrentReq, Convert.ToInt32(_robotBatteryInfo.BatteryCurrent * 1000), token);
                            break;
                        case McuMsgType.EmergencyButtonReq:
                            var emgState = _mcuStateReport.IsEmergencyButtonPressed ? EmergencyState.Stop : EmergencyState.Release;
                            await WriteVcuRequestAsync(McuMsgType.EmergencyButtonReq, emgState, token);
                            break;
                        case McuMsgType.SoftEmergencyReq:
                            var softEmgState = _mcuStateReport.IsSoftEmergencyPressed ? EmergencyState.Stop : EmergencyState.Release;
                            await WriteVcuRequestAsync(McuMsgType.SoftEmergencyReq, softEmgState, token);
                            break;
                        case McuMsgType.GamepadEmergencyReq:
                            var gamepadEmgState = _mcuStateReport.IsGamepadEmergencyPressed ? EmergencyState.Stop : EmergencyState.Release;
                            await WriteVcuRequestAsync(McuMsgType.GamepadEmergencyReq, gamepadEmgState, token);
                            break;
                        case McuMsgType.MaxLinearVelocityReq:
                            await WriteVcuRequestAsync(McuMsgType.MaxLinearVelocityReq, _robotAckermanParameters.MaxSpeed, token);
                            break;
                        case McuMsgType.MaxSteerReq:
                            await WriteVcuRequestAsync(McuMsgType.MaxSteerReq, _robotAckermanParameters.MaxSteer, token);
                            break;
                        case McuMsgType.RobotWidthReq:
                            await WriteVcuRequestAsync(McuMsgType.RobotWidthReq, _robotAckermanParameters.RobotWidth, token);
                            break;
                        case McuMsgType.RobotLengthReq:
                            await WriteVcuRequestAsync(McuMsgType.RobotLengthReq, _robotAckermanParameters.RobotLength, token);
                            break;
                        case McuMsgType.WheelRadiusReq:
                            await WriteVcuRequestAsync(McuMsgType.WheelRadiusReq, _robotAckermanParameters.WheelRadius, token);
                            break;
                        case McuMsgType.CtrlPeriodReq:
                            // Control period is scaled by 1000 into a short, e.g. 0.02 becomes 20.
                            // Values above 32.767 overflow Int16 and throw.
                            await WriteVcuRequestAsync(McuMsgType.CtrlPeriodReq, Convert.ToInt16(_robotAckermanParameters.ControlPeriod * 1000), token);
                            break;
                        default:
                            break;
                    }
                }
                else if ((McuMsgType)recData.Type == McuMsgType.AckermanMotionCtrl)
                {
                    var motion = (RobotAckermanMotion)recData.Content;
                    // V is treated as a fraction of MaxSpeed and the product is limited to
                    // ±MaxSpeed, e.g. V 1.5 with MaxSpeed 2 gives 3, limited to 2. Theta is not
                    // scaled, only limited to ±MaxSteer.
                    var newLinearVelocity = MathExtend.Clamp((double)(motion.V * _robotAckermanParameters.MaxSpeed), (double)(-_robotAckermanParameters.MaxSpeed), (double)_robotAckermanParameters.MaxSpeed);
                    var steer = MathExtend.Clamp((double)motion.Theta, (double)(-_robotAckermanParameters.MaxSteer), (double)_robotAckermanParameters.MaxSteer);
                    await OutputRobotMotion.WriteAsync(StampFactory.Make(new RobotAckermanMotion(newLinearVelocity, steer)), token);

                }
            }
        }

        /// <summary>
        /// Wraps any payload in a McuMsg tagged with the given type, stamps it as IAcMessage and
        /// writes it to OutputAckermanVcuMsg.
        /// </summary>
        private async Task WriteVcuRequestAsync<T>(McuMsgType type, T data, CancellationToken token)
        {
            await OutputAckermanVcuMsg.WriteAsync(StampFactory.Make<IAcMessage>(new McuMsg<T>(type, data)), token);
        }
    }
}
