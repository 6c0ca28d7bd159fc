namespace Norvilin.Robobase.Component.Driver.DataType
{

    /// <summary>
    /// 器件种类 小于等于 100 警告码 大于100 小于等于 200 标识1号错误码 大于200 小于等于 300 标识2号错误码 依次类推
    /// </summary>
    public enum DriverType
    {
        /// <summary>
        /// Values fit the bands in the summary above: 10 to 19 chassis, 20s RTK, 30s lidar, 40s
        /// pan-tilt, 50s steering wheels.
        /// </summary>
        Chassis = 10,       //底盘
        Rtk = 20,           //RTK
        FLidar = 30,        //前雷达
        RLidar = 31,        // 左雷达
        Pantil = 40,        //云台
        Mk12 = 50,          //方向盘
        G29 = 51            //方向盘
    }

    /// <summary>
    /// Each device block starts on a multiple of 100 and later members count up by one, so 101 is
    /// the CRC error and 301 is the emergency stop.
    /// </summary>
    public enum DriverErrorCode
    {
        SerialConnectError = 100,  //串口连接错误
        ByteStreamDecodeCrcError,    //字节流解析器CRC错误
        ByteStreamDecodeBufferOverflow,     //字节流解析器缓冲区溢出

        LidarConnectError = 200,  //雷达连接错误
        LidarValidError, //雷达无效数据

        ChassisConnectError = 300,  //底盘连接错误
        ChassisEmergency,       //底盘急停状态
        ChassisLeftEncoderError,    //左电机编码器错误
        ChassisRightEncoderError,   //右电机编码器错误
        ChassisTcuEncoderError, //TCU编码器错误
        
        RtkNotReceiveGpgga = 400,    //Rtk未接收到GPGGA信息
        RtkNotReceiveGnths,  //Rtk未接收到GNTHS信息
        RtkServerConnectError,   //TCP服务器连接失败  
        RtkNotFix,  //Rtk定位不合法（定位模式为非FIX RTK定位状态为1定位 4基站 5浮点解）
        
        PantilConnectError = 500,   //云台连接错误
        PantilCameraNoHeader,
        PantilCameraErrorCmd,       //云台响应错误命令
        PantilCameraErrorLength,    //云台数据长度错误
        PantilCameraErrorCrc, //云台数据效验失败
            
        Mk12ControlRelease = 600, //松开控制
        
        G29ControlRelease  = 700, //松开控制
        /// <summary>
        /// This block starts at 801 rather than 800, so no member takes 800.
        /// </summary>
        UdpCombinerCrcError = 801, //数据CRC校验错误
        UdpCombinerTimeoutError , // 数据交互超时
        CartsControllerTimeout = 901, // 数据交互超时
        CartsControllerDeviceFailed , // 板卡故障
        CartsControllerInvalidValue , // 响应值不正确
        /// <summary>
        /// Sits on its own at 1000, after the 900 block.
        /// </summary>
        SomeError = 1000, 
    }
}
