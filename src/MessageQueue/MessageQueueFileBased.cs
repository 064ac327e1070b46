using System;
using System.Collections.Specialized;

namespace MessageQueueFileBased
{
    /// <summary>
    /// A message queue kept as files in a folder.
    /// </summary>
    public class MessageQueueFileBased : MessageQueueBase.MessageQueueBase
    {
        private string queueFolder;

        public MessageQueueFileBased(string queueFolder, string queueName)
        {
            this.queueFolder = queueFolder;
            QueueName = queueName;
        }

        public override bool Send(string message, NameValueCollection properties, string label)
        {
            throw new NotImplementedException("issue 6");
        }

        public override string Receive(int waitTimeInMs)
        {
            throw new NotImplementedException("issue 6");
        }
    }
}
