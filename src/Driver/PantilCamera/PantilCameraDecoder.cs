/*
 * Turns raw serial bytes into typed camera messages. Each ExecuteAsync call reads one byte chunk
 * and feeds it to the parser kept since OnEnable. It then collects every complete package the
 * parser can cut out and routes each decoded message to one of four output ports. Parser and
 * package errors go to OutputDecodeError. OnEnable must run before the first call, because it
 * creates the parser.
 */
using System;
using System.Threading.Tasks;
using System.Threading;
using Norvilin.Robobase.Component.Communication.ByteStream;
/// <summary>
/// 根据串口字节流解码云台摄像机数据消息
/// </summary>
namespace Norvilin.Robobase.Component.Driver.PantilCamera
{
    [Serializable]
    public class PantilCameraDecoder: BaseComponent
    {
        public InputPort<Stamp<byte[]>> InputBytes = new InputPort<Stamp<byte[]>>();
        public OutputPort<Stamp<ICameraInfo>> OutputPantilInfo = new OutputPort<Stamp<ICameraInfo>>();
        public OutputPort<Stamp<PantilAngleInfo>> OutputAngle = new OutputPort<Stamp<PantilAngleInfo>>();
        public OutputPort<Stamp<ByteStreamPackerError>> OutputDecodeError = new OutputPort<Stamp<ByteStreamPackerError>>();
        public OutputPort<Stamp<PantilCameraErrorType>> OutputPantilError = new OutputPort<Stamp<PantilCameraErrorType>>();

        private ByteStreamParser _parser;

        protected override void OnEnable()
        {
            // A new parser is made on each enable, using the 0x55-headed receive rule and the
            // shared CRC8, so bytes buffered under an earlier parser are not carried over.
            _parser = new ByteStreamParser(PantilCameraUtils.ParserRule, PantilCameraUtils.CrcValidator, 1024);
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            // read bytes
            var recByte = await InputBytes.ReadAsync(token);

            //store bytes
            var parseError = _parser.NotifyReceived(recByte.Data);
            // If storing the chunk fails, the error is reported and Process is not called, so no
            // packages are taken out in this call.
            if(parseError != ByteStreamPackerError.Success){
                await OutputDecodeError.WriteAsync(StampFactory.Make<ByteStreamPackerError>(parseError),token);
                return;
            }

            //package based on rule
            var packages = _parser.Process();

            //deal with decoded packages
            foreach (var pkg in packages)
            {
                //report error event
                if (pkg.Item2 != ByteStreamPackerError.Success)
                {
                    // Returning here also skips every later package in the same batch, so none of
                    // them is handled by this call.
                    await OutputDecodeError.WriteAsync(StampFactory.Make<ByteStreamPackerError>(pkg.Item2), token);
                    return;
                }

                //decode correct package
                ICameraInfo pkgData = PantilCameraUtils.DecodeResponse(pkg.Item1);
                // Version, protocol and mode replies share OutputPantilInfo, while angles and
                // device error codes get their own ports. DecodeResponse yields PantilSetSuccess
                // or null for other lengths, and both fall through to default with no output.
                switch (pkgData)
                {
                    case PantilCameraVersion cameraVersionInfo:
                        //output camera version
                        await OutputPantilInfo.WriteAsync(StampFactory.Make<ICameraInfo>(cameraVersionInfo), token);
                        break;
                    case PantilProtocolVersion protocolVersionInfo:
                        //output protocol version
                        await OutputPantilInfo.WriteAsync(StampFactory.Make<ICameraInfo>(protocolVersionInfo), token);
                        break;
                    case PantilModeInfo modeInfo:
                        //output pantil mode
                        await OutputPantilInfo.WriteAsync(StampFactory.Make<ICameraInfo>(modeInfo), token);
                        break;
                    case PantilAngleInfo angleInfo:
                        //output pantil angle
                        await OutputAngle.WriteAsync(StampFactory.Make<PantilAngleInfo>(angleInfo), token);
                        break;
                    case PantilErrorInfo errorInfo:
                        //output pantil error
                        await OutputPantilError.WriteAsync(StampFactory.Make<PantilCameraErrorType>(errorInfo.ErrorTypeCode), token);
                        break;
                    default:
                        break;
                }
            }
        }
    }
}
