namespace Norvilin.Robobase.Component.Driver.PantilCamera
{
    /// <summary>
    /// 云台工作模式
    /// </summary>
    public enum PantilMode
    {
        /// <summary>
        /// 锁定模式
        /// </summary>
        Lock = 0,
        /// <summary>
        /// 云台航向随底盘航向变化的跟随模式
        /// </summary>
        HeadingFollow,
        /// <summary>
        /// 云台航向、俯仰关节角均随底盘对应值变化的跟随模式
        /// </summary>
        HeadingPitchFollow,
        /// <summary>
        /// 云台所有关节均随底盘对应值变化的全跟随模式
        /// </summary>
        FullFollow
    }

    /// <summary>
    /// 云台控制协议
    /// </summary>
    public enum PantilCameraCommand
    {
        /// <summary>
        /// 查询相机版本信息
        /// </summary>
        QueryCameraVersion = 0,
        /// <summary>
        /// 查询云台控制协议版本信息
        /// </summary>
        QueryProtocolVersion,
        /// <summary>
        /// 查询云台控制模式
        /// </summary>
        QueryPantilMode,
        /// <summary>
        /// 查询云台角度信息
        /// </summary>
        QueryPantilAngle
    }

    /// <summary>
    /// 云台控制异常类型
    /// </summary>
    public enum PantilCameraErrorType
    {
        /// <summary>
        /// 正常
        /// </summary>
        Success = 0,
        /// <summary>
        /// 无帧头错误
        /// </summary>
        NoHeader,
        /// <summary>
        /// 错误命令
        /// </summary>
        WrongCommand,
        /// <summary>
        /// 错误长度
        /// </summary>
        ErrorLength,
        /// <summary>
        /// CRC效验失败
        /// </summary>
        CrcError
    }

    /// <summary>
    /// Carries only the error type; a default instance has ErrorTypeCode Success, because that
    /// member is 0.
    /// </summary>
    public struct PantilErrorInfo : ICameraInfo
    {
        /// <summary>
        /// NoHeader through CrcError are 1 to 4 here. They match the order of the pan-tilt codes
        /// 501 to 504 in DriverErrorCode, but the numeric values differ, so mapping between them
        /// needs an offset.
        /// </summary>
        public PantilCameraErrorType ErrorTypeCode;


    }
}
