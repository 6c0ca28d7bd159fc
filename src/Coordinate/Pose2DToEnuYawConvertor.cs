/*
 * Converts planar poses back to ENU positions and yaw angles, singly or as arrays, adding a fixed
 * DiffYaw offset to each yaw. East is minus pose Y, north is pose X and up is always 0. Yaw is
 * minus the pose direction plus DiffYaw, the inverse of EnuYawToPose2DConvertor apart from that
 * offset. Position and yaw go out on separate ports, ENU first.
 */
using Norvilin.Robobase.Component.Driver.Rtk.DataType;
using Norvilin.Robobase.Geometry;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Norvilin.Robobase.Component.Coordinate
{
    [Serializable]
    public class Pose2DToEnuYawConvertor : BaseComponent
    {
        public double _diffYaw;
        public InputPort<Stamp<Pose2D>> InputPose2D = new InputPort<Stamp<Pose2D>>();
        public InputPort<Stamp<Pose2D[]>> InputPose2DArray = new InputPort<Stamp<Pose2D[]>>();
        public OutputPort<Stamp<Enu>> OutputEnu = new OutputPort<Stamp<Enu>>();
        public OutputPort<Stamp<double>> OutputYaw = new OutputPort<Stamp<double>>();
        public OutputPort<Stamp<Enu[]>> OutputEnuArray = new OutputPort<Stamp<Enu[]>>();
        public OutputPort<Stamp<double[]>> OutputYawArray = new OutputPort<Stamp<double[]>>();

        public Pose2DToEnuYawConvertor()
        {
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Property,
                PropertyName = "DiffYaw",
                PropertyType = typeof(double),
                Required = true
            });
        }

        protected override void OnEnable()
        {
            // DiffYaw is required; the unboxing cast throws if it is missing or not a double.
            _diffYaw = (double)GetProperty("DiffYaw");
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var recPose2DTask = InputPose2D.WaitToReadAsync(token);
            var recPose2DArrayTask = InputPose2DArray.WaitToReadAsync(token);
            // With no reordering, the array task is listed first, so it wins whenever both ports
            // are already ready.
            var completedTask = await Task.WhenAny(recPose2DArrayTask, recPose2DTask);
            if (completedTask == recPose2DTask)
            {
                var dataPose2D = await InputPose2D.ReadAsync(token);
                var pose2D = dataPose2D.Data;
                // Example: position (4, -3), direction -0.5 and DiffYaw 0.1 give E = 3, N = 4, U =
                // 0 and yaw 0.6.
                var convertResult = new Enu(-pose2D.Position.Y ,pose2D.Position.X, 0);
                var convertYaw = -pose2D.Direction + _diffYaw;
                await OutputEnu.WriteAsync(StampFactory.Make(convertResult), token);
                // The single path waits 50 ms between the ENU and yaw writes; the array path below
                // writes both back to back.
                await Task.Delay(50);
                await OutputYaw.WriteAsync(StampFactory.Make(convertYaw), token);
            }
            else if (completedTask == recPose2DArrayTask)
            {
                var dataPose2DArray = await InputPose2DArray.ReadAsync(token);
                var pose2DArray = dataPose2DArray.Data;
                var convertResult = pose2DArray.Select(p => new Enu(-p.Position.Y, p.Position.X, 0)).ToArray();
                var yaws = pose2DArray.Select(p => -p.Direction + _diffYaw).ToArray();
                await OutputEnuArray.WriteAsync(StampFactory.Make(convertResult), token);
                await OutputYawArray.WriteAsync(StampFactory.Make(yaws), token);
            }
        }
    }
}
