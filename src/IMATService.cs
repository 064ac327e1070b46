/*
 * Declares the COM contract for the MAT submit request: a dual helper whose Submit returns a
 * MATResponse, and a response interface with the request file, severity, messages, XML response
 * and receipt number.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SBRLodge_Service
{
    [Guid("E7609CEA-69E4-493C-A281-6DC35B29CEE2")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IMATHelper
    {
        /// <summary>
        /// The last parameter is exported as optional with default false, so COM callers may leave
        /// it out.
        /// </summary>
        [DispId(1)]
        MATResponse Submit(string TAN, int year, string periodStartDate, string periodEndDate, string agentABN
            , bool removeIndicator, string bsb, string accountNumber, string accountName
            , bool raiseExceptionIfValidationError = false);

        [DispId(2)]
        void Init(string assistantHandle, string assemblyPath, bool askForAuskeyPasswordIfNotCorrect, IWin32Window ownerWindow);
    }

    [Guid("87385462-BDAD-46A5-A278-755A282E0866")]
    [ComVisible(true)]
    public interface IMATResponse
    {
        RequestFile RequestFile { get; set; }
        string MaximumSeverityCode { get; set; }
        string Message { get; set; }
        string MessageList { get; set; }
        string XmlResponse { get; set; }
        string ReceiptNumber { get; set; }
    }
}
