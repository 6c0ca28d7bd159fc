/*
 * Bridges a component's input and output ports to a CAN bus, using a raw SocketCAN socket on Linux
 * and a native CAN library on macOS. OnEnable opens the device chosen by the Device property and
 * reports the result on OutputConnected. On success it also starts a background read loop that
 * stamps each received frame onto Output until the global token is cancelled. Each ExecuteAsync
 * call waits for one frame on Input and writes it to the bus. The unmanaged buffers, socket
 * descriptor and success flag are shared between these paths, and OnDisable releases the device.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Norvilin.Robobase.Component.Communication.Can
{
    /// <summary>
    /// 支持Linux, Mac的SocketCan组件
    /// </summary>
    [Serializable]
    public class CanDriver : BaseComponent
    {
        /// <summary>
        /// Every Linux call below binds to this C library, and SetLastError lets
        /// Marshal.GetLastWin32Error return the error code left by a failed call.
        /// </summary>
        const string linuxDll = "libc.so.6";

        // ioctl commands
        private const int F_GETFL = 3;
        /// <summary>
        /// fcntl command codes and the flag that SetNonBlocking uses to add non-blocking mode to
        /// the socket's existing flags.
        /// </summary>
        private const int F_SETFL = 4;
        private const int O_NONBLOCK = 0x0800;

        // constants for SocketCAN protocol
        const int SOCK_RAW = 3;
        /// <summary>
        /// Address family, socket type and protocol passed to socket() to open a raw CAN socket.
        /// </summary>
        const int AF_CAN = 29;
        const int CAN_RAW = 1;

        // function declarations

        [DllImport(linuxDll, SetLastError = true)]
        private static extern int socket(int domain, int type, int protocol);

        [DllImport(linuxDll, SetLastError = true)]
        private static extern int bind(int socket, ref SockAddrCan addr, int addrlen);

        [DllImport(linuxDll, SetLastError = true)]
        private static extern int write(int fd, IntPtr buffer, int count);

        [DllImport(linuxDll, SetLastError = true)]
        private static extern int read(int fd, IntPtr buffer, int count);

        [DllImport(linuxDll, SetLastError = true)]
        private static extern int close(int fd);

        [DllImport(linuxDll, SetLastError = true)]
        private static extern int if_nametoindex(string ifname);

        [DllImport(linuxDll, SetLastError = true)]
        private static extern int fcntl(int fd, int cmd, int arg);

        /// <summary>
        /// Minimal socket address for bind: the CAN address family and the index of the interface
        /// to bind to.
        /// </summary>
        private struct SockAddrCan
        {
            public int CanFamily;
            public int CanIfIndex;
        }

        // 无论接收帧之前收发多帧，仅创建1帧大小的缓冲区
        int socketFd;
        /// <summary>
        /// Unmanaged buffers, each sized for one frame, are allocated by the init method for the
        /// current platform and reused for every write or read; on Linux, OnDisable frees them.
        /// </summary>
        IntPtr sendBuffer;
        IntPtr receiveBuffer;

        /// <summary>
        /// Linux版本,在指针情况下发送和接受数据
        /// </summary>
        // ps：所有调用到的Linux服务程序必须从LibC库中获取首个字符为小写的名字
        public InputPort<Stamp<CanFrame>> Input = new InputPort<Stamp<CanFrame>>();

        /// <summary>
        /// Receives every frame that the background read loop takes from the bus.
        /// </summary>
        public OutputPort<Stamp<CanFrame>> Output = new OutputPort<Stamp<CanFrame>>();

        /// <summary>
        /// Carries one value per enable: true only when the device was opened and the read loop
        /// started.
        /// </summary>
        public OutputPort<Stamp<bool>> OutputConnected = new OutputPort<Stamp<bool>>();

        #region Mac Interface
        const string macDll = "libPCBUSB.0.12.2.dylib";

        /// <summary>
        /// Channel identifiers for the macOS library; InitMacDevice selects one of them from Device
        /// 0, 1 or 2.
        /// </summary>
        public const uint PCAN_USBBUS1 = 0x51;
        public const uint PCAN_USBBUS2 = 0x52;
        public const uint PCAN_USBBUS3 = 0x53;

        public const uint PCAN_ERROR_OK = 0x00000;
        public const uint PCAN_ERROR_BUSLIGHT = 0x00004;

        public const byte PCAN_MESSAGE_STANDARD = 0x00;
        public const byte PCAN_MESSAGE_EXTENDED = 0x02;

        public const byte PCAN_MESSAGE_ECHO = 0x20;
        public const byte PCAN_MESSAGE_LOOPBACK = 0x20;

        /// <summary>
        /// Read status meaning the receive queue is empty; on it the read loop waits 5 ms instead
        /// of logging an error.
        /// </summary>
        public const uint PCAN_ERROR_QRCVEMPTY = 0x20;

        /// <summary>
        /// Taken from the required BaudRate property and passed to the library as a numeric code.
        /// </summary>
        private CanBaudeRate _canBaudeRate;
        /// <summary>
        /// 使用不同的CAN设备端口 枚举类型
        /// </summary>
        private uint PCAN_CHANNEL;
        /// <summary>
        /// 29.4.23549.1 黑色
        /// 29.4.23549.2 黑色
        /// 29.23808.1  白色
        /// </summary>
        private const int defaultCanDevice = 0;

        [DllImport(macDll)]
        public static extern uint CAN_Initialize(uint channel, uint baudrate, uint hwType, uint ioPort, UInt16 interrupt);

        [DllImport(macDll)]
        public static extern uint CAN_Uninitialize(uint channel);

        [DllImport(macDll)]
        public static extern uint CAN_Write(uint channel, IntPtr message);

        [DllImport(macDll)]
        public static extern uint CAN_Read(uint channel, out MacCanFrame message, IntPtr timestamp);
        #endregion

        bool isLinux, isMac; //用来表示linux、和mac环境，linux下使用socket，mac下使用上述库开发的函数。
        bool isLoop; // mac下使用的loopback的环回开关，true代表本机和外设进行数据通讯都要监听receive线程，false为本机与外设通讯只接收外设的数据

        /// <summary>
        /// Device number from the Device property, default 0; on Linux it names interface
        /// can&lt;N&gt;, and on macOS it picks the channel.
        /// </summary>
        int canDevice = defaultCanDevice;
        /// <summary>
        /// Gates both the write path and the teardown in OnDisable, so nothing is written or closed
        /// unless the device was opened successfully.
        /// </summary>
        bool _initSuccess = false;

        public CanDriver() : base()
        {
            // The platform is detected once, at construction; the BaudRate constraint is
            // registered, and required, only on macOS.
            isLinux = RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
            isMac = RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
            // 参数列表
            Constraints.Add(new Constraint() { Type = ConstraintType.Property, PropertyName = "Device", PropertyType = typeof(int), Required = false });
            Constraints.Add(new Constraint() { Type = ConstraintType.Property, PropertyName = "Loop", PropertyType = typeof(bool), Required = false });
            if (isMac)
            {
                Constraints.Add(new Constraint() { Type = ConstraintType.Property, PropertyName = "BaudRate", PropertyType = typeof(CanBaudeRate), Required = true });
            }
        }

        protected override void OnEnable()
        {
            if (!isLinux && !isMac)
            {
                throw new Exception("SocketCan component only supports Linux or Mac.");
            }

            canDevice = 0; // 默认为0
            // Device is optional; when the property is absent, the first device, 0, is used.
            if (GetProperty("Device") != null)
            {
                canDevice = (int)GetProperty("Device");
            }
            if (isLinux)
            {
                _initSuccess = InitLinuxDevice();
            }
            else if (isMac)
            {
                _initSuccess = InitMacDevice();
            }
            // The result is published even on failure, so listeners can tell that the device is
            // unavailable.
            OutputConnected.WriteAsync(StampFactory.Make(_initSuccess), _globalTokenSource.Token);
        }

        public override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            if (isLinux)
            {
                await ExecuteLinuxAsync(cancellationToken);
            }
            else if (isMac)
            {
                await ExecuteMacAsync(cancellationToken);
            }
        }

        protected override void OnDisable()
        {
            if (isLinux)
            {
                // On Linux the buffers are freed whether or not initialization succeeded, because
                // InitLinuxDevice allocates them before any step that can fail.
                Marshal.FreeHGlobal(sendBuffer);
                Marshal.FreeHGlobal(receiveBuffer);
                if (_initSuccess)
                    close(socketFd);
            }
            if (isMac)
            {
                if (_initSuccess)
                    CAN_Uninitialize(PCAN_CHANNEL);
            }
        }

        private static void SetNonBlocking(int socketFd)
        {
            // The current flags are read first so that adding O_NONBLOCK keeps any flags already
            // set; either failure throws with the error code.
            int flags = fcntl(socketFd, F_GETFL, 0);
            if (flags < 0)
            {
                throw new Exception($"获取文件描述符标志失败: {Marshal.GetLastWin32Error()}");
            }

            if (fcntl(socketFd, F_SETFL, flags | O_NONBLOCK) < 0)
            {
                throw new Exception($"设置非阻塞模式失败: {Marshal.GetLastWin32Error()}");
            }
        }

        bool InitLinuxDevice()
        {
            // 分配数据接收和发送缓冲区
            sendBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CanFrame)));
            receiveBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CanFrame)));
            // The interface name is built from the device number, so Device 1 gives can1; an index
            // of 0 means no such interface was found.
            int ifIndex = if_nametoindex($"can{canDevice}");
            if (ifIndex == 0)
            {
                Logger.Error("Failed to get can interface index.");
                return false;
            }
            // 创建socket
            socketFd = socket(AF_CAN, SOCK_RAW, CAN_RAW);
            if (socketFd < 0)
            {
                Logger.Error("Failed to create socket can.");
                return false;
            }
            SockAddrCan addr = new SockAddrCan()
            {
                CanFamily = AF_CAN,
                CanIfIndex = ifIndex
            };
            if (bind(socketFd, ref addr, Marshal.SizeOf(addr)) < 0)
            {
                Logger.Error("Error binding socket can");
                return false;
            }
            // Non-blocking mode lets the read loop poll and notice cancellation instead of waiting
            // inside read().
            SetNonBlocking(socketFd);
            // The read loop is started without being awaited and runs until the global token is
            // cancelled or a read fails.
            LinuxReadAsync(_globalTokenSource.Token);
            return true;
        }

        async Task ExecuteLinuxAsync(CancellationToken cancellationToken)
        {
            int frameSize = Marshal.SizeOf(typeof(CanFrame));
            // 读取数据并发送
            var stampedMessage = await Input.ReadAsync(cancellationToken);
            if (!_initSuccess)
            {
                return;
            }
            var message = stampedMessage;
            if (message != null)
            {
                // Sets bit 31, the SocketCAN extended-frame flag, so every frame is sent with a
                // 29-bit identifier.
                message.Data.CanId |= 0x80000000U;
                Marshal.StructureToPtr(message.Data, sendBuffer, false);
                // The whole frame structure is written in one call; a failed write is logged, and
                // the frame is not retried.
                if (write(socketFd, sendBuffer, frameSize) < 0)
                {
                    Logger.Error("Error writing to socket can");
                }
            }
        }

        Task<CanFrame> LinuxReadAsync(CancellationToken cancellationToken)
        {
            return Task.Run(async () =>
             {
                 Stopwatch sp = new Stopwatch();
                 CanFrame canFrame = new CanFrame();
                 // 读取数据循环
                 int frameSize = Marshal.SizeOf(typeof(CanFrame));
                 while (!cancellationToken.IsCancellationRequested)
                 {
                     int r = read(socketFd, receiveBuffer, frameSize);
                     if (r > 0)
                     {
                         canFrame = (CanFrame)Marshal.PtrToStructure(receiveBuffer, typeof(CanFrame));
                         // Clears bit 31, the extended-frame flag, so identifiers on Output have
                         // the same form as those given on Input.
                         canFrame.CanId &= 0x7fffffff;
                         await Output.WriteAsync(StampFactory.Make(canFrame), cancellationToken);
                     }
                     else
                     {
                         int errorCode = Marshal.GetLastWin32Error();
                         // A zero-byte read or error code 11 is treated as "no frame yet": the
                         // loop waits 5 ms and polls again, while any other error ends the loop.
                         if (r == 0 || errorCode == 11)
                         {
                             await Task.Delay(5, cancellationToken);
                             continue;
                         }
                         Logger.Error("Error reading from socket can");
                         // On failure the task returns a frame with CanId 0; otherwise it returns
                         // the last frame read.
                         canFrame.CanId = 0x00;
                         break;
                     }
                 }
                 return canFrame;
             }, cancellationToken);
        }
        /// <summary>
        /// Mac下参数检查：
        ///     使用的can设备端口 uint  枚举类型
        ///     can网络的波特率 uint
        ///     loop开关 bool
        /// </summary>
        bool InitMacDevice()
        {
            // 分配数据接收和发送缓冲区
            sendBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(MacCanFrame)));
            receiveBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(MacCanFrame)));

            // Loop is optional and defaults to false; BaudRate has no fallback and is cast
            // directly, relying on its required constraint.
            if (GetProperty("Loop") != null)
                isLoop = (bool)GetProperty("Loop");
            _canBaudeRate = (CanBaudeRate)GetProperty("BaudRate");

            // Device numbers other than 0, 1 and 2 fall back to the first channel.
            PCAN_CHANNEL = PCAN_USBBUS1; // 如果用默认搜索到的第一个canDevice，只需要对其他情况输入数字枚举
            if (canDevice == 0) { PCAN_CHANNEL = PCAN_USBBUS1; }
            else if (canDevice == 1) { PCAN_CHANNEL = PCAN_USBBUS2; }
            else if (canDevice == 2) { PCAN_CHANNEL = PCAN_USBBUS3; }

            // The baud rate enum value is passed as the library's baud code, and the remaining
            // hardware arguments are 0; any status other than OK aborts initialization and is
            // logged in hex.
            uint readResult = CAN_Initialize(PCAN_CHANNEL, (uint)_canBaudeRate, 0, 0, 0);
            if (readResult != PCAN_ERROR_OK)
            {
                Logger.Error($"Can Initialze Failed 0x{readResult:X}");
                return false;
            }
            // As on Linux, the read loop starts only after a successful open and is not awaited.
            MacReadAsync(_globalTokenSource.Token);
            return true;
        }
        /// <summary>
        /// 部分出现对端还没有收到数据，二发端Write返回、Output输出的错误代码
        /// </summary>
        async Task ExecuteMacAsync(CancellationToken cancellationToken)
        {
            var message = await Input.ReadAsync(cancellationToken);
            if (!_initSuccess)
            {
                return;
            }
            if (message != null)
            {
                // Frames are always sent with the extended message type; the echo flag is added
                // when Loop is set.
                MacCanFrame canFrame = new MacCanFrame()
                {
                    CanId = message.Data.CanId,
                    MsgType = PCAN_MESSAGE_EXTENDED,
                    Length = message.Data.Length,
                    Data = message.Data.Data
                };
                if (isLoop)
                {
                    canFrame.MsgType = PCAN_MESSAGE_ECHO | PCAN_MESSAGE_EXTENDED;
                }
                Marshal.StructureToPtr(canFrame, sendBuffer, false);
                var sts = CAN_Write(PCAN_CHANNEL, sendBuffer);
                // A nonzero status is logged in hex, and the frame is dropped.
                if (sts != 0)
                {
                    Logger.Error($"Error writing to PCan errorcode:0x{sts:X}");
                }
            }
        }

        Task<CanFrame> MacReadAsync(CancellationToken cancellationToken)
        {
            return Task.Run(async () =>
             {
                 CanFrame canFrame = new CanFrame();
                 while (!cancellationToken.IsCancellationRequested)
                 {
                     // 从CAN缓冲区读取报文
                     uint readResult = CAN_Read(PCAN_CHANNEL, out MacCanFrame msg, IntPtr.Zero);
                     if (readResult == PCAN_ERROR_OK)
                     {
                         // Only identifier, length and data are copied across; the received
                         // message type is not passed on.
                         canFrame.CanId = msg.CanId;
                         canFrame.Length = msg.Length;
                         canFrame.Data = msg.Data;
                         await Output.WriteAsync(StampFactory.Make(canFrame), cancellationToken);
                     }
                     else if (readResult == PCAN_ERROR_QRCVEMPTY) // model:没有数据没接收到
                     {
                         await Task.Delay(5);
                     }
                     else
                     {
                         // Any other status is logged, and the loop polls again at once without
                         // waiting.
                         Logger.Error($"Can't read from can 0x{readResult:X}");
                     }
                 }
                 return canFrame;
             }, cancellationToken);
        }
    }
}
