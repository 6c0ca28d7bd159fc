/*
 * Builds a UdpDeviceStatus together with its nested UdpDeviceInfo and DeviceInfo in a single call.
 */
using Norvilin.Robobase.Component.Communication.Udp.DataType;
using System.Net;

namespace Norvilin.Robobase.Component.Communication.Udp.Tools
{
    public class UdpDeviceStatusFactory
    {
        /// <summary>
        /// Every argument is stored as given, without checks. The resulting UdpDeviceInfo needs a
        /// non-null ipAddress, because its Equals and GetHashCode call methods on it.
        /// </summary>
        public static UdpDeviceStatus Create(int deviceId, string deviceName, UdpDeviceType deviceType,
            IPAddress ipAddress, int devicePort, bool isOnline)
        {
            return new UdpDeviceStatus
            {
                UdpDeviceInfo = new UdpDeviceInfo
                {
                    DeviceInfo = new DeviceInfo
                    {
                        DeviceId = deviceId,
                        DeviceName = deviceName,
                        DeviceType = deviceType
                    },
                    IpAddress = ipAddress,
                    DevicePort = devicePort
                },
                IsOnline = isOnline
            };
        }
    }
}
