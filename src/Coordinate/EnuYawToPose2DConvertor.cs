/*
 * Turns ENU positions plus yaw angles into planar poses, either one pair at a time or as matched
 * arrays. Each call waits until both single ports or both array ports have data. It then reads one
 * message from each port of that pair and writes the result. The mapping sets pose X to north,
 * pose Y to minus east and direction to minus yaw. It mirrors the mapping in
 * Pose2DToEnuYawConvertor apart from the DiffYaw offset.
 */
using Norvilin.Robobase.Component.Driver.Rtk.DataType;
using Norvilin.Robobase.Geometry;
using System;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;

namespace Norvilin.Robobase.Component.Coordinate
{
    [Serializable]
    public class EnuYawToPose2DConvertor : BaseComponent
    {
        public InputPort<Stamp<Enu>> InputEnu = new InputPort<Stamp<Enu>>();
        public InputPort<Stamp<Enu[]>> InputEnuArray = new InputPort<Stamp<Enu[]>>();
        public InputPort<Stamp<double>> InputYaw = new InputPort<Stamp<double>>();
        public InputPort<Stamp<double[]>> InputYawArray = new InputPort<Stamp<double[]>>();
        public OutputPort<Stamp<Pose2D>> OutputPose2D = new OutputPort<Stamp<Pose2D>>();
        public OutputPort<Stamp<Pose2D[]>> OutputPose2DArray = new OutputPort<Stamp<Pose2D[]>>();

        public override async Task ExecuteAsync(CancellationToken token)
        {
            Task<bool> singleEnuTask = InputEnu.WaitToReadAsync(token);
            Task<bool> arrayEnuTask = InputEnuArray.WaitToReadAsync(token);
            Task<bool> singleYawTask = InputYaw.WaitToReadAsync(token);
            Task<bool> arrayYawTask = InputYawArray.WaitToReadAsync(token);

            var singleTasks = new Task[]
            {
                singleEnuTask, singleYawTask
            };
            var arrayTasks = new Task[]
            {
                arrayEnuTask, arrayYawTask
            };

            // A pair counts as ready only when both of its ports are; one port alone never
            // triggers output.
            Task singleTasksAll = Task.WhenAll(singleTasks);
            Task arrayTasksAll = Task.WhenAll(arrayTasks);

            var completedTask = await Task.WhenAny(singleTasksAll, arrayTasksAll);
            if (completedTask == singleTasksAll)
            {
                var enuStamp = await InputEnu.ReadAsync(token);
                var yawStamp = await InputYaw.ReadAsync(token);
                var enu = enuStamp.Data;
                var yaw = yawStamp.Data;

                // Example: E = 3, N = 4 and yaw = 0.5 give position (4, -3) and direction -0.5;
                // ENU values are narrowed to float for Vector2.
                Pose2D result = new Pose2D(new Vector2((float)enu.N, (float)-enu.E), -yaw);
                await OutputPose2D.WriteAsync(StampFactory.Make(result), token);
            }
            else if (completedTask == arrayTasksAll)
            {
                var enuArrayStamp = await InputEnuArray.ReadAsync(token);
                var yawArrayStamp = await InputYawArray.ReadAsync(token);
                var enus = enuArrayStamp.Data;
                var yaws = yawArrayStamp.Data;

                // Zip stops at the shorter array, so surplus ENU points or yaws are dropped
                // without error.
                var result = enus.Zip(yaws, (enu, yaw) => new Pose2D(new Vector2((float)enu.N, (float)-enu.E), -yaw)).ToArray();
                await OutputPose2DArray.WriteAsync(StampFactory.Make(result), token);
            }
        }
    }
}
