/*
 * Sends input byte arrays as UDP broadcasts to a configured address and port, with a connection
 * state kept by probing. While not connected, each ExecuteAsync call races the next input against
 * a reconnect timer of reconnectMs. When the timer wins, an empty datagram is sent: success marks
 * the sender connected, while a SocketException counts a failed attempt and publishes the running
 * count. Input that arrives while not connected is read and dropped. A SocketException on a real
 * send clears the connected state, which restarts the probe cycle on the next call.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using TestKit;

namespace Norvilin.Robobase.Component.Communication.Udp
{
    [Serializable]
    public class UdpBroadcaster : BaseComponent
    {
        private int _reconnectMs;
        private int _reconnectCount;
        private int _remotePort;

        private UdpClient _udpClient;
        private IPEndPoint _broadcastAddress;
        private bool _isConnected;
        /// <summary>
        /// Pending reconnect timer, kept across calls so that input arriving in between does not
        /// restart the wait; it is cleared once it fires.
        /// </summary>
        private Task _connectTask;

        public InputPort<Stamp<byte[]>> InputByteArray = new InputPort<Stamp<byte[]>>();
        public OutputPort<Stamp<int>> OutputReconnectCount = new OutputPort<Stamp<int>>();

        public UdpBroadcaster():base()
        {
            Constraints.Add(new Constraint()
            {
                Type = ConstraintType.Fetch,
                PropertyName = "remotePort",
                PropertyType = typeof(int),
                Required = true,
            });
            
            Constraints.Add(new Constraint()
            {
                Type = ConstraintType.Fetch,
                PropertyName = "broadcastIp",
                PropertyType = typeof(IPAddress),
                Required = true,
            });
            
            Constraints.Add(new Constraint()
            {
                Type = ConstraintType.Fetch,
                PropertyName = "reconnectMs",
                PropertyType = typeof(int),
                Required = true,
            });
        }

        protected override void OnEnable()
        {
            _reconnectMs = (int)GetProperty("reconnectMs");
            _remotePort = (int)GetProperty("remotePort");
            var broadIp = (IPAddress)GetProperty("broadcastIp");
            _udpClient = new UdpClient();
            // Broadcast has to be enabled on the socket for sends to a broadcast address to
            // succeed.
            _udpClient.EnableBroadcast = true;
            _broadcastAddress = new IPEndPoint(broadIp, _remotePort);
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var recInputTask = InputByteArray.WaitToReadAsync(token);
            var taskList = new List<Task>();
            taskList.Add(recInputTask);
            if (!_isConnected)
            {
                if (_connectTask == null)
                {
                    _connectTask = Task.Delay(_reconnectMs, token);
                }

                taskList.Add(_connectTask);
            }

            var completedTask = await Task.WhenAny(taskList);
            if (completedTask == recInputTask)
            {
                var data = await InputByteArray.ReadAsync(token);
                if (!_isConnected)
                {
                    // The input is still consumed, so nothing queues up while disconnected.
                    return;
                }

                try
                {
                    await _udpClient.SendAsync(data.Data, data.Data.Length, _broadcastAddress);
                }
                catch (SocketException)
                {
                    _isConnected = false;
                }
                catch (Exception e)
                {
                    Logger.Error(e);
                }
            }

            if (completedTask == _connectTask)
            {
                // Cleared before probing so that a later disconnect starts a fresh delay.
                _connectTask = null;
                try
                {
                    await _udpClient.SendAsync(Array.Empty<byte>(), 0, _broadcastAddress);
                    _isConnected = true;
                    _reconnectCount = 0;
                }
                catch (SocketException)
                {
                    // Counts consecutive failures: for example three failed probes publish 1, 2
                    // and 3, and the next success resets the count to 0.
                    _reconnectCount += 1;
                    await OutputReconnectCount.WriteAsync(StampFactory.Make(_reconnectCount), token);
                    Logger.Trace($"广播地址:{_broadcastAddress}连接失败，重试次数：{_reconnectCount}");
                }
                catch (Exception e)
                {
                    Logger.Error(e);
                }
            }
        }
    }
}
