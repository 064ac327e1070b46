using System;
using System.Collections.Specialized;

namespace MessageQueueBase
{
    /// <summary>
    /// A named queue of text messages.
    /// </summary>
    public abstract class MessageQueueBase
    {
        public string QueueName { get; set; }
        public bool Active { get; set; }

        // Queues the message with its properties; true when it was queued.
        public abstract bool Send(string message, NameValueCollection properties, string label);

        // The oldest message, waiting up to waitTimeInMs for one; "" when none came.
        public abstract string Receive(int waitTimeInMs);
    }
}
