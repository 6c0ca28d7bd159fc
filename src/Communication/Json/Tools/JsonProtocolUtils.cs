/*
 * Writes a boxed value to an output port whose declared stamp type matches the value's runtime
 * type. The value is tested against a fixed list of types: int, float, double, decimal, string,
 * bool, DateTime, TimeSpan, Vector2 and Vector2[], Wgs84 and Wgs84[], PathOperation and
 * RtkAccount. The value is wrapped by StampFactory.Make and written only when the port is exactly
 * OutputPort<Stamp<that type>>. Every other combination ends in an ArgumentException.
 */
using Norvilin.Robobase.Component.Driver.Rtk.DataType;
using Norvilin.Robobase.Component.Tools.FileOperate.DataType;
using System;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;

namespace Norvilin.Robobase.Component.Communication.Json.Tools
{
    public class JsonProtocolUtils
    {
        /// <summary>
        /// No conversion is attempted. An int sent to an OutputPort&lt;Stamp&lt;double&gt;&gt;
        /// takes the int branch, fails the port test and throws, as does a null value or a long.
        /// JsonDecoder.Parse first converts the token to the port's own type, so there the value
        /// type and port type line up whenever that type is in this list.
        /// </summary>
        public static async Task WriteToOutputPortAsync(BasePort basePort, object value, CancellationToken token)
        {
            // Each branch returns right after its write, so a call writes at most once.
            if (value is int valueInt)
            {
                if (basePort is OutputPort<Stamp<int>> intPort)
                {
                    await intPort.WriteAsync(StampFactory.Make(valueInt), token);
                    return;
                }
            }
            else if (value is float valueFloat)
            {
                if (basePort is OutputPort<Stamp<float>> floatPort)
                {
                    await floatPort.WriteAsync(StampFactory.Make(valueFloat), token);
                    return;
                }
            }
            else if (value is double valueDouble)
            {
                if (basePort is OutputPort<Stamp<double>> doublePort)
                {
                    await doublePort.WriteAsync(StampFactory.Make(valueDouble), token);
                    return;
                }
            }
            else if (value is decimal valueDecimal)
            {
                if (basePort is OutputPort<Stamp<decimal>> decimalPort)
                {
                    await decimalPort.WriteAsync(StampFactory.Make(valueDecimal), token);
                    return;
                }
            }
            else if (value is string valueString)
            {
                if (basePort is OutputPort<Stamp<string>> stringPort)
                {
                    await stringPort.WriteAsync(StampFactory.Make(valueString), token);
                    return;
                }
            }
            else if (value is bool valueBool)
            {
                if (basePort is OutputPort<Stamp<bool>> boolPort)
                {
                    await boolPort.WriteAsync(StampFactory.Make(valueBool), token);
                    return;
                }
            }
            else if (value is DateTime dateTime)
            {
                if (basePort is OutputPort<Stamp<DateTime>> dateTimePort)
                {
                    await dateTimePort.WriteAsync(StampFactory.Make(dateTime), token);
                    return;
                }
            }
            else if (value is TimeSpan timeSpan)
            {
                if (basePort is OutputPort<Stamp<TimeSpan>> timeSpanPort)
                {
                    await timeSpanPort.WriteAsync(StampFactory.Make(timeSpan), token);
                    return;
                }
            }
            else if (value is Vector2 vector2)
            {
                if (basePort is OutputPort<Stamp<Vector2>> vector2Port)
                {
                    await vector2Port.WriteAsync(StampFactory.Make(vector2), token);
                    return;
                }
            }
            else if (value is Vector2[] vector2Array)
            {
                // Arrays need their own branches because a Vector2[] or Wgs84[] value does not
                // match the single-element pattern. The port must be declared with the array type.
                if (basePort is OutputPort<Stamp<Vector2[]>> vector2ArrayPort)
                {
                    await vector2ArrayPort.WriteAsync(StampFactory.Make(vector2Array), token);
                    return;
                }
            }
            else if (value is Wgs84 wgs84)
            {
                if (basePort is OutputPort<Stamp<Wgs84>> wgs84Port)
                {
                    await wgs84Port.WriteAsync(StampFactory.Make(wgs84), token);
                    return;
                }
            }
            else if (value is Wgs84[] wgs84Array)
            {
                if (basePort is OutputPort<Stamp<Wgs84[]>> wgs84ArrayPort)
                {
                    await wgs84ArrayPort.WriteAsync(StampFactory.Make(wgs84Array), token);
                    return;
                }
            }
            else if (value is PathOperation pathOperation)
            {
                if (basePort is OutputPort<Stamp<PathOperation>> pathOperationPort)
                {
                    await pathOperationPort.WriteAsync(StampFactory.Make(pathOperation), token);
                    return;
                }
            }
            else if (value is RtkAccount rtkAccount)
            {
                if (basePort is OutputPort<Stamp<RtkAccount>> rtkAccountPort)
                {
                    await rtkAccountPort.WriteAsync(StampFactory.Make(rtkAccount), token);
                    return;
                }
            }

            // Reached for an unsupported value type, for null, and for a supported value whose
            // port holds a different stamp type.
            throw new ArgumentException("未被支持的数据类型");
        }
    }
}
