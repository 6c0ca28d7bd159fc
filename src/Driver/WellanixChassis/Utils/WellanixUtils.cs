/*
 * Computes and checks the one-byte XOR checksum carried in the last byte of the DataType structs'
 * 8-byte CAN payloads.
 */
using Norvilin.Robobase.Component.Driver.WellanixChassis.DataType;

namespace Norvilin.Robobase.Component.Driver.WellanixChassis.Utils
{
    public static class WellanixUtils
    {
        /// <summary>
        /// 计算并返回底盘specCAN数据的校验和。
        /// 由于使用了异或算法，返回结果只占一个字节。
        /// </summary>
        /// <param name="bytes">电机规范CAN数据</param>
        /// <returns>校验和</returns>
        public static byte CalculateXorChecksum(byte[] bytes)
        {
            byte checksum = 0x00;
            // The loop skips the last element, so its current value never affects the result. An
            // empty array gives 0.
            for (int i = 0; i < bytes.Length - 1; i++)
            {
                checksum ^= bytes[i];
            }
            return checksum;
        }

        /// <summary>
        /// 验证底盘specCAN数据校验和。
        /// </summary>
        /// <param name="bytes">电机规范CAN数据</param>
        /// <returns>合法返回true，非法返回false</returns>
        public static bool ValidateChecksum(byte[] bytes)
        {
            // The checksum is compared with the last byte. An empty array throws here because
            // index -1 is read.
            return CalculateXorChecksum(bytes) == bytes[bytes.Length - 1];
        }
    }
}
