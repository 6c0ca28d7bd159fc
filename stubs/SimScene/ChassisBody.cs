// Stand-in of the simulation scene that the chassis simulators were made for (it feeds their
// "motion feedback" inputs): the simulated chassis body. It takes the motion the simulator commands
// and reports, every IntervalMs, the motion the body makes, which here is the last command (zero
// motion before the first one and after an emergency stop signal).
using Norvilin.Robobase;

namespace SimScene
{
    [Serializable]
    public class ChassisBody<T> : BaseComponent where T : new()
    {
        public InputPort<Stamp<T>> InputMotionCtrl = new InputPort<Stamp<T>>();
        public InputPort<Stamp<bool>> InputEmergencySignal = new InputPort<Stamp<bool>>();
        public OutputPort<Stamp<T>> OutputMotionFeedback = new OutputPort<Stamp<T>>();

        private T _motion;
        private int _intervalMs;
        private Task _tick;

        public ChassisBody()
        {
            Constraints.Add(new Constraint
            {
                PropertyName = "IntervalMs",
                PropertyType = typeof(int),
                Required = true
            });
        }

        protected override void OnEnable()
        {
            _intervalMs = (int)GetProperty("IntervalMs");
            _motion = new T();
            _tick = null;
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            _tick ??= Task.Delay(_intervalMs, token);
            var command = InputMotionCtrl.WaitToReadAsync(token);
            var emergency = InputEmergencySignal.WaitToReadAsync(token);
            var ready = await Task.WhenAny(command, emergency, _tick);
            if (ready == command)
            {
                _motion = (await InputMotionCtrl.ReadAsync(token)).Data;
                return;
            }
            if (ready == emergency)
            {
                if ((await InputEmergencySignal.ReadAsync(token)).Data) _motion = new T();
                return;
            }
            await _tick;
            _tick = null;
            await OutputMotionFeedback.WriteAsync(StampFactory.Make(_motion), token);
        }
    }
}
