/*
 * Turns connection signals and error reports into a Diagnostics message. Each ExecuteAsync call
 * waits on five input ports and reads one message from whichever wait finishes first. It updates
 * the shared PantilCameraMonitorState and then always publishes the current diagnostics. So every
 * input, even one that changes no state, yields one report.
 */
using System;
using System.Threading.Tasks;
using System.Threading;
using Norvilin.Robobase.Component.Communication.ByteStream;
using Norvilin.Robobase.Component.Driver.DataType;
/// <summary>
/// 云台摄像机的监控通道
/// 用于启动或应激状态切换
/// </summary>
namespace Norvilin.Robobase.Component.Driver.PantilCamera
{
    [Serializable]
    public class PantilMonitor : BaseComponent
    {
        //串口连接信息
        public InputPort<Stamp<bool>> InputSerialSignal = new InputPort<Stamp<bool>>();
        //偏转相机连接信息
        public InputPort<Stamp<bool>> InputConnectSignal = new InputPort<Stamp<bool>>();
        //串口解码错误反馈
        public InputPort<Stamp<ByteStreamPackerError>> InputDecodeError = new InputPort<Stamp<ByteStreamPackerError>>();
        //云台摄像机错误反馈
        public InputPort<Stamp<PantilCameraErrorType>> InputPantilError = new InputPort<Stamp<PantilCameraErrorType>>();
        //云台摄像机角度
        public InputPort<Stamp<PantilAngleInfo>> InputAngle = new InputPort<Stamp<PantilAngleInfo>>();
        //应激状态
        public OutputPort<Stamp<DataType.Diagnostics>> OutputDiagnostics = new OutputPort<Stamp<DataType.Diagnostics>>();
        //应激状态切换
        private PantilCameraMonitorState _pantilCameraMonitorState = new PantilCameraMonitorState();

        public override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            //check which signal comes first
            Task<bool> recSerialSignalTask = InputSerialSignal.WaitToReadAsync(cancellationToken);
            Task<bool> recConnectTask = InputConnectSignal.WaitToReadAsync(cancellationToken);
            Task<bool> recDecodeErrorTask = InputDecodeError.WaitToReadAsync(cancellationToken);
            Task<bool> recPantilErrorTask = InputPantilError.WaitToReadAsync(cancellationToken);
            Task<bool> recAngleTask = InputAngle.WaitToReadAsync(cancellationToken);

            var completeTask = await Task.WhenAny(recSerialSignalTask, recConnectTask, recDecodeErrorTask, recPantilErrorTask, recAngleTask);

            //read data
            if(completeTask == recSerialSignalTask)
            {
                var msg = await InputSerialSignal.ReadAsync(cancellationToken);
                // Serial status is stored as given, and nothing else sets or clears it.
                _pantilCameraMonitorState.SetSerialConnect(msg.Data);
            }
            
            if(completeTask == recConnectTask)
            {
                var msg = await InputConnectSignal.ReadAsync(cancellationToken);
                // A true connect signal also clears all latched error flags in the state.
                _pantilCameraMonitorState.SetConnect(msg.Data);
            }
            else if(completeTask == recDecodeErrorTask)
            {
                var msg = await InputDecodeError.ReadAsync(cancellationToken);
                // Only CRC and buffer overflow errors change state, but other errors still trigger
                // a report.
                _pantilCameraMonitorState.SetDecodeError(msg.Data);

            }
            else if(completeTask == recPantilErrorTask)
            {
                var msg = await InputPantilError.ReadAsync(cancellationToken);
                _pantilCameraMonitorState.SetPantilError(msg.Data);

            }
            else if(completeTask == recAngleTask)
            {
                // The angle is read only to free the port. No state changes, yet the report below
                // is still sent, so angle traffic refreshes the diagnostics.
                await InputAngle.ReadAsync(cancellationToken);
            }

            //generate dianostics message and output
            var diag = _pantilCameraMonitorState.GetDiagnostics();
            await OutputDiagnostics.WriteAsync(StampFactory.Make<DataType.Diagnostics>(diag),cancellationToken);
        }
    }
}
