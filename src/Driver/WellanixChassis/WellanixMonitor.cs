/*
 * Tracks the CAN link state, the chassis link state and the latest chassis error level, and
 * publishes a full diagnostics list after each update. Each call serves one input and updates the
 * matching field. It then rebuilds the list from all three fields, so every report reflects the
 * combined current state rather than only the input that triggered it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Driver.DataType;
using Norvilin.Robobase.Component.Driver.WellanixChassis.DataType;

namespace Norvilin.Robobase.Component.Driver.WellanixChassis
{
    [Serializable]
    public class WellanixMonitor : BaseComponent
    {
        public InputPort<Stamp<bool>> InputCanSignal = new InputPort<Stamp<bool>>();
        public InputPort<Stamp<bool>> InputConnectSignal = new InputPort<Stamp<bool>>();
        public InputPort<Stamp<ErrorFb>> InputErrorFb = new InputPort<Stamp<ErrorFb>>();

        public OutputPort<Stamp<Diagnostics>> OutputDiagnostics = new OutputPort<Stamp<Diagnostics>>();

        /// <summary>
        /// Both flags start false, so reports say both links are down until the first signal of
        /// each kind arrives.
        /// </summary>
        private bool _isCanConnect;
        private bool _isChassisConnect;
        private ErrorFb _errorFb;

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var recCanSignalTask = InputCanSignal.WaitToReadAsync(token);
            var recConnectTask = InputConnectSignal.WaitToReadAsync(token);
            var recErrorFbTask = InputErrorFb.WaitToReadAsync(token);
            var completedTask = await Task.WhenAny(recCanSignalTask, recConnectTask, recErrorFbTask);
            if (completedTask == recCanSignalTask)
            {
                var fb = await InputCanSignal.ReadAsync(token);
                // Connection signals lead to a report on every message, even when the value did
                // not change.
                _isCanConnect = fb.Data;
            }
            else if (completedTask == recConnectTask)
            {
                var fb = await InputConnectSignal.ReadAsync(token);
                _isChassisConnect = fb.Data;
            }
            else if (completedTask == recErrorFbTask)
            {
                var fb = await InputErrorFb.ReadAsync(token);
                // Error feedback that repeats the stored level is dropped without a report, so a
                // steady fault does not flood the output; only a change of level replaces the
                // stored frame and triggers a report.
                if (_errorFb.ErrorLevel == fb.Data.ErrorLevel)
                {
                    return;
                }

                _errorFb = fb.Data;
            }

            await SendDiagnosticsMessageAsync(token);
        }

        private async Task SendDiagnosticsMessageAsync(CancellationToken token)
        {
            var errorInfos = new List<DriverErrorInfo>();
            if (!_isCanConnect)
            {
                errorInfos.Add(new DriverErrorInfo(DriverErrorCode.SerialConnectError, $"Can is disconnected"));
            }

            if (!_isChassisConnect)
            {
                errorInfos.Add(new DriverErrorInfo(DriverErrorCode.ChassisConnectError, $"Chassis is disconnected"));
            }

            // Any nonzero level counts as an emergency, and the level itself goes into the message
            // text.
            if (_errorFb.ErrorLevel != 0)
            {
                errorInfos.Add(new DriverErrorInfo(DriverErrorCode.ChassisEmergency,
                    $"Chassis Error Level: {_errorFb.ErrorLevel}"));
            }

            await OutputDiagnostics.WriteAsync(StampFactory.Make(new Diagnostics(errorInfos)), token);
        }
    }
}
