using System;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace Norvilin.Robobase.Component.Tools.TimeComponent
{
    /// <summary>
    /// 提供定时器功能的基类，用于创建周期性执行的组件。
    /// </summary>
    [Serializable]
    public abstract class BaseTimerComponent : BaseComponent
    {
        /// <summary>
        /// 间隔时间属性名称
        /// </summary>
        private const string IntervalPropertyName = "IntervalMs";
        
        /// <summary>
        /// 默认间隔时间(ms)
        /// </summary>
        private const int DefaultIntervalMs = 50;

        /// <summary>
        /// 内部定时器实例
        /// </summary>
        private System.Timers.Timer _timer;

        /// <summary>
        /// 定时任务是否正在执行(0 否, 1 是)
        /// </summary>
        private int _tickRunning;

        /// <summary>
        /// 当定时器触发时执行的异步任务。
        /// </summary>
        /// <param name="cancellationToken">取消令牌，用于控制任务的取消。</param>
        protected abstract Task TimerTaskAsync(CancellationToken cancellationToken);

        /// <summary>
        /// 初始化一个新的 <see cref="BaseTimerComponent"/> 类的实例。
        /// </summary>
        protected BaseTimerComponent()
        {
            Init();
        }

        /// <summary>
        /// 使用指定的日志记录器初始化一个新的 <see cref="BaseTimerComponent"/> 类的实例。
        /// </summary>
        /// <param name="nLogger">日志记录器实例。</param>
        protected BaseTimerComponent(IComponentLogger nLogger) : base(nLogger)
        {
            Init();
        }

        /// <summary>
        /// 使用指定的日志记录器和ID初始化一个新的 <see cref="BaseTimerComponent"/> 类的实例。
        /// </summary>
        /// <param name="nLogger">日志记录器实例。</param>
        /// <param name="id">组件ID。</param>
        protected BaseTimerComponent(IComponentLogger nLogger, string id) : base(nLogger, id)
        {
            Init();
        }
        
        /// <summary>
        /// 初始化组件属性
        /// </summary>
        private void Init()
        {
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Property,
                PropertyName = IntervalPropertyName,
                PropertyType = typeof(int),
                Required = false
            });
        }

        /// <summary>
        /// 获取指定属性的值。
        /// </summary>
        /// <typeparam name="T">属性的类型。</typeparam>
        /// <param name="propertyName">属性名称。</param>
        /// <param name="defaultValue">如果属性不存在或不是预期类型时返回的默认值。</param>
        /// <returns>属性的值或默认值。</returns>
        private T GetProperty<T>(string propertyName, T defaultValue = default)
        {
            var value = base.GetProperty(propertyName);
            if (value is T result)
            {
                return result;
            }
            return defaultValue;
        }
        
        /// <summary>
        /// 组件启用时的行为。
        /// </summary>
        protected override void OnEnable()
        {
            base.OnEnable();
            // 获取定时器间隔属性
            var interval = GetProperty(IntervalPropertyName, DefaultIntervalMs);
            
            // 创建并启动定时器
            _timer = new System.Timers.Timer();
            _timer.Interval = interval;
            // The Elapsed handler is async void; a tick is skipped while the previous task is still
            // running, and exceptions are caught and written out here.
            _timer.Elapsed += async (sender, args) =>
            {
                if (Interlocked.CompareExchange(ref _tickRunning, 1, 0) != 0)
                {
                    return;
                }
                try
                {
                    await TimerTaskAsync(_globalTokenSource.Token);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }
                finally
                {
                    Interlocked.Exchange(ref _tickRunning, 0);
                }
            };
            _timer.Start();
        }

        /// <summary>
        /// 组件禁用时的行为。
        /// </summary>
        protected override void OnDisable()
        {
            try
            {
                // OnDisable assumes OnEnable ran first; otherwise _timer is null and the call
                // throws before base.OnDisable runs in finally.
                _timer.Stop();
                _timer.Dispose();
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                throw;
            }
            finally
            {
                base.OnDisable();
            }
        }
    }
}
