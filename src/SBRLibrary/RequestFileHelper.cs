using System.Xml.Linq;

namespace SBRLibrary
{
    /// <summary>
    /// One instance to send: its file (or zip) path, its form and, when it was built in memory,
    /// its XML.
    /// </summary>
    public class RequestFileHelper
    {
        public string instanceFilePath { get; set; }
        public string formType { get; set; }
        public string subFormType { get; set; }
        public XDocument xml { get; set; }
    }
}
