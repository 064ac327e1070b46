/*
 * COM-visible result of an Add request. It carries the sent request file, highest severity,
 * message text, serialized response model and combined response XML.
 */
using System;
using System.Runtime.InteropServices;

namespace SBRLodge_Service
{
    [Guid("57589577-333E-38F7-B846-F79B0A9DB913")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class MRPTSAddResponse : IMRPTSAddResponse
    {
        public RequestFile RequestFile { get; set; }
        public string MaximumSeverityCode { get; set; }
        public string Message { get; set; }
        public string MessageList { get; set; }
        public string XmlResponse { get; set; }
    }
}
