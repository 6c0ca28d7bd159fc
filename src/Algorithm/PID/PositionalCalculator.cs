/*
 * Positional PID: each call returns the full output, using the current error, the sum of the
 * latest 20 errors as the integral, and the change from the previous error. Init must run before
 * Calculate or Reset, because Init creates the queue.
 */
using System.Collections.Generic;
using System.Linq;

namespace Norvilin.Robobase.Component.Algorithm.PID
{
    public class PositionalCalculator : IPidCalculator
    {
        private const int WindowSize = 20;
        private float _previousError;
        private Queue<float> _sumErrorQueue;

        #region IPidCalculator Members

        public void Init()
        {
            _sumErrorQueue = new Queue<float>(WindowSize);
        }

        public void Reset()
        {
            _sumErrorQueue.Clear();
            _previousError = 0;
        }

        public float Calculate(PidParam pidParam, float error)
        {
            // Dropping the oldest error first keeps the window at 20 entries, so the integral
            // stays bounded.
            if (_sumErrorQueue.Count >= WindowSize)
            {
                _sumErrorQueue.Dequeue();
            }

            _sumErrorQueue.Enqueue(error);
            var i = _sumErrorQueue.Sum();
            var d = error - _previousError;
            var output = pidParam.Kp * error + pidParam.Ki * i + pidParam.Kd * d;
            _previousError = error;
            return output;
        }

        #endregion
    }
}
