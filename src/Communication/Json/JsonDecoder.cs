/*
 * Extracts typed values from one JSON text message and writes each value to its own configured
 * output port. When the component is enabled, each data output port may get a compiled schema,
 * stored in the port's _jsonSchema property. That schema comes either from the port's own
 * JsonSchema text or from a field/value template. On each execution the component waits for one
 * JSON string and one IP address. Parse then validates and queries the JSON for each port and
 * writes any value found through JsonProtocolUtils. Afterwards the IP address goes out only if
 * some port succeeded, followed by the success flag.
 */
using Norvilin.Robobase.Component.Communication.Json.Tools;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Norvilin.Robobase.Component.Communication.Json
{
    [Serializable]
    public class JsonDecoder : BaseComponent
    {
        private string _templateSchemaString;
        public InputPort<Stamp<string>> Input = new InputPort<Stamp<string>>();
        public InputPort<Stamp<IPAddress>> InputIPAddress = new InputPort<Stamp<IPAddress>>();
        public OutputPort<Stamp<bool>> OutputDecodeSuccess = new OutputPort<Stamp<bool>>();
        public OutputPort<Stamp<IPAddress>> OutputIPAddress = new OutputPort<Stamp<IPAddress>>();

        public JsonDecoder(IComponentLogger NLogger) : base(NLogger)
        {
            RegisterInputPort<string>(Input);
            RegisterInputPort<IPAddress>(InputIPAddress);
            RegisterOutputPort<IPAddress>(OutputIPAddress);
            RegisterOutputPort<bool>(OutputDecodeSuccess);

            // This is a placeholder schema for the simple check. OnEnable replaces every
            // occurrence of the text SimpleValidateField with the configured field name, and
            // SimpleValidateValue with the configured value. The result is an object schema that
            // requires that one field to equal that one string. For field "mode" and value "auto",
            // the built schema accepts {"mode":"auto"} and rejects {"mode":"manual"} or {}.
            _templateSchemaString = @"
            {
                ""$schema"": ""http://json-schema.org/draft-07/schema#"",
                ""type"": ""object"",
                ""properties"": {
                    ""SimpleValidateField"": {
                        ""type"": ""string"",
                        ""enum"": [""SimpleValidateValue""]
                    }
                },
                ""required"": [""SimpleValidateField""]
            }";
            // These are per-port parameters. JsonPointer is required and is the path that Parse
            // passes to SelectToken. JsonSchema, or the SimpleValidateField/SimpleValidateValue
            // pair, defines the validation that OnEnable compiles.
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.InputOutputParameterizingProperty,
                PropertyName = "JsonPointer",
                PropertyType = typeof(string),
                AllPort = false,
                Required = true
            });

            Constraints.Add(new Constraint
            {
                Type = ConstraintType.ParameterizingProperty,
                PropertyName = "JsonSchema",
                PropertyType = typeof(string),
                Required = false,
            });

            Constraints.Add(new Constraint
            {
                Type = ConstraintType.InputOutputParameterizingProperty,
                PropertyName = "SimpleValidateField",
                PropertyType = typeof(string),
                Required = false,
            });

            Constraints.Add(new Constraint
            {
                Type = ConstraintType.InputOutputParameterizingProperty,
                PropertyName = "SimpleValidateValue",
                PropertyType = typeof(string),
                Required = false,
            });
        }

        protected override void OnEnable()
        {
            foreach (BasePort basePort in OutputPorts)
            {
                // The two fixed outputs carry the status flag and the forwarded address, not
                // values from the JSON, so they get no schema.
                if (basePort != OutputDecodeSuccess && basePort != OutputIPAddress)
                {
                    string schemaString;

                    // A full JsonSchema takes priority. The simple pair is used only when no
                    // JsonSchema is set and both parts are present. With neither, no _jsonSchema
                    // is stored and Parse skips validation. Invalid schema text makes
                    // JSchema.Parse throw here, at enable time, not during execution.
                    if (basePort.GetProperty("JsonSchema") != null)
                    {
                        schemaString = basePort.GetProperty("JsonSchema").ToString();
                        basePort.SetProperty("_jsonSchema", JSchema.Parse(schemaString));
                    }
                    else if (basePort.GetProperty("SimpleValidateField") != null &&
                            basePort.GetProperty("SimpleValidateValue") != null)
                    {
                        schemaString = _templateSchemaString.Replace("SimpleValidateField",
                            basePort.GetProperty("SimpleValidateField").ToString());

                        schemaString = schemaString.Replace("SimpleValidateValue",
                            basePort.GetProperty("SimpleValidateValue").ToString());

                        basePort.SetProperty("_jsonSchema", JSchema.Parse(schemaString));
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when all of these hold: the text parses as a JSON object, it passes
        /// the port's schema if there is one, the port has a path, the path finds a token, and that
        /// token is written. Any other outcome returns false without writing to the port.
        /// </summary>
        private async Task<bool> Parse(BasePort port, string jsonString, CancellationToken cancellationToken)
        {
            try
            {
                JSchema schema = port.GetProperty("_jsonSchema") as JSchema;

                JObject jObject = JObject.Parse(jsonString);

                if (schema != null && !jObject.IsValid(schema))
                {
                    return false;
                }

                string pointer = port.GetProperty("JsonPointer") as string;

                if (pointer == null)
                {
                    return false;
                }

                // Port types have the form OutputPort<Stamp<X>>, so the first generic argument of
                // the first generic argument is X. For example, an OutputPort<Stamp<double>> port
                // gets the token converted to double.
                Type valueType = port.GetType().GenericTypeArguments[0].GenericTypeArguments[0];

                //通过Json指针找到Json数据项
                JToken token = jObject.SelectToken(pointer);

                // SelectToken returns null when nothing in the document matches the path, so a
                // missing key is logged and counts as a failure for this port only.
                if (token == null)
                {
                    Logger.Error("未找到Json 数据项:" + pointer);
                    return false;
                }

                // The converted value has the port's own element type, which is what lets
                // WriteToOutputPortAsync match it to the port.
                await JsonProtocolUtils.WriteToOutputPortAsync(port, token.ToObject(valueType), cancellationToken);
                return true;
            }
            catch (JsonReaderException e)
            {
                // Malformed JSON text is logged and gives false. Other exceptions are not caught
                // here and reach ExecuteAsync, such as a failed ToObject conversion or the
                // ArgumentException from WriteToOutputPortAsync.
                Logger.Error(e);
                return false;
            }
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            // Results are OR-ed in, so this becomes true as soon as any one port succeeds; it does
            // not require every port to succeed.
            bool allSuccess = false;

            // Both inputs must have data before either is read, so one execution always pairs one
            // JSON message with one address.
            await Task.WhenAll(Input.WaitToReadAsync(token), InputIPAddress.WaitToReadAsync(token));

            var jsonStamp = await Input.ReadAsync(token);
            var ipStamp = await InputIPAddress.ReadAsync(token);

            foreach (BasePort basePort in _outputPorts)
            {
                if (basePort != OutputDecodeSuccess && basePort != OutputIPAddress)
                {
                    // Ports without a string JsonPointer are skipped and leave the flag unchanged.
                    if (basePort.GetProperty("JsonPointer") is string)
                    {
                        bool flag = await Parse(basePort, jsonStamp.Data, token);
                        allSuccess |= flag;
                    }
                }
            }

            //判断是否有Key解析成功，成功后再向下传递IP地址
            if (allSuccess == true)
            {
                await OutputIPAddress.WriteAsync(ipStamp, token);
            }

            // The flag is written on every pass that gets this far, whether decoding succeeded or
            // not.
            await OutputDecodeSuccess.WriteAsync(StampFactory.Make(allSuccess), token);
        }
    }
}
