/*
 * Declares the COM contract for the MRPTS add request: a dual helper whose Add takes the report
 * type and returns an MRPTSAddResponse, and a response interface with the request file, severity,
 * messages and XML response.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SBRLodge_Service
{
    [Guid("605111AF-9031-4D11-BD67-9259E321D17E")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IMRPTSHelper
    {
        /// <summary>
        /// Here raiseExceptionIfValidationError has no default, so callers must pass it.
        /// </summary>
        [DispId(1)]
        MRPTSAddResponse Add(string TAN, int year, string periodStartDate, string periodEndDate, string agentABN
            , string reportType, bool raiseExceptionIfValidationError);

        [DispId(2)]
        void Init(string assistantHandle, string assemblyPath, bool askForAuskeyPasswordIfNotCorrect, IWin32Window ownerWindow);
    }

    [Guid("AFF42551-F059-4E32-81CB-C1F0ADE4CDEA")]
    [ComVisible(true)]
    public interface IMRPTSAddResponse
    {
        RequestFile RequestFile { get; set; }
        string MaximumSeverityCode { get; set; }
        string Message { get; set; }
        string MessageList { get; set; }
        string XmlResponse { get; set; }
    }
}
