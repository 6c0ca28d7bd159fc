/*
 * Moves values between typed ports and plain objects so a caller can handle ports without knowing
 * their element type. Each of the three methods tests the same 25 `Stamp<T>` element types against
 * the concrete generic port type. The two input-side methods either start a wait or read a stamp
 * and unwrap its `Data` as `object`. `ParseAsync` does the reverse: it wraps an object in a new
 * stamp and writes it to the matching output port. The object `ReadTaskAsync` yields has the form
 * `ParseAsync` accepts, and adding a type means adding it to all three lists consistently.
 */
using Norvilin.Robobase.Component.Algorithm.PathRecordAndLoad;
using Norvilin.Robobase.Component.Algorithm.PathRecordAndLoad.DataType;
using Norvilin.Robobase.Component.Algorithm.PathTracker.Mpc.DateType;
using Norvilin.Robobase.Component.Business.HandCart;
using Norvilin.Robobase.Component.Communication;
using Norvilin.Robobase.Component.Driver.DataType;
using Norvilin.Robobase.Component.Driver.Joystick;
using Norvilin.Robobase.Component.Driver.PantilCamera;
using Norvilin.Robobase.Component.Driver.Rtk.DataType;
using Norvilin.Robobase.Geometry;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Norvilin.Robobase.Component.Tools.Channel.Tools
{
    /// <summary>
    /// Holds no state; every method works only on the port, value and token it is given, so calls
    /// for different ports share nothing here.
    /// </summary>
    public static class ChannelUtils
    {
        /// <summary>
        /// Returns the port's own `WaitToReadAsync` task for the first arm whose closed generic
        /// `InputPort&lt;Stamp&lt;T&gt;&gt;` type matches the runtime port. If no arm matches, the
        /// result is a null reference, not a task. That happens for an output port, an unlisted
        /// element type, or a null port, since type patterns never match null. Awaiting that null
        /// throws `NullReferenceException`, so a caller must check the returned value before
        /// awaiting it.
        /// </summary>
        public static Task<bool> WaitToReadTaskAsync(BasePort port, CancellationToken token) => port switch
        {
            InputPort<Stamp<int>> int_port => int_port.WaitToReadAsync(token),
            InputPort<Stamp<bool>> bool_port => bool_port.WaitToReadAsync(token),
            InputPort<Stamp<double>> double_port => double_port.WaitToReadAsync(token),
            InputPort<Stamp<string>> string_port => string_port.WaitToReadAsync(token),
            InputPort<Stamp<Pose2D>> pose_port => pose_port.WaitToReadAsync(token),
            InputPort<Stamp<Pose2D[]>> poses_port => poses_port.WaitToReadAsync(token),
            InputPort<Stamp<RecordPose>> record_pose_port => record_pose_port.WaitToReadAsync(token),
            InputPort<Stamp<RecordPath>> record_path_port => record_path_port.WaitToReadAsync(token),
            InputPort<Stamp<RecordReport>> record_report_port => record_report_port.WaitToReadAsync(token),
            InputPort<Stamp<RecordKeyPose>> record_keypose_port => record_keypose_port.WaitToReadAsync(token),
            InputPort<Stamp<JoystickChassisControl>> chassis_ctrl_port => chassis_ctrl_port.WaitToReadAsync(token),
            InputPort<Stamp<JoystickChassisEmerge>> chassis_emerge_port => chassis_emerge_port.WaitToReadAsync(token),
            InputPort<Stamp<JoystickChassisRight>> chassis_right_port => chassis_right_port.WaitToReadAsync(token),
            InputPort<Stamp<PantilCameraMotion>> camera_motion_port => camera_motion_port.WaitToReadAsync(token),
            InputPort<Stamp<PantilCameraCenter>> camera_center_port => camera_center_port.WaitToReadAsync(token),
            InputPort<Stamp<CanFrame>> can_port => can_port.WaitToReadAsync(token),
            InputPort<Stamp<RtkAccount>> rtk_account_port => rtk_account_port.WaitToReadAsync(token),
            InputPort<Stamp<Trigger>> trigger_port => trigger_port.WaitToReadAsync(token),
            InputPort<Stamp<Wgs84>> wgs_port => wgs_port.WaitToReadAsync(token),
            InputPort<Stamp<Gpgga>> gpgga_port => gpgga_port.WaitToReadAsync(token),
            InputPort<Stamp<Diagnostics>> diag_port => diag_port.WaitToReadAsync(token),
            InputPort<Stamp<GridMap2D>> gridmap_port => gridmap_port.WaitToReadAsync(token),
            InputPort<Stamp<HandcartTrackMessage>> message_port => message_port.WaitToReadAsync(token),
            InputPort<Stamp<TrackPath>> track_path_port => track_path_port.WaitToReadAsync(token),
            InputPort<Stamp<NMpcParameter>> nmpc_para_port => nmpc_para_port.WaitToReadAsync(token),
            _ => null,
        };

        /// <summary>
        /// Unlike `WaitToReadTaskAsync`, this method is `async`, so an unmatched or null port
        /// yields a completed task whose result is null rather than a null task. A matched port's
        /// `ReadAsync` stamp is awaited and only its `Data` is returned. The timestamp or other
        /// stamp fields are dropped, and value types such as int, bool and double come back boxed.
        /// </summary>
        public static async Task<object> ReadTaskAsync(BasePort port, CancellationToken token) => port switch
        {
            InputPort<Stamp<int>> int_port => (await int_port.ReadAsync(token)).Data,
            InputPort<Stamp<bool>> bool_port => (await bool_port.ReadAsync(token)).Data,
            InputPort<Stamp<double>> double_port => (await double_port.ReadAsync(token)).Data,
            InputPort<Stamp<string>> string_port => (await string_port.ReadAsync(token)).Data,
            InputPort<Stamp<Pose2D>> pose_port => (await pose_port.ReadAsync(token)).Data,
            InputPort<Stamp<Pose2D[]>> poses_port => (await poses_port.ReadAsync(token)).Data,
            InputPort<Stamp<RecordPose>> record_pose_port => (await record_pose_port.ReadAsync(token)).Data,
            InputPort<Stamp<RecordPath>> record_path_port => (await record_path_port.ReadAsync(token)).Data,
            InputPort<Stamp<RecordReport>> record_report_port => (await record_report_port.ReadAsync(token)).Data,
            InputPort<Stamp<RecordKeyPose>> record_keypose_port => (await record_keypose_port.ReadAsync(token)).Data,
            InputPort<Stamp<JoystickChassisControl>> chassis_ctrl_port => (await chassis_ctrl_port.ReadAsync(token)).Data,
            InputPort<Stamp<JoystickChassisEmerge>> chassis_emerge_port => (await chassis_emerge_port.ReadAsync(token)).Data,
            InputPort<Stamp<JoystickChassisRight>> chassis_right_port => (await chassis_right_port.ReadAsync(token)).Data,
            InputPort<Stamp<PantilCameraMotion>> camera_motion_port => (await camera_motion_port.ReadAsync(token)).Data,
            InputPort<Stamp<PantilCameraCenter>> camera_center_port => (await camera_center_port.ReadAsync(token)).Data,
            InputPort<Stamp<CanFrame>> can_port => (await can_port.ReadAsync(token)).Data,
            InputPort<Stamp<RtkAccount>> rtk_account_port => (await rtk_account_port.ReadAsync(token)).Data,
            InputPort<Stamp<Trigger>> trigger_port => (await trigger_port.ReadAsync(token)).Data,
            InputPort<Stamp<Wgs84>> wgs_port => (await wgs_port.ReadAsync(token)).Data,
            InputPort<Stamp<Gpgga>> gpgga_port => (await gpgga_port.ReadAsync(token)).Data,
            InputPort<Stamp<Diagnostics>> diag_port => (await diag_port.ReadAsync(token)).Data,
            InputPort<Stamp<GridMap2D>> gridmap_port => (await gridmap_port.ReadAsync(token)).Data,
            InputPort<Stamp<HandcartTrackMessage>> message_port => (await message_port.ReadAsync(token)).Data,
            InputPort<Stamp<TrackPath>> track_path_port => (await track_path_port.ReadAsync(token)).Data,
            InputPort<Stamp<NMpcParameter>> nmpc_para_port => (await nmpc_para_port.ReadAsync(token)).Data,
            _ => null,
        };

        /// <summary>
        /// Wraps `data` with `StampFactory.Make&lt;T&gt;` and writes it to `basePort`, but only
        /// when both the runtime type of `data` and the port's closed generic type agree on the
        /// same `T`. The checks are independent `if`s rather than an else chain, so every test is
        /// evaluated. Any pair that does not line up writes nothing and raises no error. A null
        /// `data` fails every `is` test and is silently dropped.
        /// </summary>
        public static async Task ParseAsync(BasePort basePort, object data, CancellationToken token)
        {
            // Type patterns test the exact boxed type without numeric conversion. A boxed int 5
            // passes this test, while a boxed long 5 does not, so the long is never sent to an int
            // port.
            if (data is int int_data)
                if (basePort is OutputPort<Stamp<int>> int_port)
                    await int_port.WriteAsync(StampFactory.Make<int>(int_data), token);
            if (data is bool bool_data)
                if (basePort is OutputPort<Stamp<bool>> bool_port)
                    await bool_port.WriteAsync(StampFactory.Make<bool>(bool_data), token);
            // A boxed int 3 does not satisfy `data is double`, so passing 3 for a double port
            // writes nothing; the caller must supply 3.0. The reverse also holds: a boxed 3.0 is
            // not written to an int port by the check above.
            if (data is double double_data)
                if (basePort is OutputPort<Stamp<double>> double_port)
                    await double_port.WriteAsync(StampFactory.Make<double>(double_data), token);
            // A null string fails this pattern, so an empty-or-null distinction is not possible
            // here: only non-null strings reach a string port.
            if (data is string string_data)
                if (basePort is OutputPort<Stamp<string>> string_port)
                    await string_port.WriteAsync(StampFactory.Make<string>(string_data), token);
            // Matches a single `Pose2D` only; a `Pose2D` sent to a `Pose2D[]` port fails the next
            // port check and is not wrapped into an array.
            if (data is Pose2D pose_data)
                if (basePort is OutputPort<Stamp<Pose2D>> pose_port)
                    await pose_port.WriteAsync(StampFactory.Make<Pose2D>(pose_data), token);
            // An array value needs an `OutputPort<Stamp<Pose2D[]>>`; the array reference itself is
            // what gets passed to `StampFactory.Make`.
            if (data is Pose2D[] poses_data)
                if (basePort is OutputPort<Stamp<Pose2D[]>> poses_port)
                    await poses_port.WriteAsync(StampFactory.Make<Pose2D[]>(poses_data), token);
            // The four record types each need their own port type; a `RecordPose` is not written
            // to a `RecordPath` or `RecordKeyPose` port even if the port exists.
            if (data is RecordPose record_pose_data)
                if (basePort is OutputPort<Stamp<RecordPose>> record_pose_port)
                    await record_pose_port.WriteAsync(StampFactory.Make<RecordPose>(record_pose_data), token);
            if (data is RecordPath record_path_data)
                if (basePort is OutputPort<Stamp<RecordPath>> record_path_port)
                    await record_path_port.WriteAsync(StampFactory.Make<RecordPath>(record_path_data), token);
            if (data is RecordReport record_report_data)
                if (basePort is OutputPort<Stamp<RecordReport>> record_report_port)
                    await record_report_port.WriteAsync(StampFactory.Make<RecordReport>(record_report_data), token);
            if (data is RecordKeyPose record_keypose_data)
                if (basePort is OutputPort<Stamp<RecordKeyPose>> record_keypose_port)
                    await record_keypose_port.WriteAsync(StampFactory.Make<RecordKeyPose>(record_keypose_data), token);
            // The three joystick message types are separate element types, so control, emergency
            // and right-hand messages each require a port declared for exactly that type.
            if (data is JoystickChassisControl chassis_ctrl_data)
                if (basePort is OutputPort<Stamp<JoystickChassisControl>> chassis_ctrl_port)
                    await chassis_ctrl_port.WriteAsync(StampFactory.Make<JoystickChassisControl>(chassis_ctrl_data), token);
            if (data is JoystickChassisEmerge chassis_emerge_data)
                if (basePort is OutputPort<Stamp<JoystickChassisEmerge>> chassis_emerge_port)
                    await chassis_emerge_port.WriteAsync(StampFactory.Make<JoystickChassisEmerge>(chassis_emerge_data), token);
            if (data is JoystickChassisRight chassis_right_data)
                if (basePort is OutputPort<Stamp<JoystickChassisRight>> chassis_right_port)
                    await chassis_right_port.WriteAsync(StampFactory.Make<JoystickChassisRight>(chassis_right_data), token);
            if (data is PantilCameraMotion camera_motion_data)
                if (basePort is OutputPort<Stamp<PantilCameraMotion>> camera_motion_port)
                    await camera_motion_port.WriteAsync(StampFactory.Make<PantilCameraMotion>(camera_motion_data), token);
            if (data is PantilCameraCenter camera_center_data)
                if (basePort is OutputPort<Stamp<PantilCameraCenter>> camera_center_port)
                    await camera_center_port.WriteAsync(StampFactory.Make<PantilCameraCenter>(camera_center_data), token);
            // CAN frames follow the same rule: the value must be a `CanFrame` and the port an
            // `OutputPort<Stamp<CanFrame>>`, or the call completes without sending.
            if (data is CanFrame can_data)
                if (basePort is OutputPort<Stamp<CanFrame>> can_port)
                    await can_port.WriteAsync(StampFactory.Make<CanFrame>(can_data), token);
            if (data is RtkAccount rtk_account_data)
                if (basePort is OutputPort<Stamp<RtkAccount>> rtk_account_port)
                    await rtk_account_port.WriteAsync(StampFactory.Make<RtkAccount>(rtk_account_data), token);
            if (data is Trigger trigger_data)
                if (basePort is OutputPort<Stamp<Trigger>> trigger_port)
                    await trigger_port.WriteAsync(StampFactory.Make<Trigger>(trigger_data), token);
            if (data is Wgs84 wgs_data)
                if (basePort is OutputPort<Stamp<Wgs84>> wgs_port)
                    await wgs_port.WriteAsync(StampFactory.Make<Wgs84>(wgs_data), token);
            if (data is Gpgga gpgga_data)
                if (basePort is OutputPort<Stamp<Gpgga>> gpgga_port)
                    await gpgga_port.WriteAsync(StampFactory.Make<Gpgga>(gpgga_data), token);
            if (data is Diagnostics diag_data)
                if (basePort is OutputPort<Stamp<Diagnostics>> diag_port)
                    await diag_port.WriteAsync(StampFactory.Make<Diagnostics>(diag_data), token);
            if (data is GridMap2D gridmap_data)
                if (basePort is OutputPort<Stamp<GridMap2D>> gridmap_port)
                    await gridmap_port.WriteAsync(StampFactory.Make<GridMap2D>(gridmap_data), token);
            // The data is tested as `HandcartTrackMessage` and written only to a port whose
            // element type is `Stamp<HandcartTrackMessage>`. `TrackPath`, checked next, uses a
            // different port type.
            if (data is HandcartTrackMessage track_data)
                if (basePort is OutputPort<Stamp<HandcartTrackMessage>> message_port)
                    await message_port.WriteAsync(StampFactory.Make<HandcartTrackMessage>(track_data), token);
            if (data is TrackPath track_path_data)
                if (basePort is OutputPort<Stamp<TrackPath>> track_path_port)
                    await track_path_port.WriteAsync(StampFactory.Make<TrackPath>(track_path_data), token);
            // The last check; the method returns no result. A caller cannot learn from it whether
            // any write happened. Each write is awaited before the next check, and the token is
            // passed to it.
            if (data is NMpcParameter nmpc_para_data)
                if (basePort is OutputPort<Stamp<NMpcParameter>> nmpc_para_port)
                    await nmpc_para_port.WriteAsync(StampFactory.Make<NMpcParameter>(nmpc_para_data), token);
        }
    }
}
