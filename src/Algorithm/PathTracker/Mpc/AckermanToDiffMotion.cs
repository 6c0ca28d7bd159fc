/*
 * Converts each incoming Ackerman motion into a differential-drive motion with
 * RobotDifferenceMotion.FromAckerman, passing SimCarLength as the length. Each call reads one
 * message, converts it and writes one message.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Coordinate.Frenet;
using Norvilin.Robobase.Geometry;
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;

namespace Norvilin.Robobase.Component.Algorithm.PathTracker.Mpc
{
    /// <summary>
    /// 阿克曼转差分输出
    /// </summary>
    [Serializable]
    public class AckermanToDiffMotion : BaseComponent
    {
        /// <summary>
        /// 阿克曼运动输入
        /// </summary>
        public InputPort<Stamp<RobotAckermanMotion>> InputAckermanMotion = new InputPort<Stamp<RobotAckermanMotion>>();
        /// <summary>
        /// 差分运动输出
        /// </summary>
        public OutputPort<Stamp<RobotDifferenceMotion>> OutputDifferenceMotion = new OutputPort<Stamp<RobotDifferenceMotion>>();

        /// <summary>
        /// Default length until OnEnable replaces it with the required SimCarLength double
        /// property.
        /// </summary>
        private double _simCarLength = 0.6;

        public AckermanToDiffMotion()
        {
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Property,
                Description = "模拟车辆长度",
                PropertyName = "SimCarLength",
                PropertyType = typeof(double),
                Required = true
            });
        }

        protected override void OnEnable()
        {
            _simCarLength = (double)GetProperty("SimCarLength");
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var ackermanMotion = await InputAckermanMotion.ReadAsync(token);
            var diffMotion = RobotDifferenceMotion.FromAckerman(ackermanMotion.Data, _simCarLength);
            await OutputDifferenceMotion.WriteAsync(StampFactory.Make(diffMotion), token);
        }
    }
}
