using System;
using System.Runtime.InteropServices;

namespace Norvilin.Robobase.Component.Communication
{
    /// <summary>
    /// Sequential layout for marshalling: a 4-byte id, 4 single bytes, then an inline 8-byte array.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    [Serializable]
    public struct CanFrame
    {
        /// <summary> CAN帧ID 11位有效 </summary>
        public uint CanId;

        /// <summary> 数据帧的数据长度，0~8 </summary>
        public byte Length;

        /// <summary> 预留空间，用于补齐4字节边距 </summary>
        public byte Reserved1;

        /// <summary> 预留空间1，用于补齐4字节边距 </summary>
        public byte Reserved2;

        /// <summary> 预留空间2，用于补齐4字节边距 </summary>
        public byte Reserved3;

        /// <summary>
        /// Data must have exactly 8 elements when marshalled; Length tells how many are used.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] Data;
    }

}
