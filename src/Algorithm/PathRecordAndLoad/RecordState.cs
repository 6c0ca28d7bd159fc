/*
 * Three recording states, Idle, Recording and Suspend, numbered 0 to 2.
 */
namespace Norvilin.Robobase.Component.Algorithm.PathRecordAndLoad
{
    public enum RecordState
    {
        Idle = 0,

        Recording = 1,

        Suspend = 2
    }
}
