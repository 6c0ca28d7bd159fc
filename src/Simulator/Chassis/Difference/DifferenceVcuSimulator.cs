/*
 * Simulates the vehicle control unit of a differential-drive chassis. Each ExecuteAsync call waits
 * on three inputs and handles whichever is ready first. Motion feedback is forwarded as a
 * DifferenceMotionFeedback message, and a state report replaces the cached report. A decoded
 * message is either a query with no content, answered from the battery info, the parameters or the
 * cached report, or a motion command that is bounded and passed on as a motion. Every reply goes
 * through WriteVcuRequestAsync to OutputMcuMsg, and OnEnable must have run first because the
 * objects it reads are dereferenced when queries arrive.
 */
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;
using System;
using System.Threading.Tasks;
using System.Threading;

namespace Norvilin.Robobase.Component.Simulator.Chassis.Difference
{
    [Serializable]
    public class DifferenceVcuSimulator : BaseComponent
    {
        public InputPort<Stamp<RobotDifferenceMotion>> InputMotionFeedBack = new InputPort<Stamp<RobotDifferenceMotion>>();
        public InputPort<Stamp<IAcMessage>> InputDiffVcuMsg = new InputPort<Stamp<IAcMessage>>();
        public InputPort<Stamp<McuStateReport>> InputMcuStateReport = new InputPort<Stamp<McuStateReport>>();
        public OutputPort<Stamp<RobotDifferenceMotion>> OutputRobotMotion = new OutputPort<Stamp<RobotDifferenceMotion>>();
        public OutputPort<Stamp<IAcMessage>> OutputMcuMsg = new OutputPort<Stamp<IAcMessage>>();
        private RobotBatteryInfo _robotBatteryInfo;
        public RobotDifferenceParameters _parameters;
        private McuStateReport _mcuStateReport;

        /// <summary>
        /// Registers both required properties with the base component; OnEnable later reads them
        /// under the same names and casts them to these types.
        /// </summary>
        public DifferenceVcuSimulator()
        {
            Constraints.Add(new Constraint()
            {
                Type = ConstraintType.Must,
                PropertyName = "BatteryInfo",
                PropertyType = typeof(RobotBatteryInfo),
                Required = true
            });
            Constraints.Add(new Constraint()
            {
                Type = ConstraintType.Must,
                PropertyName = "DifferenceParameters",
                PropertyType = typeof(RobotDifferenceParameters),
                Required = true
            });
        }

        protected override void OnEnable()
        {
            _robotBatteryInfo = (RobotBatteryInfo)GetProperty("BatteryInfo");
            _parameters = (RobotDifferenceParameters)GetProperty("DifferenceParameters");
            // Until the first report arrives on InputMcuStateReport, state and emergency queries
            // are answered from this default report built with three false arguments.
            _mcuStateReport = new McuStateReport(false, false, false);
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var recMotionTask = InputMotionFeedBack.WaitToReadAsync(token);
            var recVcuMsgTask = InputDiffVcuMsg.WaitToReadAsync(token);
            var recVcuStateReportTask = InputMcuStateReport.WaitToReadAsync(token);
            // Only the first ready wait is handled; the next call creates a fresh set of waits.
            var completedTask = await Task.WhenAny(recMotionTask, recVcuMsgTask, recVcuStateReportTask);
            if (completedTask == recMotionTask)
            {
                var motion = (await InputMotionFeedBack.ReadAsync(token)).Data;
                // The measured motion is sent on unchanged, tagged as DifferenceMotionFeedback.
                await WriteVcuRequestAsync(McuMsgType.DifferenceMotionFeedback, motion, token);
            }
            else if (completedTask == recVcuStateReportTask)
            {
                var recvStateReport = await InputMcuStateReport.ReadAsync(token);
                // The whole report is replaced, so the flags read below always come from the
                // latest report only.
                _mcuStateReport = recvStateReport.Data;
            }
            else if (completedTask == recVcuMsgTask)
            {
                var msg = (await InputDiffVcuMsg.ReadAsync(token)).Data;
                // A message without content is a query, and each reply carries the same type as
                // the query it answers.
                if (msg.Content == null)
                {
                    switch (msg.Type)
                    {
                        case McuMsgType.StateReq:
                            {
                                var vcuState = _mcuStateReport.IsMcuRunning ? McuState.Running : McuState.Stop;
                                await WriteVcuRequestAsync(McuMsgType.StateReq, vcuState, token);
                            }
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
                            // Volts are scaled to hundredths and rounded into a short, so 24.57 V
                            // becomes 2457; Convert.ToInt16 throws OverflowException above about
                            // 327.67 V.
                            await WriteVcuRequestAsync(McuMsgType.BatteryVoltageReq, Convert.ToInt16(_robotBatteryInfo.BatteryVoltage * 100f), token);
                            break;
                        case McuMsgType.BatteryCurrentReq:
                            // Current is sent in thousandths as an int, so 1.25 A becomes 1250 and
                            // a negative current stays negative.
                            await WriteVcuRequestAsync(McuMsgType.BatteryCurrentReq, Convert.ToInt32(_robotBatteryInfo.BatteryCurrent * 1000f), token);
                            break;
                        case McuMsgType.EmergencyButtonReq:
                            {
                                var emgState = _mcuStateReport.IsEmergencyButtonPressed ? EmergencyState.Stop : EmergencyState.Release;
                                await WriteVcuRequestAsync(McuMsgType.EmergencyButtonReq, emgState, token);
                            }
                            break;
                        case McuMsgType.SoftEmergencyReq:
                            {
                                var emgState = _mcuStateReport.IsSoftEmergencyPressed ? EmergencyState.Stop : EmergencyState.Release;
                                await WriteVcuRequestAsync(McuMsgType.SoftEmergencyReq, emgState, token);
                            }
                            break;
                        case McuMsgType.GamepadEmergencyReq:
                            {
                                var emgState = _mcuStateReport.IsGamepadEmergencyPressed ? EmergencyState.Stop : EmergencyState.Release;
                                await WriteVcuRequestAsync(McuMsgType.GamepadEmergencyReq, emgState, token);
                            }
                            break;
                        case McuMsgType.MaxLinearVelocityReq:
                            await WriteVcuRequestAsync(McuMsgType.MaxLinearVelocityReq, _parameters.MaxLinearVelocity, token);
                            break;
                        case McuMsgType.MaxAngularVelocityReq:
                            await WriteVcuRequestAsync(McuMsgType.MaxAngularVelocityReq, _parameters.MaxAngularVelocity, token);
                            break;
                        case McuMsgType.RobotWidthReq:
                            await WriteVcuRequestAsync(McuMsgType.RobotWidthReq, _parameters.RobotWidth, token);
                            break;
                        case McuMsgType.WheelRadiusReq:
                            await WriteVcuRequestAsync(McuMsgType.WheelRadiusReq, _parameters.WheelRadius, token);
                            break;
                        case McuMsgType.CtrlPeriodReq:
                            // The period is multiplied by 1000 and must fit a short; a period of
                            // 0.02 gives 20.
                            await WriteVcuRequestAsync(McuMsgType.CtrlPeriodReq, Convert.ToInt16(_parameters.ControlPeriod * 1000), token);
                            break;
                        // Unknown query types get no reply at all.
                        default:
                            break;
                    }
                }
                else
                {
                    // Messages with content of any other type are dropped without a reply.
                    if ((McuMsgType)msg.Type == McuMsgType.DifferenceMotionCtrl)
                    {
                        // The cast requires DifferenceMotionCtrl content to be a
                        // RobotDifferenceMotion; any other content type throws
                        // InvalidCastException here.
                        var diffMotion = (RobotDifferenceMotion)msg.Content;
                        // Both speeds go through MathExtend.Clamp, with the negative and positive
                        // configured maximum as bounds, before a new motion is built and stamped.
                        var v = MathExtend.Clamp(diffMotion.V, -_parameters.MaxLinearVelocity, _parameters.MaxLinearVelocity);
                        var w = MathExtend.Clamp(diffMotion.W, -_parameters.MaxAngularVelocity, _parameters.MaxAngularVelocity);
                        await OutputRobotMotion.WriteAsync(StampFactory.Make(new RobotDifferenceMotion(v, w)), token);
                    }
                }
            }
        }

        /// <summary>
        /// Wraps any payload in an McuMsg of that type, exposed as IAcMessage and stamped, so the
        /// encoder gets one message type whatever T is; T keeps the chosen width, such as short for
        /// voltage or int for current.
        /// </summary>
        private async Task WriteVcuRequestAsync<T>(McuMsgType type, T data, CancellationToken token)
        {
            await OutputMcuMsg.WriteAsync(StampFactory.Make<IAcMessage>(new McuMsg<T>(type, data)), token);
        }
    }
}
