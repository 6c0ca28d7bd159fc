/*
 * Receives UDP datagrams on a configured port and republishes each payload as bytes, as ASCII
 * text, or both. The optional outputType picks the form: byte[] selects bytes only, string selects
 * text only, and leaving it unset publishes both. Any other type publishes nothing. OnDisable
 * closes the socket, which ends a pending receive.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TestKit;

namespace Norvilin.Robobase.Component.Communication.Udp
{
    [Serializable]
    public class UdpReceiver : BaseComponent
    {
        private UdpClient _udpClient;
        private Type _outputType;
        private int _listenPort;
        /// <summary>
        /// Set by OnDisable so that an ObjectDisposedException from the closed socket is logged as
        /// a normal shutdown; the exception is swallowed in either case.
        /// </summary>
        private bool _isDisposed;

        public OutputPort<Stamp<byte[]>> OutputBytes = new OutputPort<Stamp<byte[]>>();
        public OutputPort<Stamp<string>> OutputString = new OutputPort<Stamp<string>>();

        public UdpReceiver():base()
        {
            Constraints.Add(new Constraint()
            {
                PropertyName = "listenPort",
                PropertyType = typeof(int),
                Type = ConstraintType.Fetch,
                Required = true
            });
            Constraints.Add(new Constraint()
            {
                PropertyName = "outputType",
                PropertyType = typeof(Type),
                Type = ConstraintType.Fetch,
                Required = false
            });
        }

        protected override void OnEnable()
        {
            if (GetProperty("outputType") != null)
            {
                _outputType = (Type)GetProperty("outputType");
            }

            _listenPort = (int)GetProperty("listenPort");
            // The socket is bound to listenPort here, so the port stays taken for as long as the
            // component is enabled.
            _udpClient = new UdpClient(_listenPort, AddressFamily.InterNetwork);
            _isDisposed = false;
        }

        protected override void OnDisable()
        {
            _udpClient.Close();
            _udpClient.Dispose();
            _isDisposed = true;
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            try
            {
                var result = await _udpClient.ReceiveAsync();
                if (_outputType != null)
                {
                    if (_outputType == typeof(byte[]))
                    {
                        await OutputBytes.WriteAsync(StampFactory.Make(result.Buffer), token);
                    }

                    if (_outputType == typeof(string))
                    {
                        // ASCII decoding maps every byte above 0x7F to '?', so binary payloads
                        // come out altered in the string form.
                        var message = Encoding.ASCII.GetString(result.Buffer);
                        await OutputString.WriteAsync(StampFactory.Make(message), token);
                    }
                }
                else //不设置本节点的输出类型，两类都输出，下游节点不使用则忽略
                {
                    await OutputBytes.WriteAsync(StampFactory.Make(result.Buffer), token);
                    var message = Encoding.ASCII.GetString(result.Buffer);
                    await OutputString.WriteAsync(StampFactory.Make(message), token);
                }
            }
            catch (ObjectDisposedException)
            {
                // Without the flag, a disposal exception is dropped without any log entry.
                if (_isDisposed)
                {
                    Logger.Trace($"UdpReceiver Port:{_listenPort} has been closed.");
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }
    }
}
