/*
 * Pairs the latest stamp from each of two inputs into one tuple stamp. Each call reads one ready
 * input and stores it. Once both sides have arrived since the last emission, it emits (P, Q) and
 * resets the pending flags.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component;

namespace Norvilin.Robobase.Component.Tools.Logical
{
    [Serializable()]
    public class Synthesizer<P,Q> : BaseComponent
    {
        public InputPort<Stamp<P>> Input1= new InputPort<Stamp<P>>();
        public InputPort<Stamp<Q>> Input2 = new InputPort<Stamp<Q>>();
        public OutputPort<Stamp<(P,Q)>> Output = new OutputPort<Stamp<(P,Q)>>();
        /// <summary>
        /// These flags mark which side has arrived since the last output. _data1 and _data2 keep
        /// their old stamps after an emission, but those are only paired again once both flags are
        /// set by new reads.
        /// </summary>
        bool _isData1WaitSend=false;
        bool _isData2WaitSend=false;
        Stamp<P> _data1;
        Stamp<Q> _data2;
        public override async Task ExecuteAsync(CancellationToken token)
        {
            var recInput1Task = Input1.WaitToReadAsync(token);
            var recInput2Task = Input2.WaitToReadAsync(token);
            var taskList = new List<Task> { recInput1Task, recInput2Task };
            taskList.Shuffle();
            var completeTask = await Task.WhenAny(taskList);
            if (recInput1Task==completeTask)
            {
                // A second Input1 stamp that arrives before any Input2 stamp overwrites the first,
                // so only the newest stamp per side is paired.
                _data1 = await Input1.ReadAsync(token);
                _isData1WaitSend = true;
            }
            if (recInput2Task==completeTask)
            {
                _data2 = await Input2.ReadAsync(token);
                _isData2WaitSend= true;
            }
            if(_isData1WaitSend==true&& _isData2WaitSend == true)
            {
                // The pair takes the later BornTime: inputs stamped 100 and 150 give 150.
                long bornTime = _data1.BornTime > _data2.BornTime ? _data1.BornTime : _data2.BornTime;
                await Output.WriteAsync(new Stamp<(P, Q)>() { BornTime=bornTime,Data=(_data1.Data,_data2.Data)},token);
                _isData1WaitSend=false;
                _isData2WaitSend=false;
            }
        }
    }
}
