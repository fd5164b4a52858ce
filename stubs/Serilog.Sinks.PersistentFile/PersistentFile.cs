// Stand-in for the Serilog.Sinks.PersistentFile package, which is not served here: only the
// members the launcher calls. The writing itself is handed to the served Serilog.Sinks.File.
using System;
using System.Text;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Sinks.File;

namespace Serilog
{
    public enum PersistentFileRollingInterval
    {
        Infinite,
        Year,
        Month,
        Day,
        Hour,
        Minute
    }
}

namespace Serilog.Sinks.PersistentFile
{
    public static class PersistentFileLoggerConfigurationExtensions
    {
        /// <summary>
        /// With preserveLogFilename the log keeps its given name and rolls on size only;
        /// otherwise the interval is added to the name as Serilog.Sinks.File does.
        /// </summary>
        public static LoggerConfiguration PersistentFile(this LoggerSinkConfiguration sinkConfiguration,
            string path, LogEventLevel restrictedToMinimumLevel, string outputTemplate,
            IFormatProvider formatProvider, long? fileSizeLimitBytes, LoggingLevelSwitch levelSwitch,
            bool buffered, bool shared, TimeSpan? flushToDiskInterval,
            PersistentFileRollingInterval rollingInterval, bool rollOnFileSizeLimit,
            int? retainedFileCountLimit, Encoding encoding, FileLifecycleHooks hooks, bool preserveLogFilename)
        {
            RollingInterval interval = preserveLogFilename
                ? RollingInterval.Infinite
                : (RollingInterval)Enum.Parse(typeof(RollingInterval), rollingInterval.ToString());

            return sinkConfiguration.File(path, restrictedToMinimumLevel, outputTemplate, formatProvider,
                fileSizeLimitBytes, levelSwitch, buffered, shared, flushToDiskInterval, interval,
                rollOnFileSizeLimit, retainedFileCountLimit, encoding, hooks);
        }
    }
}
