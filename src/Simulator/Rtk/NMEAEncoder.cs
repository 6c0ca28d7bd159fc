/*
 * Turns incoming position (GGA) and heading records into stamped ASCII byte packets on one output
 * port. Each call waits on both input ports and reads only from the port whose wait finishes
 * first. That record is serialized to a text sentence and its ASCII bytes are written out. The
 * other port's record stays unread and is handled by a later call, so one call emits at most one
 * packet.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Driver.Rtk.DataType;
using TestKit;

namespace Norvilin.Robobase.Component.Simulator.Rtk
{
    [Serializable]
    public class NmeaEncoder : BaseComponent
    {

        #region 输入端口
        /// <summary>
        /// 输入AGR413数据
        /// </summary>
        public InputPort<Stamp<Gnhdt>> InputGnths = new InputPort<Stamp<Gnhdt>>();

        /// <summary>
        /// 输入GPGGA数据
        /// </summary>
        public InputPort<Stamp<Gpgga>> InputGpgga = new InputPort<Stamp<Gpgga>>();
        #endregion
        
        /// <summary>
        /// 数据包输出端口
        /// </summary>
        public OutputPort<Stamp<byte[]>> OutputByteArray = new OutputPort<Stamp<byte[]>>();
        

        public override async Task ExecuteAsync(CancellationToken token)
        {
            //等待接收信息
            Task<bool> recGpggaTask = InputGpgga.WaitToReadAsync(token);
            Task<bool> recGnthsTask = InputGnths.WaitToReadAsync(token);
            
            var randomTasks = new List<Task> { recGpggaTask, recGnthsTask };
            // The two wait tasks are shuffled before Task.WhenAny, so a fixed list order does not
            // decide which port wins when both already have data.
            ArrayExtensions.Shuffle(randomTasks);

            Task intent = await Task.WhenAny(randomTasks);
            // Only the finished port is read here. The other wait task is simply dropped, and its
            // data is picked up by a later call.
            if (intent == recGpggaTask)
            {
                Gpgga gpgga = (await InputGpgga.ReadAsync(token)).Data;
                // GGA records use the shared GpggaSerializer, while heading records use
                // Gnhdt.Pack. Both results are ASCII-encoded the same way before output.
                string dataString = GpggaSerializer.Serialize(gpgga);
                await OutputByteArray.WriteAsync(StampFactory.Make(System.Text.Encoding.ASCII.GetBytes(dataString)), token);
            }else if (intent == recGnthsTask)
            {
                Gnhdt dataPack = (await InputGnths.ReadAsync(token)).Data;
                string dataString = Gnhdt.Pack(dataPack);
                await OutputByteArray.WriteAsync(StampFactory.Make(System.Text.Encoding.ASCII.GetBytes(dataString)), token);
            }
            
            
            
        }
    }
}
