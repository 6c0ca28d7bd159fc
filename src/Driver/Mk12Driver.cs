/*
 * Builds an Mk12 joystick driver around one decoder. Bytes arrive from a serial port or from an
 * encoder that re-serializes simulator data, and the decoder turns them into Mk12Data. That data
 * drives a controller and also reaches a monitor through a 1000 ms limiter. A two-input switch
 * holds the controller's chassis control on Input1 and an externally supplied control on Input2.
 * The switch's signal input comes from the converter, which combines the controller's emergency
 * and right outputs. The monitor merges decode errors, throttled data and link signals into
 * diagnostics.
 */
using System;
using Norvilin.Robobase.Component.Communication;
using Norvilin.Robobase.Component.Driver.DataType;
using Norvilin.Robobase.Component.Driver.Joystick;
using Norvilin.Robobase.Component.Driver.Joystick.Mk12;
using Norvilin.Robobase.Component.Driver.Joystick.Mk12.DataType;
using Norvilin.Robobase.Component.Driver.Mk12;
using Norvilin.Robobase.Component.Driver.PantilCamera;
using Norvilin.Robobase.Component.Tools.Logical;
using Norvilin.Robobase.Component.Tools.TimeComponent;

namespace Norvilin.Robobase.Component.Driver {
    [Serializable]
    public class Mk12Driver : GroupComponent {
        /// <summary>
        /// Aliases spdt.Input2, so external control enters the same switch as the Mk12 controller's
        /// output on Input1.
        /// </summary>
        public InputPort<Stamp<JoystickChassisControl>> InputJoystickControl;

        public InputPort<Stamp<Mk12Data>> InputSimMk12Data;

        /// <summary>
        /// Aliases spdt.Output, the switch's single output, so callers never read the controller's
        /// control port directly.
        /// </summary>
        public OutputPort<Stamp<JoystickChassisControl>> OutputJoystickControl;

        public OutputPort<Stamp<double>> OutputSpeedLevel;

        public OutputPort<Stamp<JoystickChassisRight>> OutputJoystickRight;

        public OutputPort<Stamp<bool>> OutputEmergencyStop;

        public OutputPort<Stamp<PantilCameraTarget>> OutputPantilTarget;

        public OutputPort<Stamp<Trigger>> OutputPantilCenter;

        public OutputPort<Stamp<Diagnostics>> OutputDiagnostic;

        public Mk12Driver() {
            var mk12Decoder = new Mk12Decoder();
            var mk12Controller = new Mk12Controller();
            var joystickConverter = new JoystickChassisConverter();
            var spdt = new SpdtSwitch<JoystickChassisControl>();
            var mk12Monitor = new Mk12Monitor();
            var mk12DataLimiter = new SpeedLimiter<Mk12Data>();

            #region 配置属性

            // DefaultSwitch is 2, and Input2 is the input exposed as InputJoystickControl.
            spdt.SetProperty("DefaultSwitch", 2);
            // Only the monitor path is throttled. OutputData is also connected straight to the
            // controller, so the controller receives every decoded frame.
            mk12DataLimiter.SetProperty("OutputIntervalMs", 1000);

            #endregion

            #region 连接端口

            mk12Decoder.OutputData.Connect(mk12Controller.InputData);
            mk12Decoder.OutputData.Connect(mk12DataLimiter.Input);
            // Decode errors skip the limiter and reach the monitor at their own rate.
            mk12Decoder.OutputDecodeError.Connect(mk12Monitor.InputDecodeError);
            mk12DataLimiter.Output.Connect(mk12Monitor.InputMk12Data);
            mk12Controller.OutputControl.Connect(spdt.Input1);
            mk12Controller.OutputEmergency.Connect(joystickConverter.InputEmerge);
            mk12Controller.OutputRight.Connect(joystickConverter.InputRight);
            // This one converter output both feeds the switch's signal input and serves as the
            // monitor's data-connection input. The monitor's data-link state therefore follows the
            // controller's right and emergency outputs rather than raw bytes.
            joystickConverter.OutputControlRight.Connect(spdt.InputSignal);
            joystickConverter.OutputControlRight.Connect(mk12Monitor.InputDataConnect);

            #endregion

            #region 将组件添加到驱动组合组下

            Add(mk12Decoder);
            Add(mk12Controller);
            Add(joystickConverter);
            Add(spdt);
            Add(mk12Monitor);
            Add(mk12DataLimiter);

            #endregion

            InputJoystickControl = spdt.Input2;
            OutputJoystickControl = spdt.Output;
            OutputSpeedLevel = mk12Controller.OutputSpeedLevel;
            // mk12Controller.OutputRight is shared: it feeds the converter internally and is
            // exposed here as well.
            OutputJoystickRight = mk12Controller.OutputRight;
            OutputEmergencyStop = joystickConverter.OutputEmergencyStop;

            OutputPantilTarget = mk12Controller.OutputPantilTarget;
            OutputPantilCenter = mk12Controller.OutputPantilCenter;
            OutputDiagnostic = mk12Monitor.OutputDiagnostics;

            // InputSimMk12Data is assigned inside AssignedSimulator, not with the ports above, so
            // it is null until this call runs.
            AssignedSimulator(mk12Decoder, mk12Monitor);
            AssignedPeripheralDriver(mk12Decoder, mk12Monitor);
        }

        /// <summary>
        /// 配置了仿真器的属性
        /// </summary>
        /// <param name="mk12Decoder"></param>
        /// <param name="mk12Monitor"></param>
        private void AssignedSimulator(Mk12Decoder mk12Decoder, Mk12Monitor mk12Monitor) {
            var boolTrigger = new BoolTrigger();
            var simMk12Encoder = new Mk12Encoder();

            #region 配置属性

            // A one-second delay, one trigger and the value true give the monitor's serial input a
            // fixed signal in place of a driver's connect state.
            boolTrigger.SetProperty("delayMs", 1000);
            boolTrigger.SetProperty("triggerNum", 1);
            boolTrigger.SetProperty("triggerValue", true);

            #endregion

            #region 连接端口

            // The simulator supplies Mk12Data through InputSimMk12Data; the trigger stands in for
            // the serial link, reporting it connected once.
            simMk12Encoder.IsRequireSimulator = true;
            boolTrigger.IsRequireSimulator = true;

            // Encoded bytes enter the same mk12Decoder.InputSerial as the hardware serial bytes.
            // Simulated data therefore follows the same decode, control and monitoring path.
            simMk12Encoder.OutputSerial.Connect(mk12Decoder.InputSerial);
            boolTrigger.OutputSignal.Connect(mk12Monitor.InputSerialConnect);

            #endregion

            #region 将组件添加到驱动组合下

            Add(simMk12Encoder);
            Add(boolTrigger);

            #endregion

            //输入端口

            InputSimMk12Data = simMk12Encoder.InputData;
        }

        /// <summary>
        /// 配置了外设的属性
        /// </summary>
        /// <param name="mk12Decoder"></param>
        /// <param name="dataMonitor"></param>
        private void AssignedPeripheralDriver(Mk12Decoder mk12Decoder, Mk12Monitor dataMonitor) {
            var serialDriver = new SerialDriver();

            #region 配置属性

            serialDriver.SetProperty("port", "{mk12.port}");
            // The baud rate is fixed at 115200, while the port comes from a braced key. The
            // IsRequireHardware flag marks this driver as the hardware branch.
            serialDriver.SetProperty("baud", 115200);
            serialDriver.IsRequireHardware = true;

            #endregion

            #region 连接端口

            // Only the received bytes and the connect signal are wired; nothing is connected to
            // this driver's ByteInputPort.
            serialDriver.ByteOutputPort.Connect(mk12Decoder.InputSerial);
            serialDriver.OutputConnectSignal.Connect(dataMonitor.InputSerialConnect);

            #endregion

            #region 将组件添加到驱动组合下

            Add(serialDriver);

            #endregion
        }
    }
}
