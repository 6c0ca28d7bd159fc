/*
 * Selects between two data inputs: InputSignal true routes Input1 to Output, and false routes
 * Input2. Stamps from the unselected input are read and discarded. Each call serves one readable
 * port, and the selection is kept in _isChannel1On across calls, starting from the DefaultSwitch
 * property when the component is enabled.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component;

namespace Norvilin.Robobase.Component.Tools.Logical
{
    [Serializable()]
    public class SpdtSwitch<T> : BaseComponent
    {
        public InputPort<Stamp<T>> Input1 = new InputPort<Stamp<T>>();
        public InputPort<Stamp<T>> Input2 = new InputPort<Stamp<T>>();
        public InputPort<Stamp<bool>> InputSignal = new InputPort<Stamp<bool>>();
        public OutputPort<Stamp<T>> Output = new OutputPort<Stamp<T>>();
        bool _isChannel1On = true;
        public SpdtSwitch()
        {
            // Declares DefaultSwitch as a required Int32 property in the component's Constraints.
            Constraints.Add(new Constraint { Type= ConstraintType.PropertyConstraint,PropertyName="DefaultSwitch",PropertyType = typeof(Int32),Required=true, });
        }
        protected override void OnEnable()
        {
            var value = GetProperty("DefaultSwitch");
            if (value != null)
            {
                // Only the value 1 selects Input1; 0, 2 or any other integer selects Input2. A
                // missing value leaves the initial true.
                _isChannel1On = ((int)value == 1 ? true : false);
            }
        }
        public override async Task ExecuteAsync(CancellationToken token)
        {
            var readInput1 = Input1.WaitToReadAsync(token);
            var readInput2 = Input2.WaitToReadAsync(token);
            var readSignal = InputSignal.WaitToReadAsync(token);
            var readTask = new Task[] { readInput1, readInput2, readSignal };
            // When several ports already have data, the shuffled array order decides which one
            // WhenAny reports and therefore which is served.
            readTask.Shuffle();
          
            var price = await Task.WhenAny(readTask);
            if(price==readSignal)
            {
                var data = await InputSignal.ReadAsync(token);
                _isChannel1On = data.Data;
                return;
            }
            if (price == readInput1)
            {
                var data = await Input1.ReadAsync(token);
                if (_isChannel1On)
                {
                    await Output.WriteAsync(data,token);
                }
                return;
            }
            if(price == readInput2)
            {
                var data = await Input2.ReadAsync(token);
                if (_isChannel1On == false)
                {
                    await Output.WriteAsync(data,token);
                }
            }
        }
    }
}
