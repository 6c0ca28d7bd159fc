/*
 * Runs a timed straight-ahead drive to compare the RTK heading with the direction the vehicle
 * actually moved. A trigger on InputAngleVerify records a fresh start pose and starts a repeating
 * delay. Each time the delay fires before the time limit, a forward motion is sent and the delay
 * is rearmed. Once the limit has passed, a fresh end pose is read, and the angle between the
 * reported heading and the displacement direction is published. Progress lives in fields between
 * ExecuteAsync calls, each of which handles one event.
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
    public class RtkAngleValidator : BaseComponent
    {
        public InputPort<Stamp<bool>> InputAngleVerify = new InputPort<Stamp<bool>>();
        public InputPort<Stamp<Pose2D>> InputRtkPose2D = new InputPort<Stamp<Pose2D>>();

        public OutputPort<Stamp<double>> OutputAngleDiff = new OutputPort<Stamp<double>>();
        public OutputPort<Stamp<RobotAckermanMotion>> OutputVThetaCtrl = new OutputPort<Stamp<RobotAckermanMotion>>();

        /// <summary>
        /// Total drive time; it is checked only when a tick fires, so the drive ends at the first
        /// tick after it passes.
        /// </summary>
        private int _aheadTimeMs = 1000;

        private int _intervalMs = 50;

        /// <summary>
        /// Non-null only while a drive is running; its completion is the tick that either sends
        /// another command or ends the run.
        /// </summary>
        private Task _aheadSendTask;

        private Pose2D _endPose;

        private Pose2D _startPose;

        private long _startTime;

        /// <summary>
        /// Both constructors run Init, so ports and constraints are registered however the
        /// component is created.
        /// </summary>
        public RtkAngleValidator(IComponentLogger NLogger, string id) : base(NLogger, id)
        {
            Init();
        }

        public RtkAngleValidator(IComponentLogger NLogger) : base(NLogger)
        {
            Init();
        }

        private void Init()
        {
            RegisterInputPort(InputAngleVerify);
            RegisterInputPort(InputRtkPose2D);

            RegisterOutputPort(OutputVThetaCtrl);
            RegisterOutputPort(OutputAngleDiff);

            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Property,
                PropertyName = "AheadTimeMs",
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
        /// Both properties are optional; the defaults of 1000 and 50 ms stay in place when a
        /// property is absent.
        /// </summary>
        protected override void OnEnable()
        {
            var val = GetProperty("AheadTimeMs");
            if (val != null) _aheadTimeMs = (int) val;

            val = GetProperty("IntervalMs");
            if (val != null) _intervalMs = (int) val;
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var readVerifyTask = InputAngleVerify.WaitToReadAsync(token);
            var readDirectionAngleTask = InputAngleVerify.WaitToReadAsync(token);
            var readPoseTask = InputRtkPose2D.WaitToReadAsync(token);

            // The delay task joins the wait only while a drive is running. If the pose wait wins
            // instead, none of the branches match and the call returns without acting.
            var taskList = new List<Task> { readVerifyTask, readPoseTask };
            if (_aheadSendTask != null) taskList.Add(_aheadSendTask);

            taskList.Shuffle();
            var task = await Task.WhenAny(taskList);

            // The trigger's value is read and discarded; any trigger starts a new run and resets
            // the start pose and clock.
            if (task == readVerifyTask)
            {
                await InputAngleVerify.ReadAsync(token);
                // The pose port is cleared before reading, so the start pose comes after the
                // trigger rather than from queued data.
                InputRtkPose2D.CleanCache();
                var amclPose = await InputRtkPose2D.ReadAsync(token);
                _startPose = amclPose.Data;
                // First tick after one interval; with the defaults, roughly twenty forward
                // commands are sent before the 1000 ms limit is passed.
                _aheadSendTask = Task.Delay(_intervalMs);
                _startTime = Time.GetTimeInMilliSeconds();
            }
            else if (task == _aheadSendTask)
            {
                //在预设的时间后停止甩头, 并通过位置变化获取当前角度编码器的角度
                if (Time.GetTimeInMilliSeconds() - _startTime > _aheadTimeMs)
                {
                    // Clearing the task ends the run, so later calls wait only on the inputs until
                    // the next trigger.
                    _aheadSendTask = null;

                    InputRtkPose2D.CleanCache();
                    var amclPose = await InputRtkPose2D.ReadAsync(token);
                    _endPose = amclPose.Data;

                    // The displacement direction is the actual direction of travel. For example,
                    // moving from (0,0) to (1,1) gives π/4, and a reported heading of π/2 then
                    // differs from it by π/4 in size.
                    var poseDistance = _endPose.Position - _startPose.Position;
                    var poseAngle = Math.Atan2(poseDistance.Y, poseDistance.X);
                    var angleDifference = MathExtend.AngleDifference(_endPose.Direction, poseAngle);

                    await OutputAngleDiff.WriteAsync(StampFactory.Make(angleDifference),token);
                }
                else
                {
                    //在这之前, 持续向前开
                    _aheadSendTask = Task.Delay(_intervalMs);
                    // Straight-ahead command with zero steer, resent on every tick so the drive
                    // continues until the limit is reached.
                    await OutputVThetaCtrl.WriteAsync(StampFactory.Make(new RobotAckermanMotion(0.5f, 0)),token);
                }
            }
            

        }
    }
}
