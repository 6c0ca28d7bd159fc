/*
 * Drives a pan-tilt camera over one serial link in both directions. Received bytes are decoded
 * into angles, camera info and error reports. Camera info goes to an initializer that sends query
 * commands to the encoder; external angle, mode, joystick and centering inputs reach the same
 * encoder, whose bytes are written back to the serial driver. A monitor folds the serial signal,
 * decode and device errors, angles and an angle-timeout signal into diagnostics.
 */
using System;
using Norvilin.Robobase.Component.Communication;
using Norvilin.Robobase.Component.Driver.DataType;
using Norvilin.Robobase.Component.Driver.PantilCamera;
using Norvilin.Robobase.Component.Tools.TimeComponent;

namespace Norvilin.Robobase.Component.Driver {
    [Serializable]
    public class PantilCameraDriver : GroupComponent {
        /// <summary>
        /// All four external inputs alias encoder inputs, so every outgoing command, including the
        /// initializer's queries, leaves through one encoder.
        /// </summary>
        public InputPort<Stamp<PantilCameraTarget>> InputPantilAngle;

        public InputPort<Stamp<PantilCameraMotion>> InputJoystic;

        public InputPort<Stamp<PantilMode>> InputPantiMode;

        public InputPort<Stamp<Trigger>> InputBackToCenter;

        /// <summary>
        /// Aliases the initializer's output rather than a decoder port, so decoder camera info
        /// reaches callers only through pantilInitializer.
        /// </summary>
        public OutputPort<Stamp<PantilCameraInfo>> OutputPantiCameraInfo;

        public OutputPort<Stamp<PantilAngleInfo>> OutputPantilAngle;

        public OutputPort<Stamp<Diagnostics>> OutputDiagnostics;

        public PantilCameraDriver() {
            var pantilInitializer = new PantilInitializer();
            var pantilCameraEncoder = new PantilCameraEncoder();
            var pantilCameraDecoder = new PantilCameraDecoder();
            var pantilCameraMonitor = new PantilMonitor();
            var anglConnectMonitor = new ConnectMonitor<PantilAngleInfo>();

            #region 配置属性

            // queryIntervalMs is 1000 and the angle monitor's TimeoutMs is 5000, which is five
            // query intervals per angle timeout.
            pantilInitializer.SetProperty("queryIntervalMs", 1000);
            anglConnectMonitor.SetProperty("TimeoutMs", 5000);

            #endregion

            #region 连接端口

            pantilCameraDecoder.OutputPantilInfo.Connect(pantilInitializer.InputCameraInfo);
            // Angles fan out three ways: to the monitor, to the connect monitor that produces the
            // timeout signal, and to OutputPantilAngle.
            pantilCameraDecoder.OutputAngle.Connect(pantilCameraMonitor.InputAngle);
            pantilCameraDecoder.OutputDecodeError.Connect(pantilCameraMonitor.InputDecodeError);
            pantilCameraDecoder.OutputPantilError.Connect(pantilCameraMonitor.InputPantilError);
            pantilCameraDecoder.OutputAngle.Connect(anglConnectMonitor.Input);
            // Query commands return to the device through the encoder, closing the loop from
            // decoded camera info back to the serial port.
            pantilInitializer.OutputQueryCommand.Connect(pantilCameraEncoder.InputQueryCommand);
            anglConnectMonitor.OutputConnectSignal.Connect(pantilCameraMonitor.InputConnectSignal);

            #endregion

            #region 将组件添加到驱动组合组下

            Add(pantilInitializer);
            Add(pantilCameraEncoder);
            Add(pantilCameraDecoder);
            Add(pantilCameraMonitor);
            Add(anglConnectMonitor);

            #endregion

            InputJoystic = pantilCameraEncoder.InputJoystickControl;
            InputPantilAngle = pantilCameraEncoder.InputSetAngle;
            InputPantiMode = pantilCameraEncoder.InputSetMode;
            InputBackToCenter = pantilCameraEncoder.InputBackCenter;
            OutputDiagnostics = pantilCameraMonitor.OutputDiagnostics;
            OutputPantilAngle = pantilCameraDecoder.OutputAngle;
            OutputPantiCameraInfo = pantilInitializer.OutputPantilCameraInfo;

            // Only a hardware serial branch is built here; no simulator source is wired into the
            // decoder.
            AssignedDriver(pantilCameraDecoder, pantilCameraMonitor, pantilCameraEncoder);
        }

        /// <summary>
        /// 配置了外设的属性
        /// </summary>
        /// <param name="pantilCameraDecoder"></param>
        /// <param name="pantilCameraMonitor"></param>
        /// <param name="pantilCameraEncoder"></param>
        private void AssignedDriver(PantilCameraDecoder pantilCameraDecoder, PantilMonitor pantilCameraMonitor,
            PantilCameraEncoder pantilCameraEncoder) {
            var serialDriver = new SerialDriver();

            #region 配置属性

            serialDriver.SetProperty("port", "{pantil.port}");
            serialDriver.SetProperty("baud", 115200);
            // Besides port and baud, this serial driver gets a 4000 ms reconnectMs setting.
            serialDriver.SetProperty("reconnectMs", 4000);

            #endregion

            #region 连接端口

            serialDriver.IsRequireHardware = true;
            serialDriver.ByteOutputPort.Connect(pantilCameraDecoder.InputBytes);
            serialDriver.OutputConnectSignal.Connect(pantilCameraMonitor.InputSerialSignal);
            // The encoder is the only component wired to ByteInputPort, so queries and external
            // commands share this one byte path.
            pantilCameraEncoder.OutputBytes.Connect(serialDriver.ByteInputPort);

            #endregion

            #region 将组件添加到驱动组合组下

            Add(serialDriver);

            #endregion
        }
    }
}
