  /*
   * Receives long binary data over UDP by chaining a receiver, a package combiner and a
   * deserializer, and exposes the recorded paths and key poses decoded from it. Received bytes go
   * to the combiner, whose reassembled data feeds the deserializer, and combiner errors are
   * exposed on OutputError.
   */
  using Norvilin.Robobase.Component.Algorithm.PathRecordAndLoad.DataType;
  using Norvilin.Robobase.Component.Communication.Udp;
  using Norvilin.Robobase.Component.Tools.SerializerData;

  namespace Norvilin.Robobase.Component.Business.AirPortPrj.Client
  {
      public class PrjLongDataClient : GroupComponent
      {
          public readonly OutputPort<Stamp<RecordPath>> OutputRecordPath;
          public readonly OutputPort<Stamp<RecordKeyPose>> OutputRecordKeyPose;
          public readonly OutputPort<Stamp<BinaryCombinerErrorEventArgs>> OutputError;

          public PrjLongDataClient()
          {
              var udpReceiver = new UdpReceiver();
              var packageCombiner =
                  new BinaryPackageCombiner();
              var deserializer = new BinaryDeserializeN();

              // The two record outputs are created here and registered on the deserializer, so it
              // writes decoded values straight to the group's own ports.
              OutputRecordPath = new OutputPort<Stamp<RecordPath>>();
              OutputRecordKeyPose = new OutputPort<Stamp<RecordKeyPose>>();

              deserializer.AddOutputPort(OutputRecordPath);
              deserializer.AddOutputPort(OutputRecordKeyPose);

              packageCombiner.SetProperty("timeoutMs", "{listen.timeout}");
              udpReceiver.SetProperty("listenPort", "{listen.port}");

              udpReceiver.OutputBytes.Connect(packageCombiner.InputPackage);
              packageCombiner.OutputData.Connect(deserializer.InputBinary);

              Add(udpReceiver);
              Add(packageCombiner);
              Add(deserializer);

              OutputError = packageCombiner.OutputError;
          }
      }
  }
