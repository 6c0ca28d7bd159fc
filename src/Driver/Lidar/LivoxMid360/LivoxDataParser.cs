/*
 * Fills a struct from the first Marshal.SizeOf(T) bytes by copying them to unmanaged memory; extra
 * bytes are ignored, too few throw ArgumentException, and the memory is freed even if marshalling
 * fails.
 */
using System;
using System.Runtime.InteropServices;

namespace Norvilin.Robobase.Component.Driver.Lidar.LivoxMid360;

public static class LivoxDataParser
{
    public static T ByteArrayToStruct<T>(byte[] data) where T : struct
    {
        int size = Marshal.SizeOf(typeof(T));
        if (data.Length < size)
        {
            throw new ArgumentException("数据长度不足，无法解析。");
        }

        IntPtr ptr = Marshal.AllocHGlobal(size);
        try
        {
            Marshal.Copy(data, 0, ptr, size);
            return Marshal.PtrToStructure<T>(ptr);
        }
        finally
        {
            Marshal.FreeHGlobal(ptr);
        }
    }
}
