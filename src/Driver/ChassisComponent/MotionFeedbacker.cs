/*
 * Estimates Ackermann chassis motion from encoder readings that arrive as raw microcontroller
 * messages. Raw messages update three cached readings, each with the time it was produced: the
 * steering angle and the left and right wheel speeds. Parameter records update the wheel radius. A
 * trigger makes the component publish forward speed and steering angle, but only when all three
 * readings are recent enough. These caches and the radius are the only state carried between
 * passes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;
namespace Norvilin.Robobase.Component.Driver.ChassisComponent
{
    /// <summary>
    /// 阿克曼底盘运动状态的反馈
    /// </summary>
    [Serializable]
    public class MotionFeedbacker : BaseComponent
    {
        /// <summary>
        /// 微控制器消息输入端口
        /// </summary>
        public InputPort<Stamp<IAcRawMessage>> InputRawMsg = new InputPort<Stamp<IAcRawMessage>>();

        /// <summary>
        /// 机器人物理属性输入端口
        /// </summary>
        public InputPort<Stamp<RobotAckermanParameters>> InputRobotParam = new InputPort<Stamp<RobotAckermanParameters>>();

        /// <summary>
        /// 发送Vtheta命令输入端口
        /// </summary>
        public InputPort<Stamp<Trigger>> InputTrigger = new InputPort<Stamp<Trigger>>();

        /// <summary>
        /// 运动状态输出端口（线速度、角速度）
        /// </summary>
        public OutputPort<Stamp<RobotAckermanMotion>> OutputCurrentMotion = new OutputPort<Stamp<RobotAckermanMotion>>();

        /// <summary>
        /// 左轮速度
        /// </summary>
        private Stamp<float> _leftVelStamp;

        /// <summary>
        /// 有效状态时间
        /// </summary>
        private int _timeoutMs = 300;

        /// <summary>
        /// 轮子半径
        /// </summary>
        private float _wheelRadius = 0.65f; // 轮子半径

        /// <summary>
        /// 右轮速度
        /// </summary>
        private Stamp<float> _rightVelStamp;

        /// <summary>
        /// 舵机转角
        /// </summary>
        private Stamp<float> _steerRadStamp;

        public MotionFeedbacker(IComponentLogger NLogger) : base(NLogger)
        {
            Init();
        }

        public MotionFeedbacker(IComponentLogger NLogger, string id) : base(NLogger, id)
        {
            Init();
        }

        private void Init()
        {
            RegisterInputPort(InputRobotParam);
            RegisterInputPort(InputTrigger);
            RegisterInputPort(InputRawMsg);
            RegisterOutputPort(OutputCurrentMotion);

            // TimeoutMs is declared as a required interval property, which OnEnable reads as the
            // maximum age of a cached reading.
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Interval,
                PropertyName = "TimeoutMs",
                PropertyType = typeof(int),
                Required = true
            });
        }

        protected override void OnEnable()
        {
            // If the property is missing, the 300 ms default stays; a value that is present must
            // be a boxed int.
            var o = GetProperty("TimeoutMs");
            if (o != null)
            {
                _timeoutMs = (int) o;
            }
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var readDbgMsgTask = InputRawMsg.WaitToReadAsync(token);
            var readParamTask = InputRobotParam.WaitToReadAsync(token);
            var sendVThetaTask = InputTrigger.WaitToReadAsync(token);

            var waitingTasks = new Task[] { readDbgMsgTask, readParamTask, sendVThetaTask };
            // Shuffling the array varies which port wins when several are already readable, so no
            // single input is always served first.
            ArrayExtensions.Shuffle(waitingTasks);

            var finishedTask = await Task.WhenAny(waitingTasks);
            if (finishedTask == readParamTask)
            {
                var stampParam = await InputRobotParam.ReadAsync(token);
                // Only the wheel radius is taken from the parameters; until a record arrives, the
                // 0.65 default is used.
                _wheelRadius = stampParam.Data.WheelRadius;
            }
            else if (finishedTask == sendVThetaTask)
            {
                // The trigger's content is not used here; it only asks for a feedback sample.
                await InputTrigger.ReadAsync(token);
                var time = Time.GetTimeInMilliSeconds();

                // Each cached reading must exist and be at most _timeoutMs old, measured against
                // Time.GetTimeInMilliSeconds, so BornTime must use the same millisecond clock.
                // With 300 ms, a reading born 250 ms ago is accepted, while one born 350 ms ago
                // makes the pass send nothing.
                if (_steerRadStamp == null || time - _steerRadStamp.BornTime > _timeoutMs)
                {
                    return;
                }

                if (_leftVelStamp == null || time - _leftVelStamp.BornTime > _timeoutMs)
                {
                    return;
                }

                if (_rightVelStamp == null || time - _rightVelStamp.BornTime > _timeoutMs)
                {
                    return;
                }

                // 计算vx
                var vx = (_leftVelStamp.Data + _rightVelStamp.Data) * _wheelRadius / 2;

                // Forward speed is the mean wheel speed times the radius: left 2, right 3 and
                // radius 0.65 give (2 + 3) * 0.65 / 2 = 1.625. The steering angle is passed on
                // unchanged.
                await OutputCurrentMotion.WriteAsync(
                    StampFactory.Make(new RobotAckermanMotion(vx, _steerRadStamp.Data)), token);
            }
            else if (finishedTask == readDbgMsgTask)
            {
                var rawMsgStamp = await InputRawMsg.ReadAsync(token);
                // Messages without content carry no reading and are skipped.
                if (rawMsgStamp.Data.Content == null)
                {
                    return;
                }

                byte type = rawMsgStamp.Data.Type;
                byte id = rawMsgStamp.Data.Id;
                byte cmd = rawMsgStamp.Data.Cmd;
                // The header bytes select the cache. A TCU-to-PC encoder message holds the
                // steering angle, and an MCU-to-PC message with id LSteer or RSteer holds the left
                // or right wheel speed. The content must be a boxed float for the cast to succeed.
                if (type == (byte) DebugMsgType.TcuToPc && cmd == (byte) DebugMsgObj.EncoderData)
                {
                    // Each cached reading keeps the raw message's BornTime, so freshness is judged
                    // by when the message was stamped, not by when it was read.
                    _steerRadStamp = new Stamp<float>
                    {
                        BornTime = rawMsgStamp.BornTime,
                        Data = (float) rawMsgStamp.Data.Content
                    };
                }
                else if (type == (byte) DebugMsgType.McuToPc && id == (byte) DebugMsgObj.LSteer &&
                         cmd == (byte) DebugMsgObj.EncoderData)
                {
                    _leftVelStamp = new Stamp<float>
                    {
                        BornTime = rawMsgStamp.BornTime,
                        Data = (float) rawMsgStamp.Data.Content
                    };
                }
                else if (type == (byte) DebugMsgType.McuToPc && id == (byte) DebugMsgObj.RSteer &&
                         cmd == (byte) DebugMsgObj.EncoderData)
                {
                    _rightVelStamp = new Stamp<float>
                    {
                        BornTime = rawMsgStamp.BornTime,
                        Data = (float) rawMsgStamp.Data.Content
                    };
                }
            }
        }
    }
}
