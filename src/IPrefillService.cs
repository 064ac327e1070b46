using System;
using System.Runtime.InteropServices;

namespace SBRLodge_Service
{
    [Guid("47641EAB-E9C6-3ADF-9178-C04E548FE308")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IPrefillHelper
    {
        /// <summary>
        /// Both overloads are exposed to COM under distinct dispatch IDs so late-bound callers can
        /// tell them apart.
        /// </summary>
        [DispId(1)]
        PrefillResponse Prefill(string strELSFormType, string strTAN, string strAgentABN, int year, string startDate, string endDate, string strTFN);

        [DispId(1000)]
        PrefillResponse Prefill(string ELSFormType, string TAN, string agentABN, int year, string startDate, string endDate, string TFN, bool raiseExceptionIfValidationError, bool dontUseXWand);
    }

    [Guid("E0421289-6D4F-33D6-A98F-5F976626E47A")]
    [ComVisible(true)]
    public interface IPrefillResponse
    {
    }
}
