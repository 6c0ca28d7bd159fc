/*
 * Bridges a serial port to the component's ports. Byte arrays read from ByteInputPort are written
 * to the port, bytes read from the port are sent on ByteOutputPort, and connection changes are
 * announced on OutputConnectSignal. OnEnable starts a background loop that opens a fresh Serial
 * whenever _connected is false. ExecuteAsync handles at most one send or one receive per call.
 * Every read, write or wait failure in ExecuteAsync only clears _connected, so reopening is always
 * left to that loop, which shares _serial and _connected with ExecuteAsync.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.SerialBase;

namespace Norvilin.Robobase.Component.Communication;

[Serializable]
public class SerialDriver : BaseComponent
{
    /// <summary>
    /// Reads the flag that the reconnect loop sets after a successful open and that ExecuteAsync
    /// clears on any failure.
    /// </summary>
    public bool Connected => _connected;

    /// <summary>
    /// Counts failed open attempts. It only ever grows, so once one attempt has failed every later
    /// reconnect waits _reconnectMs first.
    /// </summary>
    public int ReconnectCount => _reconnectCount;

    /// <summary>
    /// Each item read here is written to the serial port as one write.
    /// </summary>
    public InputPort<Stamp<byte[]>> ByteInputPort = new();
    public OutputPort<Stamp<byte[]>> ByteOutputPort = new();
    public OutputPort<Stamp<bool>> OutputConnectSignal = new();

    /// <summary>
    /// Replaced by a new instance on every open attempt in OpenSerial, so callers must not keep a
    /// reference to it.
    /// </summary>
    private Serial _serial;
    private bool _connected;

    /// <summary>
    /// 重连接间隔时间 ms
    /// </summary>
    private int _reconnectMs=4000;

    private int _reconnectCount;

    /// <summary>
    /// Declares the properties that OnEnable and OpenSerial read with GetProperty: port (string)
    /// and baud (int) are required, and reconnectMs (int) is optional.
    /// </summary>
    public SerialDriver()
    {
        Constraints.Add(new Constraint
        {
            Type = ConstraintType.Property,
            PropertyName = "port",
            PropertyType = typeof(string),
            Required = true
        });
        Constraints.Add(new Constraint
        {
            Type = ConstraintType.Property,
            PropertyName = "baud",
            PropertyType = typeof(int),
            Required = true
        });
        Constraints.Add(new Constraint
        {
            Type = ConstraintType.Property,
            PropertyName = "reconnectMs",
            PropertyType = typeof(int),
            Required = false
        });
    }

    public override async Task ExecuteAsync(CancellationToken token)
    {
        // While disconnected, the call sleeps one second and returns, so repeated calls do not
        // spin while the background loop reconnects.
        if (!_connected)
        {
           await Task.Delay(TimeSpan.FromSeconds(1));
            return;
        }
        //等待串口收到数据
        var serialReadTask = _serial.AvailableAsync(token);
        //等待串口发送数据
        //发送数据是不确定执行时间的，使用这个就可以保证发送数据不会阻塞串口的接收。
        var inputTask = ByteInputPort.WaitToReadAsync(token);
        
        //为了保证收发数据的平等，乱序重排
        Task[] taskArray = { serialReadTask, inputTask };
        // When both tasks are already complete, Task.WhenAny returns the one that comes first in
        // the array, so shuffling stops one direction from always winning.
        taskArray.Shuffle();

        //等待两个任务中的一个先完成
        var completedTask = await Task.WhenAny(taskArray);

        //串口出现了异常
        if (completedTask.IsFaulted)
        {
            // A fault from either wait only marks the link as down and sends false. The background
            // loop then closes this Serial and opens a new one.
            _connected = false;
            await OutputConnectSignal.WriteAsync(StampFactory.Make(_connected), token);
            return;
        }

        //串口发送数据
        if (completedTask == inputTask)
        {
            // Only one queued item is taken per call. Any further items wait for later calls.
            var data = await ByteInputPort.ReadAsync(token);

            try
            {
                await _serial.WriteAsync(data.Data);
            }
            catch (Exception)
            {
                Logger.Error("Write To Serial Port Failed:" + _serial.Port);
                _connected = false;
                await OutputConnectSignal.WriteAsync(StampFactory.Make(_connected), token);
                return;
            }
        }

        //串口接收数据（保证收发平等）
        if (completedTask == serialReadTask)
        {
            try
            {
                // Read returns whatever is buffered, and an empty result is not forwarded.
                var array = _serial.Read();
                if (array.Length > 0)
                    await ByteOutputPort.WriteAsync(StampFactory.Make(array), token);
            }
            catch (Exception e)
            {
                Logger.Error("Read From Serial Port Failed:" + _serial.Port + ":" + e.Message);
                _connected = false;
                await OutputConnectSignal.WriteAsync(StampFactory.Make(_connected), token);
            }
        }
        
    }
    /// <summary>
    /// Applies the optional reconnectMs override (default 4000 ms), then starts the reconnect loop,
    /// which runs until _globalTokenSource is cancelled.
    /// </summary>
    protected override void OnEnable()
    {
        var reconnectProp = GetProperty("reconnectMs");
        if (reconnectProp!=null)
        {
            this._reconnectMs = (int)reconnectProp;
        }
        Task.Run(async () =>
        {
            // The loop checks the connection once a second, so a dropped link is noticed within
            // about one second of _connected turning false.
            while (!_globalTokenSource.IsCancellationRequested)
            {
                //如果没有连接成功，就一直重复连接
                if (!_connected)
                {
                    //如果是第一次 重连接计数则为0,那么就不需要等待
                    if (_reconnectCount > 0)
                    {
                        Logger.Warn($"Reconnect Serial Port:{_serial.Port} After {_reconnectMs}ms Count:{_reconnectCount} ");
                        await Task.Delay(TimeSpan.FromMilliseconds(_reconnectMs));
                    }
                    // A new Serial is created on every attempt, and an earlier instance is
                    // closed here first.
                    try
                    {
                        _serial?.Close();
                    }
                    catch (Exception e)
                    {
                        Logger.Warn("Serial Close Error:" + _serial.Port + ":" + e.Message);
                    }
                    // Only a successful open sends true. A failed open raises the count so the
                    // next attempt is delayed.
                    _connected = OpenSerial();
                    if (_connected)
                    {
                        await OutputConnectSignal.WriteAsync(StampFactory.Make(_connected), _globalTokenSource.Token);
                    }
                    else
                    {
                        _reconnectCount++;
                    }
                }

                await Task.Delay(TimeSpan.FromSeconds(1));
            }
        });
    }

    /// <summary>
    /// Builds a new Serial from the port and baud properties on every call and reports whether Open
    /// succeeded. An exception from Open is logged and turned into false.
    /// </summary>
    private bool OpenSerial()
    {
        _serial = new Serial();
        _serial.Port = (string)GetProperty("port");
        _serial.Baudrate = (int)GetProperty("baud");
        Logger.Trace($"Open Serial Port:{_serial.Port} Baud:{_serial.Baudrate}");
        try
        {
            _serial.Open();
        }
        catch (Exception e)
        {
            Logger.Error("Serial Open Error:" + _serial.Port + ":" + e.Message);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Closes the port and clears the flag only when currently connected.
    /// </summary>
    protected override void OnDisable()
    {
        if (_connected)
        {
            _serial.Close();
            _connected = false;
        }
    }
}
