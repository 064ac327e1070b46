// Stand-in for the other SBR client (BlueMoon.AUTax.SbrClient): only what Sbr2LodgementHelper
// compiles against; never run (see Config.cs).
using System;
using System.Collections.Generic;

namespace BlueMoon.AUTax.SbrClient.Response
{
    public static class SbrProcessResponse
    {
        // Waits for the answer to the sent message and returns the paths of its response files.
        public static List<string> ProcessWait(string sentMessageId, string responseFolder, string messageId)
        {
            throw new NotSupportedException("The BlueMoon SBR client is not used: Sbr2LodgementHelper sends through the IBM client.");
        }
    }
}
