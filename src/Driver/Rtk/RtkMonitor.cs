/*
 * Combines five inputs into a diagnostics report that lists every condition currently failing.
 * Each ExecuteAsync call waits for whichever input has data first, reads that single item into its
 * cached flag, and then rebuilds the error list from all five flags and publishes it. A boolean
 * signal always triggers a report, even when its value did not change. A GPGGA update triggers one
 * only when the derived fix state flips. The server flag starts true and the others start false,
 * so early reports name the serial, GPGGA, fix and GNTHS errors until their signals arrive.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Driver.DataType;
using Norvilin.Robobase.Component.Driver.Rtk.DataType;

namespace Norvilin.Robobase.Component.Driver.Rtk
{
    [Serializable]
    public class RtkMonitor : BaseComponent
    {
        /// <summary>
        /// 串口连接信号
        /// </summary>
        public InputPort<Stamp<bool>> InputSerialConnect = new InputPort<Stamp<bool>>();

        /// <summary>
        /// RTK服务连接信号
        /// </summary>
        public InputPort<Stamp<bool>> InputRtkServiceConnectSignal = new InputPort<Stamp<bool>>();

        /// <summary>
        /// GPGGA有效信号
        /// </summary>
        public InputPort<Stamp<bool>> InputGpggaValidSignal = new InputPort<Stamp<bool>>();

        /// <summary>
        /// GNTHS有效信号
        /// </summary>
        public InputPort<Stamp<bool>> InputGnthsValidSignal = new InputPort<Stamp<bool>>();

        /// <summary>
        /// GPGGA
        /// </summary>
        public InputPort<Stamp<Gpgga>> InputGpgga = new InputPort<Stamp<Gpgga>>();

        /// <summary>
        /// 诊断输出
        /// </summary>
        public OutputPort<Stamp<Diagnostics>> OutputRtkDiagnostic = new OutputPort<Stamp<Diagnostics>>();

        private bool _isSerialConnected;
        /// <summary>
        /// Unlike the other flags this one starts true, so no server error is reported until a
        /// false signal actually arrives.
        /// </summary>
        private bool _isRtkServerConnected = true;
        private bool _isGpggaValid;
        private bool _isGnthsValid;
        /// <summary>
        /// Derived from the quality field of incoming GPGGA data rather than from a dedicated
        /// signal port.
        /// </summary>
        private bool _isGpggaFix;

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var recSerialConnectTask = InputSerialConnect.WaitToReadAsync(token);
            var recRtkServerTask = InputRtkServiceConnectSignal.WaitToReadAsync(token);
            var recGpggaConnectTask = InputGpggaValidSignal.WaitToReadAsync(token);
            var recGnthsConnectTask = InputGnthsValidSignal.WaitToReadAsync(token);
            var recGpggaTask = InputGpgga.WaitToReadAsync(token);

            var completeTask = await Task.WhenAny(recSerialConnectTask, recRtkServerTask,
                recGpggaConnectTask, recGnthsConnectTask, recGpggaTask);

            // Only the port whose wait finished first is read in this call, and the other wait
            // tasks are left unused.
            if (completeTask == recSerialConnectTask)
            {
                var data = await InputSerialConnect.ReadAsync(token);
                _isSerialConnected = data.Data;
            }
            if (completeTask == recRtkServerTask)
            {
                var data = await InputRtkServiceConnectSignal.ReadAsync(token);
                _isRtkServerConnected = data.Data;
            }
            if (completeTask == recGpggaConnectTask)
            {
                var data = await InputGpggaValidSignal.ReadAsync(token);
                _isGpggaValid = data.Data;
            }
            if (completeTask == recGnthsConnectTask)
            {
                var data = await InputGnthsValidSignal.ReadAsync(token);
                _isGnthsValid = data.Data;
            }
            if (completeTask == recGpggaTask)
            {
                var data = await InputGpgga.ReadAsync(token);
                // A quality of 4 counts as fixed and any other value counts as not fixed. Example:
                // stored false with quality 4 sets true and reports, while stored true with
                // quality 4 again returns without a report.
                if (_isGpggaFix && data.Data.FixQuality !=4)
                {
                    _isGpggaFix = false;
                }
                else if (!_isGpggaFix && data.Data.FixQuality == 4)
                {
                    _isGpggaFix = true;
                }
                else
                {
                    //当没有状态变化时不需要发送消息
                    return;
                }
            }

            //计算错误信息
            var errorInfos = new List<DriverErrorInfo>();
            // The list is rebuilt from scratch each time, so an empty list means all five
            // conditions are currently fine.
            if (!_isSerialConnected)
                errorInfos.Add(new DriverErrorInfo(DriverErrorCode.SerialConnectError, "串口未连接"));
            if (!_isGpggaValid)
                errorInfos.Add(new DriverErrorInfo(DriverErrorCode.RtkNotReceiveGpgga, "未收到GPGGA数据"));
            if (!_isGpggaFix)
                errorInfos.Add(new DriverErrorInfo(DriverErrorCode.RtkNotFix, "RTK未差分成功"));
            if (!_isGnthsValid)
                errorInfos.Add(new DriverErrorInfo(DriverErrorCode.RtkNotReceiveGnths, "未收到GNTHS数据"));
            if (!_isRtkServerConnected)
                errorInfos.Add(new DriverErrorInfo(DriverErrorCode.RtkServerConnectError, "RTK服务连接失败"));

            // One report is published per handled signal or fix change, carrying the complete
            // current error list.
            await OutputRtkDiagnostic.WriteAsync(StampFactory.Make(new Diagnostics(errorInfos)), token);
        }
    }
}
