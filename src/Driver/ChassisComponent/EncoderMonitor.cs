/*
 * Tracks encoder health in a single EncoderReport and publishes it when something changes. A
 * current-motion record marks the encoders as normal. Raw debug messages whose type, id and cmd
 * bytes match set one of three timeout flags, and each of these changes is written to the report
 * output.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;
namespace Norvilin.Robobase.Component.Driver.ChassisComponent
{

    /// <summary>
    /// 检测编码器状态检测 累计计算里程计
    /// </summary>
    [Serializable]
    public class EncoderMonitor : BaseComponent
    {
        /// <summary>
        /// 当前的底盘运动状态 设置编码器超时的时间戳
        /// </summary>
        public InputPort<Stamp<RobotAckermanMotion>> InputCurrentMotion = new InputPort<Stamp<RobotAckermanMotion>>();

        /// <summary>
        /// 微控制器调试信息
        /// </summary>
        public InputPort<Stamp<IAcRawMessage>> InputRawMsg = new InputPort<Stamp<IAcRawMessage>>();

        /// <summary>
        /// 获取编码器数据的输出端口
        /// </summary>
        public OutputPort<Stamp<EncoderReport>> OutputEncoderReport = new OutputPort<Stamp<EncoderReport>>();

        /// <summary>
        /// 编码器状态报告
        /// </summary>
        private EncoderReport _encoderReport = new EncoderReport();

        public EncoderMonitor(IComponentLogger NLogger, string id) : base(NLogger, id)
        {
            // Both constructors register the same ports through Init; they differ only in whether
            // an id is passed to the base.
            Init();
        }

        public EncoderMonitor(IComponentLogger NLogger) : base(NLogger)
        {
            Init();
        }

        private void Init()
        {
            RegisterInputPort(InputRawMsg);
            RegisterInputPort(InputCurrentMotion);
            RegisterOutputPort(OutputEncoderReport);
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var recInputDbgMsg = InputRawMsg.WaitToReadAsync(token);
            var recInputVTheta = InputCurrentMotion.WaitToReadAsync(token);

            var finishedTask = await Task.WhenAny(recInputDbgMsg, recInputVTheta);
            if (finishedTask == recInputVTheta)
            {
                // The motion content is not used; its arrival alone is taken as evidence that the
                // encoders are working.
                await InputCurrentMotion.ReadAsync(token);

                // The report is sent only when IsNormal switches from false to true, so a steady
                // stream of motion records produces a single output.
                if (!_encoderReport.IsNormal)
                {
                    _encoderReport.IsNormal = true;
                    await OutputEncoderReport.WriteAsync(StampFactory.Make(_encoderReport), token);
                }
            }
            else if (finishedTask == recInputDbgMsg)
            {
                var rawMsg = (await InputRawMsg.ReadAsync(token)).Data;
                if (rawMsg.Content != null)
                {
                    return;
                }

                // Messages are recognised by their three header bytes. A TCU-to-PC timeout marks
                // the TCU, and an MCU-to-PC timeout with id LSteer or RSteer marks the left or
                // right unit.
                byte type = rawMsg.Type;
                byte id = rawMsg.Id;
                byte cmd = rawMsg.Cmd;
                if (type == (byte) DebugMsgType.TcuToPc && cmd == (byte) DebugMsgObj.TcuTimeout)
                {
                    // In this component the timeout flags are only ever set, never cleared, and
                    // the report is resent on every matching message.
                    _encoderReport.IsTcuTimeout = true;
                    await OutputEncoderReport.WriteAsync(StampFactory.Make(_encoderReport), token);
                }
                else if (type == (byte) DebugMsgType.McuToPc && id == (byte) DebugMsgObj.LSteer &&
                         cmd == (byte) DebugMsgObj.TcuTimeout)
                {
                    _encoderReport.IsLeftEcuTimeout = true;
                    await OutputEncoderReport.WriteAsync(StampFactory.Make(_encoderReport), token);
                }
                else if (type == (byte) DebugMsgType.McuToPc && id == (byte) DebugMsgObj.RSteer &&
                         cmd == (byte) DebugMsgObj.TcuTimeout)
                {
                    _encoderReport.IsRightEcuTimeout = true;
                    await OutputEncoderReport.WriteAsync(StampFactory.Make(_encoderReport), token);
                }
            }
        }
    }
}
