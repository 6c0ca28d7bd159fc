/*
 * Gates a data stream on the most recent Diagnostics received on InputSignal. Each call serves
 * whichever input becomes readable first. A signal only updates _lastDiagnostic, while a data
 * stamp is forwarded if that diagnostic succeeded, and each data stamp also produces a status on
 * OuputSignal. Before any signal arrives, data is dropped and a generic error is reported;
 * alwaysPass bypasses the gate entirely.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component;

namespace Norvilin.Robobase.Component.Tools.Logical
{
    [Serializable()]
    public class DiagnosticSwitch<T> : BaseComponent
    {
        public InputPort<Stamp<T>> Input = new InputPort<Stamp<T>>();
        public InputPort<Stamp<Driver.DataType.Diagnostics>> InputSignal = new InputPort<Stamp<Driver.DataType.Diagnostics>>();
        public OutputPort<Stamp<Driver.DataType.Diagnostics>> OuputSignal = new OutputPort<Stamp<Driver.DataType.Diagnostics>>();
        public OutputPort<Stamp<T>> Output = new OutputPort<Stamp<T>>();
        public DiagnosticSwitch(IComponentLogger NLogger, string id) : base(NLogger, id)
        {
            Init();
        }
        public DiagnosticSwitch(IComponentLogger NLogger) : base(NLogger)
        {
            Init();
        }
        private void Init()
        {
            RegisterInputPort(Input);
            RegisterInputPort(InputSignal);
            RegisterOutputPort(Output);
            RegisterOutputPort(OuputSignal);
        }
        /// <summary>
        /// Stays null until the first signal and is kept across calls, so one signal governs every
        /// later data stamp until the next one replaces it.
        /// </summary>
        private Driver.DataType.Diagnostics _lastDiagnostic;
        private bool alwaysPass;
        protected override void OnEnable()
        {
            // Any value that is not a bool, including a missing property, leaves alwaysPass
            // unchanged, so it stays false unless set to true.
            alwaysPass = GetProperty("alwaysPass") as bool? ?? alwaysPass;
        }
        public override async Task ExecuteAsync(CancellationToken token)
        {
            var readSignal = InputSignal.WaitToReadAsync(token);
            var readInput = Input.WaitToReadAsync(token);
            var readTask = new Task[] { readSignal, readInput };
            // When both waits are already complete, WhenAny returns the first one in array order,
            // so the order left by Shuffle decides which input is served.
            readTask.Shuffle();
            var completeTask = await Task.WhenAny(readTask);
            if (completeTask == readInput)
            {
                var inputStamp = await Input.ReadAsync(token);
                if (alwaysPass)
                {
                    await OuputSignal.WriteAsync(StampFactory.Make(new Driver.DataType.Diagnostics(true)),token);
                    await Output.WriteAsync(inputStamp,token);
                    return;
                }
                // With no signal received yet, the input stamp is discarded and a failure
                // diagnostic is reported instead.
                if (_lastDiagnostic==null)
                {
                    await OuputSignal.WriteAsync(StampFactory.Make(new Driver.DataType.Diagnostics(false,Driver.DataType.DriverErrorCode.SomeError,"SomeError")),token);
                    return;
                }
                if (_lastDiagnostic.Success == true)
                {
                    await Output.WriteAsync(inputStamp, token);
                }
                // This is reported whether or not the data passed, so each rejected stamp re-sends
                // the stored failing diagnostic in a new stamp.
                await OuputSignal.WriteAsync(StampFactory.Make(_lastDiagnostic), token);
                return;
            }
            if (completeTask == readSignal)
            {
                var signal = await InputSignal.ReadAsync(token);
                _lastDiagnostic = signal.Data;
                return;
            }
        }
    }
}
