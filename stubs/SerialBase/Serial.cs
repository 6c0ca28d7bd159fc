// Stand-in of the maker's serial library: the members SerialDriver calls, on System.IO.Ports.
using System.IO.Ports;

namespace Norvilin.SerialBase
{
    public class Serial : IDisposable
    {
        private SerialPort _port;

        public string Port { get; set; }
        public int Baudrate { get; set; } = 115200;

        public void Open()
        {
            _port = new SerialPort(Port, Baudrate, Parity.None, 8, StopBits.One) { ReadTimeout = 500, WriteTimeout = 500 };
            _port.Open();
        }

        public void Close()
        {
            _port?.Close();
            _port?.Dispose();
            _port = null;
        }

        /// <summary>Completes when received bytes wait to be read; faults when the port is gone.</summary>
        public async Task AvailableAsync(CancellationToken token)
        {
            int count;
            while ((count = _port.BytesToRead) == 0)
                await Task.Delay(5, token);
            // A pseudo-terminal whose other end has closed reports a negative count.
            if (count < 0) throw new IOException($"{Port} is gone");
        }

        /// <summary>Everything received so far.</summary>
        public byte[] Read()
        {
            var buffer = new byte[_port.BytesToRead];
            var count = _port.Read(buffer, 0, buffer.Length);
            return count == buffer.Length ? buffer : buffer[..count];
        }

        public Task WriteAsync(byte[] data) => _port.BaseStream.WriteAsync(data, 0, data.Length);

        public void Dispose() => Close();
    }
}
