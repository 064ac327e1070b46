// Stand-in for the SBR2 gateway (SBR2Lodge.ReferenceClient and the server behind it): only the members this project calls.
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace SBR2Lodge
{
    /// <summary>
    /// Sends the request the helper wrote to RequestFolder and returns the paths of the answer
    /// files.
    /// </summary>
    public class ReferenceClient
    {
        public string AuskeyLocation { get; set; }
        public string CertificateAlias { get; set; }
        public string AusKeyPassPhrase { get; set; }
        public string SecureMessagingFlag { get; set; }
        public string STSEndPoint { get; set; }
        public string As4ClientHome { get; set; }
        public string JreHome { get; set; }
        public string ConfigDir { get; set; }
        public string DataDir { get; set; }
        public string AuditDir { get; set; }
        public string ProfileName { get; set; }
        public string OverrideOwnerOrgBusinessId { get; set; }
        public string OverrideOwnerOrgBusinessIdType { get; set; }
        public string OverrideOwnerOrgRole { get; set; }
        public string BaseDirectory { get; set; }
        public string RequestFolder { get; set; }
        public string EnableAudit { get; set; }
        public string AttachmentTypeStr { get; set; }

        public ReferenceClient(string assemblyPath, bool askForAuskeyPasswordIfNotCorrect, IWin32Window ownerWindow)
        {
            throw new NotImplementedException("issue 7");
        }

        public void Initialize()
        {
            throw new NotImplementedException("issue 7");
        }

        public List<string> SendRequest(ref string userMessageId)
        {
            throw new NotImplementedException("issue 7");
        }
    }
}
