/*
 * A COM-visible result holder filled by ODRPTHelper.List, where MessageList holds the serialized
 * response XML and ReportIdentifier stays empty unless an identifier was returned.
 */
using System;
using System.Runtime.InteropServices;

namespace SBRLodge_Service
{
    [Guid("987145E3-8224-3B09-AFEB-B193352A659B"), ClassInterface(ClassInterfaceType.None), ComVisible(true)]
    public class ODRPTListResponse : IODRPTListResponse
    {
        public RequestFile RequestFile { get; set; }
        public string ReportIdentifier { get; set; }
        public string MaximumSeverityCode { get; set; }
        public string Message { get; set; }
        public string MessageList { get; set; }
    }
}
