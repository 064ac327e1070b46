/*
 * Carries the outcome of a status query as plain settable data: a request file, an integer status
 * code that can hold one of the three constants, error flags, message text, message item lists and
 * string data lines.
 */
using System.Collections.Generic;

namespace SBRLodge_Service
{
    public class BASPrefillStatus
    {
        public const int PS_SINGLE_BAS_PREFILL_AVAIL = 1;
        public const int PS_MULTIPLE_BAS_PREFILL_AVAIL = 2;
        public const int PS_NO_BAS_PREFILL_AVAIL = 3;

        public RequestFile RequestFile { get; set; }
        public int StatusCode { get; set; }
        public string MessageType { get; set; }
        public bool IsErrorResponse { get; set; }
        public bool IsError { get; set; }
        public string Message { get; set; }
        public List<DocumentItem> MessageList { get; set; }
        private List<DocumentItem> PrefillList { get; set; }
        public List<string> ELSDataList { get; set; }

    }
}
