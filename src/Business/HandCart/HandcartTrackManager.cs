/*
 * Groups TrackPathBuffer with HandcartController. The only internal wire carries the buffer's path
 * name output into the controller. Whatever name the buffer emits therefore resets the
 * controller's message and raises the tracking signal. All other public ports are forwarded
 * directly to one of the two inner components: path data to the buffer, and triggers and progress
 * to the controller.
 */
using System;
using Norvilin.Robobase.Component.Algorithm.PathRecordAndLoad.DataType;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Business.HandCart
{
    [Serializable]
    public class HandcartTrackManager : GroupComponent
    {
        #region InputPort
        public InputPort<Stamp<TrackPath>> InputTrackPath;              //输入跟踪路径
        public InputPort<Stamp<String>> InputPathName;                  //输入路径名称
        public InputPort<Stamp<Trigger>> InputFinishTrigger;            //输入完成触发器
        public InputPort<Stamp<Trigger>> InputArrivalTrigger;           //输入到达触发器
        public InputPort<Stamp<Double>> InputProgress;                  //输入进度
        public InputPort<Stamp<Trigger>> InputOffPathTrigger;           //输入偏离路径触发器
        public InputPort<Stamp<Trigger>> InputTrackPointFindFailedTrigger;              //输入跟踪点搜索失败
        public InputPort<Stamp<Trigger>> InputIntersectFindFailedTrigger;               //输入相交点搜索失败
        #endregion

        #region OutputPort
        public OutputPort<Stamp<Pose2D[]>> OutputGlobalPath;            //输出全局路径
        public OutputPort<Stamp<Boolean>> OutputTrackSignal;            //输出跟踪信号
        public OutputPort<Stamp<HandcartTrackMessage>> OutputTrackMessage;    //输出跟踪消息

        #endregion
        public HandcartTrackManager()
        {
            var trackPathBuffer = new TrackPathBuffer();
            var handcartController = new HandcartController();

            Add(trackPathBuffer);
            Add(handcartController);

            // This wire is what starts a session; the controller's own InputPathName is not
            // exposed by the group.
            trackPathBuffer.OutputPathName.Connect(handcartController.InputPathName);

            // Both the path and the name enter the buffer; the controller only sees the name that
            // the buffer emits.
            InputTrackPath = trackPathBuffer.InputTrackPath;
            InputPathName = trackPathBuffer.InputPathName;
            InputFinishTrigger = handcartController.InputFinishTrigger;
            InputArrivalTrigger = handcartController.InputArrivalTrigger;
            InputProgress = handcartController.InputProgress;
            InputOffPathTrigger = handcartController.InputOffPathTrigger;
         
            // The group exposes these under names ending in Trigger, but they are the controller's
            // InputTrackPointFindFailed and InputIntersectFindFailed ports.
            InputTrackPointFindFailedTrigger = handcartController.InputTrackPointFindFailed;
            InputIntersectFindFailedTrigger = handcartController.InputIntersectFindFailed;
            // The global path comes from the buffer. The signal and the message come from the
            // controller.
            OutputGlobalPath = trackPathBuffer.OutputGlobalPath;
            OutputTrackSignal = handcartController.OutputTrackSignal;
            OutputTrackMessage = handcartController.OutputTrackMessage;
        }
    }
}
