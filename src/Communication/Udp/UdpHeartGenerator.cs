/*
 * Emits one heartbeat packet per ExecuteAsync call, carrying the configured device info and a
 * running counter, then waits intervalMs before returning. The period is therefore intervalMs plus
 * the time taken to write the packet. The counter restarts at 0 on each enable.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Communication.Udp.DataType;

namespace Norvilin.Robobase.Component.Communication.Udp
{
    [Serializable]
    public class UdpHeartGenerator : BaseComponent
    {
        private DeviceInfo _deviceInfo;
        private int _intervalMs;

        private int _heartBeatCount = 0;

        private Task _delayTask;

        public OutputPort<Stamp<byte[]>> OutputHeartPackage = new OutputPort<Stamp<byte[]>>();

        public UdpHeartGenerator():base()
        {
            Constraints.Add(new Constraint()
            {
                Type = ConstraintType.Fetch,
                PropertyName = "deviceInfo",
                PropertyType = typeof(DeviceInfo),
                Required = true,
            });
            
            Constraints.Add(new Constraint()
            {
                Type = ConstraintType.Fetch,
                PropertyName = "intervalMs",
                PropertyType = typeof(int),
                Required = true,
            });
                
        }

        protected override void OnEnable()
        {
            _deviceInfo = (DeviceInfo)GetProperty("deviceInfo");
            _intervalMs = (int)GetProperty("intervalMs");
            _heartBeatCount = 0;
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            // The counter is post-incremented, so the first packet after enable carries 0 and the
            // next carries 1.
            var heartPackage = new UdpHeartPackage()
            {
                DeviceInfo = _deviceInfo,
                HeartBeatCount = _heartBeatCount++
            };

            await OutputHeartPackage.WriteAsync(
                StampFactory.Make(UdpHeartPackage.ToBytes(heartPackage))
                , token);
            // The delay follows the write, so the first heartbeat goes out without waiting.
            await Task.Delay(_intervalMs, token);
        }
    }
}
