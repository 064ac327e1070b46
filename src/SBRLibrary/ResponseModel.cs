using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace SBRLibrary
{
    /// <summary>
    /// A gateway's answer to one request. Callers serialise it with XmlSerializer, so every member
    /// is a public read/write property of a serialisable type.
    /// </summary>
    public class ResponseModel
    {
        public string MaximumSeverityCode { get; set; }
        public string Message { get; set; }
        public string ExceptionMessage { get; set; }
        public string ElsErrors { get; set; }
        public string UserMessageId { get; set; }
        public string ReceiptIdentifier { get; set; }
        public DateTime? ResponseDate { get; set; }
        public List<MessageItem> MessageList { get; set; } = new List<MessageItem>();
        // Response documents other than events, as they came back.
        public List<XElement> responses { get; set; }
        public List<ResponseDocument> Documents { get; set; }

        public class MessageItem
        {
            public string MessageEventItemErrorCode { get; set; }
            public string MessageEventItemSeverityCode { get; set; }
            public string MessageEventItemShortDescription { get; set; }
            public string MessageEventItemDetailedDescription { get; set; }
            public string Locations { get; set; }
            public List<Parameter> Parameters { get; set; }
        }

        public class Parameter
        {
            public string Identifier { get; set; }
            public string Text { get; set; }
        }

        public class ResponseDocument
        {
            public XElement Document { get; set; }
        }
    }
}
