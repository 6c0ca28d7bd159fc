/*
 * Sends data arriving on either of two inputs as UDP datagrams to one fixed remote endpoint.
 * OnEnable opens an IPv4 UdpClient and reads the remotePort and remoteAddress properties, and
 * OnDisable closes the client. Each ExecuteAsync sends one item, from whichever input has data
 * first. A SocketException during sending is logged and the component carries on.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Norvilin.Robobase.Component.Communication.Udp
{
    [Serializable]
    public class UdpSender : BaseComponent
    {
        private IPAddress _remoteAddress;
        private int _remotePort;
        private UdpClient _udpClient;

        public InputPort<Stamp<byte[]>> BytesInputPort = new InputPort<Stamp<byte[]>>();
        public InputPort<Stamp<string>> StringInputPort = new InputPort<Stamp<string>>();

        public UdpSender() : base()
        {
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.ParameterizingProperty,
                PropertyName = "remotePort",
                PropertyType = typeof(int),
                Required = true,
            });

            Constraints.Add(new Constraint
            {
                Type = ConstraintType.ParameterizingProperty,
                PropertyName = "remoteAddress",
                PropertyType = typeof(IPAddress),
                Required = true,
            });
        }

        /// <summary>
        /// The endpoint is captured once here. Changing the properties later has no effect until
        /// the component is enabled again. The unboxing cast needs remotePort stored as an int; any
        /// other boxed type makes it throw.
        /// </summary>
        protected override void OnEnable()
        {
            _udpClient = new UdpClient(AddressFamily.InterNetwork);
            _remotePort = (int)GetProperty("remotePort");
            _remoteAddress = (IPAddress)GetProperty("remoteAddress");
        }

        /// <summary>
        /// After this the client is gone, so ExecuteAsync can only send again once OnEnable has
        /// created a new client.
        /// </summary>
        protected override void OnDisable()
        {
            _udpClient.Close();
            _udpClient.Dispose();
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var taskString = StringInputPort.WaitToReadAsync(token);
            var taskBytes = BytesInputPort.WaitToReadAsync(token);

            // Only the input that completed first is read. If both have data, the other item stays
            // queued for a later execution.
            var task = await Task.WhenAny(taskString, taskBytes);

            if (task == taskString)
            {
                var data = await StringInputPort.ReadAsync(token);
                // ASCII encoding turns every character outside 0–127 into '?', so non-ASCII text
                // is not sent as written. The byte input is sent unchanged.
                var bytes = System.Text.Encoding.ASCII.GetBytes(data.Data);

                try
                {
                    await _udpClient.SendAsync(bytes, bytes.Length, new IPEndPoint(_remoteAddress, _remotePort));
                }
                catch (SocketException e)
                {
                    Logger.Error(e);
                }
            }

            else if (task == taskBytes)
            {
                var data = await BytesInputPort.ReadAsync(token);
                var bytes = data.Data;

                try
                {
                    await _udpClient.SendAsync(bytes, bytes.Length, new IPEndPoint(_remoteAddress, _remotePort));
                }
                catch (SocketException e)
                {
                    Logger.Error(e);
                }
            }
        }
    }
}
