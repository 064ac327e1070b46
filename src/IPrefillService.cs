/*
 * Declares the COM dual interface for prefill: callers run Init to build the lodgement session,
 * then call either Prefill overload. Late-bound COM callers choose members by DispId, so the two
 * Prefill overloads carry distinct ids.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SBRLodge_Service
{
    [Guid("47641EAB-E9C6-3ADF-9178-C04E548FE308")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IPrefillHelper
    {
        [DispId(1)]
        PrefillResponse Prefill(string strELSFormType, string strTAN, string strAgentABN, int year, string startDate, string endDate, string strTFN);

        [DispId(1000)]
        PrefillResponse Prefill(string ELSFormType, string TAN, string agentABN, int year, string startDate, string endDate, string TFN, bool raiseExceptionIfValidationError, bool dontUseXWand);

        [DispId(2)]
        void Init(string assistantHandle, string assemblyPath, bool askForAuskeyPasswordIfNotCorrect, IWin32Window ownerWindow);
    }
}
