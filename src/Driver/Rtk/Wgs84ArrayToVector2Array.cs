/*
 * Converts arrays of WGS84 points into 2D points relative to a reference point received on a
 * second input. Each ExecuteAsync call races the reference input, the point input and a one-second
 * timer. If the timer wins while no reference is known, it sends a trigger on
 * OutputWgs84RefPushTrigger. Point arrays that arrive before any reference are read and discarded.
 * A new reference replaces the old one and calls CleanCache on the point input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Coordinate.Tools;
using Norvilin.Robobase.Component.Driver.Rtk.DataType;

namespace Norvilin.Robobase.Component.Driver.Rtk
{
    [Serializable]
    public class Wgs84ArrayToVector2Array : BaseComponent
    {
        public Wgs84ArrayToVector2Array(IComponentLogger NLogger, string id) : base(NLogger, id)
        {
        }

        public Wgs84ArrayToVector2Array(IComponentLogger NLogger) : base(NLogger)
        {
        }

       

        public InputPort<Stamp<Wgs84[]>> InputWgs84 = new InputPort<Stamp<Wgs84[]>>();

        public InputPort<Stamp<Wgs84>> InputWgs84Refer = new InputPort<Stamp<Wgs84>>();

        public OutputPort<Stamp<Vector2[]>> Output = new OutputPort<Stamp<Vector2[]>>();

       
        public OutputPort<Stamp<Trigger>> OutputWgs84RefPushTrigger = new OutputPort<Stamp<Trigger>>();

        /// <summary>
        /// Stays null until the first reference arrives. While it is null, incoming arrays are
        /// dropped.
        /// </summary>
        private Wgs84 refer;
        public override async Task ExecuteAsync(System.Threading.CancellationToken token)
        {
            var taskRefer = InputWgs84Refer.WaitToReadAsync(token);
            var taskWgs84 = InputWgs84.WaitToReadAsync(token);
            var ctsRequireRefer = new System.Threading.CancellationTokenSource();
            // A new timer is created on every call. The one-second wait restarts each time
            // ExecuteAsync runs.
            var taskTimerRequireRefer = Task.Delay(TimeSpan.FromSeconds(1), ctsRequireRefer.Token);
            var tasks = new List<Task> { taskRefer, taskWgs84, taskTimerRequireRefer };
            // WhenAny's choice among tasks that are already complete depends on the list order
            // that Shuffle leaves.
            tasks.Shuffle();
            var completedTask = await Task.WhenAny(tasks);

            // The request trigger is sent only while no reference is known. Once a reference
            // exists, a timer win does nothing.
            if (completedTask == taskTimerRequireRefer && refer == null)
            {
                await OutputWgs84RefPushTrigger.WriteAsync(StampFactory.Make(new Trigger()), token);
            }
            // Cancelling here stops this call's timer whichever task won.
            ctsRequireRefer.Cancel();
            if (completedTask == taskWgs84)
            {
                var stamp = await InputWgs84.ReadAsync(token);
                // The array has already been read, so returning here discards it rather than
                // keeping it for later.
                if (refer == null)
                {
                    return;
                }
                var wgs84Array = stamp.Data;
                var vector2List = new List<Vector2>();
                foreach (var wgs84 in wgs84Array)
                {
                   
                    var enu=CoordinateConverter.Wgs84ToEnu(wgs84, refer);
                    //转换为局部坐标系
                    vector2List.Add(new Vector2((float)enu.N, -(float)enu.E));
                }
                await Output.WriteAsync(StampFactory.Make(vector2List.ToArray()), token);
             
            }
            if (completedTask == taskRefer)
            {
                var stamp = await InputWgs84Refer.ReadAsync(token);
                refer = stamp.Data;
                // This runs right after the reference is replaced, so whatever CleanCache removes
                // from the point input is never converted against the new reference.
                InputWgs84.CleanCache();
            }
        }
    }
}
