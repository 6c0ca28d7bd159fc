/*
 * Turns control requests from five input ports into framed command bytes for the camera. Each
 * ExecuteAsync call waits on all five ports and reads one message from whichever wait finishes
 * first. It builds that message's payload with the PantilCameraUtils helpers and passes it through
 * the builder created in OnEnable, which adds head, length and checksum. One call sends at most
 * one command.
 */
using System;
using System.Threading.Tasks;
using System.Threading;
using Norvilin.Robobase.Component.Communication.ByteStream;
using static Norvilin.Robobase.Component.Driver.PantilCamera.PantilCameraUtils;
/// <summary>
/// 将云台摄像机通讯消息编码成
/// 具有包头、有效数据长度和校验码的通讯消息
/// </summary>
namespace Norvilin.Robobase.Component.Driver.PantilCamera
{
    [Serializable]
    public class PantilCameraEncoder: BaseComponent
    {
        public InputPort<Stamp<PantilCameraCommand>> InputQueryCommand = new InputPort<Stamp<PantilCameraCommand>>();
        public InputPort<Stamp<Trigger>> InputBackCenter = new InputPort<Stamp<Trigger>>();
        public InputPort<Stamp<PantilMode>> InputSetMode = new InputPort<Stamp<PantilMode>>();
        public InputPort<Stamp<PantilCameraTarget>> InputSetAngle = new InputPort<Stamp<PantilCameraTarget>>();
        public InputPort<Stamp<PantilCameraMotion>> InputJoystickControl = new InputPort<Stamp<PantilCameraMotion>>();
        public OutputPort<Stamp<byte[]>> OutputBytes = new OutputPort<Stamp<byte[]>>();

        private ByteStreamBuilder _builder;

        protected override void OnEnable()
        {
            _builder = new ByteStreamBuilder(PantilCameraUtils.BuilderRule, PantilCameraUtils.CrcValidator);
        }

        public override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            // The waits are recreated on every call. Only the port whose task WhenAny returns is
            // read, so a message on another port is left for a later call.
            Task<bool> recQueryTask = InputQueryCommand.WaitToReadAsync(cancellationToken);
            Task<bool> recBackCenterTask = InputBackCenter.WaitToReadAsync(cancellationToken);
            Task<bool> recSetModeTask = InputSetMode.WaitToReadAsync(cancellationToken);
            Task<bool> recSetAngleTask = InputSetAngle.WaitToReadAsync(cancellationToken);
            Task<bool> recJoystickControlTask = InputJoystickControl.WaitToReadAsync(cancellationToken);

            //get command
            var completedTask = await Task.WhenAny(recQueryTask, recBackCenterTask, recSetModeTask, recSetAngleTask, recJoystickControlTask);

            //create empty command bytes
            byte[] commandBytes = null;

            //execute corresponding signal
            if (completedTask == recQueryTask) {
                //set query
                var query = await InputQueryCommand.ReadAsync(cancellationToken);
                // QueryCommand returns null for a command it does not list, which leaves
                // commandBytes null and sends nothing.
                commandBytes = QueryCommand(query.Data);
            } else if (completedTask == recBackCenterTask) {
                //set back center
                await InputBackCenter.ReadAsync(cancellationToken);
                commandBytes = SetBackCenterCommand();
            } else if (completedTask == recSetModeTask) {
                //set mode
                var mode = await InputSetMode.ReadAsync(cancellationToken);
                commandBytes = SetModeCommand(mode.Data);
            } else if (completedTask == recSetAngleTask) {
                //set angle
                var target = await InputSetAngle.ReadAsync(cancellationToken);
                // The false flag makes SetAngleCommand write 1 in its last byte rather than the 0
                // used for high speed.
                commandBytes = SetAngleCommand(target.Data.Heading, target.Data.Roll, target.Data.Pitch, false);
            } else if (completedTask == recJoystickControlTask) {
                //set motion
                var motion = await InputJoystickControl.ReadAsync(cancellationToken);
                // Joystick values are speed ratios, not angles: SetSpeedCommand clamps them to
                // [-1, 1] and reverses their sign.
                commandBytes = SetSpeedCommand(motion.Data.Heading, motion.Data.Pitch);
            }

            // A null payload, from an unlisted query or mode, is dropped here instead of being
            // framed.
            if (commandBytes != null){
                //fill correct protocal inof and output
                var sendBytes = _builder.Build(commandBytes);
                await OutputBytes.WriteAsync(StampFactory.Make<byte[]>(sendBytes), cancellationToken);
            }
        }
    }
}
