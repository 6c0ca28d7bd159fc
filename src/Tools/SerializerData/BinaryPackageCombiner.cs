/*
 * Reassembles byte arrays that were split into UdpPacket parts. Each ExecuteAsync call parses one
 * incoming packet. A null parse result is reported on OutputError as a CRC failure with id -1;
 * otherwise the packet goes to PacketAssembler, which groups packets by id and returns the joined
 * bytes once every part has arrived. Each group has a timer that every new packet restarts. If the
 * timer fires first, the group is dropped and a Timeout error is raised through ErrorOccurred,
 * which OnEnable forwards to OutputError. One lock guards the assembler's dictionary because timer
 * callbacks run on other threads.
 */
using Norvilin.Robobase.Component.Communication.Udp.DataType;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Threading.Channels;
using System.Timers;
using Timer = System.Timers.Timer;

namespace Norvilin.Robobase.Component.Tools.SerializerData
{
    [Serializable]
    public class BinaryPackageCombiner : BaseComponent
    {
        public InputPort<Stamp<byte[]>> InputPackage = new InputPort<Stamp<byte[]>>();
        public OutputPort<Stamp<byte[]>> OutputData = new OutputPort<Stamp<byte[]>>();
        public OutputPort<Stamp<BinaryCombinerErrorEventArgs>> OutputError = new OutputPort<Stamp<BinaryCombinerErrorEventArgs>>();

        private int _timeoutMs;
        private PacketAssembler _packetAssembler;

        public BinaryPackageCombiner()
        {
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Required,
                PropertyName = "timeoutMs",
                PropertyType = typeof(int),
                Required = true
            });
        }

        protected override void OnEnable()
        {
            _timeoutMs = (int)GetProperty("timeoutMs");
            _packetAssembler = new PacketAssembler(TimeSpan.FromMilliseconds(_timeoutMs));
            _packetAssembler.ErrorOccurred += (sender, args) =>
            {
                // The handler is synchronous and runs on a timer thread, so the write is not
                // awaited, and it uses the component-wide token because no call token is in scope.
                OutputError.WriteAsync(StampFactory.Make(args), _globalTokenSource.Token);
            };
        }

        public override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            var receivePacket = await InputPackage.ReadAsync(cancellationToken);
            var packet = UdpPacket.FromBytes(receivePacket.Data);
            if (packet == null)
            {
                await OutputError.WriteAsync(StampFactory.Make(new BinaryCombinerErrorEventArgs(-1, UdpCombinerErrorType.CrcCheckFailed)), cancellationToken);
                return;
            }

            // Returns null until the last part for that id has arrived.
            var result = _packetAssembler.AddPacket(packet.Id, packet.TotalPackets, packet.TotalLength, packet.CurrentPacketNumber,
                packet.Data);
            if (result != null)
            {
                await OutputData.WriteAsync(StampFactory.Make(result), cancellationToken);
            }
        }
    }

    public class PacketAssembler
    {
        /// <summary>
        /// Holds partial assemblies keyed by packet id. An id is removed on completion or timeout,
        /// so a later packet with the same id starts a new group.
        /// </summary>
        private readonly Dictionary<int, PacketAssemblyInfo> _assemblies = new Dictionary<int, PacketAssemblyInfo>();
        private readonly object _sync = new object();
        private readonly TimeSpan _timeoutDuration;
        public event EventHandler<BinaryCombinerErrorEventArgs> ErrorOccurred;

        public PacketAssembler(TimeSpan timeout)
        {
            _timeoutDuration = timeout;
        }

        public byte[] AddPacket(int id, int totalPackets, int totalLength, int packetNumber, byte[] data)
        {
            lock (_sync)
            {
                // The first packet of an id fixes TotalLength for the group; the completion check
                // below compares against the totalPackets value passed with each packet.
                if (!_assemblies.TryGetValue(id, out var assemblyInfo))
                {
                    assemblyInfo = new PacketAssemblyInfo
                    {
                        TotalPackets = totalPackets,
                        TotalLength = totalLength,
                        TimeoutTimer = new Timer(_timeoutDuration.TotalMilliseconds),
                    };

                    // Under the lock, the handler re-checks that the dictionary still holds this
                    // very group, so a timer that fires after completion, or after the id was
                    // reused, does nothing.
                    assemblyInfo.TimeoutTimer.Elapsed += (sender, args) =>
                    {
                        lock (_sync)
                        {
                            if (!_assemblies.TryGetValue(id, out var current) || current != assemblyInfo)
                            {
                                return;
                            }
                            RemoveAssembly(id);
                        }
                        // The event is raised outside the lock, so handlers do not hold up other
                        // packets.
                        ErrorOccurred?.Invoke(this, new BinaryCombinerErrorEventArgs(id, UdpCombinerErrorType.Timeout));
                    };
                    // The timer is one-shot: it fires once after a quiet period, and each further
                    // packet restarts it.
                    assemblyInfo.TimeoutTimer.AutoReset = false;

                    assemblyInfo.TimeoutTimer.Start();

                    _assemblies[id] = assemblyInfo;
                }
                else
                {
                    // Stop followed by Start restarts the full timeout, so the limit applies to
                    // the gap between packets, not to the total assembly time. With 500 ms, parts
                    // that arrive every 400 ms never time out.
                    assemblyInfo.TimeoutTimer.Stop();
                    assemblyInfo.TimeoutTimer.Start();
                }

                // A duplicate packet number overwrites the earlier part and does not raise the
                // count.
                assemblyInfo.Packets[packetNumber] = data;

                // With totalPackets 3, the group completes on the third distinct packet number,
                // whatever the arrival order.
                if (assemblyInfo.Packets.Count == totalPackets)
                {
                    return CompleteAssembly(assemblyInfo, id);
                }

                return null;
            }
        }

        /// <summary>
        /// Copies the parts into a buffer of TotalLength in packet-number order. This runs with the
        /// lock held, and stopping the timer and removing the id keep the timeout from acting on
        /// the group. If the parts sum to more than TotalLength, Array.Copy throws; if they sum to
        /// less, the tail stays zero.
        /// </summary>
        private byte[] CompleteAssembly(PacketAssemblyInfo assemblyInfo, int id)
        {
            assemblyInfo.TimeoutTimer.Stop();

            var assembledPacket = new byte[assemblyInfo.TotalLength];
            int offset = 0;

            foreach (var packet in assemblyInfo.Packets.OrderBy(p => p.Key))
            {
                var data = packet.Value;
                Array.Copy(data, 0, assembledPacket, offset, data.Length);
                offset += data.Length;
            }

            _assemblies.Remove(id);
            return assembledPacket;
        }

        private void RemoveAssembly(int id)
        {
            // Monitor locks are reentrant, so taking _sync again from the timer handler that
            // already holds it does not deadlock.
            lock (_sync)
            {
                if (_assemblies.TryGetValue(id, out var assemblyInfo))
                {
                    assemblyInfo.TimeoutTimer.Stop();
                    _assemblies.Remove(id);
                }
            }
        }

        /// <summary>
        /// Per-id state: the expected totals, the received parts by packet number, and the idle
        /// timer.
        /// </summary>
        private class PacketAssemblyInfo
        {
            public int TotalPackets { get; set; }
            public int TotalLength { get; set; }
            public Dictionary<int, byte[]> Packets { get; } = new Dictionary<int, byte[]>();
            public Timer TimeoutTimer { get; set; }
        }
    }

    /// <summary>
    /// Error payload; PacketId is -1 when the packet could not be parsed.
    /// </summary>
    public class BinaryCombinerErrorEventArgs : EventArgs
    {
        public int PacketId { get; }
        public UdpCombinerErrorType ErrorType { get; }

        public BinaryCombinerErrorEventArgs(int packetId, UdpCombinerErrorType errorType)
        {
            PacketId = packetId;
            ErrorType = errorType;
        }
    }
}
