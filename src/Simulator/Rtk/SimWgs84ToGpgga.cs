/*
 * Builds GGA position records from WGS84 fixes, using the latest fix-quality value it has
 * received. Each call handles one input: a fix-quality value only updates the stored state, and a
 * WGS84 point produces one GGA record. Latitude, longitude and altitude come from the input, while
 * satellite count, HDOP, geoidal separation and DGPS age are constants. For example, after fix
 * quality 1 arrives, every later record carries 1 until another value comes; before any value
 * arrives they carry the initial 4.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Communication;
using Norvilin.Robobase.Component.Communication.Udp;
using Norvilin.Robobase.Component.Driver.Rtk.DataType;
using Norvilin.Robobase.Component.Tools.SerializerData;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Simulator.Rtk
{
    [Serializable]
    public class SimWgs84ToGpgga : BaseComponent
    {
        #region 端口

        /// <summary>
        /// 输入WGS84数据
        /// </summary>
        public InputPort<Stamp<Wgs84>> InputWgs84 = new InputPort<Stamp<Wgs84>>();
        
        
        public OutputPort<Stamp<Gpgga>> OutputGpgga =new OutputPort<Stamp<Gpgga>>();
        #endregion
        
        #region 端口
        
        /// <summary>
        /// Produces no output of its own; it only changes the value stamped on later GGA records.
        /// </summary>
        public InputPort<Stamp<int>> InputFixQuality = new InputPort<Stamp<int>>();

        /// <summary>
        /// 位置解状态,0为基站无效,正常解1,SP解2,PP解4,浮点4
        /// </summary>
        private int _fixQuality = 4;
        

        #endregion

        public override async Task ExecuteAsync(CancellationToken token)
        {

            Task<bool> recWgs84Task = InputWgs84.WaitToReadAsync(token);
            Task<bool> recFixQualityTask = InputFixQuality.WaitToReadAsync(token);
            
            // Only the port whose wait finishes first is read in this call. The other port's data
            // is left for a later call.
            Task intent = await Task.WhenAny(recWgs84Task, recFixQualityTask);
            if (intent == recFixQualityTask)
            {
                Stamp<int> fixQuality = await InputFixQuality.ReadAsync(token);
                _fixQuality = fixQuality.Data;
            }else if (intent == recWgs84Task)
            {
                Wgs84 wgs84 = (await InputWgs84.ReadAsync(token)).Data;
                // Only the three coordinates vary with the input; the remaining fields are fixed
                // so every record looks like a steady good fix.
                Gpgga gpgga = new Gpgga()
                {
                    Latitude = wgs84.Latitude, //纬度
                    Longitude = wgs84.Longitude, //经度
                    FixQuality = _fixQuality, // 质量指示0=固定值，不适用1=SPS模式，固定有效2=差分，SPS模式，固定有效
                    NumberOfSatellites = 25,
                    Hdop = 0.1, //水平坐标精度因子0.5~99.9
                    Altitude = wgs84.Altitude, //天线高程-17000~100000
                    GeoidalSeparation = 1, 
                    AgeOfDgpsData = 0.1,
                };
                await OutputGpgga.WriteAsync(StampFactory.Make(gpgga),token);
            }
        }
    }
}
