using System;
using System.Runtime.InteropServices;

namespace Norvilin.Robobase.Component.Communication
{
    /// <summary>
    /// Here MsgType and Length replace the padding bytes used in CanFrame.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    [Serializable]
    public struct MacCanFrame
    {
        /// <summary> CAN帧ID 11位有效 </summary>
        public uint CanId;

        /// <summary> 消息类型 </summary>
        public byte MsgType;

        /// <summary> 数据帧的数据长度，0~8 </summary>
        public byte Length;

        /// <summary>
        /// The array needs exactly 8 elements to marshal.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] Data;
    }

}
