// Stand-in of the network correction service (an NTRIP caster) on 127.0.0.1: it reads the client's
// NTRIP request with its Basic authorization, answers as a caster does, and once the client has
// sent its position (a GGA sentence) streams the correction bytes it was given, over and over.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Norvilin.NtripCaster
{
    public sealed class NtripCaster : IDisposable
    {
        private readonly TcpListener _listener;
        private readonly string _mountPoint;
        private readonly string _credentials;
        private readonly byte[] _corrections;
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();

        /// <param name="corrections">Bytes streamed to each authorized client, one chunk per interval.</param>
        public NtripCaster(int port, string mountPoint, string user, string password, byte[] corrections, int intervalMs = 200)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _mountPoint = mountPoint;
            _credentials = $"{user}:{password}";
            _corrections = corrections;
            IntervalMs = intervalMs;
        }

        public int IntervalMs { get; }

        /// <summary>The GGA sentences the clients sent, in arrival order.</summary>
        public List<string> ReceivedGga { get; } = new List<string>();

        public void Start()
        {
            _listener.Start();
            _ = AcceptAsync();
        }

        private async Task AcceptAsync()
        {
            while (!_stop.IsCancellationRequested)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync(_stop.Token);
                }
                catch (Exception) when (_stop.IsCancellationRequested)
                {
                    return;
                }
                _ = ServeAsync(client);
            }
        }

        private async Task ServeAsync(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    var request = (await reader.ReadLineAsync(_stop.Token))?.Split(' ');
                    string authorization = null;
                    for (var line = await reader.ReadLineAsync(_stop.Token); !string.IsNullOrEmpty(line); line = await reader.ReadLineAsync(_stop.Token))
                        if (line.StartsWith("Authorization: Basic ", StringComparison.OrdinalIgnoreCase))
                            authorization = Encoding.ASCII.GetString(Convert.FromBase64String(line.Substring(21).Trim()));

                    if (request == null || request.Length < 2 || request[0] != "GET")
                    {
                        await WriteAsync(stream, "HTTP/1.0 400 Bad Request\r\n\r\n");
                        return;
                    }
                    if (request[1].TrimStart('/') != _mountPoint)
                    {
                        // The source table here is fixed: it lists only the one mount point, with
                        // the same format, systems and country fields whatever the corrections
                        // bytes hold, whereas an NTRIP caster's table describes the streams it
                        // actually serves.
                        var table = $"STR;{_mountPoint};{_mountPoint};RTCM 3.2;;2;GPS+GLO+BDS;;CHN;0;0;1;0;none;B;N;0;\r\nENDSOURCETABLE\r\n";
                        await WriteAsync(stream, $"SOURCETABLE 200 OK\r\nContent-Type: text/plain\r\nContent-Length: {table.Length}\r\n\r\n{table}");
                        return;
                    }
                    if (authorization != _credentials)
                    {
                        await WriteAsync(stream, "HTTP/1.0 401 Unauthorized\r\nWWW-Authenticate: Basic realm=\"/" + _mountPoint + "\"\r\n\r\n");
                        return;
                    }
                    // Every authorized client gets the NTRIP 1.0 reply, because the request's
                    // version and other headers are never read; an NTRIP 2.0 caster answers a
                    // version 2 client with "HTTP/1.1 200 OK" instead.
                    await WriteAsync(stream, "ICY 200 OK\r\n\r\n");

                    // The stream starts once the client has told where it is.
                    string gga;
                    do
                    {
                        gga = await reader.ReadLineAsync(_stop.Token);
                        if (gga == null) return;
                    } while (!(gga.StartsWith("$GPGGA") || gga.StartsWith("$GNGGA")));
                    lock (ReceivedGga) ReceivedGga.Add(gga);

                    while (!_stop.IsCancellationRequested)
                    {
                        await stream.WriteAsync(_corrections, _stop.Token);
                        await Task.Delay(IntervalMs, _stop.Token);
                    }
                }
                catch (Exception e) when (e is IOException or SocketException or OperationCanceledException or FormatException)
                {
                }
            }
        }

        private Task WriteAsync(NetworkStream stream, string text) => stream.WriteAsync(Encoding.ASCII.GetBytes(text), _stop.Token).AsTask();

        public void Dispose()
        {
            _stop.Cancel();
            _listener.Stop();
        }
    }

    public static class Program
    {
        /// <summary>ntrip-caster PORT MOUNTPOINT USER PASSWORD CORRECTIONS_FILE: serves until Ctrl-C.</summary>
        public static async Task<int> Main(string[] args)
        {
            if (args.Length != 5)
            {
                Console.Error.WriteLine("usage: ntrip-caster <port> <mountpoint> <user> <password> <corrections-file>");
                return 2;
            }
            using var caster = new NtripCaster(int.Parse(args[0]), args[1], args[2], args[3], File.ReadAllBytes(args[4]));
            caster.Start();
            Console.WriteLine($"caster on 127.0.0.1:{args[0]}/{args[1]}");
            var done = new TaskCompletionSource();
            Console.CancelKeyPress += (_, e) =>
            {
                e.Cancel = true;
                done.TrySetResult();
            };
            await done.Task;
            return 0;
        }
    }
}
