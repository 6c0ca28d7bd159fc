/*
 * Assembles five UDP components into one group and exposes the device selector's two outputs as
 * the group's own ports. On the sending side, a heartbeat generator (1000 ms interval) feeds a
 * broadcaster. On the receiving side, a listener's packets pass through a heartbeat receiver (5000
 * ms timeout) to the selector. The two sides have no link between them in this class.
 */
using System;
using Norvilin.Robobase.Component.Communication.Udp;
using Norvilin.Robobase.Component.Communication.Udp.DataType;
using Newtonsoft.Json.Linq;

namespace Norvilin.Robobase.Component.Communication;

[Serializable]
public class UdpDeviceFinder : GroupComponent
{
    /// <summary>
    /// 找到的设备列表的输出端口
    /// </summary>
    public OutputPort<Stamp<UdpDeviceInfo[]>> OutputOnlineDevices;
    /// <summary>
    /// 选择出来的设备的状态输出端口
    /// </summary>
    public OutputPort<Stamp<UdpDeviceStatus>> OutputSelectedDevice;

    public UdpDeviceFinder()
    {
        var heartGenerator = new UdpHeartGenerator();
        heartGenerator.SetProperty("deviceInfo", "{device.info}");
        heartGenerator.SetProperty("intervalMs", 1000);
        var broadcaster = new UdpBroadcaster();
        broadcaster.SetProperty("remotePort","{broad.remote.port}");
        broadcaster.SetProperty("broadcastIp","{broad.ip}");
        broadcaster.SetProperty("reconnectMs",1000);
        var deviceListener = new UdpDeviceListener();
        deviceListener .SetProperty("listenPort","{broad.local.port}");
        var heartReceiver = new UdpHeartReceiver();
        heartReceiver.SetProperty("timeoutMs",5000);
        var deviceSelector = new UdpDeviceSelector();
        deviceSelector.SetProperty("deviceType","{device.select.type}");
        
        //连线
        heartGenerator.OutputHeartPackage.Connect(broadcaster.InputByteArray);
        deviceListener.OutputUdpPack.Connect(heartReceiver.InputUdpPack);
        heartReceiver.OutputDeviceStatus.Connect(deviceSelector.InputDeviceStatus);
        //构建端口
        OutputOnlineDevices = deviceSelector.OutputOnlineDevices;
        OutputSelectedDevice = deviceSelector.OutputSelectedDevice;
        
        // Each wired child is registered as a member of the group.
        Add(heartGenerator);
        Add(broadcaster);
        Add(deviceListener);
        Add(heartReceiver);
        Add(deviceSelector);
    }
}
