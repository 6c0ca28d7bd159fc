/*
 * Turns combiner errors, combiner data and connection changes into a diagnostics message. Each run
 * waits on all three inputs, reads only the one that signals first, and updates G29MonitorState.
 * It then publishes diagnostics for the current state, so every handled message yields exactly one
 * output. The state holds a CRC flag, a timeout flag and a connected flag. Errors set their flag,
 * while data arrival or a fresh connection clears both error flags.
 */
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Driver.DataType;
using Norvilin.Robobase.Component.Tools.SerializerData;

namespace Norvilin.Robobase.Component.Driver.Logitech
{
    [System.Serializable]
    public class G29Monitor : BaseComponent
    {
        public InputPort<Stamp<BinaryCombinerErrorEventArgs>> InputCombinerError = new InputPort<Stamp<BinaryCombinerErrorEventArgs>>();
        public InputPort<Stamp<byte[]>> InputCombinerData = new InputPort<Stamp<byte[]>>();
        public InputPort<Stamp<bool>> InputDataConnect = new InputPort<Stamp<bool>>();

        public OutputPort<Stamp<Diagnostics>> OutputDiagnostics = new OutputPort<Stamp<Diagnostics>>();

        /// <summary>
        /// Replaced in OnEnable. A new state starts disconnected, so it reports the control-release
        /// error until a true connect message arrives.
        /// </summary>
        private G29MonitorState _state;

        protected override void OnEnable()
        {
            _state = new G29MonitorState();
        }

        public override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            var combinerErrorTask = InputCombinerError.WaitToReadAsync(cancellationToken);
            var dataConnectTask = InputDataConnect.WaitToReadAsync(cancellationToken);
            var combinerDataTask = InputCombinerData.WaitToReadAsync(cancellationToken);

            // Only the port whose wait finished first is read; data on the other ports is left for
            // later runs.
            var completedTask = await Task.WhenAny(combinerErrorTask, dataConnectTask, combinerDataTask);
            if (completedTask == combinerErrorTask)
            {
                var combinerError = await InputCombinerError.ReadAsync(cancellationToken);
                _state.OnCombinerError(combinerError.Data);
            }
            else if (completedTask == dataConnectTask)
            {
                var dataConnect = await InputDataConnect.ReadAsync(cancellationToken);
                _state.OnDataConnect(dataConnect.Data);
            }
            else if (completedTask == combinerDataTask)
            {
                // The bytes are discarded, because arrival alone is what clears the error flags.
                await InputCombinerData.ReadAsync(cancellationToken);
                _state.OnCombinerData();
            }

            await OutputDiagnostics.WriteAsync(StampFactory.Make(_state.GetDiagnostics()), cancellationToken);
        }
    }

    public class G29MonitorState
    {
        private bool _isCombinerCrcError;
        private bool _isCombinerTimeoutError;
        private bool _isDataConnect;
        private bool HasError => _isCombinerCrcError || _isCombinerTimeoutError || !_isDataConnect;

        public void OnCombinerError(BinaryCombinerErrorEventArgs error)
        {
            // Error types other than Timeout and CrcCheckFailed leave the state unchanged.
            switch (error.ErrorType)
            {
                case UdpCombinerErrorType.Timeout:
                    _isCombinerTimeoutError = true;
                    break;
                case UdpCombinerErrorType.CrcCheckFailed:
                    _isCombinerCrcError = true;
                    break;
            }
        }

        public void OnDataConnect(bool isDataConnect)
        {
            // A true connect clears both error flags. A false one keeps them, so a disconnect
            // reports any earlier error as well as the release.
            if (isDataConnect)
            {
                _isCombinerCrcError = false;
                _isCombinerTimeoutError = false;
            }

            _isDataConnect = isDataConnect;
        }

        public void OnCombinerData()
        {
            _isCombinerCrcError = false;
            _isCombinerTimeoutError = false;
        }

        /// <summary>
        /// One shared empty instance is returned whenever there is no error, so those calls give
        /// the same object every time.
        /// </summary>
        private static readonly Diagnostics EmptyDiagnostics = new Diagnostics();

        public Diagnostics GetDiagnostics()
        {
            if (!HasError)
            {
                return EmptyDiagnostics;
            }

            // Entries are added in a fixed order: CRC, timeout, then control release. For example,
            // a timeout while disconnected gives two entries.
            var infos = new System.Collections.Generic.List<DriverErrorInfo>();
            if (_isCombinerCrcError)
            {
                infos.Add(new DriverErrorInfo(DriverErrorCode.UdpCombinerCrcError,
                    "Udp Combiner Crc Error"));
            }

            if (_isCombinerTimeoutError)
            {
                infos.Add(new DriverErrorInfo(DriverErrorCode.UdpCombinerTimeoutError,
                    "Udp Combiner Timeout Error"));
            }

            if (!_isDataConnect)
            {
                infos.Add(new DriverErrorInfo(DriverErrorCode.G29ControlRelease, "G29 Control Release"));
            }

            return new Diagnostics(infos);
        }
    }
}
