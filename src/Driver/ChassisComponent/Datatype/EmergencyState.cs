namespace Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype
{
    /// <summary>
    /// 急停状态
    /// </summary>
    public enum EmergencyState
    {
        /// <summary> 释放急停 </summary>
        Release = 0,

        /// <summary> 急停 </summary>
        Stop = 1,
    }
}
