/*
 * Maps CAN bus rates from 1M down to 5K to fixed 16-bit codes, which are the enum values
 * themselves.
 */
namespace Norvilin.Robobase.Component.Communication
{
    /// <summary>
    /// CAN波特率
    /// </summary>
    public enum CanBaudeRate
    {
        Baud1M = 0x0014,
        Baud800K = 0x0016,
        Baud500K = 0x001c,
        Baud250K = 0x011c,
        Baud125K = 0x031c,
        Baud100K = 0x432f,
        Baud50K = 0x472f,
        Baud20K = 0x532f,
        Baud10K = 0x672f,
        Baud5K = 0x7f7f
    }
}
