// Stand-in for the other SBR client (BlueMoon.AUTax.SbrClient): only what Sbr2LodgementHelper
// compiles against; never run (see Config.cs).
using System;
using System.Xml.Linq;
using BlueMoon.AUTax.SbrClient.Config;
using BlueMoon.AUTax.SbrClient.Interfaces;

namespace BlueMoon.AUTax.SbrClient.Request
{
    public enum InvocationType
    {
        SingleSync,
        SingleAsync,
        BatchAsync,
        BulkAsync,
        BundledCollectAsync
    }

    public class SbrRequest
    {
        public SbrRequest(SbrApplication application, SbrIdentity identity, ISbrService service, string taxAgentNumber)
        {
            MessageId = Guid.NewGuid().ToString();
        }

        public string MessageId { get; }

        // an ELS file sent as it is
        public void AddRequestElsPart(string formType, string filePath, string elsApprovalNumber)
        {
        }

        // an XBRL instance
        public void AddRequestPart(string formType, XDocument document)
        {
        }

        // Returns the message id the request went out under.
        public string Send(InvocationType invocationType)
        {
            throw new NotSupportedException("The BlueMoon SBR client is not used: Sbr2LodgementHelper sends through the IBM client.");
        }
    }
}
