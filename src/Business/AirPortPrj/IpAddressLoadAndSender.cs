/*
 * Forwards each input value unchanged and pairs it with an IP address taken from the required
 * "ipAddress" property. The property is read once as text on enable, and each pass reads one
 * value, writes it out, and then writes the parsed address.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Norvilin.Robobase.Component.Business.AirPortPrj {
    [Serializable]
    public class IpAddressLoadAndSender<T> : BaseComponent {
        public InputPort<Stamp<T>> InputString = new InputPort<Stamp<T>>();

        /// <summary>
        /// Property key checked by the constraint in Init and read in OnEnable; both must use the
        /// same name.
        /// </summary>
        private string IpAddressPropertyName = "ipAddress";

        public OutputPort<Stamp<IPAddress>> OutputIPAddress = new OutputPort<Stamp<IPAddress>>();
        public OutputPort<Stamp<T>> OutputString = new OutputPort<Stamp<T>>();
        private string ipAddress;

        public IpAddressLoadAndSender(IComponentLogger NLogger, string id) : base(NLogger, id) {
            Init();
        }

        public IpAddressLoadAndSender(IComponentLogger NLogger) : base(NLogger) {
            Init();
        }

        public void Init() {
            //输入端口
            RegisterInputPort<T>(InputString);
            //输出端口
            RegisterOutputPort(OutputString);
            RegisterOutputPort(OutputIPAddress);
            //属性
            Constraints.Add(new Constraint() {
                PropertyName = IpAddressPropertyName,
                PropertyType = typeof(IPAddress),
                Type = ConstraintType.Property,
                Required = true
            });
        }

        protected override void OnEnable() {
            // Stored as text and parsed on every pass; a value IPAddress.Parse rejects throws only
            // after the data has already been forwarded.
            ipAddress = GetProperty(IpAddressPropertyName).ToString();
        }

        public override async Task ExecuteAsync(CancellationToken token) {
            Stamp<T> data = await InputString.ReadAsync(token);
            await OutputString.WriteAsync(data, token);
            // One address is written per forwarded value, so the address stream keeps pace with
            // the data stream.
            await OutputIPAddress.WriteAsync(StampFactory.Make(IPAddress.Parse(ipAddress)), token);
        }
    }
}
