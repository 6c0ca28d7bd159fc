namespace Norvilin.Robobase.Component.Algorithm.PID
{
    /// <summary>
    /// Stateful PID; Reset clears the accumulated state between runs.
    /// </summary>
    public interface IPidCalculator
    {
        void Init();

        /// <summary>
        /// 计算PID
        /// </summary>
        /// <param name="pidParam">PID参数</param>
        /// <param name="error">误差</param>
        /// <returns>输出量</returns>
        float Calculate(PidParam pidParam, float error);

        void Reset();
    }
}
