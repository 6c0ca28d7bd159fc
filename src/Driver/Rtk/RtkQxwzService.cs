/*
 * Relays correction traffic between a GNSS receiver's serial link and a network caster that is
 * reached with an NTRIP-style HTTP request using Basic authentication. OnEnable resolves the
 * account from properties or from saved user data. It then starts a background loop that, while an
 * account exists, runs ServiceTask and retries five seconds after each attempt ends. ServiceTask
 * waits for serial data, connects, validates the account, and then runs receive, send and timeout
 * loops until one of them stops. Two unbounded channels link those loops to ExecuteAsync: caster
 * bytes flow through _serialBuffer to OutputToSerial, and serial bytes flow through _socketBuffer
 * to the socket.
 */
using Norvilin.Robobase.Component.Driver.Rtk.DataType;
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Driver.DataType;

namespace Norvilin.Robobase.Component.Driver.Rtk
{
    [Serializable]
    public class RtkQxwzService : BaseComponent
    {
        public const string UserDataRtkAccountName = "rtk.qxwz.account";

        public InputPort<Stamp<RtkAccount>> InputAccount = new InputPort<Stamp<RtkAccount>>();
        public InputPort<Stamp<byte[]>> InputFromSerial = new InputPort<Stamp<byte[]>>();

        public OutputPort<Stamp<bool>> OutputConnectSignal = new OutputPort<Stamp<bool>>();
        public OutputPort<Stamp<byte[]>> OutputToSerial = new OutputPort<Stamp<byte[]>>();

        public OutputPort<Stamp<bool>> OutputHasAccount = new OutputPort<Stamp<bool>>();
        public OutputPort<Stamp<RtkAccount>> OutputRtkAccount = new OutputPort<Stamp<RtkAccount>>();

        /// <summary>
        /// Pause between ServiceTask attempts, applied whether an attempt failed early or ran and
        /// then ended.
        /// </summary>
        private const int ReconnectDelay = 5000; //ms
        /// <summary>
        /// Used both as the wait for the first serial data before connecting and as the longest
        /// allowed gap between socket receives once a session is running.
        /// </summary>
        private const int DataTimeout = 10000; //ms

        private string _host;
        private int _port;
        private RtkAccount _rtkAccount;

        /// <summary>
        /// Despite its name, this carries bytes received from the socket toward OutputToSerial,
        /// while _socketBuffer carries serial bytes toward the socket.
        /// </summary>
        private Channel<byte[]> _serialBuffer;
        private Socket _socket;
        private Channel<byte[]> _socketBuffer;
        /// <summary>
        /// ServiceTask sets these and clears both when a session ends, and ExecuteAsync forwards
        /// serial data only while both are true.
        /// </summary>
        private bool Connected;
        private bool Validated;

        /// <summary>
        /// Makes sure the startup account is published only once, on the first ExecuteAsync call.
        /// </summary>
        private bool _isRtkAccountSend;

        public RtkQxwzService()
        {
            Constraints.Add(new Constraint()
            {
                Type = ConstraintType.Property,
                Required = true,
                PropertyName = "host",
                PropertyType = typeof(string)
            });
            Constraints.Add(new Constraint()
            {
                Type = ConstraintType.Property,
                Required = true,
                PropertyName = "port",
                PropertyType = typeof(int)
            });
            Constraints.Add(new Constraint()
            {
                Type = ConstraintType.Property,
                Required = false,
                PropertyName = "account",
                PropertyType = typeof(string)
            });
            Constraints.Add(new Constraint()
            {
                Type = ConstraintType.Property,
                Required = false,
                PropertyName = "password",
                PropertyType = typeof(string)
            });
            // Both channels are created once and reused across reconnects, and ServiceTask empties
            // them at the start of each attempt.
            _serialBuffer = Channel.CreateUnbounded<byte[]>();
            _socketBuffer = Channel.CreateUnbounded<byte[]>();
        }

        protected override void OnEnable()
        {
            _host = GetProperty("host").ToString();
            _port = (int) GetProperty("port");
            var account = GetProperty("account");
            var password = GetProperty("password");
            var hasAccount = false;
            // Both properties must be present. If either value starts with { and ends with }, the
            // properties are ignored and the saved account is used instead.
            if (account != null && password != null)
            {
                var tempAccount = account.ToString();
                var tempPassword = password.ToString();
                var accountComplex = tempAccount.StartsWith("{") && tempAccount.EndsWith("}");
                var passwordComplex = tempPassword.StartsWith("{") && tempPassword.EndsWith("}");

                if (!accountComplex && !passwordComplex)
                {
                    TestKit.Logger.Trace("Get Account From Property:" + account);
                    _rtkAccount = new RtkAccount(account.ToString(), password.ToString());
                    // An account taken from the properties overwrites the saved one, so it also
                    // applies on later runs that fall back to user data.
                    UserDataManager.Instance.UserData.SetUserData(UserDataRtkAccountName, _rtkAccount);
                    UserDataManager.Instance.UserData.SaveUserData();
                    hasAccount = true;
                }
            }
            if(!hasAccount)
            {
                // Falls back to the account last saved, either here from properties or by
                // ExecuteAsync when InputAccount delivers one.
                var userAccount = UserDataManager.Instance.UserData.GetUserData(UserDataRtkAccountName);
                if (userAccount != null)
                {
                    _rtkAccount = userAccount as RtkAccount;
                    TestKit.Logger.Trace("Get Account From UserData:" + _rtkAccount.Account);
                }
            }

            // Runs detached on _globalTokenSource rather than the ExecuteAsync token. Cancellation
            // or disposal ends the loop quietly, and any other exception is logged and also ends
            // it.
            Task.Run(async () =>
            {
                try
                {
                    while (!_globalTokenSource.IsCancellationRequested)
                    {
                        if (_rtkAccount == null)
                        {
                            // Without an account the loop publishes false and waits out the
                            // reconnect delay. An account received later through ExecuteAsync is
                            // therefore picked up within about five seconds.
                            await OutputHasAccount.WriteAsync(StampFactory.Make(false), _globalTokenSource.Token);
                        }
                        else
                        {
                            await OutputHasAccount.WriteAsync(StampFactory.Make(true), _globalTokenSource.Token);
                            await ServiceTask(_globalTokenSource.Token);
                        }
                        TestKit.Logger.Trace($"RTK Service Reconnect In {ReconnectDelay/1000}s ...");
                        await Task.Delay(TimeSpan.FromMilliseconds(ReconnectDelay), _globalTokenSource.Token);
                    }
                }
                catch (ObjectDisposedException)
                {
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception e)
                {
                    Logger.Error(e);
                }
            });
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            // On the first call only, this waits one second and then publishes the startup
            // account, which is null when none was found.
            if (!_isRtkAccountSend)
            {
                await Task.Delay(1000); //等待下游组件先启动
                await OutputRtkAccount.WriteAsync(StampFactory.Make(_rtkAccount), token);
                TestKit.Logger.Trace("Send Rtk Account to Output:" + _rtkAccount?.Account);
                _isRtkAccountSend = true;
            }

            var accountTask = InputAccount.WaitToReadAsync(token);
            var serialTask = InputFromSerial.WaitToReadAsync(token);
            var bufferTask = _serialBuffer.Reader.WaitToReadAsync(token).AsTask();

            // Only the first source to complete is handled per call, and the other waits are left
            // unused.
            var completedTask = await Task.WhenAny(accountTask, serialTask, bufferTask);

            if (completedTask == accountTask)
            {
                var accountStamp = await InputAccount.ReadAsync(token);
                _rtkAccount = accountStamp.Data;
                // An account from the input replaces the current one and is saved, so the
                // background loop uses it from its next attempt onward.
                UserDataManager.Instance.UserData.SetUserData(UserDataRtkAccountName, _rtkAccount);
                UserDataManager.Instance.UserData.SaveUserData();
                TestKit.Logger.Trace("Save Rtk Account to UserData : " + _rtkAccount?.Account);
                await OutputRtkAccount.WriteAsync(StampFactory.Make(_rtkAccount), token);
            }
            if (completedTask == serialTask)
            {
                // 串口数据
                var dataStamp = await InputFromSerial.ReadAsync(token);
                // Serial data that arrives before a session is connected and validated is read and
                // dropped, and the call then pauses for one second.
                if (!Validated || !Connected)
                {
                    await Task.Delay(TimeSpan.FromSeconds(1));
                    return;
                }
                // The data is queued for the send loop in ServiceTask, which writes it to the
                // socket.
                await _socketBuffer.Writer.WriteAsync(dataStamp.Data, token);
            }
            else if (completedTask == bufferTask)
            {
                // 网络数据
                var data = await _serialBuffer.Reader.ReadAsync(token);
                // Bytes from the caster are passed to the receiver unchanged, as one stamped chunk
                // per received block.
                await OutputToSerial.WriteAsync(StampFactory.Make(data), token);
            }
        }

        public async Task<bool> ConenctToService(CancellationToken token)
        {
            Logger.Trace($"Connect to QXWZ Service:{_host}:{_port}");
            try
            {
                // Uses the first address that DNS returns. An empty result or a failed connect
                // lands in the catch, which publishes false and returns false.
                var ipAddress = (await Dns.GetHostAddressesAsync(_host))[0];
                Logger.Trace("DNS Result:" + ipAddress.ToString());
                var endpoint = new IPEndPoint(ipAddress, _port);
                _socket = new Socket(ipAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                await _socket.ConnectAsync(endpoint);
                Logger.Trace($"Connected to QXWZ Service:{_host}:{_port}");
                return true;
            }
            catch (Exception e)
            {
                Logger.Error($"Connect Failed to QXWZ Service:{_host}:{_port}");
                await OutputConnectSignal.WriteAsync(StampFactory.Make(false), token);
                return false;
            }
        }

        public async Task<bool> ValidateAccount(CancellationToken token)
        {
            try
            {
                var responseBuffer = new byte[4096];
                // The account and password are joined with a colon and Base64-encoded for the HTTP
                // Basic Authorization header.
                var base64String = Convert.ToBase64String(Encoding.ASCII.GetBytes($"{_rtkAccount.Account}:{_rtkAccount.Password}"));
                // Requests the AUTO mount point. The reply is read from the same socket that later
                // carries the correction stream.
                var request = "GET /AUTO HTTP/1.0\r\n" +
                              "User-Agent: Norvilin GNSS 1.0 \r\n" +
                              "Accept: */*\r\n" +
                              "Connection: close\r\n" +
                              "Authorization: Basic " + base64String + "\r\n\r\n";
                var requestBuffer = Encoding.ASCII.GetBytes(request);
                await _socket.SendAsync(new ArraySegment<byte>(requestBuffer), SocketFlags.None);

                var task = _socket.ReceiveAsync(new ArraySegment<byte>(responseBuffer), SocketFlags.None);
                // Waits up to three seconds for the first reply chunk. No reply in time, or a
                // zero-length reply meaning the peer closed, publishes false and fails.
                if (!task.Wait(TimeSpan.FromMilliseconds(3000)))
                {
                    await OutputConnectSignal.WriteAsync(StampFactory.Make(false), token);
                    return false;
                }

                if (task.Result == 0)
                {
                    await OutputConnectSignal.WriteAsync(StampFactory.Make(false), token);
                    return false;
                }
                // Only the first received chunk is checked. Success requires the text ICY 200 OK
                // somewhere in it, and any other reply falls through to publish false.
                var response = Encoding.ASCII.GetString(responseBuffer);
                if (response.Contains("ICY 200 OK"))
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                // An exception returns false without publishing a connect signal.
                Logger.Error(e);
                return false;
            }

            await OutputConnectSignal.WriteAsync(StampFactory.Make(false), token);
            return false;
        }

        public async Task ServiceTask(CancellationToken token)
        {
            // 清空缓存区
            while (_serialBuffer.Reader.TryRead(out _));
            while (_socketBuffer.Reader.TryRead(out _)) ;

            // If no serial data arrives within DataTimeout, the attempt ends without connecting
            // and the outer loop retries after the reconnect delay.
            var readTask = InputFromSerial.WaitToReadAsync(token);
            var gpggaTimeout = Task.Delay(DataTimeout);
            if (await Task.WhenAny(readTask, gpggaTimeout) == gpggaTimeout)
            {
                TestKit.Logger.Trace("RTK Service GPGGA Data timeout");
                return;
            }

            if (token.IsCancellationRequested)
            {
                TestKit.Logger.Trace("RTK Service Cancel Requested");
                return;
            }
            Connected = await ConenctToService(token);
            if (!Connected)
            {
                TestKit.Logger.Trace("RTK Service Can't Connect Server");
                return;
            }

            Validated = await ValidateAccount(token);
            if (!Validated)
            {
                Logger.Trace("QXWZ Validate Failed");
                return;
            }
            else
            {
                Logger.Trace("QXWZ Validate Passed");
            }
            // True is published only after both connect and validation succeed. Most failure paths
            // inside the called methods publish false themselves.
            await OutputConnectSignal.WriteAsync(StampFactory.Make(true), token);

            // Signals all three session loops to stop once any one of them finishes.
            var cts = new CancellationTokenSource();
            // Shared with the receive loop, which refreshes it after every successful receive. The
            // watchdog compares against it once per second.
            var lastReceiveTime = Time.GetTimeInMilliSeconds();
            var checkTimeoutTask = Task.Run(async () =>
            {
                while (!cts.IsCancellationRequested && !_globalTokenSource.IsCancellationRequested)
                {
                    // Example: a last receive at 100000 ms with the clock now at 110500 ms gives a
                    // gap of 10500, which is above 10000, so the socket is closed. Closing it
                    // makes the pending receive fail, which ends the receive loop.
                    if (Time.GetTimeInMilliSeconds() - lastReceiveTime > DataTimeout)
                    {
                        Logger.Error("RTK Service Data timeout");
                        _socket.Close();
                        return;
                    }

                    await Task.Delay(TimeSpan.FromSeconds(1));
                }
            });
            var receiveTask = Task.Run(async () =>
            {
                while (!cts.IsCancellationRequested && !_globalTokenSource.IsCancellationRequested)
                {
                    var responseBuffer = new byte[1024];
                    var receiveSize = 0;
                    try
                    {
                        receiveSize = await _socket.ReceiveAsync(new ArraySegment<byte>(responseBuffer), SocketFlags.None);
                        lastReceiveTime = Time.GetTimeInMilliSeconds();
                    }
                    catch (ObjectDisposedException)
                    {
                        //无视Dispose
                    }
                    catch (Exception e)
                    {
                        await OutputConnectSignal.WriteAsync(StampFactory.Make(false), token);
                        Logger.Error("RTK Service socket receive failed");
                        _socket.Close();
                        return;
                    }
                    // Zero means the server closed the connection, or the socket was disposed
                    // above, because in that case receiveSize keeps its initial 0.
                    if (receiveSize == 0)
                    {
                        await OutputConnectSignal.WriteAsync(StampFactory.Make(false), token);
                        Logger.Error("RTK Service socket closed by server");
                        _socket.Close();
                        return;
                    }
                    // Copies only the received bytes out of the 1024-byte scratch buffer, so each
                    // queued chunk has its exact length.
                    var data = new byte[receiveSize];
                    Array.Copy(responseBuffer, 0, data, 0, receiveSize);
                    await _serialBuffer.Writer.WriteAsync(data, _globalTokenSource.Token);
                }
            });

            var sendTask = Task.Run(async () =>
            {
                //上来需要发送GPGGA，否则GPGGA无效，需要等GPGGA发送出去的时候才能继续发，后续不需要再重复发送了
                bool sendGPGGA = false; 
                while (!cts.IsCancellationRequested && !_globalTokenSource.IsCancellationRequested)
                {
                    var data = await _socketBuffer.Reader.ReadAsync(_globalTokenSource.Token);
                    // After the first successful send, each later item from _socketBuffer is read
                    // and discarded with a one-second pause. As a result, only one chunk reaches
                    // the server per session.
                    if (sendGPGGA)
                    {
                        await Task.Delay(TimeSpan.FromSeconds(1));
                        continue;
                    }
                    // The serial chunk is decoded as ASCII and a CRLF is appended before sending.
                    var request = Encoding.ASCII.GetString(data); 
                    request += "\r\n";
                    try
                    {
                        await _socket.SendAsync(new ArraySegment<byte>(Encoding.ASCII.GetBytes(request)),
                            SocketFlags.None);
                        sendGPGGA = true;
                        Logger.Trace("RTK Service send GPGGA To NTRIP server:" + request);
                    }
                    catch (Exception e)
                    {
                        await OutputConnectSignal.WriteAsync(StampFactory.Make(false), token);
                        Logger.Trace("RTK Service socket send failed");
                        _socket.Close();
                        return;
                    }
                }
            });

            var tasks = new Task[] { receiveTask, sendTask, checkTimeoutTask };
            try
            {
                // Returns as soon as any loop ends. Cancelling cts then lets the other loops exit
                // at their next loop check.
                await Task.WhenAny(tasks);
                cts.Cancel();
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }

            // Cleared so that ExecuteAsync stops forwarding serial data until the next session
            // passes validation.
            Connected = false;
            Validated = false;
        }

        private Task ResetRtkEngine(CancellationToken token)
        {
            var command = "CONFIG RTK RESET \r\n";
            Logger.Trace("Write Command:" + command);
            return OutputToSerial.WriteAsync(StampFactory.Make(Encoding.ASCII.GetBytes(command)), token);
        }

        protected override void OnDisable()
        {
            // Closing the socket makes the session loops' socket calls fail, which ends the
            // current session.
            _socket?.Close();
        }
    }
}
