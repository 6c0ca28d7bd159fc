/*
 * Sends eleven JSON string streams over UDP through one shared path. The public inputs are the
 * eleven slots of a MergerN, so anything written to any of them joins one string stream. That
 * stream passes through IpAddressLoadAndSender, which feeds both the text and the target IP to
 * UdpSenderArch. Unlike the driver reporter, no conversion step sits before the merger.
 */
using Norvilin.Robobase.Component.Communication.Udp;
using Norvilin.Robobase.Component.Tools.Logical;

namespace Norvilin.Robobase.Component.Business.AirPortPrj.Server
{
    public class PrjInfoReporter : GroupComponent
    {
        public InputPort<Stamp<string>> InputJsonRecordPose;
        public InputPort<Stamp<string>> InputJsonFileList;
        public InputPort<Stamp<string>> InputJsonRecordReport;
        public InputPort<Stamp<string>> InputJsonWgs84Refer;
        public InputPort<Stamp<string>> InputJsonGpgga;
        public InputPort<Stamp<string>> InputJsonGnths;
        public InputPort<Stamp<string>> InputJsonRobotMotion;
        public InputPort<Stamp<string>> InputJsonBatteryInfo;
        public InputPort<Stamp<string>> InputJsonTrackMsg;
        public InputPort<Stamp<string>> InputJsonTrackProgress;
        public InputPort<Stamp<string>> InputJsonObstacleReport;

        public PrjInfoReporter()
        {
            // Width 11 matches the eleven slots assigned below; a new stream needs a wider merger
            // and its own slot.
            var merge = new MergerN<string>(11);
            var udpSend = new UdpSenderArch(TestKit.Logger);
            var iPAddressLoadAndSender = new IpAddressLoadAndSender<string>(TestKit.Logger);

            // Same port and address setting keys as the other reporters, so these reports share
            // their destination settings.
            udpSend.SetProperty("remotePort", "{report.port}");
            iPAddressLoadAndSender.SetProperty("ipAddress", "{report.ip}");

            // The public fields refer to the merger's slot ports directly, so slot order is fixed
            // by these assignments.
            this.InputJsonRecordPose = merge.InputN[0];
            this.InputJsonFileList = merge.InputN[1];
            this.InputJsonRecordReport = merge.InputN[2];
            this.InputJsonWgs84Refer = merge.InputN[3];
            this.InputJsonGpgga = merge.InputN[4];
            this.InputJsonGnths = merge.InputN[5];
            this.InputJsonRobotMotion = merge.InputN[6];
            this.InputJsonBatteryInfo = merge.InputN[7];
            this.InputJsonTrackMsg = merge.InputN[8];
            this.InputJsonTrackProgress = merge.InputN[9];
            this.InputJsonObstacleReport = merge.InputN[10];

            merge.Output.Connect(iPAddressLoadAndSender.InputString);
            iPAddressLoadAndSender.OutputString.Connect(udpSend.StringInputPort);
            iPAddressLoadAndSender.OutputIPAddress.Connect(udpSend.InputIPAddress);
            
            this.Add(merge);
            this.Add(udpSend);
            this.Add(iPAddressLoadAndSender);

        }
    }
}
