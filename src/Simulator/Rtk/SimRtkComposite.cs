/*
 * Builds a fixed pipeline that turns a simulated planar pose into RTK-style NMEA packets sent over
 * UDP, plus a second UDP stream that carries the raw "real" pose in binary form. The constructor
 * creates the sub-components and sets their properties to brace placeholders. These name the
 * composite-level properties (remote.port, remote.ip, real.remote.port, sim.rtk.refer,
 * sim.rtk.diffYaw) that SimRtkRpcServer sets on each new instance. The constructor then wires
 * outputs to inputs and exposes four inner input ports as the composite's own fields. The position
 * path runs pose → ENU → WGS84 → GGA → encoder → UDP, and the heading path runs pose yaw → heading
 * record → the same encoder.
 */
using System;
using Norvilin.Robobase.Component.Communication;
using Norvilin.Robobase.Component.Communication.Udp;
using Norvilin.Robobase.Component.Coordinate;
using Norvilin.Robobase.Component.Driver.Rtk.DataType;
using Norvilin.Robobase.Component.Tools.SerializerData;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Simulator.Rtk
{
    

    [Serializable]
    public class SimRtkComposite :GroupComponent
    {

        #region 前端口

        /// <summary>
        /// Alias of the converter's pose input. One pose written here feeds both the position
        /// branch (ENU) and the heading branch (yaw).
        /// </summary>
        public InputPort<Stamp<Pose2D>> InputRtkPose;
        /// <summary>
        /// Alias of the binary serializer's input. These poses skip the NMEA path and go as bytes
        /// to the port in real.remote.port.
        /// </summary>
        public InputPort<Stamp<Pose2D>> InputRtkRealPose;
        /// <summary>
        /// Alias of the GGA converter's fix-quality input. That converter keeps the last value and
        /// stamps it on every later sentence.
        /// </summary>
        public InputPort<Stamp<int>> InputRtkFixQuality;

        /// <summary>
        /// Alias of the ENU-to-WGS84 reference input. SimRtkRpcServer.SetReference writes new
        /// reference points straight into it while the composite exists.
        /// </summary>
        public InputPort<Stamp<Wgs84>> InputWgs84Refer;
        #endregion

        
        /// <summary>
        /// All wiring happens here, so the public port fields are usable as soon as construction
        /// returns.
        /// </summary>
        public SimRtkComposite()
        {
            //*********************
            //*********组件表********
            //*********************

            //**equipment**
            NmeaEncoder nmeaEncoder = new NmeaEncoder();

            //Pose2D转ENU
            Pose2DToEnuYawConvertor pose2DToEnuYawConvertor = new Pose2DToEnuYawConvertor();

            // 序列化数据 转 byte[]
            BinarySerializer<Pose2D> pose2DBinarySerializer = new BinarySerializer<Pose2D>();
            //Wgs84
            EnuToWgs84Convertor enuToWgs84Convertor = new EnuToWgs84Convertor();
            
            //gpgga
            SimWgs84ToGpgga wgs84ToGpggaConvertor = new SimWgs84ToGpgga();
            //simYawToGnths
            SimYawToGnths simYawToGnths = new SimYawToGnths();
            //Udp
            UdpSender simToRtkSender = new UdpSender();
            // Second sender for the binary real pose. It shares the remote IP with the RTK sender
            // but uses its own port placeholder.
            UdpSender simToPositionSender = new UdpSender();
            
            
            
            
            //*********************
            //**********参数********
            //*********************
            
            //**rtk senderUdp**
            simToRtkSender.SetProperty("remotePort", "{remote.port}");
            // The same {remote.ip} placeholder is used for both senders, so RTK packets and real
            // poses go back to the same host.
            simToRtkSender.SetProperty("remoteAddress", "{remote.ip}");
            //设置基准点
            enuToWgs84Convertor.SetProperty("Wgs84Refer", "{sim.rtk.refer}");
            //设置差量
            pose2DToEnuYawConvertor.SetProperty("DiffYaw", "{sim.rtk.diffYaw}");

            
            
            //**real pose senderUdp**
            simToPositionSender.SetProperty("remotePort", "{real.remote.port}");
            simToPositionSender.SetProperty("remoteAddress", "{remote.ip}");
            
            


            //*********************
            //*******端口连接********
            //*********************
            //设置发送的真实pose
            pose2DBinarySerializer.Output.Connect(simToPositionSender.BytesInputPort);
            
            // Position branch: ENU coordinates are converted to WGS84 using the configured
            // reference, then to a GGA record.
            pose2DToEnuYawConvertor.OutputEnu.Connect(enuToWgs84Convertor.InputEnu);
            enuToWgs84Convertor.OutputWgs84.Connect(wgs84ToGpggaConvertor.InputWgs84);

            // Both branches converge on one encoder, which emits whichever record arrives first as
            // a single packet.
            wgs84ToGpggaConvertor.OutputGpgga.Connect(nmeaEncoder.InputGpgga);
            
            
            //simYawToGnths
            pose2DToEnuYawConvertor.OutputYaw.Connect(simYawToGnths.InputYaw);

            simYawToGnths.OutputGnths.Connect(nmeaEncoder.InputGnths);
            
            //编码后输出
            nmeaEncoder.OutputByteArray.Connect(simToRtkSender.BytesInputPort);

            
            
            
            //********************* 
            //******前端口添加*******
            //********************* 
            InputRtkPose = pose2DToEnuYawConvertor.InputPose2D;
            // These assignments share the inner components' port objects rather than creating new
            // ones. Anything written to the composite's field reaches the inner component
            // directly.
            InputRtkRealPose = pose2DBinarySerializer.Input;
            InputRtkFixQuality = wgs84ToGpggaConvertor.InputFixQuality;
            
            InputWgs84Refer = enuToWgs84Convertor.InputWgs84Refer;
            
            // All eight components created above are registered here, each once.
            _components.Add(pose2DToEnuYawConvertor);
            _components.Add(enuToWgs84Convertor);
            _components.Add(wgs84ToGpggaConvertor);
            
            _components.Add(pose2DBinarySerializer);
            _components.Add(simYawToGnths);
            
            _components.Add(nmeaEncoder);
            _components.Add(simToRtkSender);
            _components.Add(simToPositionSender);
            
            
        }

        
        
        
        
    }
}
