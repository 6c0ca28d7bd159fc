/*
 * Turns a requested forward distance into a two-pose segment that starts at the robot's current
 * pose. Each pass waits on the pose and distance inputs and handles whichever becomes readable
 * first. A distance only arms a pending command, and the command goes out on the next pose update,
 * so the segment starts from a fresh pose. The interpolation count from the InterpolateNumber
 * property is written alongside each segment.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Business.AirPortPrj.TargetInterface {
    [Serializable]
    public class ForwardCommander : BaseComponent {
        private Pose2D _curPose;
        /// <summary>
        /// Default 3 holds until OnEnable overwrites it with the required property value.
        /// </summary>
        private int _interpolateNumber = 3;
        /// <summary>
        /// Set when a distance arrives and cleared after a segment is sent, so each distance
        /// produces at most one segment.
        /// </summary>
        private bool _isCommandWaitSend;
        private double _forwardDistance;
        public InputPort<Stamp<Pose2D>> InputCurPose2D = new InputPort<Stamp<Pose2D>>();
        public InputPort<Stamp<double>> InputDistance = new InputPort<Stamp<double>>();
        public OutputPort<Stamp<int>> OutputInterpolationCount = new OutputPort<Stamp<int>>();
        public OutputPort<Stamp<Pose2D[]>> OutputPose2D = new OutputPort<Stamp<Pose2D[]>>();

        public ForwardCommander(IComponentLogger NLogger, string id) : base(NLogger, id) {
            Init();
        }

        public ForwardCommander(IComponentLogger NLogger) : base(NLogger) {
            Init();
        }

        private void Init() {
            RegisterInputPort(InputCurPose2D);
            RegisterInputPort(InputDistance);
            RegisterOutputPort(OutputPose2D);
            RegisterOutputPort(OutputInterpolationCount);
            Constraints.Add(new Constraint() {
                Type = ConstraintType.Property,
                PropertyName = "InterpolateNumber",
                PropertyType = typeof(int),
                Required = true
            });
        }

        protected override void OnEnable() {
            _interpolateNumber = (int)GetProperty("InterpolateNumber")!;
        }

        public override async Task ExecuteAsync(CancellationToken token) {
            Task<bool> readCurPoseTask = InputCurPose2D.WaitToReadAsync(token);
            Task<bool> readDistanceTask = InputDistance.WaitToReadAsync(token);
            // ReSharper disable once RedundantEnumerableCastCall
            List<Task> taskList = new List<Task>() { readCurPoseTask, readDistanceTask };
            // WhenAny returns the earliest completed task in list order, so the Shuffle call
            // decides which input wins when both are already readable.
            taskList.Shuffle();
            Task task = await Task.WhenAny(taskList);
            if (task == readCurPoseTask) {
                //更新机器人坐标
                Stamp<Pose2D> curPoseStamp = await InputCurPose2D.ReadAsync(token);
                _curPose = curPoseStamp.Data;
                // A pose update with no pending distance only refreshes _curPose.
                if (!_isCommandWaitSend) {
                    // 如果无待发送的命令则
                    return;
                }
                // The segment pairs the current pose with one moved by the stored distance; the
                // flag is cleared only after both writes, so a cancelled write leaves the command
                // pending.
                Pose2D forward = _curPose.MoveForward(_forwardDistance);
                await OutputPose2D.WriteAsync(StampFactory.Make(new[] { _curPose.Copy(), forward }), token);
                await OutputInterpolationCount.WriteAsync(StampFactory.Make(_interpolateNumber), token);
                _isCommandWaitSend = false;
            } else if (task == readDistanceTask) {
                //读取司机发来的前进距离
                Stamp<double> distance = await InputDistance.ReadAsync(token);
                _forwardDistance = distance.Data;
                // A newer distance that arrives before the next pose replaces the older one, so
                // only the latest distance is sent.
                _isCommandWaitSend = true;
            }
        }
    }
}
