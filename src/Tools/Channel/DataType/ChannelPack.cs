/*
 * Pairs a port name with an untyped payload object. Both are plain settable properties with no
 * checks, so either may be null and Data may hold any type.
 */
#region

using System;

#endregion

namespace Norvilin.Robobase.Component.Tools.Channel.DataType
{
    /// <summary>
    /// 通道组合
    /// </summary>
    [Serializable]
    public class ChannelPack
    {
        
        /// <summary>
        /// 端口名
        /// </summary>
        public string PortName
        {
            get; 
            set;
        }

        /// <summary>
        /// 数据
        /// </summary>
        public Object Data
        {
            get; 
            set;
        }
        
    }
}
