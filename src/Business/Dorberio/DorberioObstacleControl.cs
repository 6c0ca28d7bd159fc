/*
 * Drives a serial relay board from lidar obstacle detections and health signals. Each pass waits
 * on five inputs plus a 100 ms polling timer and handles whichever finishes first. Front and rear
 * obstacle frames update separate found/lost counters, which switch the matching relay on when the
 * found count reaches its threshold and off when the lost count reaches its own. The running relay
 * follows the third relay's status together with lidar health. The timer polls relay state while
 * the serial link is reported up, and the status replies are the only source of the relay flags
 * the counters consult.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Driver.SerialRelay.DataType;

namespace Norvilin.Robobase.Component.Business.Dorberio {
    [Serializable]
    public class DorberioObstacleControl : BaseComponent {
        public InputPort<Stamp<Algorithm.LidarDetection.DataType.Obstacle[]>> InputFrontObstacles = new InputPort<Stamp<Algorithm.LidarDetection.DataType.Obstacle[]>>();
        public InputPort<Stamp<Algorithm.LidarDetection.DataType.Obstacle[]>> InputRearObstacles = new InputPort<Stamp<Algorithm.LidarDetection.DataType.Obstacle[]>>();
        public InputPort<Stamp<bool>> InputSerialConnect = new InputPort<Stamp<bool>>();
        public InputPort<Stamp<Driver.DataType.Diagnostics>> InputLidarDiagnostics = new InputPort<Stamp<Driver.DataType.Diagnostics>>();
        public InputPort<Stamp<RelayOutputStatus>> InputRelayStatus = new InputPort<Stamp<RelayOutputStatus>>();
        public OutputPort<Stamp<RelayOutputQuery>> OutputRelayQuery = new OutputPort<Stamp<RelayOutputQuery>>();
        public OutputPort<Stamp<RelayOutputControl>> OutputRelayControl = new OutputPort<Stamp<RelayOutputControl>>();

        public const ushort FrontRelayAddress = 0;
        public const ushort RearRelayAddress = 1;
        public const ushort RunningAddress = 2;

        /// <summary>
        /// Counter ceilings from required properties: the found counter saturates at the first
        /// value and the lost counter at the second.
        /// </summary>
        private int _foundObstacleThreshold;
        private int _lostObstacleThreshold;

        /// <summary>
        /// One counter pair per lidar side, recreated on every enable so a re-enabled component
        /// starts from zero.
        /// </summary>
        private ObstacleCounts _frontObstacle;
        private ObstacleCounts _rearObstacle;

        /// <summary>
        /// Relay states as last reported on InputRelayStatus; sending a command does not change
        /// them until a new status arrives.
        /// </summary>
        private bool _isRelayOneOn;
        private bool _isRelayTwoOn;
        private bool _isRelayThreeOn;

        /// <summary>
        /// Pending poll timer, kept across passes so it keeps running while inputs win, and cleared
        /// when it fires so the next pass starts a fresh 100 ms delay.
        /// </summary>
        private Task _queryTask;

        /// <summary>
        /// False until InputSerialConnect reports otherwise; relay commands and queries are
        /// suppressed while it is false.
        /// </summary>
        private bool _isSerialConnected;
        /// <summary>
        /// Starts false, so the running relay cannot be switched on before a successful diagnostics
        /// report.
        /// </summary>
        private bool _isLidarSuccess;

        public DorberioObstacleControl() {
            Constraints.Add(new Constraint() {
                Type = ConstraintType.Property,
                PropertyName = "FoundObstacleThreshold",
                PropertyType = typeof(int),
                Required = true,
            });
            Constraints.Add(new Constraint() {
                Type = ConstraintType.Property,
                PropertyName = "LostObstacleThreshold",
                PropertyType = typeof(int),
                Required = true,
            });
        }

        protected override void OnEnable() {
            _foundObstacleThreshold = (int)GetProperty("FoundObstacleThreshold")!;
            _lostObstacleThreshold = (int)GetProperty("LostObstacleThreshold")!;
            _frontObstacle = new ObstacleCounts();
            _rearObstacle = new ObstacleCounts();
        }

        public override async Task ExecuteAsync(CancellationToken token) {
            // The wait tasks are recreated on every pass; only the winning input is read, and
            // values on the other inputs stay queued for later passes.
            Task<bool> recFrontObstacleTask = InputFrontObstacles.WaitToReadAsync(token);
            Task<bool> recRearObstacleTask = InputRearObstacles.WaitToReadAsync(token);
            Task<bool> recSerialConnectTask = InputSerialConnect.WaitToReadAsync(token);
            Task<bool> recLidarDiagnosticsTask = InputLidarDiagnostics.WaitToReadAsync(token);
            Task<bool> recRelayStatusTask = InputRelayStatus.WaitToReadAsync(token);

            if (_queryTask == null) {
                _queryTask = Task.Delay(100);
            }

            // When several tasks are already complete, WhenAny returns the earliest listed, so
            // front obstacles take precedence and the poll timer comes last.
            Task task = await Task.WhenAny(
                recFrontObstacleTask,
                recRearObstacleTask,
                recLidarDiagnosticsTask,
                recSerialConnectTask,
                recRelayStatusTask,
                _queryTask
            );
            if (task == recFrontObstacleTask) {
                //读取前障碍物感知结果
                Stamp<Algorithm.LidarDetection.DataType.Obstacle[]> frontData = await InputFrontObstacles.ReadAsync(token);
                if (frontData.Data.Length > 0) {
                    //有障碍物，增加计数,当计数值超过阈值时，发一次打开继电器命令
                    await IncreaseObstacleCountAsync(FrontRelayAddress, _frontObstacle, _isRelayOneOn, token);
                } else {
                    //无障碍物，减减计数，当计数值为0时，发一次关闭继电器命令
                    await DecreaseObstacleCountAsync(FrontRelayAddress, _frontObstacle, _isRelayOneOn, token);
                }
            } else if (task == recRearObstacleTask) {
                Stamp<Algorithm.LidarDetection.DataType.Obstacle[]> rearData = await InputRearObstacles.ReadAsync(token);
                if (rearData.Data.Length > 0) {
                    //有障碍物，增加计数,当计数值超过阈值时，发一次打开继电器命令
                    await IncreaseObstacleCountAsync(RearRelayAddress, _rearObstacle, _isRelayTwoOn, token);
                } else {
                    //无障碍物，减减计数，当计数值为0时，发一次关闭继电器命令
                    await DecreaseObstacleCountAsync(RearRelayAddress, _rearObstacle, _isRelayTwoOn, token);
                }
            } else if (task == recRelayStatusTask) {
                Stamp<RelayOutputStatus> data = await InputRelayStatus.ReadAsync(token);
                _isRelayOneOn = data.Data.IsOn1;
                _isRelayTwoOn = data.Data.IsOn2;
                _isRelayThreeOn = data.Data.IsOn3;
                // On when relay three is off and the lidar is healthy, off when relay three is on
                // and the lidar is unhealthy; the two mixed cases send nothing.
                if (!_isRelayThreeOn && _isLidarSuccess) {
                    //未接收到告警消息，AGX正常，且雷达数据正常时，启动联动
                    var runningControl = new RelayOutputControl(RunningAddress, true);
                    await OutputRelayControl.WriteAsync(StampFactory.Make(runningControl), token);
                } else if (_isRelayThreeOn && !_isLidarSuccess) {
                    //接收告警消息且雷达数据不正常时，关闭联动
                    var runningControl = new RelayOutputControl(RunningAddress, false);
                    await OutputRelayControl.WriteAsync(StampFactory.Make(runningControl), token);
                }
            } else if (task == _queryTask) {
                // Cleared before the serial check, so polling restarts on the next pass even while
                // the link is down.
                _queryTask = null;
                if (!_isSerialConnected) {
                    return;
                }
                var relayOutputQuery = new RelayOutputQuery(0, 6);
                await OutputRelayQuery.WriteAsync(StampFactory.Make(relayOutputQuery), token);
            } else if (task == recSerialConnectTask) {
                //串口通信状态 在线/不在线
                Stamp<bool> data = await InputSerialConnect.ReadAsync(token);
                _isSerialConnected = data.Data;
            } else if (task == recLidarDiagnosticsTask) {
                //雷达状态，用于联动，当AGX正常但雷达状态异常时也会停机（停机指关闭继电器控制的两个电源输出）
                Stamp<Driver.DataType.Diagnostics> diagnostics = await InputLidarDiagnostics.ReadAsync(token);
                _isLidarSuccess = diagnostics.Data.Success;
            }
        }

        private async Task IncreaseObstacleCountAsync(ushort relayAddress, ObstacleCounts counts, bool isRelayOn, CancellationToken token) {
            // The found count rises by one, capped at its threshold, and the lost count falls by
            // one, floored at zero. With threshold 3, counts (found 1, lost 2) become (2, 1), and
            // the next frame reaches (3, 0) and switches the relay on if it reads off.
            counts.FoundCount = counts.FoundCount + 1 > _foundObstacleThreshold
                ? _foundObstacleThreshold
                : counts.FoundCount + 1;
            counts.LostCount = counts.LostCount - 1 < 0 ? 0 : counts.LostCount - 1;
            if (counts.FoundCount >= _foundObstacleThreshold && !isRelayOn) {
                //计数值超过检测到的阈值且继电器未打开，发打开继电器命令，并将丢失感知到的计数置0
                counts.LostCount = 0;
                // The counters are already updated while offline and only the command is skipped;
                // the found count stays at its cap, so a later obstacle frame resends the command
                // once the link is up and the relay still reads off.
                if (!_isSerialConnected) {
                    return;
                }
                var control = new RelayOutputControl(relayAddress, true);
                await OutputRelayControl.WriteAsync(StampFactory.Make(control), token);
            }
        }

        private async Task DecreaseObstacleCountAsync(ushort relayAddress, ObstacleCounts counts, bool isRelayOn, CancellationToken token) {
            // Mirror of the increase step: with lost threshold 5, counts (found 3, lost 4) become
            // (2, 5), which meets the threshold and sends off if the relay reads on.
            counts.LostCount = counts.LostCount + 1 > _lostObstacleThreshold ? _lostObstacleThreshold : counts.LostCount + 1;
            counts.FoundCount = counts.FoundCount - 1 < 0 ? 0 : counts.FoundCount - 1;

            if (counts.LostCount >= _lostObstacleThreshold & isRelayOn) {
                //计数值达到丢失阈值且继电器是打开的，发关闭继电器命令，并将检测到障碍物的计数值清0
                counts.FoundCount = 0;
                if (!_isSerialConnected) {
                    return;
                }
                var control = new RelayOutputControl(relayAddress, false);
                await OutputRelayControl.WriteAsync(StampFactory.Make(control), token);
            }
        }
    }

    /// <summary>
    /// Mutable counter pair handed to the helpers by reference, so their updates persist across
    /// passes.
    /// </summary>
    public class ObstacleCounts {
        public int FoundCount { get; set; }
        public int LostCount { get; set; }
    }
}
