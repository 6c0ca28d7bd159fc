/*
 * Turns link-status, decode-error and joystick-data messages into a diagnostics stream for the
 * Mk12 joystick driver. Each ExecuteAsync call waits on all four input ports and reads one message
 * from whichever becomes ready first. It then updates the shared Mk12MonitorState and publishes
 * the current diagnostics, so every handled message yields one output.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Communication.ByteStream;
using Norvilin.Robobase.Component.Driver.DataType;
using Norvilin.Robobase.Component.Driver.Joystick.Mk12.DataType;

namespace Norvilin.Robobase.Component.Driver.Joystick.Mk12 {
    [Serializable]
    public class Mk12Monitor : BaseComponent {
        private Mk12MonitorState _state;
        
        //Input
        public InputPort<Stamp<bool>> InputSerialConnect = new InputPort<Stamp<bool>>();
        public InputPort<Stamp<ByteStreamPackerError>> InputDecodeError = new InputPort<Stamp<ByteStreamPackerError>>();
        public InputPort<Stamp<bool>> InputDataConnect = new InputPort<Stamp<bool>>();
        public InputPort<Stamp<Mk12Data>> InputMk12Data = new InputPort<Stamp<Mk12Data>>();

        //Output
        public OutputPort<Stamp<Diagnostics>> OutputDiagnostics = new OutputPort<Stamp<Diagnostics>>();

        protected override void OnEnable() {
            // State is created here, so ExecuteAsync depends on OnEnable having run, and
            // re-enabling resets every flag to false.
            _state = new Mk12MonitorState();
        }

        public override async Task ExecuteAsync(CancellationToken cancellationToken) {
            var serialConnectTask = InputSerialConnect.WaitToReadAsync(cancellationToken);
            var decodeErrorTask = InputDecodeError.WaitToReadAsync(cancellationToken);
            var dataConnectInput = InputDataConnect.WaitToReadAsync(cancellationToken);
            var mk12DataInput = InputMk12Data.WaitToReadAsync(cancellationToken);

            // When several ports are ready at once, only the port of the task WhenAny returns is
            // read in this call.
            var task = await Task.WhenAny(serialConnectTask, decodeErrorTask, dataConnectInput, mk12DataInput);

            if (task == serialConnectTask) {
                var data = await InputSerialConnect.ReadAsync(cancellationToken);
                _state.SetSerialConnect(data.Data);
            }
            else if (task == decodeErrorTask) {
                var data = await InputDecodeError.ReadAsync(cancellationToken);
                _state.SetDecodeError(data.Data);
            }
            else if (task == dataConnectInput) {
                var data = await InputDataConnect.ReadAsync(cancellationToken);
                _state.SetDataConnect(data.Data);
            }
            else if (task == mk12DataInput) {
                // The joystick values are discarded; receiving a frame only serves to clear the
                // latched decode errors.
                await InputMk12Data.ReadAsync(cancellationToken);
                _state.GetMk12Data();
            }

            // Diagnostics are written even when the state did not change.
            await OutputDiagnostics.WriteAsync(StampFactory.Make(_state.GetDiagnostics()), cancellationToken);
        }
    }
}
