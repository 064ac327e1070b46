using System;
using System.IO;
using log4net;
using log4net.Appender;
using log4net.Config;

namespace Common
{
    /// <summary>
    /// The library's log. It is configured from log4net.config beside the dll; the log file goes
    /// to SBRLodge_Service\SBRLodge_Service.log under the temp folder (the config reads the path
    /// from the LogFile property set here).
    /// </summary>
    public class Logger
    {
        public const string ConfigFileName = "log4net.config";

        public static ILog Log { get; private set; }

        static Logger()
        {
            GlobalContext.Properties["LogFile"] = Path.Combine(Path.GetTempPath(), "SBRLodge_Service", "SBRLodge_Service.log");

            var assembly = typeof(Logger).Assembly;
            var configFile = new FileInfo(Path.Combine(Path.GetDirectoryName(assembly.Location), ConfigFileName));
            if (configFile.Exists)
            {
                XmlConfigurator.Configure(LogManager.GetRepository(assembly), configFile);
            }
            Log = LogManager.GetLogger(assembly, "SBRLodge_Service");
        }

        /// <summary>
        /// Writes out whatever buffering appenders still hold.
        /// </summary>
        public static void FlushBuffers()
        {
            foreach (var appender in Log.Logger.Repository.GetAppenders())
            {
                var flushable = appender as IFlushable;
                if (flushable != null)
                {
                    flushable.Flush(5000);
                }
            }
        }
    }
}
