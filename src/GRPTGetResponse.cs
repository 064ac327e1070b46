/*
 * COM-visible result holder that exposes a sent request file together with its highest severity,
 * message text, serialized message list, response XML and a separate ELS response string.
 */
using System;
using System.Runtime.InteropServices;

namespace SBRLodge_Service
{
    [Guid("22BE96C7-7CF1-3BCF-933E-A4518F4BDF8F")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class GRPTGetResponse : IGRPTGetResponse
    {
        public RequestFile RequestFile { get; set; }
        public string MaximumSeverityCode { get; set; }
        public string Message { get; set; }
        public string MessageList { get; set; }
        public string XmlResponse { get; set; }
        public string ELSResponse { get; set; }
    }
}
