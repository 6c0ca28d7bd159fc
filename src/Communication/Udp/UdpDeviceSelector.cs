/*
 * Keeps the list of online devices from a stream of online and offline status events and chooses
 * one device of the configured type as the selected one. Every change to the list republishes it
 * whole. The first matching device to come online is selected. When the selected device goes
 * offline, its offline status is published and the first remaining device of the right type, in
 * list order, replaces it. Membership and matching rely on UdpDeviceInfo's equality.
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
    public class UdpDeviceSelector : BaseComponent
    {
        private List<UdpDeviceInfo> _onlineDevices;
        private UdpDeviceInfo _selectedDevice;
        private UdpDeviceType _deviceType;

        public InputPort<Stamp<UdpDeviceStatus>> InputDeviceStatus = new InputPort<Stamp<UdpDeviceStatus>>();
        public OutputPort<Stamp<UdpDeviceStatus>> OutputSelectedDevice = new OutputPort<Stamp<UdpDeviceStatus>>();
        public OutputPort<Stamp<UdpDeviceInfo[]>> OutputOnlineDevices = new OutputPort<Stamp<UdpDeviceInfo[]>>();

        public UdpDeviceSelector()
        {
            Constraints.Add(new Constraint()
            {
                Type = ConstraintType.Fetch,
                PropertyName = "deviceType",
                PropertyType = typeof(UdpDeviceType),
                Required = true
            });
        }

        protected override void OnEnable()
        {
            _onlineDevices = new List<UdpDeviceInfo>();
            _deviceType = (UdpDeviceType)GetProperty("deviceType");
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var deviceInfoStamp = await InputDeviceStatus.ReadAsync(token);
            var deviceStatus = deviceInfoStamp.Data;

            if (deviceStatus.IsOnline)
            {
                // A repeated online event for a device already in the list changes nothing and
                // publishes nothing.
                if (!_onlineDevices.Contains(deviceStatus.UdpDeviceInfo))
                {
                    _onlineDevices.Add(deviceStatus.UdpDeviceInfo);
                    await OutputOnlineDevices.WriteAsync(StampFactory.Make(_onlineDevices.ToArray()), token);
                    //如果尚未有选择，且该设备类型符合需求，则选中它作为输出
                    if (_selectedDevice == null && deviceStatus.UdpDeviceInfo.DeviceInfo.DeviceType == _deviceType)
                    {
                        _selectedDevice = deviceStatus.UdpDeviceInfo;
                        await OutputSelectedDevice.WriteAsync(StampFactory.Make(deviceStatus), token);
                    }
                }
            }
            else
            {
                // An offline event for a device not in the list is ignored.
                if (_onlineDevices.Contains(deviceStatus.UdpDeviceInfo))
                {
                    _onlineDevices.Remove(deviceStatus.UdpDeviceInfo);
                    await OutputOnlineDevices.WriteAsync(StampFactory.Make(_onlineDevices.ToArray()), token);
                    //如果该设备恰好为输出设备，替换它
                    if (_selectedDevice != null && Equals(deviceStatus.UdpDeviceInfo, _selectedDevice))
                    {
                        _selectedDevice = null;
                        // Downstream first sees the offline status and then a synthesized online
                        // status for the replacement; if no device of the type remains, the
                        // offline status stands and the selection stays empty until a matching
                        // device comes online.
                        await OutputSelectedDevice.WriteAsync(StampFactory.Make(deviceStatus), token);
                        var replaceDevice =
                            _onlineDevices.Where(device => device.DeviceInfo.DeviceType == _deviceType).ToList();
                        foreach (var item in replaceDevice)
                        {
                            _selectedDevice = item;
                            UdpDeviceStatus udpDeviceStatus = new UdpDeviceStatus()
                            {
                                UdpDeviceInfo = item,
                                IsOnline = true,
                            };
                            await OutputSelectedDevice.WriteAsync(StampFactory.Make(udpDeviceStatus), token);
                            // Returning after the first item means only the first match in list
                            // order is selected; for example, with online devices A (other type),
                            // B and C (configured type), B is chosen.
                            return;
                        }
                    }
                }
            }
        }
    }
}
