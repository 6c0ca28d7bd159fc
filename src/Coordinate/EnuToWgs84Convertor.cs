/*
 * Converts local east-north-up offsets to latitude, longitude and altitude around a reference
 * point, for single points and for arrays. The reference comes from the optional Wgs84Refer
 * property at enable time. A message on InputWgs84Refer can replace it at any moment, and
 * conversions use whatever reference is current. Each ExecuteAsync call serves one port. ENU
 * messages that arrive before any reference exists are read and discarded, not queued.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Coordinate.Tools;
using Norvilin.Robobase.Component.Driver.Rtk.DataType;

// ReSharper disable once CheckNamespace

namespace Norvilin.Robobase.Component.Coordinate {
    /// <summary>
    /// ENU 坐标转换到 RTK 坐标，ENU 坐标系，主要与相对位置和姿态有关的解算，是以平面相切的局部化坐标系。
    /// 即将切平面的经纬高作为基准点，然后进行运算的。
    /// </summary>
    [Serializable]
    public class EnuToWgs84Convertor : BaseComponent {
        /// <summary>
        /// Current reference point; it stays null until the property or the reference port supplies
        /// one.
        /// </summary>
        private Wgs84 _refer;
        public InputPort<Stamp<Enu[]>> InputEnuArray = new InputPort<Stamp<Enu[]>>();
        public InputPort<Stamp<Enu>> InputEnu = new InputPort<Stamp<Enu>>();
        public InputPort<Stamp<Wgs84>> InputWgs84Refer = new InputPort<Stamp<Wgs84>>();
        public OutputPort<Stamp<Wgs84>> OutputWgs84 = new OutputPort<Stamp<Wgs84>>();
        public OutputPort<Stamp<Wgs84[]>> OutputWgs84Array = new OutputPort<Stamp<Wgs84[]>>();

        public EnuToWgs84Convertor() {
            Constraints.Add(new Constraint {
                Type = ConstraintType.Property,
                PropertyName = "Wgs84Refer",
                PropertyType = typeof(Wgs84),
                Required = false
            });
        }

        protected override void OnEnable() {
            // The property is optional, so a missing value leaves any earlier reference untouched.
            var reference = GetProperty("Wgs84Refer");
            if (reference != null) _refer = (Wgs84)reference;
        }

        public override async Task ExecuteAsync(CancellationToken token) {
            var recEnuTask = InputEnu.WaitToReadAsync(token);
            var recEnuArrayTask = InputEnuArray.WaitToReadAsync(token);
            var recReferTask = InputWgs84Refer.WaitToReadAsync(token);
            var tasks = new List<Task> { recEnuTask, recEnuArrayTask, recReferTask };
            // When several ports are ready, Task.WhenAny picks the first finished task by list
            // position, so the order that Shuffle leaves decides which port is served on this
            // call.
            tasks.Shuffle();
            var completedTask = await Task.WhenAny(tasks);
            if (completedTask == recEnuTask) {
                var data = await InputEnu.ReadAsync(token);
                // The message has already been consumed, so without a reference it is dropped.
                if (_refer == null) return;
                var result = CoordinateConverter.EnuToWgs84(data.Data, _refer);
                await OutputWgs84.WriteAsync(StampFactory.Make(result), token);
            } else if (completedTask == recEnuArrayTask) {
                var data = await InputEnuArray.ReadAsync(token);
                if (_refer == null) return;
                var result = data.Data.Select(e => CoordinateConverter.EnuToWgs84(e, _refer)).ToArray();
                await OutputWgs84Array.WriteAsync(StampFactory.Make(result), token);
            } else if (completedTask == recReferTask) {
                var data = await InputWgs84Refer.ReadAsync(token);
                _refer = data.Data;
            }
        }
    }
}
