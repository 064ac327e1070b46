using System.Collections.Generic;
using SBRLodge_Service;

namespace SBRClient
{
    /// <summary>
    /// Result of one prior-year ELS batch: the files sent and the one response they share.
    /// </summary>
    public class ELSResponse
    {
        public List<RequestFile> ElsReqFile { get; set; }
        public SBRLibrary.ResponseModel Response { get; set; }
        public bool IsError { get; set; }
        public string Error { get; set; }
    }
}
