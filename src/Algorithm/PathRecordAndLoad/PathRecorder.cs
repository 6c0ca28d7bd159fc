/*
 * Records a pose path while the robot moves and publishes it when recording stops. A state machine
 * driven by the record and suspend signals decides whether incoming poses are kept. In Recording,
 * a pose is appended when it lies farther than IntervalDistance from the last kept pose and its
 * heading agrees with the direction of travel within IntervalDirection. Key triggers mark the
 * current pose as a key point in every state but Idle. Switching from Recording to Idle emits the
 * path with its key indices, and every accepted state change is reported on OutputRecordReport.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Algorithm.PathRecordAndLoad.DataType;
using Norvilin.Robobase.Component.Ext;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Algorithm.PathRecordAndLoad
{
    [Serializable]
    public class PathRecorder : BaseComponent
    {
        public InputPort<Stamp<Pose2D>> InputCurrentPose = new InputPort<Stamp<Pose2D>>();
        public InputPort<Stamp<bool>> InputRecordSignal = new InputPort<Stamp<bool>>();
        public InputPort<Stamp<bool>> InputSuspendSignal = new InputPort<Stamp<bool>>();
        public InputPort<Stamp<Trigger>> InputKeyTrigger = new InputPort<Stamp<Trigger>>();

        public OutputPort<Stamp<PathKeyPoints>> OutputRecordPath = new OutputPort<Stamp<PathKeyPoints>>();
        public OutputPort<Stamp<RecordReport>> OutputRecordReport = new OutputPort<Stamp<RecordReport>>();
        public OutputPort<Stamp<RecordPose>> OutputRecordPose = new OutputPort<Stamp<RecordPose>>();

        /// <summary>
        /// _path and _keyIndex are created in OnEnable and cleared on each change from Idle to
        /// Recording; key indices point into _path.
        /// </summary>
        private List<Pose2D> _path;
        private List<int> _keyIndex;
        private double _intervalDist = 0.05;
        /// <summary>
        /// The default of π/3 (60 degrees) holds unless the optional IntervalDirection property is
        /// set.
        /// </summary>
        private double _intervalDirection = Math.PI / 3;

        /// <summary>
        /// Latest pose received in any state; key triggers use it even when that pose was not
        /// appended.
        /// </summary>
        private Pose2D _curPose;

        private RecordState _state;
        /// <summary>
        /// Last pose kept in the path, or null at the start of a recording, so the first pose of a
        /// recording is always taken.
        /// </summary>
        private Pose2D _lastRecPose;

        public PathRecorder()
        {
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Range,
                PropertyName = "IntervalDistance",
                PropertyType = typeof(double),
                Required = true
            });
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Range,
                PropertyName = "IntervalDirection",
                PropertyType = typeof(double),
                Required = false
            });
        }

        protected override void OnEnable()
        {
            _path = new List<Pose2D>();
            _keyIndex = new List<int>();
            _intervalDist = (double) GetProperty("IntervalDistance");
            var angle = GetProperty("IntervalDirection");

            if (angle != null)
            {
                _intervalDirection = (double) angle;
            }
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var recCurPoseTask = InputCurrentPose.WaitToReadAsync(token);
            var recRecordTask = InputRecordSignal.WaitToReadAsync(token);
            var recSuspendTask = InputSuspendSignal.WaitToReadAsync(token);
            var recKeyTriggerTask = InputKeyTrigger.WaitToReadAsync(token);

            Task completeTask = await Task.WhenAny(recCurPoseTask, recRecordTask, recKeyTriggerTask, recSuspendTask);

            if (completeTask == recCurPoseTask)
            {
                var poseStamp = await InputCurrentPose.ReadAsync(token);
                // The current pose is updated even while idle or suspended, so a key trigger
                // always uses the newest pose.
                _curPose = poseStamp.Data;

                if (_state == RecordState.Recording)
                {
                    if (_lastRecPose == null)
                    {
                        _path.Add(_curPose);
                        _lastRecPose = _curPose;
                        var recordPose = new RecordPose(_curPose, false);
                        await OutputRecordPose.WriteAsync(StampFactory.Make(recordPose), token);
                    }
                    else if (_curPose.DistanceTo(_lastRecPose) > _intervalDist
                             &&
                             Math.Abs(
                                 MathExtend.AngleDifference(_lastRecPose.Position.DirectionTo(_curPose.Position),
                                     _curPose.Direction)
                             ) < _intervalDirection
                    )
                    {
                        // Reaching here needs both tests to pass. With IntervalDistance 0.05, a
                        // pose 0.06 ahead along its own heading passes, since travel direction and
                        // heading differ by about 0. A pose 0.06 behind while still facing forward
                        // differs by π and is dropped.
                        _path.Add(_curPose);
                        _lastRecPose = _curPose;
                        var recordPose = new RecordPose(_curPose, false);
                        await OutputRecordPose.WriteAsync(StampFactory.Make(recordPose), token);
                    }
                }
            }
            else if (completeTask == recSuspendTask)
            {
                var suspend = await InputSuspendSignal.ReadAsync(token);
                if (suspend.Data)
                {
                    await ChangeStateAsync(RecordState.Suspend, token);
                }
                else
                {
                    await ChangeStateAsync(RecordState.Recording, token);
                }
            }
            else if (completeTask == recRecordTask)
            {
                var record = await InputRecordSignal.ReadAsync(token);

                if (record.Data)
                {
                    await ChangeStateAsync(RecordState.Recording, token);
                }
                else
                {
                    await ChangeStateAsync(RecordState.Idle, token);
                }
            }
            else if (completeTask == recKeyTriggerTask)
            {
                var keyTriggerStamp = await InputKeyTrigger.ReadAsync(token);
                // Triggers received while idle are consumed and dropped; in Suspend they still add
                // key points.
                if (_state == RecordState.Idle)
                {
                    return;
                }

                // If the last kept pose is within IntervalDistance, it is replaced rather than
                // joined by a near duplicate. For example, with 0.05 and a gap of 0.03, the key
                // pose takes over the last slot.
                if (_path.Count != 0 && _path[_path.Count - 1].DistanceTo(_curPose) < _intervalDist)
                {
                    _path[_path.Count - 1] = _curPose;
                }
                else
                {
                    _path.Add(_curPose);
                }

                _keyIndex.Add(_path.Count - 1);

                // Later samples are measured from the key pose.
                _lastRecPose = _curPose;
                var recordPose = new RecordPose(_curPose, true);
                await OutputRecordPose.WriteAsync(StampFactory.Make(recordPose), token);
            }
        }


        /// <summary>
        /// 改变记录器的当前状态，并输出至OutputRecordReport
        /// </summary>
        /// <param name="newState">新的状态</param>
        /// <param name="token"></param>
        private async Task ChangeStateAsync(RecordState newState, CancellationToken token)
        {
            // A request for the current state sends no report.
            if (_state == newState)
            {
                return;
            }

            switch (_state)
            {
                case RecordState.Idle:
                    if (newState != RecordState.Recording)
                    {
                        return;
                    }

                    // Starting a new recording from Idle discards the previous path and key
                    // indices; a request to go from Idle to Suspend is ignored without a report.
                    _path.Clear();
                    _keyIndex.Clear();
                    _lastRecPose = null;
                    break;
                case RecordState.Recording:
                    if (newState == RecordState.Idle)
                    {
                        // Paths of two or fewer poses are discarded, though the state still
                        // becomes Idle and is reported. Index 0 and the last index are added so
                        // that the first and last poses are always key points.
                        if (_path.Count > 2)
                        {
                            _keyIndex.Insert(0, 0);
                            _keyIndex.Add(_path.Count - 1);
                            await OutputRecordPath.WriteAsync(StampFactory.Make(new PathKeyPoints(_path, _keyIndex, true)),
                                token);
                        }
                    }

                    break;
                case RecordState.Suspend:
                    if (newState != RecordState.Recording)
                    {
                        // Suspend can only go back to Recording; a request for Idle while
                        // suspended is ignored, so recording must resume before it can be
                        // finished.
                        return;
                    }

                    // Resuming keeps _path and _lastRecPose, so the first pose after a pause is
                    // measured from the last pose kept before it.
                    break;
            }

            _state = newState;

            await OutputRecordReport.WriteAsync(StampFactory.Make(new RecordReport(_state)), token);
        }
    }

    /// <summary>
    /// Report of the recorder's state. Equality and hash depend only on State, so two reports of
    /// the same state compare equal.
    /// </summary>
    [Serializable]
    public class RecordReport
    {
        public RecordState State { get; set; }

        public RecordReport(RecordState state)
        {
            State = state;
        }

        public override string ToString()
        {
            return $"RecordReport: State = {State}";
        }

        public override bool Equals(object obj)
        {
            return obj is RecordReport report && report.State == State;
        }

        public override int GetHashCode()
        {
            return State.GetHashCode();
        }
    }
}
