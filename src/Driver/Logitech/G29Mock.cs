/*
 * Simulates a G29 wheel without hardware. Public Mock methods change the simulated power, USB,
 * mode and controls, and queue the G29 events a real device would produce. Each ExecuteAsync call
 * dequeues at most one event and writes it out. Axis, hat and button events are queued only while
 * USB is on. Power changes queue nothing and only affect later USB and mode calls.
 */
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Norvilin.Robobase.Component.Driver.Logitech
{
    [System.Serializable]
    public class G29Mock : BaseComponent
    {
        public OutputPort<Stamp<IG29Event>> OutputG29Event = new OutputPort<Stamp<IG29Event>>();
        private G29PowerStatus _g29PowerStatus = G29PowerStatus.Off;
        private G29UsbStatus _g29UsbStatus = G29UsbStatus.Off;
        private G29HapticStatus _deviceG29HapticStatus = G29HapticStatus.Off;
        private G29HapticStatus _driverG29HapticStatus = G29HapticStatus.Off;
        /// <summary>
        /// A ConcurrentQueue lets Mock calls enqueue while ExecuteAsync dequeues. It is created in
        /// OnEnable, so the component must be enabled before any Mock method that queues events.
        /// </summary>
        private ConcurrentQueue<IG29Event> _g29Events;
        /// <summary>
        /// _deviceMode is the mode set on the simulated wheel, and _driverMode is the mode that add
        /// events report. The driver mode catches up when USB is turned on with power on, or when
        /// the mode changes while power and USB are both off, and it is forced to PS3 on macOS.
        /// </summary>
        private G29ModeEnum _deviceMode;
        private G29ModeEnum _driverMode;

        protected override void OnEnable()
        {
            base.OnEnable();
            _g29Events = new ConcurrentQueue<IG29Event>();
        }

        protected override void OnDisable()
        {
            base.OnDisable();
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            if (_g29Events.TryDequeue(out var result))
            {
                await OutputG29Event.WriteAsync(StampFactory.Make(result), token);
            }
        }

        public void MockPowerOn()
        {
            if (_g29PowerStatus == G29PowerStatus.On)
            {
                return;
            }

            _g29PowerStatus = G29PowerStatus.On;
        }

        public void MockPowerOff()
        {
            if (_g29PowerStatus == G29PowerStatus.Off)
            {
                return;
            }

            _g29PowerStatus = G29PowerStatus.Off;
        }

        public void MockUsbOn()
        {
            if (_g29UsbStatus == G29UsbStatus.On)
            {
                return;
            }

            _g29UsbStatus = G29UsbStatus.On;
            // Queued before _driverMode is updated below, so the add event reports the mode from
            // before this connection.
            _g29Events.Enqueue(new G29DeviceAddEvent { Mode = _driverMode });

            // With power on at connect, haptics turn on and the device mode is adopted; with power
            // off, neither happens.
            if (_g29PowerStatus == G29PowerStatus.On)
            {
                _deviceG29HapticStatus = G29HapticStatus.On;
                _driverMode = _deviceMode;
            }
        }

        public void MockUsbOff()
        {
            if (_g29UsbStatus == G29UsbStatus.Off)
            {
                return;
            }

            _g29UsbStatus = G29UsbStatus.Off;
            _deviceG29HapticStatus = G29HapticStatus.Off;
            {
                // On unplug, an axis event setting the steering wheel to short.MinValue is queued
                // ahead of the remove event.
                IG29Event stop = new G29AxisEvent { Axis = G29AxisEnum.SteeringWheel, Value = short.MinValue };
                _g29Events.Enqueue(stop);
            }
            _g29Events.Enqueue(new G29DeviceRemoveEvent());
        }

        public void MockModeTo(G29ModeEnum mode)
        {
            // Setting the same mode again does nothing, including the macOS PS3 override.
            if (mode == _deviceMode)
            {
                return;
            }

            _deviceMode = mode;
            // On macOS the driver mode becomes PS3 on any mode change. Elsewhere it follows only
            // while the wheel is both unpowered and unplugged.
            if (System.Environment.OSVersion.Platform == System.PlatformID.MacOSX)
            {
                _driverMode = G29ModeEnum.PS3;
            }
            else
            {
                if (_g29PowerStatus == G29PowerStatus.Off && _g29UsbStatus == G29UsbStatus.Off)
                {
                    _driverMode = mode;
                }
            }
        }

        public void MockAxisTo(G29AxisEnum axis, short value)
        {
            if (_g29UsbStatus == G29UsbStatus.Off)
            {
                return;
            }

            _g29Events.Enqueue(new G29AxisEvent { Axis = axis, Value = value });
        }

        public void MockHatTo(G29HatEnum hatValue)
        {
            if (_g29UsbStatus == G29UsbStatus.Off)
            {
                return;
            }

            _g29Events.Enqueue(new G29HatEvent { Hat = hatValue });
        }

        public void MockButtonDown(G29ButtonEnum button)
        {
            if (_g29UsbStatus == G29UsbStatus.Off)
            {
                return;
            }

            _g29Events.Enqueue(new G29ButtonDownEvent { Button = button });
        }

        public void MockButtonUp(G29ButtonEnum button)
        {
            if (_g29UsbStatus == G29UsbStatus.Off)
            {
                return;
            }

            _g29Events.Enqueue(new G29ButtonUpEvent { Button = button });
        }

        public void MockButtonClick(G29ButtonEnum button)
        {
            //连续调用按压和释放，实现触发单击事件。
            MockButtonDown(button);
            MockButtonUp(button);
        }
    }
}
