/*
 * Combines one Diagnostics stamp from each of a constructor-chosen number of inputs into a single
 * verdict per call. It waits until every input has produced a stamp. It then forwards the first
 * failing stamp in port order, or a fresh success diagnostic when every stamp succeeded.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Driver.DataType;
using Norvilin.Robobase.Component;

namespace Norvilin.Robobase.Component.Tools.Logical
{
    [Serializable()]
    public class DiagnosticAND : BaseComponent
    {
        public InputPort<Stamp<Diagnostics>>[] InputN;
        public OutputPort<Stamp<Diagnostics>> Output = new OutputPort<Stamp<Diagnostics>>();
        private int _count=0;
        public DiagnosticAND(IComponentLogger NLogger, string id, int count) : base(NLogger, id)
        {
            Init(count);
        }
        public DiagnosticAND(IComponentLogger NLogger, int count) : base(NLogger)
        {
            Init(count);
        }
        /// <summary>
        /// Ports are named Input0 to Input{count-1} and registered with the base component. A count
        /// of 0 creates no inputs, so WhenAll completes at once and each call emits success.
        /// </summary>
        private void Init(int count)
        {
            _count = count;
            InputN = new InputPort<Stamp<Diagnostics>>[_count];
            for (int i=0;i<_count;i++)
            {
                var input = new InputPort<Stamp<Diagnostics>>();
                input.Id = string.Format("Input{0}", i);
                InputN[i] = input;
                RegisterInputPort(input);
            }
            RegisterOutputPort(Output);
        }
        public override async Task ExecuteAsync(CancellationToken token)
        {
            var taskList = new List<Task<Stamp<Diagnostics>>>();
            foreach (var port in InputN)
            {
                taskList.Add(port.ReadAsync(token));
            }
            await Task.WhenAll(taskList);
            // Stamps are scanned in port index order. With results [ok, fail A, fail B], the stamp
            // from Input1 (fail A) is forwarded and fail B is dropped.
            foreach (var task in taskList)
            {
                var stamp = task.Result;
                if (stamp.Data.Success == false)
                {
                    await Output.WriteAsync(stamp,token);
                    return;
                }
            }
            await Output.WriteAsync(StampFactory.Make(new Diagnostics(true)),token);
            return;
        }
    }
}
