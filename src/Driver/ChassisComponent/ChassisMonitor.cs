/*
 * Combines serial-link, chassis-link and MCU state reports into one diagnostics message. Each
 * ExecuteAsync call reads a message from whichever port is ready first and stores its value as the
 * latest state for that source. It then publishes diagnostics built from all three stored values.
 * As a result, a diagnostics message goes out after every input, not only when something changes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Driver.DataType;
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;

namespace Norvilin.Robobase.Component.Driver.ChassisComponent {
    [Serializable]
    public class ChassisMonitor : BaseComponent {
        #region Properties

        public InputPort<Stamp<bool>> InputSerialSignal = new InputPort<Stamp<bool>>();
        public InputPort<Stamp<bool>> InputConnectSignal = new InputPort<Stamp<bool>>();
        public InputPort<Stamp<McuStateReport>> InputMcuStateReport = new InputPort<Stamp<McuStateReport>>();

        public OutputPort<Stamp<Diagnostics>> OutputDiagnostics = new OutputPort<Stamp<Diagnostics>>();

        #endregion

        #region Constans



        #endregion

        #region Attribute

        /// <summary>
        /// Both flags start false, so both disconnection errors are reported until a true signal
        /// has arrived on each port.
        /// </summary>
        private bool _isSerialConnect;
        private bool _isChassisConnect;
        /// <summary>
        /// Stays null until the first report arrives, and no MCU error is raised while it is null.
        /// </summary>
        private McuStateReport _mcuStateReport;

        #endregion

        #region Methods

        public override async Task ExecuteAsync(CancellationToken token) {
            var recSerialSignalTask = InputSerialSignal.WaitToReadAsync(token);
            var recConnectTask = InputConnectSignal.WaitToReadAsync(token);
            var recVcuReportTask = InputMcuStateReport.WaitToReadAsync(token);

            var taskExecute =
                await Task.WhenAny(recSerialSignalTask, recConnectTask, recVcuReportTask);

            if (taskExecute == recSerialSignalTask) {
                var serialSignal = await InputSerialSignal.ReadAsync(token);
                _isSerialConnect = serialSignal.Data;
            }
            else if (taskExecute == recConnectTask) {
                var connectSignal = await InputConnectSignal.ReadAsync(token);
                _isChassisConnect = connectSignal.Data;
            }
            else if (taskExecute == recVcuReportTask) {
                var reportSignal = await InputMcuStateReport.ReadAsync(token);
                _mcuStateReport = reportSignal.Data;
            }

            await SendDiagnosticsMessageAsync(token);
        }

        #endregion

        #region Utility Methods

        /// <summary>
        /// The error list is rebuilt from scratch on every call, and it is empty when every source
        /// is healthy. For example, serial true, chassis false and a report with IsMcuRunning false
        /// yield ChassisConnectError and ChassisEmergency.
        /// </summary>
        private async Task SendDiagnosticsMessageAsync(CancellationToken token) {
            var errors = new List<DriverErrorInfo>();

            if (!_isSerialConnect) {
                errors.Add(new DriverErrorInfo(DriverErrorCode.SerialConnectError,
                    "Serial port is disconnected"));
            }

            if (!_isChassisConnect) {
                errors.Add(new DriverErrorInfo(DriverErrorCode.ChassisConnectError,
                    "Chassis is disconnected"));
            }

            if (_mcuStateReport != null && !_mcuStateReport.IsMcuRunning) {
                errors.Add(new DriverErrorInfo(DriverErrorCode.ChassisEmergency,
                    "Chassis Mcu is not running"));
            }

            var diagGoal = new Diagnostics(errors);
            await OutputDiagnostics.WriteAsync(StampFactory.Make(diagGoal), token);
        }

        #endregion
    }
}
