/*
 * Builds a control-panel driver group that reads a panel over a serial port at 115200 baud and
 * republishes its throttles, buttons, diagnostics and chassis-control messages. Serial bytes go
 * both to a connection monitor with a 1000 ms timeout and to the decoder. Decoded panel messages
 * go on to the converter, which produces the control and right-hand joystick messages. The serial
 * link state, the panel connection state and the decoder diagnostics all feed a single monitor.
 * The constructor replaces the public output ports with the inner components' own ports.
 */
using Norvilin.Robobase.Component.Communication;
using Norvilin.Robobase.Component.Driver.DataType;
using Norvilin.Robobase.Component.Driver.ControlPanel;
using Norvilin.Robobase.Component.Tools.TimeComponent;

namespace Norvilin.Robobase.Component.Driver
{
    using Component.Driver.Joystick;
    public class CartsControlPanelDriver : GroupComponent
    {
        //诊断
        public OutputPort<Stamp<Diagnostics>> OutputDiagnostics = new OutputPort<Stamp<Diagnostics>>();

        /// <summary>
        /// The ports created by these initializers are discarded when the constructor assigns the
        /// decoder's ports to these fields.
        /// </summary>
        public OutputPort<Stamp<double>> OutputLeftThrottle = new OutputPort<Stamp<double>>();
        public OutputPort<Stamp<double>> OutputRightThrottle = new OutputPort<Stamp<double>>();
        public OutputPort<Stamp<double>> OutputSpeedLimitThrottle = new OutputPort<Stamp<double>>();
        public OutputPort<Stamp<bool>> OutputBtnA = new OutputPort<Stamp<bool>>();
        public OutputPort<Stamp<bool>> OutputBtnB = new OutputPort<Stamp<bool>>();
        public OutputPort<Stamp<bool>> OutputBtnStop = new OutputPort<Stamp<bool>>();
        public OutputPort<Stamp<bool>> OutputAutoMode = new OutputPort<Stamp<bool>>();
        public OutputPort<Stamp<bool>> OutputBackward = new OutputPort<Stamp<bool>>();
        public OutputPort<Stamp<bool>> OutputBtnSpeedLimitZero = new OutputPort<Stamp<bool>>();

        /// <summary>
        /// These two fields end up referring to the converter's ports, not to the ports created
        /// here.
        /// </summary>
        public OutputPort<Stamp<JoystickChassisControl>> OutputControl = new OutputPort<Stamp<JoystickChassisControl>>();
        public OutputPort<Stamp<JoystickChassisRight>> OutputRight = new OutputPort<Stamp<JoystickChassisRight>>();

        public CartsControlPanelDriver()
        {
            // Each component is created and added to this group before it is configured and wired.
            var serialDriver = new SerialDriver();
            var connectMonitor = new ConnectMonitor<byte[]>();
            var monitor = new CartsControlPanelMonitor();
            var convert = new CartsPanelMsgControlConvert();
            var decoder = new CartsControlPanelDecoder();

            Add(serialDriver);
            Add(connectMonitor);
            Add(monitor);
            Add(convert);
            Add(decoder);

            //configuration
            serialDriver.SetProperty("port", "{controlpanel.port}");
            serialDriver.SetProperty("baud", 115200);
            connectMonitor.SetProperty("TimeoutMs", 1000);
            // The decoder and the converter receive the same two throttle-maximum settings.
            // Brace-wrapped values are passed to SetProperty as strings.
            decoder.SetProperty("LeftRightThrottleMax", "{controlpanel.throttle_max}");
            decoder.SetProperty("SpeedThrottleMax", "{controlpanel.speedthrottle_max}");
            convert.SetProperty("LeftRightThrottleMax", "{controlpanel.throttle_max}");
            convert.SetProperty("SpeedThrottleMax", "{controlpanel.speedthrottle_max}");
            convert.SetProperty("OutputInterval","{controlpanel.outputconrtol_interval}");
            convert.SetProperty("TurnMinDiff", "{controlpanel.turn_min_diff}");

            //connection

            //串口通讯状态->监视器
            serialDriver.OutputConnectSignal.Connect(monitor.InputSerialConnect);
            //串口字节信息->连通监测
            serialDriver.ByteOutputPort.Connect(connectMonitor.Input);
            //串口字节信息->解码
            serialDriver.ByteOutputPort.Connect(decoder.InputPanelMsgBytes);

            //控制面板状态->监视器
            connectMonitor.OutputConnectSignal.Connect(monitor.InputControlPanelConnect);

            //解码诊断信息输出
            decoder.OutputDiagnostics.Connect(monitor.InputControlPanelDecoderDiagnostic);

            //消息转换
            decoder.OutputPanelMsg.Connect(convert.InputControlPanelMsg);


            // The outputs are exposed by pointing each field at the inner component's port rather
            // than by connecting ports. Anything that connects to these fields after construction
            // therefore connects directly to the monitor, decoder or converter.
            OutputDiagnostics = monitor.OutputDiagnostic;

            OutputLeftThrottle = decoder.OutputLeftThrottle;
            OutputRightThrottle = decoder.OutputRightThrottle;
            OutputSpeedLimitThrottle = decoder.OutputSpeedLimitThrottle;
            OutputBtnA = decoder.OutputBtnA;
            OutputBtnB = decoder.OutputBtnB;
            OutputBtnStop = decoder.OutputBtnStop;
            OutputAutoMode = decoder.OutputAutoMode;
            OutputBackward = decoder.OutputBackward;
            OutputBtnSpeedLimitZero = decoder.OutputBtnSpeedLimitZero;

            // Only the converter supplies the joystick-style control messages. Every other data
            // output comes from the decoder.
            OutputControl = convert.OutputControl;
            OutputRight = convert.OutputRight;
        }

    }
    
}
