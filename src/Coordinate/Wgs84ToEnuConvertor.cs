/*
 * Converts latitude, longitude and altitude to ENU offsets around a reference point, for single
 * points and arrays. The reference comes from the optional Wgs84Refer property at enable time or
 * from InputWgs84Refer at any later moment. Each ExecuteAsync call serves one ready port. Points
 * that arrive before a reference exists are read and dropped.
 */
using Norvilin.Robobase.Component.Coordinate.Tools;
using Norvilin.Robobase.Component.Driver.Rtk.DataType;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Norvilin.Robobase.Component.Coordinate
{
    [Serializable]
    public class Wgs84ToEnuConvertor : BaseComponent
    {
        public InputPort<Stamp<Wgs84>> InputWgs84 = new InputPort<Stamp<Wgs84>>();
        public InputPort<Stamp<Wgs84[]>> InputWgs84Array = new InputPort<Stamp<Wgs84[]>>();
        public InputPort<Stamp<Wgs84>> InputWgs84Refer = new InputPort<Stamp<Wgs84>>();
        public OutputPort<Stamp<Enu>> OutputEnu = new OutputPort<Stamp<Enu>>();
        public OutputPort<Stamp<Enu[]>> OutputEnuArray = new OutputPort<Stamp<Enu[]>>();
        /// <summary>
        /// Current reference; it stays null until the property or the reference port supplies one.
        /// </summary>
        private Wgs84 _refer;

        public Wgs84ToEnuConvertor()
        {
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Property,
                PropertyName = "Wgs84Refer",
                PropertyType = typeof(Wgs84),
                Required = false
            });
        }

        protected override void OnEnable()
        {
            var reference = GetProperty("Wgs84Refer");
            if (reference != null) _refer = (Wgs84)reference;
        }
        public override async Task ExecuteAsync(CancellationToken token)
        {
            var recWgs84Task = InputWgs84.WaitToReadAsync(token);
            var recWgs84ArrayTask = InputWgs84Array.WaitToReadAsync(token);
            var recReferTask = InputWgs84Refer.WaitToReadAsync(token);
            var tasks = new[] { recWgs84Task, recWgs84ArrayTask, recReferTask };
            // The order after Shuffle decides which already-ready port Task.WhenAny returns;
            // testing the reference branch first in the if chain does not give it priority.
            tasks.Shuffle();
            var completedTask = await Task.WhenAny(tasks);
            if (completedTask == recReferTask)
            {
                var data = await InputWgs84Refer.ReadAsync(token);
                _refer = data.Data;
            }
            else if (completedTask == recWgs84Task)
            {
                var data = await InputWgs84.ReadAsync(token);
                // The point is already consumed, so it is lost rather than held until a reference
                // arrives.
                if (_refer == null) return;
                var result = CoordinateConverter.Wgs84ToEnu(data.Data, _refer);
                await OutputEnu.WriteAsync(StampFactory.Make(result), token);
            }
            else if (completedTask == recWgs84ArrayTask)
            {
                var data = await InputWgs84Array.ReadAsync(token);
                if (_refer == null) return;
                // Every element uses the same reference, so all offsets in the output share one
                // origin.
                var result = data.Data.Select(wgs84 => CoordinateConverter.Wgs84ToEnu(wgs84, _refer)).ToArray();
                await OutputEnuArray.WriteAsync(StampFactory.Make(result), token);
            }
        }
    }
}
