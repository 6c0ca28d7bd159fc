/*
 * Receives UDP datagrams on a configured port and publishes each one with the sender's address and
 * port. OnEnable binds an IPv4 socket on all interfaces, ExecuteAsync handles one datagram per
 * call, and OnDisable closes the socket, which ends a pending receive.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Communication.Udp.DataType;
using TestKit;

namespace Norvilin.Robobase.Component.Communication.Udp
{
    [Serializable]
    public class UdpDeviceListener : BaseComponent
    {
        private UdpClient _udpClient;


        public OutputPort<Stamp<UdpEndPointPack<byte[]>>> OutputUdpPack = new OutputPort<Stamp<UdpEndPointPack<byte[]>>>();

        public UdpDeviceListener()
        {
            Constraints.Add(new Constraint()
            {
                PropertyName = "listenPort",
                PropertyType = typeof(int),
                Type = ConstraintType.Fetch,
                Required = true
            });
        }

        protected override void OnEnable()
        {
            var listenPort = (int)GetProperty("listenPort");

            var localEndPoint = new IPEndPoint(IPAddress.Any, listenPort);
            _udpClient = new UdpClient(AddressFamily.InterNetwork);
            // Address reuse must be set before Bind to take effect; it lets other sockets bind the
            // same port.
            _udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _udpClient.Client.Bind(localEndPoint);
        }

        protected override void OnDisable()
        {
            _udpClient.Close();
            _udpClient.Dispose();
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            try
            {
                // The receive takes no cancellation token, so closing the client in OnDisable is
                // what ends a wait here; that surfaces as ObjectDisposedException and is logged as
                // trace rather than error.
                var receivedResults = await _udpClient.ReceiveAsync();
                var udpEndPointPack = new UdpEndPointPack<byte[]>
                {
                    IpAddress = receivedResults.RemoteEndPoint.Address,
                    Port = receivedResults.RemoteEndPoint.Port,
                    Data = receivedResults.Buffer
                };
                await OutputUdpPack.WriteAsync(StampFactory.Make(udpEndPointPack), token);
            }
            catch (ObjectDisposedException)
            {
                Logger.Trace("UdpClient is disposed");
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }
    }
}
