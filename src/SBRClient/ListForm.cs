using System;
using System.Collections.Generic;
using System.Windows.Forms;
using SBRLodge_Service;

namespace SBRClient
{
    /// <summary>
    /// Lets the user pick one statement of a list response; the pick is sent as a prefill request.
    /// </summary>
    public class ListForm : Form
    {
        public List<DocumentItem> formList;
        public RequestFile ReqFile;

        public ListForm(string assistantHandle, string assemblyPath)
        {
            throw new NotImplementedException("issue 11");
        }

        // Picks a statement without the user, for unit tests.
        public void TestSelectedRequest()
        {
            throw new NotImplementedException("issue 11");
        }
    }
}
