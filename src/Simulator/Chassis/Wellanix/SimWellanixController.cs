/*
 * Simulates a Wellanix chassis controller. Control commands become target motions through
 * WellanixFactory, and measured motions become CtrlFb feedback. Battery info is published as BmsFb
 * and BmsFlagFb on a 100 ms timer. Each ExecuteAsync call handles one event. The timer task is
 * kept in a field across calls, so other traffic does not restart it, and it is only recreated
 * after it has fired.
 */
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;
using Norvilin.Robobase.Geometry;
using System;
using System.Threading.Tasks;
using System.Threading;
using Norvilin.Robobase.Component.Driver.WellanixChassis.DataType;
using Norvilin.Robobase.Component.Driver.WellanixChassis.Utils;
using MathNet.Numerics.Statistics;
using System.IO.Ports;

namespace Norvilin.Robobase.Component.Simulator.Chassis.Wellanix
{
    [Serializable]
    public class SimWellanixController : BaseComponent
    {
        public InputPort<Stamp<CtrlCmd>> InputCtrlCmd = new InputPort<Stamp<CtrlCmd>>();
        public InputPort<Stamp<RobotDifferenceMotion>> InputMotionFeedBack = new InputPort<Stamp<RobotDifferenceMotion>>();
        public OutputPort<Stamp<RobotDifferenceMotion>> OutputTargetMotion = new OutputPort<Stamp<RobotDifferenceMotion>>();
        public OutputPort<Stamp<CtrlFb>> OutputCtrlFb = new OutputPort<Stamp<CtrlFb>>();
        public OutputPort<Stamp<BmsFb>> OutputBmsFb = new OutputPort<Stamp<BmsFb>>();
        public OutputPort<Stamp<BmsFlagFb>> OutputBmsFlagFb = new OutputPort<Stamp<BmsFlagFb>>();
        private RobotBatteryInfo _robotBatteryInfo;
        private Task _sendBateryTask;

        public SimWellanixController()
        {
            Constraints.Add(new Constraint()
            {
                Type = ConstraintType.Must,
                PropertyName = "BatteryInfo",
                PropertyType = typeof(RobotBatteryInfo),
                Required = true
            });
        }

        protected override void OnEnable()
        {
            // Read once on enable; every battery message is built from this object.
            _robotBatteryInfo = (RobotBatteryInfo)GetProperty("BatteryInfo");
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var recCtrlCmdTask = InputCtrlCmd.WaitToReadAsync(token);
            var recMotionTask = InputMotionFeedBack.WaitToReadAsync(token);
            if (_sendBateryTask == null)
            {
                // Cancelling the token also completes this delay, as a cancelled task, and WhenAny
                // returns it just like a timeout.
                _sendBateryTask = Task.Delay(100,token);
            }
            var completedTask = await Task.WhenAny(recCtrlCmdTask, recMotionTask, _sendBateryTask);
            if (completedTask == recCtrlCmdTask)
            {
                var ctrlCmd = (await InputCtrlCmd.ReadAsync(token)).Data;
                // The command is converted as a whole, with no speed limiting here, unlike the
                // difference VCU simulator.
                var diffMotion = WellanixFactory.ToRobotMotion(ctrlCmd);
                await OutputTargetMotion.WriteAsync(StampFactory.Make(diffMotion), token);
            }
            else if (completedTask == recMotionTask)
            {
                var motion = (await InputMotionFeedBack.ReadAsync(token)).Data;
                var ctrlFb = WellanixFactory.ToCtrlFb(motion);
             
                await OutputCtrlFb.WriteAsync(StampFactory.Make(ctrlFb), token);
            }
            else if (completedTask == _sendBateryTask)
            {
                // The field is cleared before sending, so the next call starts a new 100 ms delay.
                _sendBateryTask = null;
                var bmsFb = WellanixFactory.ToBmsFb(_robotBatteryInfo);
                var bmsFlagFb = WellanixFactory.ToBmsFlagFb(_robotBatteryInfo);
                // BmsFb is written before BmsFlagFb, and both are built from the same battery
                // info.
                await OutputBmsFb.WriteAsync(StampFactory.Make(bmsFb), token);
                await OutputBmsFlagFb.WriteAsync(StampFactory.Make(bmsFlagFb), token);
            }
        }
    }
}
