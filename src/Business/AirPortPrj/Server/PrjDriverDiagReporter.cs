/*
 * Sends diagnostics of seven drivers over UDP as one string stream. Each Diagnostics input belongs
 * to its own DriverReportConverter tagged with a DriverType. The converters' JSON outputs feed a
 * seven-way MergerN. Merged strings pass through IpAddressLoadAndSender, which gives UdpSenderArch
 * both the text and the target IP address. All wiring happens in the constructor, and each child
 * is added to the group.
 */
using Norvilin.Robobase.Component.Communication;
using Norvilin.Robobase.Component.Communication.Udp;
using Norvilin.Robobase.Component.Driver.DataType;
using Norvilin.Robobase.Component.Tools.Logical;
using System;
using System.ComponentModel;

namespace Norvilin.Robobase.Component.Business.AirPortPrj.Server
{
    [Serializable]
    public class PrjDriverDiagReporter : GroupComponent
    {
        public InputPort<Stamp<Diagnostics>> InputRtkDiagnostic;
        public InputPort<Stamp<Diagnostics>> InputChassisDiagnostic;

        public InputPort<Stamp<Diagnostics>> InputFLidarDiagnostic;
        public InputPort<Stamp<Diagnostics>> InputRLidarDiagnostic;

        public InputPort<Stamp<Diagnostics>> InputMk12Diagnostic;
        public InputPort<Stamp<Diagnostics>> InputG29Diagnostic;
        public InputPort<Stamp<Diagnostics>> InputPantiltDiagnostic;

        public PrjDriverDiagReporter()
        {
            var rtkDriverReporter = new DriverReportConverter();
            var chassisDriverReporter = new DriverReportConverter();
            var fLidarDriverReporter = new DriverReportConverter();
            var rLidarDriverReporter = new DriverReportConverter();
            var g29DriverReporter = new DriverReportConverter();
            var mk12DriverReporter = new DriverReportConverter();
            var pantiltDriverReporter = new DriverReportConverter();
            // Merger width must match the seven converters wired to InputN[0] through InputN[6];
            // adding a driver means widening it and using the new slot.
            var merge = new MergerN<string>(7);
            var udpSend = new UdpSenderArch(TestKit.Logger);
            var iPAddressLoadAndSender = new IpAddressLoadAndSender<string>(TestKit.Logger);

            // Port and address are set from the same brace-wrapped setting keys used by the other
            // reporters in this namespace.
            udpSend.SetProperty("remotePort", "{report.port}");
            iPAddressLoadAndSender.SetProperty("ipAddress", "{report.ip}");

            
            // The seven converters are identical apart from this DriverType property.
            rtkDriverReporter.SetProperty("DriverType", DriverType.Rtk);
            chassisDriverReporter.SetProperty("DriverType", DriverType.Chassis);
            fLidarDriverReporter.SetProperty("DriverType", DriverType.FLidar);
            rLidarDriverReporter.SetProperty("DriverType", DriverType.RLidar);
            g29DriverReporter.SetProperty("DriverType", DriverType.G29);
            mk12DriverReporter.SetProperty("DriverType", DriverType.Mk12);
            pantiltDriverReporter.SetProperty("DriverType", DriverType.Pantil);

            // The public fields refer to each converter's own InputDiagnostic port.
            this.InputRtkDiagnostic = rtkDriverReporter.InputDiagnostic;
            this.InputChassisDiagnostic = chassisDriverReporter.InputDiagnostic;
            this.InputFLidarDiagnostic = fLidarDriverReporter.InputDiagnostic;
            this.InputRLidarDiagnostic = rLidarDriverReporter.InputDiagnostic;
            this.InputG29Diagnostic = g29DriverReporter.InputDiagnostic;
            this.InputMk12Diagnostic = mk12DriverReporter.InputDiagnostic;
            this.InputPantiltDiagnostic = pantiltDriverReporter.InputDiagnostic;

            rtkDriverReporter.OutputJsonDiagnostic.Connect(merge.InputN[0]);
            chassisDriverReporter.OutputJsonDiagnostic.Connect(merge.InputN[1]);
            fLidarDriverReporter.OutputJsonDiagnostic.Connect(merge.InputN[2]);
            rLidarDriverReporter.OutputJsonDiagnostic.Connect(merge.InputN[3]);
            // Slots 4 to 6 go to Mk12, Pantilt and G29, an order unlike their creation order; each
            // of the seven slots is used once.
            mk12DriverReporter.OutputJsonDiagnostic.Connect(merge.InputN[4]);
            pantiltDriverReporter.OutputJsonDiagnostic.Connect(merge.InputN[5]);
            g29DriverReporter.OutputJsonDiagnostic.Connect(merge.InputN[6]);
            merge.Output.Connect(iPAddressLoadAndSender.InputString);
            iPAddressLoadAndSender.OutputString.Connect(udpSend.StringInputPort);
            // The IP address reaches the UDP sender on its own port, separate from the string
            // payload.
            iPAddressLoadAndSender.OutputIPAddress.Connect(udpSend.InputIPAddress);

            this.Add(rtkDriverReporter);
            this.Add(chassisDriverReporter);
            this.Add(fLidarDriverReporter);
            this.Add(rLidarDriverReporter);
            this.Add(g29DriverReporter);
            this.Add(mk12DriverReporter);
            this.Add(pantiltDriverReporter);
            this.Add(merge);
            this.Add(udpSend);
            this.Add(iPAddressLoadAndSender);
        }
    }
}
