/*
 * Data types for devices that announce themselves over UDP. UdpHeartPackage is the heartbeat
 * message and travels as UTF-8 JSON using the shared JsonSerializerUtils settings. UdpDeviceInfo
 * adds the sender's IP address and port to a DeviceInfo, and UdpDeviceStatus pairs that with an
 * online flag. Equals and GetHashCode are overridden on the info classes so instances compare by
 * value.
 */
using Norvilin.Robobase.Component.Tools.JsonSerializer;
using Newtonsoft.Json;
using System.Net;
using System.Text;

namespace Norvilin.Robobase.Component.Communication.Udp.DataType
{
    public class UdpDeviceStatus
    {
        public UdpDeviceInfo UdpDeviceInfo;
        public bool IsOnline;

        public override string ToString()
        {
            return $"UdpDeviceInfo: {UdpDeviceInfo}, IsOnline: {IsOnline}";
        }
    }

    public struct UdpHeartPackage
    {
        /// <summary>
        /// 设备信息
        /// </summary>
        public DeviceInfo DeviceInfo;

        public int HeartBeatCount;

        /// <summary>
        /// ToBytes and FromBytes round-trip a package only when both sides use the same
        /// JsonSerializerUtils.Settings. FromBytes leaves any deserialization error from Json.NET
        /// to the caller.
        /// </summary>
        public static byte[] ToBytes(UdpHeartPackage package)
        {
            var json = JsonConvert.SerializeObject(package, JsonSerializerUtils.Settings);

            return Encoding.UTF8.GetBytes(json);
        }

        public static UdpHeartPackage FromBytes(byte[] bytes)
        {
            return JsonConvert.DeserializeObject<UdpHeartPackage>(Encoding.UTF8.GetString(bytes),
                JsonSerializerUtils.Settings);
        }

        public override string ToString()
        {
            return $"DeviceInfo: {DeviceInfo}, HeartBeatCount: {HeartBeatCount}";
        }
    }

    public class UdpDeviceInfo
    {
        public DeviceInfo DeviceInfo;

        public IPAddress IpAddress;

        public int DevicePort;

        public override string ToString()
        {
            return $"DeviceInfo: {DeviceInfo}, " +
                   $"IpAddress: {IpAddress}, " +
                   $"DevicePort: {DevicePort}";
        }

        /// <summary>
        /// Two infos are equal when device identity, IP address and port all match. DeviceName does
        /// not take part, because DeviceInfo.Equals ignores it.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is UdpDeviceInfo compareInfo)
            {
                if (DeviceInfo.Equals(compareInfo.DeviceInfo) &&
                    IpAddress.Equals(compareInfo.IpAddress) &&
                    DevicePort == compareInfo.DevicePort)
                {
                    return true;
                }
            }

            return false;
        }

        public override int GetHashCode()
        {
            // XOR of the three parts' hashes gives equal objects equal hashes, consistent with
            // Equals.
            return DeviceInfo.GetHashCode() ^
                   IpAddress.GetHashCode() ^
                   DevicePort.GetHashCode();
        }
    }

    public class DeviceInfo
    {
        //设备类型
        public UdpDeviceType DeviceType;
        //设备ID
        public int DeviceId;

        public string DeviceName;

        public override string ToString()
        {
            return $"DeviceType: {DeviceType}, " +
                   $"DeviceId: {DeviceId}, " +
                   $"DeviceName: {DeviceName}";
        }

        /// <summary>
        /// Identity is the pair of DeviceType and DeviceId. Two infos that differ only in
        /// DeviceName are equal, and GetHashCode leaves the name out to match.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is DeviceInfo compareInfo)
            {
                if (DeviceType == compareInfo.DeviceType &&
                    DeviceId == compareInfo.DeviceId)
                {
                    return true;
                }
            }

            return false;
        }

        public override int GetHashCode()
        {
            return DeviceType.GetHashCode() ^
                   DeviceId.GetHashCode();
        }
    }
}
