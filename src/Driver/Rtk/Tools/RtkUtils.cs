/*
 * Holds two helpers. GetNMEAType checks an NMEA sentence's XOR checksum and returns its type word.
 * SetSystemTime sets the operating-system clock from a DateTime, as whole seconds since the Unix
 * epoch.
 */
using System;

namespace Norvilin.Robobase.Component.Driver.Rtk.Tools
{
    public static class RtkUtils
    {
        /// <summary>
        /// 获取NMEA消息类型，如果消息不完整或者非法则返回null
        /// </summary>
        /// <returns></returns>
        public static string GetNMEAType(string sentence)
        {
             if(string.IsNullOrWhiteSpace(sentence)||sentence[0]!='$' || sentence.IndexOf('*')<0)//判断语句的初步完整性
                    return null;
                // Splitting at every "*" leaves the sentence body in element 0 and the checksum
                // text at the start of element 1.
                var splitedStrs= sentence.Split('*');
            int expectedCheckSum = 0;
            // Starting at index 1 leaves the "$" out of the XOR.
            for (int i = 1; i < splitedStrs[0].Length; i++) //从第1位开始进行异或运算直到‘*’
            {
                expectedCheckSum ^= splitedStrs[0][i];
            }
            // Hex case does not matter. Text after the two checksum digits, such as "\r", is
            // ignored.
            if (splitedStrs[1].Length < 2 || expectedCheckSum.ToString("X2") != splitedStrs[1].Substring(0,2).ToUpper())//判断语句的完整性
                     return null;
            // Example: "$GPGGA,...*hh" returns "GPGGA". A valid sentence with no comma gives
            // IndexOf -1, and Substring then throws ArgumentOutOfRangeException.
            return splitedStrs[0].Substring(1, splitedStrs[0].IndexOf(',') -1);
        }



        /// <summary>
        /// 修改系统时间
        /// </summary>
        /// <param name="dateTime"></param>
        public static void SetSystemTime( DateTime dateTime)
        {
            // DateTime subtraction ignores Kind, so dateTime must already be UTC. The fractional
            // part of the seconds is truncated.
            long seconds = (long)(dateTime - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            Mono.Unix.Native.Syscall.stime(ref seconds);
        }
    }
}
