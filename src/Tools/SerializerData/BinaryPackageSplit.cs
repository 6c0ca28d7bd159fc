/*
 * Splits each incoming byte array into packets of at most maxPackageSize bytes and writes their
 * bytes to OutputPackage in order. Each packet is wrapped in a UdpPacket that carries a random id
 * shared by all parts, the total packet count, the total length and its own index.
 * BinaryPackageCombiner uses these fields to rejoin the parts.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Communication.Udp.DataType;

namespace Norvilin.Robobase.Component.Tools.SerializerData
{
    [Serializable]
    public class BinaryPackageSplit : BaseComponent
    {
        public InputPort<Stamp<byte[]>> InputData = new InputPort<Stamp<byte[]>>();
        public OutputPort<Stamp<byte[]>> OutputPackage = new OutputPort<Stamp<byte[]>>();
        private int _maxPackageSize;

        public BinaryPackageSplit()
        {
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Required,
                PropertyName = "maxPackageSize",
                PropertyType = typeof(int),
                Required = true
            });
        }

        protected override void OnEnable()
        {
            _maxPackageSize = (int)GetProperty("maxPackageSize");
        }

        public override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            var receive = await InputData.ReadAsync(cancellationToken);
            var data = receive.Data;
            // Rounds up: 2500 bytes with size 1000 gives 3 packets of 1000, 1000 and 500 bytes. An
            // empty array gives 0 packets, so nothing is sent.
            int totalPackets = (int)Math.Ceiling((double)data.Length / _maxPackageSize);
            // The receiving side uses this id to group the parts, so parts of two messages that
            // draw the same id would be treated as one group.
            int uniqueId = new Random().Next(int.MaxValue);

            for (int i = 0; i < totalPackets; i++)
            {
                // Only the last packet can be shorter; here the third gets 2500 − 2000 = 500
                // bytes, copied from offset 2000.
                int packetSize = Math.Min(_maxPackageSize, data.Length - i * _maxPackageSize);
                byte[] packetContent = new byte[packetSize];
                Array.Copy(data, i * _maxPackageSize, packetContent, 0, packetSize);

                var packet = new UdpPacket
                {
                    Id = uniqueId,
                    TotalPackets = totalPackets,
                    TotalLength = data.Length,
                    CurrentPacketNumber = i,
                    DataLength = packetSize,
                    Data = packetContent
                };

                await OutputPackage.WriteAsync(StampFactory.Make(packet.ToBytes()), cancellationToken);
                // A 1 ms pause spaces the packets out on the output.
                await Task.Delay(1);
            }
        }
    }
}
