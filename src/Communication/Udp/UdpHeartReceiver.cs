/*
 * Turns heartbeat datagrams into online and offline status events. A device is identified by the
 * device info in its packet plus the sender address and port, so the same device sending from a
 * new port counts as a new device. Its first packet emits an online status, and later packets only
 * refresh its last-seen time. A sweep every timeoutMs removes each device not heard from for more
 * than timeoutMs and emits an offline status for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Communication.Udp.DataType;

namespace Norvilin.Robobase.Component.Communication.Udp
{
    [Serializable]
    public class UdpHeartReceiver : BaseComponent
    {
        private int _timeoutMs;
        private Dictionary<UdpDeviceInfo, DateTime> _deviceLastSeen;
        private HashSet<UdpDeviceInfo> _deviceConnected;

        /// <summary>
        /// Sweep timer, kept across calls so that incoming packets do not restart it; it is cleared
        /// when it fires, and the next call starts another.
        /// </summary>
        private Task _delayTask;

        public InputPort<Stamp<UdpEndPointPack<byte[]>>> InputUdpPack = new InputPort<Stamp<UdpEndPointPack<byte[]>>>();
        public OutputPort<Stamp<UdpDeviceStatus>> OutputDeviceStatus = new OutputPort<Stamp<UdpDeviceStatus>>();

        public UdpHeartReceiver():base()
        {
            Constraints.Add(new Constraint()
            {
                Type = ConstraintType.Fetch,
                PropertyName = "timeoutMs",
                PropertyType = typeof(int),
                Required = true
            });
        }

        protected override void OnEnable()
        {
            _timeoutMs = (int)GetProperty("timeoutMs");
            _deviceLastSeen = new Dictionary<UdpDeviceInfo, DateTime>();
            _deviceConnected = new HashSet<UdpDeviceInfo>();
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var recDataTask = InputUdpPack.WaitToReadAsync(token);
            if (_delayTask == null)
            {
                _delayTask = Task.Delay(_timeoutMs, token);
            }

            var completeTask = await Task.WhenAny(new[] { recDataTask, _delayTask });
            if (completeTask == recDataTask)
            {
                var udpPackStamp = await InputUdpPack.ReadAsync(token);

                // Zero-length datagrams, such as the broadcaster's empty probes, are skipped
                // before parsing.
                if (udpPackStamp.Data.Data.Length == 0) return;
                var heartPackage = UdpHeartPackage.FromBytes(udpPackStamp.Data.Data);
                var udpDeviceInfo = new UdpDeviceInfo()
                {
                    DeviceInfo = heartPackage.DeviceInfo,
                    IpAddress = udpPackStamp.Data.IpAddress,
                    DevicePort = udpPackStamp.Data.Port,
                };

                if (_deviceLastSeen.ContainsKey(udpDeviceInfo))
                {
                    _deviceLastSeen[udpDeviceInfo] = DateTime.Now;
                }
                else
                {
                    _deviceLastSeen.Add(udpDeviceInfo, DateTime.Now);
                    _deviceConnected.Add(udpDeviceInfo);
                    UdpDeviceStatus udpDeviceStatus = new UdpDeviceStatus()
                    {
                        UdpDeviceInfo = udpDeviceInfo,
                        IsOnline = true,
                    };
                    await OutputDeviceStatus.WriteAsync(StampFactory.Make(udpDeviceStatus), token);
                }
            }

            else if (completeTask == _delayTask)
            {
                _delayTask = null;
                var now = DateTime.Now;
                // A device is dropped only after more than timeoutMs of silence as seen at a
                // sweep, so detection can take up to about twice timeoutMs: with timeoutMs 3000, a
                // device last heard 1 ms after a sweep shows 2999 ms at the next sweep and stays,
                // then goes offline at the sweep after that.
                var willDisconnect = _deviceLastSeen.Keys
                    .Where((device => (now - _deviceLastSeen[device]).TotalMilliseconds > _timeoutMs))
                    .Where(device => _deviceConnected.Contains(device)).ToList();
                // The keys are copied to a list first because removing entries from the dictionary
                // while enumerating its Keys would throw.
                foreach (var item in willDisconnect)
                {
                    _deviceConnected.Remove(item);
                    _deviceLastSeen.Remove(item);
                    UdpDeviceStatus udpDeviceStatus = new UdpDeviceStatus()
                    {
                        UdpDeviceInfo = item,
                        IsOnline = false,
                    };
                    await OutputDeviceStatus.WriteAsync(StampFactory.Make(udpDeviceStatus), token);
                }
            }
        }
    }
}
