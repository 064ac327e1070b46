/*
 * Exposes a response record to COM clients through IMATResponse, with a fixed GUID and no
 * generated class interface. It holds the request file, maximum severity code, messages, XML
 * response and receipt number.
 */
using System;
using System.Runtime.InteropServices;

namespace SBRLodge_Service
{
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("4902EDE2-5EC8-308D-8F5C-444D38912D25")]
    [ComVisible(true)]
    public class MATResponse : IMATResponse
    {
        public RequestFile RequestFile { get; set; }
        public string MaximumSeverityCode { get; set; }
        public string Message { get; set; }
        public string MessageList { get; set; }
        public string XmlResponse { get; set; }
        public string ReceiptNumber { get; set; }

    }
}
