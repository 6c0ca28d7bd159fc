/*
 * Incremental PID step: each call returns only the change in output, from the current error and
 * the two previous errors kept between calls, so the caller must add the results up.
 */
namespace Norvilin.Robobase.Component.Algorithm.PID
{
    public class IncrementalCalculator : IPidCalculator
    {
        private float _previousError;
        private float _secondPreviousError;

        #region IPidCalculator Members

        public void Init()
        {
            Reset();
        }

        public float Calculate(PidParam pidParam, float error)
        {
            var p = (error - _previousError);
            var i = error;
            // Second difference of the error; e.g. errors 1, 3, 4 (oldest first) give 4 - 6 + 1 =
            // -1.
            var d = (error - 2 * _previousError + _secondPreviousError);
            var output = pidParam.Kp * p + pidParam.Ki * i + pidParam.Kd * d;
            _secondPreviousError = _previousError;
            _previousError = error;
            return output;
        }

        public void Reset()
        {
            _secondPreviousError = 0;
            _previousError = 0;
        }

        #endregion
    }
}
