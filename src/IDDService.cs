/*
 * Declares the COM contract for the DD add request: a dual helper interface whose Add returns a
 * DDAddResponse, and the response interface whose properties carry the request file, payment
 * reference number, maximum severity code and messages.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SBRLodge_Service
{
    [Guid("68790F95-5997-48B4-98AA-5A011663B4BC")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IDDHelper
    {
        /// <summary>
        /// Late-bound callers reach members by these dispatch IDs, so Add must keep 1 and Init 2;
        /// the dual interface also fixes the vtable order of declaration.
        /// </summary>
        [DispId(1)]
        DDAddResponse Add(string clientCode, string TAN, int year, string periodStartDate, string periodEndDate,
                            string roleType, string ABN, string TFN, string organisationalName, string familyName, string givenName, string DOB,
                            string arrangedPaymentDate, string BSB, string accountNumber, string accountName, double amount,
                            string agentABN, string agentContactName, string agentPhoneAreaCode, string agentPhoneNumber,
                            string signatureDate, string signatureIndicator, bool raiseExceptionIfValidationError);

        [DispId(2)]
        void Init(string assistantHandle, string assemblyPath, bool askForAuskeyPasswordIfNotCorrect, IWin32Window ownerWindow);
    }

    [Guid("3891947C-A0B0-45D0-AB6C-EA75105C2074")]
    [ComVisible(true)]
    public interface IDDAddResponse
    {
        RequestFile RequestFile { get; set; }
        string PaymentReferenceNumber { get; set; }
        string MaximumSeverityCode { get; set; }
        string Message { get; set; }
        string MessageList { get; set; }
    }
}
