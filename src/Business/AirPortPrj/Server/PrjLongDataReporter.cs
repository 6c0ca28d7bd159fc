/*
 * Sends recorded paths and recorded key poses over UDP as binary data. Both inputs are registered
 * with a BinarySerializerN. Its binary output is cut into packages by BinaryPackageSplit and sent
 * by UdpSender to the configured port and address.
 */
using Norvilin.Robobase.Component.Algorithm.PathRecordAndLoad.DataType;
using Norvilin.Robobase.Component.Communication.Udp;
using Norvilin.Robobase.Component.Tools.SerializerData;
using Norvilin.Robobase.Geometry;
using NLog;

namespace Norvilin.Robobase.Component.Business.AirPortPrj.Server
{
    public class PrjLongDataReporter: GroupComponent
    {
        public InputPort<Stamp<RecordPath>> InputRecordPath;
        public InputPort<Stamp<RecordKeyPose>> InputRecordKeyPose;

        public PrjLongDataReporter()
        {
            var bSer = new BinarySerializerN();
            var bSpilter = new BinaryPackageSplit();
            var bSender = new UdpSender();

            // Unlike the other reporters, the group creates its own input ports and registers them
            // with the serializer.
            this.InputRecordPath = new InputPort<Stamp<RecordPath>>();
            this.InputRecordKeyPose = new InputPort<Stamp<RecordKeyPose>>();

            bSer.AddInputPort(this.InputRecordPath);
            bSer.AddInputPort(this.InputRecordKeyPose);
            // maxPackageSize is 512, so a large recorded path leaves as several packages.
            bSpilter.SetProperty("maxPackageSize", 512);
            bSender.SetProperty("remotePort", "{report.port}");
            bSender.SetProperty("remoteAddress", "{report.ip}");

            bSer.OutputBinary.Connect(bSpilter.InputData);
            bSpilter.OutputPackage.Connect(bSender.BytesInputPort);

            this.Add(bSer);
            this.Add(bSpilter);
            this.Add(bSender);
        }
    }
}
