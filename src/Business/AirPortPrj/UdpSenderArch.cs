/*
 * Sends each outgoing payload as one UDP datagram to an address read from an input port and a port
 * fixed by the required remotePort property. Each pass first waits for an address, then for either
 * a string or a byte array, so each payload consumes one address value. Strings are ASCII-encoded
 * before sending, and the socket is opened on enable and closed on disable.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Norvilin.Robobase.Component.Business.AirPortPrj {
    [Serializable]
    public class UdpSenderArch : BaseComponent {
        private const string PortPropertyName = "remotePort";
        /// <summary>
        /// Read once in OnEnable and reused for every datagram.
        /// </summary>
        private int _remotePort;
        private UdpClient _udpClient;
        public InputPort<Stamp<byte[]>> BytesInputPort = new InputPort<Stamp<byte[]>>();
        public InputPort<Stamp<IPAddress>> InputIPAddress = new InputPort<Stamp<IPAddress>>();
        public InputPort<Stamp<string>> StringInputPort = new InputPort<Stamp<string>>();

        public UdpSenderArch(IComponentLogger NLogger) : base(NLogger) {
            //输入端口
            RegisterInputPort(StringInputPort);
            RegisterInputPort(BytesInputPort);
            //属性
            Constraints.Add(new Constraint() {
                PropertyName = PortPropertyName,
                PropertyType = typeof(int),
                Type = ConstraintType.Property,
                Required = true
            });
        }

        protected override void OnEnable() {
            // The client is not bound to a local port, so the system picks one when it first
            // sends.
            _udpClient = new UdpClient(AddressFamily.InterNetwork);
            _remotePort = (int)GetProperty(PortPropertyName)!;
        }

        protected override void OnDisable() {
            _udpClient.Close();
            _udpClient.Dispose();
        }

        public override async Task ExecuteAsync(CancellationToken token) {
            // The address is read first and blocks the pass, so a payload queued before any
            // address waits until an address arrives.
            Stamp<IPAddress> readIPAddress = await InputIPAddress.ReadAsync(token);

            Task<bool> taskString = StringInputPort.WaitToReadAsync(token);
            Task<bool> taskBytes = BytesInputPort.WaitToReadAsync(token);

            // If both inputs are already readable, WhenAny returns the string task because it is
            // listed first.
            Task task = await Task.WhenAny(taskString, taskBytes);
            byte[] bytes;

            if (task == taskString) {
                Stamp<string> stringStamp = await StringInputPort.ReadAsync(token);
                // Characters outside ASCII are encoded as '?'.
                bytes = Encoding.ASCII.GetBytes(stringStamp.Data);
            } else if (task == taskBytes) {
                Stamp<byte[]> bytesStamp = await BytesInputPort.ReadAsync(token);
                bytes = bytesStamp.Data;
            } else {
                // Gives bytes a definite assignment; WhenAny returns one of the two tasks it was
                // given, so the branches above cover its result.
                return;
            }
            // The destination pairs the address read on this pass with the port fixed at enable
            // time.
            IPEndPoint endPoint = new IPEndPoint(readIPAddress.Data, _remotePort);

            try {
                await _udpClient.SendAsync(bytes, bytes.Length, endPoint);
            } catch (ObjectDisposedException) {
                // Pass
            } catch (SocketException e) {
                // The match is on the exception message text, so only that exact message is
                // silenced and every other socket error is logged.
                if (!e.Message.Equals("Network is unreachable")) {
                    Logger.Error(e);
                }
            }
        }
    }
}
