using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Common;

namespace MessageQueueFileBased
{
    /// <summary>
    /// A message queue kept as files in the folder QueueName under the host's DataDir (the temp
    /// folder when DataDir is not set), one file a message. A message is written under a
    /// temporary name and then renamed to "{ticks}_{guid}.msg", so the names sort in the order
    /// sent and the reader (ChangeTracking) never sees half a message. Receive reads and deletes
    /// the oldest.
    /// </summary>
    public class MessageQueueFileBased : MessageQueueBase.MessageQueueBase
    {
        private const string MessageExtension = ".msg";
        private const int PollIntervalMs = 50;
        private static readonly object TicksLock = new object();
        private static long lastTicks;

        public MessageQueueFileBased(string queueFolder, string queueName)
        {
            QueueName = queueName;
        }

        private string QueueFolder
        {
            get
            {
                string dataDir = CommonUtils.GetRegistryKeyValue("DataDir");
                return Path.Combine(string.IsNullOrEmpty(dataDir) ? Path.GetTempPath() : dataDir, QueueName);
            }
        }

        public override bool Send(string message, NameValueCollection properties, string label)
        {
            if (!Active)
                return false;
            string folder = QueueFolder;
            Directory.CreateDirectory(folder);
            string name = NextTicks().ToString("D19") + "_" + Guid.NewGuid().ToString("N");
            string tempFile = Path.Combine(folder, name + ".tmp");
            File.WriteAllText(tempFile, message, new UTF8Encoding(false));
            File.Move(tempFile, Path.Combine(folder, name + MessageExtension));
            return true;
        }

        public override string Receive(int waitTimeInMs)
        {
            if (!Active)
                return string.Empty;
            string folder = QueueFolder;
            Directory.CreateDirectory(folder);
            DateTime until = DateTime.UtcNow.AddMilliseconds(waitTimeInMs);
            while (true)
            {
                string file = Directory.GetFiles(folder, "*" + MessageExtension).OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal).FirstOrDefault();
                if (file != null)
                {
                    string message = File.ReadAllText(file, Encoding.UTF8);
                    File.Delete(file);
                    return message;
                }
                int left = (int)(until - DateTime.UtcNow).TotalMilliseconds;
                if (left <= 0)
                    return string.Empty;
                Thread.Sleep(Math.Min(left, PollIntervalMs));
            }
        }

        // Current UTC ticks, kept rising within the process so messages sent in one tick keep
        // their order.
        private static long NextTicks()
        {
            lock (TicksLock)
            {
                lastTicks = Math.Max(lastTicks + 1, DateTime.UtcNow.Ticks);
                return lastTicks;
            }
        }
    }
}
