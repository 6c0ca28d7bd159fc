/*
 * Sends byte arrays and strings over UDP to whichever device the latest status event names. Each
 * ExecuteAsync call waits on all three inputs and handles the one that became ready. A status
 * event retargets the destination. Data is sent only after a status has arrived and while that
 * status says the device is online; otherwise the data is read and discarded.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Communication.Udp.DataType;

namespace Norvilin.Robobase.Component.Communication.Udp
{
    [Serializable]
    public class UdpDeviceSender : BaseComponent
    {
        private int _remotePort;
        private UdpClient _udpClient;
        private UdpDeviceStatus _deviceStatus;
        private IPEndPoint _remoteEndPoint;

        public InputPort<Stamp<byte[]>> InputByteArray = new InputPort<Stamp<byte[]>>();
        public InputPort<Stamp<string>> InputString = new InputPort<Stamp<string>>();
        public InputPort<Stamp<UdpDeviceStatus>> InputDeviceStatus = new InputPort<Stamp<UdpDeviceStatus>>();

        public UdpDeviceSender():base()
        {
            Constraints.Add(new Constraint()
            {
                Type = ConstraintType.Fetch,
                PropertyName = "remotePort",
                PropertyType = typeof(int),
                Required = true
            });
        }

        protected override void OnEnable()
        {
            _udpClient = new UdpClient(AddressFamily.InterNetwork);
            _remotePort = (int)GetProperty("remotePort");
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var recBytesTask = InputByteArray.WaitToReadAsync(token);
            var recStringTask = InputString.WaitToReadAsync(token);
            var recDeviceStatusTask = InputDeviceStatus.WaitToReadAsync(token);

            var completeTask = await Task.WhenAny(new[] { recBytesTask, recStringTask, recDeviceStatusTask });

            if (completeTask == recDeviceStatusTask)
            {
                //首先关心在线状态的节点是否发生改变
                var deviceStatusStamp = await InputDeviceStatus.ReadAsync(token);

                _deviceStatus = deviceStatusStamp.Data;
                // Only the address comes from the status; the port is the configured remotePort,
                // not the DevicePort the status carries.
                _remoteEndPoint = new IPEndPoint(_deviceStatus.UdpDeviceInfo.IpAddress, _remotePort);
                // CleanCache runs on both data inputs after every retarget, including a retarget
                // to an offline status, and before anything more is sent.
                InputByteArray.CleanCache();
                InputString.CleanCache();
            }
            else if (completeTask == recBytesTask)
            {
                var recBytesStamp = await InputByteArray.ReadAsync(token);

                // Nothing is sent until a status has arrived, and an offline status silences the
                // sender until a later online one.
                if (_deviceStatus == null) return;
                if (!_deviceStatus.IsOnline) return;

                var bytes = recBytesStamp.Data;
                try
                {
                    await _udpClient.SendAsync(bytes, bytes.Length, _remoteEndPoint);
                }
                catch (SocketException e)
                {
                    Logger.Error(e);
                }
            }
            else if (completeTask == recStringTask)
            {
                var recStringStamp = await InputString.ReadAsync(token);

                if (_deviceStatus == null) return;
                if (!_deviceStatus.IsOnline) return;

                // ASCII encoding turns each character outside 0 to 127 into '?', so non-ASCII text
                // is not sent as written.
                var bytes = Encoding.ASCII.GetBytes(recStringStamp.Data);
                try
                {
                    await _udpClient.SendAsync(bytes, bytes.Length, _remoteEndPoint);
                }
                catch (SocketException e)
                {
                    Logger.Error(e);
                }
            }
        }
    }
}
