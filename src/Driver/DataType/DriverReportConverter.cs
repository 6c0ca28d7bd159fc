/*
 * Tags each incoming diagnostics sample with this component's DriverType and publishes it as a
 * JSON string. The string keeps the input's BornTime, and one output is written per input.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Norvilin.Robobase.Component.Driver.DataType
{
    /// <summary>
    /// Wraps each diagnostics value in a DriverReport of the configured DriverType and writes it
    /// as JSON with "$type" names, so a reader can rebuild the report.
    /// </summary>
    [Serializable]
    public class DriverReportConverter : BaseComponent
    {
        public InputPort<Stamp<Diagnostics>> InputDiagnostic = new InputPort<Stamp<Diagnostics>>();
        public OutputPort<Stamp<string>> OutputJsonDiagnostic = new OutputPort<Stamp<string>>();

        /// <summary>
        /// TypeNameHandling.Objects writes "$type" on the report, the diagnostics and each error
        /// info. It does not write it on the error-info list itself, which is written as a plain
        /// array.
        /// </summary>
        private readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Objects
        };

        public DriverReportConverter()
        {
            Constraints.Add(new Constraint
            {
                PropertyName = "DriverType",
                Type = ConstraintType.Property,
                PropertyType = typeof(DriverType),
                Required = true
            });
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var stamp = await InputDiagnostic.ReadAsync(token);
            // DriverType is read on every call, so each report uses the current property value.
            var report = new DriverReport
            {
                Type = (DriverType)GetProperty("DriverType"),
                Diagnostics = stamp.Data
            };
            // BornTime is copied from the input, so the JSON keeps the diagnostics' original time
            // rather than the time of conversion.
            await OutputJsonDiagnostic.WriteAsync(new Stamp<string>
            {
                BornTime = stamp.BornTime,
                Data = JsonConvert.SerializeObject(report, settings)
            }, token);
        }
    }
}
