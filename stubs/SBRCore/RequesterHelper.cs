// Stand-in for the SBR Core gateway client (SBRLibrary.RequesterHelper): it will answer the
// instance files it is handed the way the gateway does; for now only what the callers compile
// against.
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace SBRLibrary
{
    public class RequesterHelper
    {
        private readonly bool _askForAuskeyPasswordIfNotCorrect;
        private readonly IWin32Window _ownerWindow;

        public RequesterHelper(bool askForAuskeyPasswordIfNotCorrect, IWin32Window ownerWindow)
        {
            _askForAuskeyPasswordIfNotCorrect = askForAuskeyPasswordIfNotCorrect;
            _ownerWindow = ownerWindow;
        }

        /// <summary>
        /// Sends the request files of one form as requestType ("Prelodge", "Lodge", "List",
        /// "Prefill" ...) to the test or the live gateway and returns its answer. Throws
        /// ABNMismatchException when abn is not the AUSkey's and ConnectionException when the
        /// gateway can't be reached.
        /// </summary>
        public ResponseModel SendRequest(string ausKeyFile, string abn, string password, List<RequestFileHelper> requestFiles,
            string formType, string requestType, bool isTestGateway)
        {
            throw new NotImplementedException("issue 10");
        }
    }
}
