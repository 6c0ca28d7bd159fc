// Stand-in of the Robobase host SDK: the component logger, written on NLog.
using NLog;
using NLog.Config;
using NLog.Targets;

namespace Norvilin.Robobase
{
    public interface IComponentLogger
    {
        void Trace(object message);
        void Info(object message);
        void Warn(object message);
        void Error(object message);
    }

    /// <summary>The host's shared logger for code outside a component.</summary>
    public static class TestKit
    {
        public static IComponentLogger Logger { get; } = new global::TestKit.NLogComponentLogger("TestKit");
    }
}

namespace TestKit
{
    /// <summary>The shared logger for code outside a component.</summary>
    public static class Logger
    {
        private static readonly NLogComponentLogger Shared = new NLogComponentLogger("TestKit");

        public static void Trace(object message) => Shared.Trace(message);
        public static void Info(object message) => Shared.Info(message);
        public static void Warn(object message) => Shared.Warn(message);
        public static void Error(object message) => Shared.Error(message);
    }

    public class NLogComponentLogger : Norvilin.Robobase.IComponentLogger
    {
        private readonly NLog.Logger _logger;

        static NLogComponentLogger()
        {
            if (LogManager.Configuration != null) return;
            var config = new LoggingConfiguration();
            var level = Enum.TryParse<LogLevelName>(Environment.GetEnvironmentVariable("ROBOBASE_LOG"), true, out var name)
                ? LogLevel.FromString(name.ToString()) : LogLevel.Info;
            config.AddRule(level, LogLevel.Fatal, new ConsoleTarget("console") { Layout = "${time} ${level:uppercase=true} ${logger}: ${message}", StdErr = true });
            LogManager.Configuration = config;
        }

        public NLogComponentLogger(string name) => _logger = LogManager.GetLogger(name ?? "component");

        public void Trace(object message) => _logger.Trace(message);
        public void Info(object message) => _logger.Info(message);
        public void Warn(object message) => _logger.Warn(message);
        public void Error(object message) => _logger.Error(message);

        private enum LogLevelName { Trace, Debug, Info, Warn, Error, Fatal, Off }
    }
}
