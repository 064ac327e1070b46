/*
 * Declares the COM contract for the ODRPT list request: a dual helper whose List returns an
 * ODRPTListResponse with the request file, report identifier, severity and messages.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SBRLodge_Service
{
    [Guid("D613AF6A-4C77-449A-9EBF-6099BEF0A01B")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IODRPTHelper
    {
        [DispId(1)]
        ODRPTListResponse List(string TAN, int year, string periodDate, string reportTypeCode, bool WholeOfPractice, string ABN, string TFN, string agentABN);

        /// <summary>
        /// COM has no overloads, so this List, which adds raiseExceptionIfValidationError, is
        /// exported under another name; late-bound callers reach it by DispId 1000, while 1 stays
        /// with the shorter List.
        /// </summary>
        [DispId(1000)]
        ODRPTListResponse List(string TAN, int year, string periodDate, string reportTypeCode, bool WholeOfPractice, string ABN, string TFN, string agentABN, bool raiseExceptionIfValidationError);

        [DispId(2)]
        void Init(string assistantHandle, string assemblyPath, bool askForAuskeyPasswordIfNotCorrect, IWin32Window ownerWindow);
    }

    [Guid("FEDF24DD-12AD-4F94-AB60-04CAF331D45C")]
    [ComVisible(true)]
    public interface IODRPTListResponse
    {
        RequestFile RequestFile { get; set; }
        string ReportIdentifier { get; set; }
        string MaximumSeverityCode { get; set; }
        string Message { get; set; }
        string MessageList { get; set; }
    }
}
