/*
 * Declares the COM contract for the GRPT get request: a dual helper whose Get returns a
 * GRPTGetResponse, and a response interface with the request file, severity, messages and XML and
 * ELS responses.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SBRLodge_Service
{
    [Guid("99DB5878-3F87-4DA2-93AA-3C5612665489")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IGRPTHelper
    {
        [DispId(1)]
        GRPTGetResponse Get(string TAN, int year, string periodStartDate, string periodEndDate, string reportTypeCode, string reportIdentifier, string agentABN, bool raiseExceptionIfValidationError);

        [DispId(2)]
        void Init(string assistantHandle, string assemblyPath, bool askForAuskeyPasswordIfNotCorrect, IWin32Window ownerWindow);
    }

    [Guid("65C23AD1-4E21-444A-873F-41E95F318FFC")]
    [ComVisible(true)]
    public interface IGRPTGetResponse
    {
        /// <summary>
        /// Without DispIds these properties are laid out in declaration order, so reordering them
        /// breaks early-bound clients.
        /// </summary>
        RequestFile RequestFile { get; set; }
        string MaximumSeverityCode { get; set; }
        string Message { get; set; }
        string MessageList { get; set; }
        string XmlResponse { get; set; }
        string ELSResponse { get; set; }
    }
}
