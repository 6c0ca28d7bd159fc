/*
 * Emits a fixed boolean a limited number of times. Each ExecuteAsync call writes triggerValue
 * while fewer than triggerNum signals have gone out, then waits delayMs. The constructor declares
 * all three properties as required, and OnEnable reads them, so they must be set before the
 * component is enabled.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Norvilin.Robobase.Component.Tools.Logical
{
    [Serializable]
    public class BoolTrigger : BaseComponent
    {
        private int _delayMs;
        private int _triggerNum;
        private bool _triggerValue;
        /// <summary>
        /// Counts the signals sent and is never reset here. With triggerNum 3 and delayMs 100,
        /// three signals go out about 100 ms apart, and after that the component only sleeps.
        /// </summary>
        private int _triggerCount;
        public OutputPort<Stamp<bool>> OutputSignal = new OutputPort<Stamp<bool>>();

        public BoolTrigger()
        {
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Required,
                PropertyName = "delayMs",
                PropertyType = typeof(int),
                Required = true
            });
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Required,
                PropertyName = "triggerNum",
                PropertyType = typeof(int),
                Required = true
            });
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Required,
                PropertyName = "triggerValue",
                PropertyType = typeof(bool),
                Required = true
            });
        }

        protected override void OnEnable()
        {
            // Each unboxing cast throws if the stored value is null or is not exactly that type.
            _delayMs = (int)GetProperty("delayMs");
            _triggerNum = (int)GetProperty("triggerNum");
            _triggerValue = (bool)GetProperty("triggerValue");
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            if (_triggerCount < _triggerNum)
            {
                await OutputSignal.WriteAsync(StampFactory.Make(_triggerValue), token);
                _triggerCount++;
            }

            // The delay runs whether or not a signal was sent, so calls stay paced after the limit
            // is reached.
            await Task.Delay(_delayMs, token);
        }
    }
}
