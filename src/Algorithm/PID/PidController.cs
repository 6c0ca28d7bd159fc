/*
 * Keeps a running output that is clamped to plus or minus maxOutput and built from the per-step
 * values of an IPidCalculator. The constructor initialises the calculator, so it is ready before
 * any Calculate call. The two accumulating overloads add each step to the stored sum, while
 * AbsCalculate replaces the sum with the step value.
 */
using System;

namespace Norvilin.Robobase.Component.Algorithm.PID
{
    public class PidController
    {
        private readonly IPidCalculator _calculator;
        private readonly float _maxOutput;
        private PidParam _pidParam;
        private float _sumOutput;

        public PidController(PidParam pidParam, float maxOutput, IPidCalculator calculator)
        {
            _calculator = calculator;
            _maxOutput = maxOutput;
            _pidParam = pidParam;
            _calculator.Init();
        }

        /// <summary>
        /// Every write is clamped; e.g. with maxOutput 10, a sum of 9 plus a step of 3 stores 10,
        /// not 12.
        /// </summary>
        private float SumOutput
        {
            get { return _sumOutput; }
            set
            {
                if (value > _maxOutput)
                    _sumOutput = _maxOutput;
                else if (value < -_maxOutput)
                    _sumOutput = -_maxOutput;
                else
                    _sumOutput = value;
            }
        }

        public float Calculate(float target, float current)
        {
            // A zero target with the measurement within 0.01 of zero resets the calculator's error
            // history and returns 0.
            if (target == 0 && Math.Abs(current) < 0.01)
            {
                Reset();
                return 0;
            }

            var newOutput = _calculator.Calculate(_pidParam, target - current);
            SumOutput += newOutput;
            return SumOutput;
        }

        public float Calculate(float error)
        {
            var newOutput = _calculator.Calculate(_pidParam, error);
            SumOutput += newOutput;
            return SumOutput;
        }

        public float AbsCalculate(float error)
        {
            var newOutput = _calculator.Calculate(_pidParam, error);
            SumOutput = newOutput;
            return SumOutput;
        }

        public void UpdateParam(PidParam param)
        {
            _pidParam = param;
        }

        public void UpdateKp(float kp)
        {
            // PidParam is a struct, so these edits change only this controller's own copy of the
            // gains.
            _pidParam.Kp = kp;
        }

        public void UpdateKi(float ki)
        {
            _pidParam.Ki = ki;
        }

        public void UpdateKd(float kd)
        {
            _pidParam.Kd = kd;
        }

        public void Reset()
        {
            _calculator.Reset();
        }
    }
}
