/*
 * Reports LD19 health from three boolean inputs: serial link, lidar data and a data check. Each
 * call reads the one input that has data first and stores its value in a field. It then emits a
 * Diagnostics listing one error per flag that is false, or an empty list when all three are true.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Driver.DataType;
using Norvilin.Robobase.Component.Driver.Lidar;

namespace Norvilin.Robobase.Component.Driver.Lidar;

[Serializable]
public class Ld19Monitor : BaseComponent
{
    public InputPort<Stamp<bool>> InputSerialConnect = new InputPort<Stamp<bool>>();

    public InputPort<Stamp<bool>> InputLidarConnect = new InputPort<Stamp<bool>>();
    public InputPort<Stamp<bool>> InputExamineResult = new InputPort<Stamp<bool>>();

    public OutputPort<Stamp<Diagnostics>> OutputLd19Diagnostic = new OutputPort<Stamp<Diagnostics>>();

    /// <summary>
    /// Flags start false, so any input not yet reported true counts as an error; after a single
    /// true serial message the output still carries the lidar and validity errors.
    /// </summary>
    private bool _isSerialConnect;
    private bool _isLidarConnect;
    private bool _isExaminePass;

    public override async Task ExecuteAsync(CancellationToken token)
    {
        var recSerialTask = InputSerialConnect.WaitToReadAsync(token);
        var recLidarTask = InputLidarConnect.WaitToReadAsync(token);
        var recExamineTask = InputExamineResult.WaitToReadAsync(token);

        var task = await Task.WhenAny(recSerialTask, recLidarTask, recExamineTask);

        if (recSerialTask == task)
        {
            var connect = await InputSerialConnect.ReadAsync(token);
            _isSerialConnect = connect.Data;
        }
        else if (recLidarTask == task)
        {
            var connect = await InputLidarConnect.ReadAsync(token);
            _isLidarConnect = connect.Data;
        }
        else if (recExamineTask == task)
        {
            var connect = await InputExamineResult.ReadAsync(token);
            _isExaminePass = connect.Data;
        }

        var errors = new List<DriverErrorInfo>();
        if (!_isSerialConnect)
        {
            errors.Add(new DriverErrorInfo(DriverErrorCode.SerialConnectError, "Serial port is disconnected"));
        }

        if (!_isLidarConnect)
        {
            errors.Add(new DriverErrorInfo(DriverErrorCode.LidarConnectError, "Lidar data is timeout"));
        }

        if (!_isExaminePass)
        {
            errors.Add(new DriverErrorInfo(DriverErrorCode.LidarValidError, "Lidar data is invalid, please check port"));
        }

        var diagnostics = new Diagnostics(errors);
        await OutputLd19Diagnostic.WriteAsync(StampFactory.Make(diagnostics), token);
    }
}
