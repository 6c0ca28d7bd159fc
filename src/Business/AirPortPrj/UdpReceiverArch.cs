/*
 * Listens for UDP datagrams on the port given by the required listenPort property. Each datagram
 * is republished on four outputs: raw bytes, ASCII text, sender address, and an address/port/bytes
 * tuple. The socket is created in OnEnable and closed in OnDisable, and each ExecuteAsync call
 * handles one datagram.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Norvilin.Robobase.Component.Business.AirPortPrj {
    [Serializable]
    public class UdpReceiverArch : BaseComponent {
        public OutputPort<Stamp<byte[]>> OutputBytes = new OutputPort<Stamp<byte[]>>();
        public OutputPort<Stamp<string>> OutputString = new OutputPort<Stamp<string>>();
        public OutputPort<Stamp<(IPAddress, int, byte[])>> OutputUdpPack = new OutputPort<Stamp<(IPAddress, int, byte[])>>();
        public OutputPort<Stamp<IPAddress>> OutputRemoteIpAddress = new OutputPort<Stamp<IPAddress>>();

        private const string PortPropertyName = "listenPort";
        private UdpClient _udpClient;

        public UdpReceiverArch() {
            Constraints.Add(new Constraint() {
                PropertyName = PortPropertyName,
                PropertyType = typeof(int),
                Type = ConstraintType.Property,
                Required = true
            });
        }

        protected override void OnEnable() {
            // Binds an IPv4 socket to the configured port at enable time; a port that is already
            // in use makes enabling throw.
            _udpClient = new UdpClient((int)GetProperty(PortPropertyName)!, AddressFamily.InterNetwork);
        }

        protected override void OnDisable() {
            _udpClient.Close();
            _udpClient.Dispose();
        }

        public override async Task ExecuteAsync(CancellationToken token) {
            try {
                // ReceiveAsync is not given the token, so cancelling does not end a pending
                // receive; the ObjectDisposedException handler covers a socket closed by
                // OnDisable.
                UdpReceiveResult result = await _udpClient.ReceiveAsync();
                await OutputBytes.WriteAsync(StampFactory.Make(result.Buffer), token);

                // Decoded byte by byte as ASCII, so bytes above 127 come out as '?'.
                string stringData = Encoding.ASCII.GetString(result.Buffer);
                await OutputString.WriteAsync(StampFactory.Make(stringData), token);

                await OutputRemoteIpAddress.WriteAsync(StampFactory.Make(result.RemoteEndPoint.Address), token);

                await OutputUdpPack.WriteAsync(StampFactory.Make((result.RemoteEndPoint.Address, result.RemoteEndPoint.Port, result.Buffer)), token);
            } catch (ObjectDisposedException) {
                // Pass
            } catch (Exception e) {
                // Any other failure, including a write cancelled through the token, is logged
                // rather than rethrown.
                Logger.Error(e);
            }
        }
    }
}
