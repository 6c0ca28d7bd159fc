/*
 * Waits for whichever of its three inputs has data first and updates only the matching piece of
 * state. It then rebuilds the full error list from all three pieces. Each sample therefore
 * reflects the latest known state of every source, not just the one that changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Driver.DataType;

namespace Norvilin.Robobase.Component.Driver.ControlPanel
{
    /// <summary>
    /// Folds the serial link, the panel's data link and the decoder's report into one diagnostics
    /// sample, published after each input. Both links count as down until they report up.
    /// </summary>
    [Serializable]
    public class CartsControlPanelMonitor : BaseComponent
    {
        public InputPort<Stamp<bool>> InputSerialConnect = new InputPort<Stamp<bool>>();
        public InputPort<Stamp<bool>> InputControlPanelConnect = new InputPort<Stamp<bool>>();
        public InputPort<Stamp<Diagnostics>> InputControlPanelDecoderDiagnostic = new InputPort<Stamp<Diagnostics>>();

        public OutputPort<Stamp<Diagnostics>> OutputDiagnostic = new OutputPort<Stamp<Diagnostics>>();

        private bool _isSerialConnect;
        private bool _isPanelConnect;
        private List<DriverErrorInfo> _decoderErrors;

        protected override void OnEnable()
        {
            _isSerialConnect = false;
            _isPanelConnect = false;
            _decoderErrors = new List<DriverErrorInfo>();
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            // Only the first ready input is read per call. The other waits are abandoned and new
            // ones are made on the next call, which picks up any input left unread.
            var serialTask = InputSerialConnect.WaitToReadAsync(token);
            var panelTask = InputControlPanelConnect.WaitToReadAsync(token);
            var decoderTask = InputControlPanelDecoderDiagnostic.WaitToReadAsync(token);

            var task = await Task.WhenAny(serialTask, panelTask, decoderTask);
            if (task == serialTask)
            {
                _isSerialConnect = (await InputSerialConnect.ReadAsync(token)).Data;
            }
            else if (task == panelTask)
            {
                _isPanelConnect = (await InputControlPanelConnect.ReadAsync(token)).Data;
            }
            else
            {
                // The decoder's errors replace the previous set rather than adding to it. They
                // stay in every sample until the decoder's next report, and a report with no
                // errors clears them.
                _decoderErrors = (await InputControlPanelDecoderDiagnostic.ReadAsync(token)).Data.ErrorInfos.ToList();
            }

            // Errors appear in the sample in this order: serial error, panel timeout, then the
            // decoder's errors.
            var errors = new List<DriverErrorInfo>();
            if (!_isSerialConnect)
            {
                errors.Add(new DriverErrorInfo(DriverErrorCode.SerialConnectError, "Serial Connect Error"));
            }

            if (!_isPanelConnect)
            {
                errors.Add(new DriverErrorInfo(DriverErrorCode.CartsControllerTimeout, "Carts Controller Timeout"));
            }

            errors.AddRange(_decoderErrors);
            await OutputDiagnostic.WriteAsync(StampFactory.Make(new Diagnostics(errors)), token);
        }
    }
}
