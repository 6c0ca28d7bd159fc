/*
 * Polls SDL for joystick events and republishes them as G29 events for device added, device
 * removed, axis, hat and button changes. OnEnable loads and initializes SDL and switches the
 * component off if either step fails. OnDisable releases the opened wheel and shuts SDL down. Each
 * ExecuteAsync call handles at most one pending event. A newly added device is opened only when
 * its vendor and product ids match a G29 in PS3 or PS4 mode. The joystick and haptic handles kept
 * in fields are shared by the open, close and remove paths.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SDL2;

namespace Norvilin.Robobase.Component.Driver.Logitech
{
    [Serializable]
    public class G29Device : BaseComponent
    {
        public OutputPort<Stamp<IG29Event>> OutputG29Event = new OutputPort<Stamp<IG29Event>>();

        protected override void OnEnable()
        {
            //1.初始化SDL
            try
            {
                // SDL_GetVersion is the first native call, so a missing SDL library shows up here
                // as DllNotFoundException and is caught before SDL_Init is tried.
                SDL.SDL_GetVersion(out var v);
                Logger.Info($"SDL 版本: {v.major}.{v.minor}.{v.patch}");
            }
            catch (DllNotFoundException)
            {
                Logger.Warn("找不到SDL的动态链接库，无法启动逻辑G29设备组件");
                // On either failure the early return skips base.OnEnable and leaves Enable false.
                Enable = false;
                return;
            }

            if (SDL.SDL_Init(SdlInitModules) < 0)
            {
                Logger.Warn("SDL初始化失败");
                Enable = false;
                return;
            }

            //2.启用组件
            base.OnEnable();
        }

        protected override void OnDisable()
        {
            //1.禁用组件
            base.OnDisable();

            //2.关闭SDL
            CloseG29();
            // The handles are closed first because they belong to the SDL session that SDL_Quit
            // ends.
            SDL.SDL_Quit();
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            // SDL_PollEvent returns 0 when the queue is empty. Otherwise it takes a single event,
            // so a burst of events needs one call per event.
            var started = SDL.SDL_PollEvent(out var e);
            if (started == 0)
            {
                return; //如果没有事件数量，则返回
            }

            switch (e.type)
            {
                case SDL.SDL_EventType.SDL_QUIT:
                    Logger.Info($"{e.type}=>SDL退出");
                    // An SDL quit event only releases the wheel handles; SDL itself stays
                    // initialized until OnDisable.
                    CloseG29();
                    break;
                case SDL.SDL_EventType.SDL_JOYDEVICEADDED:
                    //设备接入与驱动模式相关，最好的方式是在IsLogitechG29方法返回后相对应的设置生效，但是对于驱动开发时不连接设备的测试情况不友好，这里特殊处理以下
                    Logger.Info($"{e.type}=>摇杆({e.jdevice.which}):设备接入");
                    {
                        // The add event carries _driverMode as it stands before OpenG29 runs, so
                        // it holds the mode found for an earlier device, or the enum default if no
                        // G29 has been identified yet.
                        IG29Event add = new G29DeviceAddEvent { Mode = _driverMode };
                        await OutputG29Event.WriteAsync(StampFactory.Make(add), token);
                    }
                    // In the added event jdevice.which is a device index, used here to open the
                    // device. In the removed event it is an instance id, which is why removal
                    // compares it with SDL_JoystickInstanceID.
                    OpenG29(e.jdevice.which);
                    break;
                case SDL.SDL_EventType.SDL_JOYDEVICEREMOVED:
                    Logger.Info($"{e.type}=>摇杆({e.jdevice.which}):设备移除");
                    {
                        IG29Event remove = new G29DeviceRemoveEvent();
                        await OutputG29Event.WriteAsync(StampFactory.Make(remove), token);
                    }

                    // The remove event is published before the handles are released, and for any
                    // removed joystick; the handles are released only when the opened wheel is removed.
                    if (_g29Ptr != IntPtr.Zero && SDL.SDL_JoystickInstanceID(_g29Ptr) == e.jdevice.which)
                    {
                        CloseG29();
                    }
                    break;
                case SDL.SDL_EventType.SDL_JOYAXISMOTION:
                    // Axis and button numbers are cast straight to the G29 enums, so numbers
                    // without a named member still pass through.
                    var axis = (G29AxisEnum)e.jaxis.axis;
                    Logger.Trace($"{e.type}=>摇杆({e.jdevice.which}):轴({axis})变化至:{e.jaxis.axisValue}");
                    {
                        IG29Event at = new G29AxisEvent { Axis = axis, Value = e.jaxis.axisValue };
                        await OutputG29Event.WriteAsync(StampFactory.Make(at), token);
                    }
                    break;
                case SDL.SDL_EventType.SDL_JOYHATMOTION:
                    // The event carries the hat's value; the hat index appears only in the log.
                    var hat = (G29HatEnum)e.jhat.hatValue;
                    Logger.Info($"{e.type}=>摇杆({e.jdevice.which}):方向帽({e.jhat.hat})变化至:{hat}");
                    {
                        IG29Event ht = new G29HatEvent { Hat = hat };
                        await OutputG29Event.WriteAsync(StampFactory.Make(ht), token);
                    }
                    break;
                case SDL.SDL_EventType.SDL_JOYBUTTONDOWN:
                    var bd = (G29ButtonEnum)e.jbutton.button;
                    Logger.Info($"{e.type}=>摇杆({e.jdevice.which}):按钮({bd})被按下");
                    {
                        IG29Event bdt = new G29ButtonDownEvent { Button = bd };
                        await OutputG29Event.WriteAsync(StampFactory.Make(bdt), token);
                    }
                    break;
                case SDL.SDL_EventType.SDL_JOYBUTTONUP:
                    var bu = (G29ButtonEnum)e.jbutton.button;
                    Logger.Info($"{e.type}=>摇杆({e.jdevice.which}):按钮({bu})被松开");
                    {
                        IG29Event but = new G29ButtonUpEvent { Button = bu };
                        await OutputG29Event.WriteAsync(StampFactory.Make(but), token);
                    }
                    break;
                case SDL.SDL_EventType.SDL_JOYBALLMOTION:
                    // Trackball motion is logged and dropped without publishing an event.
                    Logger.Info($"{e.type}=>摇杆({e.jdevice.which}):轨迹球数据不进行处理");
                    break;
                default:
                    Logger.Info($"{e.type}=>摇杆({e.jdevice.which}):未处理事件");
                    break;
            }
        }

        #region private

        /// <summary>
        /// Handles of the opened wheel and its haptic device; IntPtr.Zero means not open.
        /// </summary>
        private nint _g29Ptr = IntPtr.Zero;
        private nint _g29HapticPtr = IntPtr.Zero;
        private const uint SdlInitModules = SDL.SDL_INIT_EVENTS | SDL.SDL_INIT_JOYSTICK | SDL.SDL_INIT_HAPTIC;
        /// <summary>
        /// Mode of the most recently identified G29, set by IsLogitechG29 and copied into later add
        /// events.
        /// </summary>
        private G29ModeEnum _driverMode;

        /// <summary>
        /// Checks the vendor id first, then takes the mode from the product id. Besides returning
        /// true, it records the mode in _driverMode. Any other product from the same vendor returns
        /// false and leaves the mode unchanged.
        /// </summary>
        private bool IsLogitechG29(int deviceIndex)
        {
            var VID = SDL.SDL_JoystickGetDeviceVendor(deviceIndex);
            var PID = SDL.SDL_JoystickGetDeviceProduct(deviceIndex);
            if (VID != G29Const.VendorId)
            {
                return false;
            }

            switch (PID)
            {
                case G29Const.ProductIdPS3:
                    _driverMode = G29ModeEnum.PS3;
                    Logger.Info($"摇杆({deviceIndex}):G29模式:PS3");
                    return true;
                case G29Const.ProductIdPS4:
                    _driverMode = G29ModeEnum.PS4;
                    Logger.Info($"摇杆({deviceIndex}):G29模式:PS4:该模式功能不全，请切换到PS3");
                    return true;
                default:
                    return false;
            }
        }

        private void OpenG29(int deviceIndex)
        {
            //0.是否满足G29的打开条件
            if (!IsLogitechG29(deviceIndex))
            {
                return;
            }

            //1.启动摇杆
            _g29Ptr = SDL.SDL_JoystickOpen(deviceIndex);
            if (_g29Ptr == IntPtr.Zero)
            {
                Logger.Trace($"摇杆({deviceIndex}):设备打开失败");
                return;
            }

            var gameControllerName = SDL.SDL_JoystickName(_g29Ptr);
            Logger.Trace($"摇杆({deviceIndex}):{gameControllerName}:设备打开成功");

            //2.检查是否具备震动功能
            {
                // This SDL_HapticOpen result is only used for logging; the haptic handle kept for
                // later use is the one opened from the joystick below.
                var ptr = SDL.SDL_HapticOpen(deviceIndex);
                if (ptr == IntPtr.Zero)
                {
                    Logger.Trace($"摇杆({deviceIndex}):触觉打开失败");
                }

                var opened = SDL.SDL_HapticOpened(deviceIndex) != 0;
                Logger.Trace($"摇杆({deviceIndex}):获取触觉状态:{(opened ? "打开" : "关闭")}");
            }

            //3.搜索是否存在力反馈和触觉震动
            _g29HapticPtr = SDL.SDL_HapticOpenFromJoystick(_g29Ptr);
            // Without haptics the wheel stays open as a plain joystick, and only the autocenter
            // setup is skipped.
            if (_g29HapticPtr == IntPtr.Zero)
            {
                Logger.Trace($"摇杆({deviceIndex}):从G29打开触觉失败");
                return;
            }

            Logger.Trace($"摇杆({deviceIndex}):从G29打开触觉成功");

            //4.设置中心阻尼
            SDL.SDL_HapticSetAutocenter(_g29HapticPtr, 40);
        }

        /// <summary>
        /// Closes the haptic handle before the joystick it was opened from. Each handle is zeroed
        /// after closing, so a repeated call from quit, remove or disable does nothing.
        /// </summary>
        private void CloseG29()
        {
            //1.关闭触觉反馈
            if (_g29HapticPtr != IntPtr.Zero)
            {
                SDL.SDL_HapticClose(_g29HapticPtr);
                _g29HapticPtr = IntPtr.Zero;
            }

            //2.关闭摇杆
            if (_g29Ptr != IntPtr.Zero)
            {
                SDL.SDL_JoystickClose(_g29Ptr);
                _g29Ptr = IntPtr.Zero;
            }
        }

        #endregion
    }
}
