/*
 * Drives on a fixed steering command for a set time and reports whether the RTK heading rose,
 * which is used to tell left-handed from right-handed heading. A trigger on InputHandVerify
 * records a fresh start pose and starts a repeating delay. Each tick before the time limit resends
 * the turning command and rearms the delay. After the limit, a fresh end pose is compared with the
 * start pose and a bool is published. Run state is kept in fields across ExecuteAsync calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Algorithm.Localization
{
    [Serializable]
    public class RtkHandValidator : BaseComponent
    {
        public InputPort<Stamp<bool>> InputHandVerify = new InputPort<Stamp<bool>>();
        public InputPort<Stamp<Pose2D>> InputRtkPose2D = new InputPort<Stamp<Pose2D>>();

        public OutputPort<Stamp<bool>> OutputLeftHandVerify = new OutputPort<Stamp<bool>>();
        public OutputPort<Stamp<RobotAckermanMotion>> OutputVThetaCtrl = new OutputPort<Stamp<RobotAckermanMotion>>();

        private int _intervalMs = 50;

        private Pose2D _endPose;

        private Pose2D _startPose;

        private long _startTime;

        /// <summary>
        /// Non-null only during a run; each completion is one tick of the turning loop.
        /// </summary>
        private Task _turnSendTask;

        /// <summary>
        /// Turning time, checked only on ticks, so the run ends at the first tick after it is
        /// exceeded.
        /// </summary>
        private int _turnTimeMs = 2000;

        public RtkHandValidator(IComponentLogger NLogger,string id) : base(NLogger,id)
        {
            Init();
        }

        public RtkHandValidator(IComponentLogger NLogger) : base(NLogger)
        {
            Init();
        }

        private void Init()
        {
            RegisterInputPort(InputHandVerify);
            RegisterInputPort(InputRtkPose2D);

            RegisterOutputPort(OutputLeftHandVerify);
            RegisterOutputPort(OutputVThetaCtrl);

            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Property,
                PropertyName = "TurnTimeMs",
                PropertyType = typeof(int),
                Required = false,
            });

            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Property,
                PropertyName = "IntervalMs",
                PropertyType = typeof(int),
                Required = false,
            });
        }

        /// <summary>
        /// Both properties are optional; the defaults of 2000 and 50 ms remain when a property is
        /// unset.
        /// </summary>
        protected override void OnEnable()
        {
            var val = GetProperty("TurnTimeMs");
            if (val != null) _turnTimeMs = (int) val;

            val = GetProperty("IntervalMs");
            if (val != null) _intervalMs = (int) val;
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var readHandVerifyTask = InputHandVerify.WaitToReadAsync(token);
            var readPoseTask = InputRtkPose2D.WaitToReadAsync(token);

            // The tick joins the wait only during a run; if the pose wait completes first, no
            // branch matches and nothing is done.
            var taskList = new List<Task> {readHandVerifyTask, readPoseTask};
            if (_turnSendTask != null) taskList.Add(_turnSendTask);

            taskList.Shuffle();
            var task = await Task.WhenAny(taskList);

            // Any trigger restarts the run; its bool value is consumed but not used.
            if (task == readHandVerifyTask)
            {
                await InputHandVerify.ReadAsync(token);
                InputRtkPose2D.CleanCache();
                var amclPose = await InputRtkPose2D.ReadAsync(token);
                _startPose = amclPose.Data;
                // The first tick fires one interval after the start pose is taken.
                _turnSendTask = Task.Delay(_intervalMs);
                _startTime = Time.GetTimeInMilliSeconds();
            }
            else if (task == _turnSendTask)
            {
                //在预设的时间后采用定位结果 检验航向正负
                if (Time.GetTimeInMilliSeconds() - _startTime > _turnTimeMs)
                {
                    // Nulling the task stops the ticking, so further calls idle until the next
                    // trigger.
                    _turnSendTask = null;

                    InputRtkPose2D.CleanCache();
                    var amclPose = await InputRtkPose2D.ReadAsync(token);
                    _endPose = amclPose.Data;

                    // The sign of the heading change decides: if DirectionAngleTo returns +0.6 rad
                    // the output is true, while zero or a negative value gives false.
                    var isLeftHand = _startPose.DirectionAngleTo(_endPose) > 0;
                    //航向角增大为左手 减小为右手
                    await OutputLeftHandVerify.WriteAsync(StampFactory.Make(isLeftHand),token);
                }
                else
                {
                    //在这之前, 持续转向行驶
                    _turnSendTask = Task.Delay(_intervalMs);
                    // Constant command of 0.5 with π/9 (20°) as the second argument, repeated on
                    // every tick until the time limit.
                    await OutputVThetaCtrl.WriteAsync(StampFactory.Make(new RobotAckermanMotion(0.5, Math.PI / 9)), token);
                }
            }
        }
    }
}
