/*
 * Collects the camera's version, protocol version and mode at startup, then keeps polling the
 * angle. A timer task started in OnEnable ticks every interval. On each tick, while information is
 * missing, it sends the next query from a rotating queue, and replies arriving on InputCameraInfo
 * fill PantilCameraInfo. Once all three are known, the first tick publishes the gathered info and
 * each later tick sends an angle query. OnEnable must run first, since it fills the queue and
 * starts the timer.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Norvilin.Robobase.Component.Driver.PantilCamera
{
    public class PantilCameraInfo
    {
        public string CameraVersion;
        public string ProtocolVersion;
        public PantilMode Mode;
        public bool isVerionSet = false;
        public bool isProtocolSet = false;
        public bool isModeSet = false;
        /// <summary>
        /// True only after version, protocol and mode have all been received. The values can still
        /// be overwritten by later replies.
        /// </summary>
        public bool IsComplete
        {
            get
            {
                return CheckCompletion();
            }
        }
        private bool CheckCompletion()
        {
            return (isVerionSet & isProtocolSet & isModeSet);
        }

        public override string ToString()
        {
            return $"CameraVersion: {CameraVersion}, ProtocolVersion: {ProtocolVersion}, Mode: {Mode}";
        }
    }

    [System.Serializable]
    public class PantilInitializer: BaseComponent
    {
        public InputPort<Stamp<ICameraInfo>> InputCameraInfo = new InputPort<Stamp<ICameraInfo>>();
        public OutputPort<Stamp<PantilCameraCommand>> OutputQueryCommand = new OutputPort<Stamp<PantilCameraCommand>>();
        public OutputPort<Stamp<PantilCameraInfo>> OutputPantilCameraInfo = new OutputPort<Stamp<PantilCameraInfo>>();

        /// <summary>
        /// Defaults to 1000 ms, and is replaced in OnEnable when the queryIntervalMs property is
        /// set.
        /// </summary>
        private int _queryIntervalMs = 1000;
        private bool _isCameraInfoSend = false;
        /// <summary>
        /// Holds the queries still owed. A query leaves only after its answer has arrived.
        /// </summary>
        private Queue<PantilCameraCommand> _queryQueue = new Queue<PantilCameraCommand>();

        private Task _queryTask;
        private PantilCameraInfo _pantilCameraInfo = new PantilCameraInfo();

        public PantilInitializer()
        {
            //add constraint for camera's query time value
            Constraints.Add(new Constraint()
            {
                Type = ConstraintType.Property,
                PropertyName = "queryIntervalMs",
                PropertyType = typeof(int),
                Description = "查询间隔时间",
                Required = false
            });
        }

        protected override void OnEnable()
        {
            //read query interval time
            var queryInterval = GetProperty("queryIntervalMs");
            if (queryInterval != null)
            {
                _queryIntervalMs = (int) queryInterval;
            }

            // These are enqueued on each enable, so the first tick asks for the camera version.
            _queryQueue.Enqueue(PantilCameraCommand.QueryCameraVersion);
            _queryQueue.Enqueue(PantilCameraCommand.QueryProtocolVersion);
            _queryQueue.Enqueue(PantilCameraCommand.QueryPantilMode);

            // Starts the first tick. It uses the component-wide token rather than the token passed
            // to ExecuteAsync.
            _queryTask = Task.Delay(_queryIntervalMs, _globalTokenSource.Token);
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            //check check which signal comes first
            Task<bool> recInfoTask = InputCameraInfo.WaitToReadAsync(token);
            // The timer task is added only when it is set. WhenAny then returns whichever of the
            // reply wait and the timer finishes first.
            var tasks = new List<Task> {recInfoTask};
            if (_queryTask != null)
            {
                tasks.Add(_queryTask);
            }
            
            //get data
            Task completedTask = await Task.WhenAny(tasks);

            //1) query information for camera
            if(completedTask == _queryTask)
            {
                //check whether all informations are received
                if(_pantilCameraInfo.IsComplete == false)
                {
                    //set new query interval time
                    _queryTask = Task.Delay(_queryIntervalMs,_globalTokenSource.Token);
                    // The timer is already restarted, so an early return still leaves the next
                    // tick scheduled. The dequeued query is put back only if its answer is still
                    // missing. If it was already answered, the tick ends with nothing sent and the
                    // query leaves the rotation.
                    var cmd = _queryQueue.Dequeue();
                    

                    if(cmd == PantilCameraCommand.QueryCameraVersion)
                    {
                        if(_pantilCameraInfo.isVerionSet)
                        {
                            return;
                        }
                    }
                    else if(cmd == PantilCameraCommand.QueryProtocolVersion)
                    {
                        if(_pantilCameraInfo.isProtocolSet)
                        {
                            return;
                        }
                    }
                    else if(cmd == PantilCameraCommand.QueryPantilMode)
                    {
                        if(_pantilCameraInfo.isModeSet)
                        {
                            return;
                        }
                    }

                    // The query is re-enqueued at the back, so missing items are asked for in
                    // turn. Example: with only mode missing, every tick sends QueryPantilMode.
                    _queryQueue.Enqueue(cmd);
                    await OutputQueryCommand.WriteAsync(StampFactory.Make<PantilCameraCommand>(cmd), token);
                }
                // all information are received
                else
                {
                    //set new query signal with new time interval
                    _queryTask = Task.Delay(_queryIntervalMs,_globalTokenSource.Token);

                    // The gathered info is sent once, on the first tick after completion. From
                    // then on, each tick polls the angle instead.
                    if(_isCameraInfoSend == true)
                    {
                        await OutputQueryCommand.WriteAsync(StampFactory.Make<PantilCameraCommand>(PantilCameraCommand.QueryPantilAngle), token);
                    }
                    else
                    {
                        await OutputPantilCameraInfo.WriteAsync(StampFactory.Make<PantilCameraInfo>(_pantilCameraInfo), token);
                        _isCameraInfoSend = true;
                    }
                }
            }
            //2) read camera information
            if(completedTask == recInfoTask) {
                //read version message
                var infoMsg = await InputCameraInfo.ReadAsync(token);
                // Only the three startup reply types are recorded here; other ICameraInfo types
                // are ignored.
                switch (infoMsg.Data) {
                    case PantilCameraVersion cameraVersionInfo:
                        //deal with camera version information
                        _pantilCameraInfo.CameraVersion = cameraVersionInfo.Version;
                        _pantilCameraInfo.isVerionSet = true;
                        break;
                    case PantilProtocolVersion protocolVersionInfo:
                        //deal with protocol version information
                        _pantilCameraInfo.ProtocolVersion = protocolVersionInfo.Version;
                        _pantilCameraInfo.isProtocolSet = true;
                        break;
                    case PantilModeInfo modeInfo:
                        //deal with mode information
                        _pantilCameraInfo.Mode = modeInfo.Mode;
                        _pantilCameraInfo.isModeSet = true;
                        break;
                    default:
                        break;
                }
            }
        }
    }
}
