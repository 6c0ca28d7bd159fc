/*
 * Emits an empty Trigger stamp every IntervalMs milliseconds from a System.Timers.Timer that
 * OnEnable starts and OnDisable stops and disposes.
 */
using System;
using System.Timers;
using Timer = System.Timers.Timer;

namespace Norvilin.Robobase.Component.Tools.TimeComponent
{
    [Serializable]
    public class TimerTrigger : BaseComponent
    {
        /// <summary>
        /// OnEnable replaces this default of 50 with IntervalMs before it creates the timer.
        /// </summary>
        private int _intervalMs = 50;

        private Timer _timer;
        public OutputPort<Stamp<Trigger>> OutputTrigger = new OutputPort<Stamp<Trigger>>();

        public TimerTrigger()
        {
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Required,
                PropertyName = "IntervalMs",
                PropertyType = typeof(int),
                Required = true
            });
        }

        protected override void OnEnable()
        {
            _intervalMs = (int) GetProperty("IntervalMs");
            _timer = new Timer(_intervalMs);
            // Elapsed runs on a thread-pool thread and the write is not awaited, so ticks do not
            // wait for earlier writes to finish.
            _timer.Elapsed += (sender, args) =>
            {
                OutputTrigger.WriteAsync(StampFactory.Make(new Trigger()), _globalTokenSource.Token);
            };
            _timer.Start();
        }

        protected override void OnDisable()
        {
            try
            {
                _timer.Stop();
                _timer.Dispose();
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                throw;
            }
        }

        /// <summary>
        /// Returns the live timer, which is null before OnEnable has run.
        /// </summary>
        public Timer GetTimer()
        {
            return _timer;
        }
    }
}
