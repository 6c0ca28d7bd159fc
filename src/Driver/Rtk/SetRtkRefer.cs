/*
 * Keeps the WGS84 reference point that positions are measured against and publishes it on Output.
 * OnEnable loads it from user data, or stores a default. Each ExecuteAsync call serves whichever
 * input is ready first. A GPGGA position becomes the latest position, and it replaces the
 * reference when it lies farther than DiffDistance from it horizontally. A save trigger makes the
 * latest position the reference. A push trigger re-sends the current reference. Every change goes
 * through UpdateAndSaveReferAsync, which sends the new reference and persists it.
 */
using Norvilin.Robobase.Component.Coordinate.Tools;
using Norvilin.Robobase.Component.Driver.Rtk.DataType;
using System;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace Norvilin.Robobase.Component.Driver.Rtk
{
    /// <summary>
    /// 自动给定参考点，并提供手动给定参考点供用户选择
    /// </summary>
    [Serializable]
    public class SetRtkRefer : BaseComponent
    {
        public SetRtkRefer()
        {
            // OnEnable reads DiffDistance with GetProperty and unboxes it to double, so this
            // property has to be present and hold a double.
            this.Constraints.Add(new Constraint()
            { Type = ConstraintType.NotEmpty, PropertyName = "DiffDistance", PropertyType = typeof(double), Required = true });
            
        }
     

        public InputPort<Stamp<Gpgga>> InputGpgga = new InputPort<Stamp<Gpgga>>();

        public InputPort<Stamp<Trigger>> InputPushTrigger = new InputPort<Stamp<Trigger>>();
        /// <summary>
        /// 触发信号就会把当前位置作为rtk的参考点
        /// </summary>
        public InputPort<Stamp<Trigger>> InputSaveReferTrigger = new InputPort<Stamp<Trigger>>();

        public OutputPort<Stamp<Wgs84>> Output = new OutputPort<Stamp<Wgs84>>();

        /// <summary>
        /// The user-data key under which the reference is stored. OnEnable reads it, and every
        /// reference update writes it.
        /// </summary>
        public const string UserDataRtkReferName = "rtk.refer";

        private bool isFirstStart=true;
        public override async Task ExecuteAsync(System.Threading.CancellationToken token)
        {
            if (isFirstStart)
            {
                isFirstStart = false;
                // The first call waits one second and then pushes the reference once, before any
                // input is served.
                await Task.Delay(1000, token);
                // usingRefer is set in OnEnable, which has to run before this first push for a
                // non-null reference to be sent.
                await Output.WriteAsync(StampFactory.Make(usingRefer), token);
                Logger.Trace($"推送展开点到后方组件:{usingRefer}");
            }
            var taskGpgga = InputGpgga.WaitToReadAsync(token);
            var taskPushTrigger = InputPushTrigger.WaitToReadAsync(token);
            var taskSaveTrigger = InputSaveReferTrigger.WaitToReadAsync(token);
            // Only the port whose wait finished first is read with ReadAsync in this call. When
            // several are already complete, WhenAny returns the first of them in array order, so
            // positions are served before triggers.
            var completed = await Task.WhenAny(new Task<bool>[] { taskGpgga, taskPushTrigger, taskSaveTrigger });
            if (completed == taskGpgga)
            {
                var stamp = await InputGpgga.ReadAsync(token);
                // The latest position is kept for every GPGGA, even when the reference does not
                // move. The save trigger relies on this value.
                receivedRefer = stamp.Data.GetWgs84();
                //更新距离过大的参考点
                if(_diffDistance<0)
                    return;
                // Only the east and north parts count toward the distance. Example: E=1500 and
                // N=1500 give about 2121.3 m, which exceeds the default 2000, so the reference
                // moves to this position.
                var enu=CoordinateConverter.Wgs84ToEnu(receivedRefer,usingRefer);
                // The comparison is negated, so a distance exactly equal to the threshold keeps
                // the old reference.
                if(!(Math.Sqrt(enu.E*enu.E+enu.N*enu.N)>_diffDistance))
                    return;
                Logger.Trace($"当前位置与参考点距离超过{_diffDistance}米，参考点：{usingRefer}更新至:{receivedRefer}");
                await UpdateAndSaveReferAsync(receivedRefer, token);
            }
            else if (completed == taskSaveTrigger)//将当前点设置为参考点
            {
                // Reading the trigger removes it from the port, so the next call does not see it
                // again.
                await InputSaveReferTrigger.ReadAsync(token);//不关心内容
                // If no position has arrived yet, receivedRefer is null, and nothing is stored or
                // sent.
                if (receivedRefer == null)
                {
                    TestKit.Logger.Error("目前还没收到位置");
                    return;
                }
                await UpdateAndSaveReferAsync(receivedRefer, token);
            }
            else if(completed == taskPushTrigger)
            {
                await InputPushTrigger.ReadAsync(token);
                // OnEnable always assigns usingRefer, so this branch is taken only when OnEnable
                // has not run.
                if (usingRefer == null)
                {
                    TestKit.Logger.Error("目前还没设置参考点");
                    return;
                }
                Logger.Trace($"推送展开点到后方组件:{usingRefer}");
                await Output.WriteAsync(StampFactory.Make(usingRefer), token);
            }
        }


        /// <summary>
        /// 接收到得rtk原点
        /// </summary>
        private Wgs84 receivedRefer;

        /// <summary>
        /// 正在使用的rtk原点
        /// </summary>
        private Wgs84 usingRefer;

        /// <summary>
        /// 更新参考点并保存
        /// </summary>
        /// <param name="refer"></param>
        /// <returns></returns>
        private async Task UpdateAndSaveReferAsync(Wgs84 refer, System.Threading.CancellationToken token)
        {
            // The in-memory reference changes first, then it is sent, then it is saved. A
            // cancellation during the send leaves the new value in memory but not saved.
            usingRefer = refer;
            await Output.WriteAsync(StampFactory.Make( refer), token);
            UserDataManager.Instance.UserData.SetUserData(UserDataRtkReferName, refer);
            // Persisting it here lets the next OnEnable start from this reference instead of the
            // default.
            UserDataManager.Instance.UserData.SaveUserData();
        }


        /// <summary>
        /// 当距离超出该阈值，自动更新参考点
        /// </summary>
        private double _diffDistance=2000;
        protected override void OnEnable()
        {
            // Anything stored under the key that is not a Wgs84 is treated as missing and gets
            // overwritten by the default.
            var t = UserDataManager.Instance.UserData.GetUserData(UserDataRtkReferName);
            if(t!=null &&t is Wgs84 refer)
            {
                usingRefer= refer ;
                Logger.Trace("从用户数据中读取了参考点: "+usingRefer?.ToString());
            }
            else
            {

                // A fixed default origin with altitude 0. It is saved at once so later starts load
                // it from user data.
                usingRefer = new Wgs84 { Longitude =  116.3233647,Latitude= 39.8415866, Altitude=0};
                Logger.Trace("用户数据中没有参考点，使用默认参考点: " + usingRefer?.ToString());

                UserDataManager.Instance.UserData.SetUserData(UserDataRtkReferName, usingRefer);
                UserDataManager.Instance.UserData.SaveUserData();
            }
            // This replaces the 2000 field default. Unboxing a value stored as another numeric
            // type, such as a boxed int, throws InvalidCastException.
            _diffDistance = (double)GetProperty("DiffDistance");
        }

    }
}
