/*
 * Turns a command string and its diagnostic outcome into an indented JSON reply, and passes along
 * the address the reply belongs to. Each execution waits until all three inputs have data, then
 * reads one item from each so they are handled as a set. The JSON text is written before the IP
 * address.
 */
using Norvilin.Robobase.Component.Driver.DataType;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Norvilin.Robobase.Component.Communication.Json
{
    [Serializable]
    public class JsonEncoder : BaseComponent
    {
        public InputPort<Stamp<string>> InputCommand = new InputPort<Stamp<string>>();
        public InputPort<Stamp<Diagnostics>> InputDiagnostic = new InputPort<Stamp<Diagnostics>>();
        public InputPort<Stamp<IPAddress>> InputIPAddress = new InputPort<Stamp<IPAddress>>();
        public OutputPort<Stamp<IPAddress>> OutputIPAddress = new OutputPort<Stamp<IPAddress>>();
        public OutputPort<Stamp<string>> OutputString = new OutputPort<Stamp<string>>();

        public JsonEncoder(IComponentLogger NLogger) : base(NLogger)
        {
            RegisterInputPort(InputDiagnostic);
            RegisterInputPort(InputIPAddress);
            RegisterInputPort(InputCommand);

            RegisterOutputPort(OutputIPAddress);
            RegisterOutputPort(OutputString);
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var taskDiagnostic = InputDiagnostic.WaitToReadAsync(token);
            var taskIPAddress = InputIPAddress.WaitToReadAsync(token);
            var taskCommand = InputCommand.WaitToReadAsync(token);

            // Waiting for all three before any read keeps the command, its diagnostics and its
            // address from different requests from being mixed.
            await Task.WhenAll(taskDiagnostic, taskIPAddress, taskCommand);

            var diagnosticStamp = await InputDiagnostic.ReadAsync(token);
            var ipAddressStamp = await InputIPAddress.ReadAsync(token);
            var commandStamp = await InputCommand.ReadAsync(token);

            // The reply stores the command text under "command", the Diagnostics Success flag
            // under "result", and the text from GenerateStringErrorInfos under "message".
            var diagnoststring = new JObject
            {
                {"command", commandStamp.Data},
                {"result", diagnosticStamp.Data.Success},
                {"message", diagnosticStamp.Data.GenerateStringErrorInfos()},
            }.ToString(Formatting.Indented);

            await OutputString.WriteAsync(StampFactory.Make(diagnoststring), token);

            // A new stamp is built from the address data alone, so stamp fields of the received
            // item such as its BornTime are not carried over.
            await OutputIPAddress.WriteAsync(StampFactory.Make(ipAddressStamp.Data), token);
        }
    }
}
