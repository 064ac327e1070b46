namespace Common
{
    /// <summary>
    /// The folder of a lodgement's instance log (SBRLodgement sets
    /// DataDir\_SBR\Logs\Instance\yyyyMMddHHmmss). InstanceLog is null until SetInstanceLoggerPath
    /// is called.
    /// </summary>
    public class InstanceLogger
    {
        public static InstanceLogger InstanceLog { get; private set; }

        public string LogPath { get; private set; }

        private InstanceLogger(string logPath)
        {
            LogPath = logPath;
        }

        public static void SetInstanceLoggerPath(string logPath)
        {
            InstanceLog = new InstanceLogger(logPath);
        }
    }
}
