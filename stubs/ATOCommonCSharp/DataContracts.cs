// Stand-in for the tax office's common validation library (ATOCommonCSharp): only the members this
// project and the validator assemblies use.
using System.Collections.Generic;
using DocumentInterfaces;

namespace DataContracts
{
    public enum ProcessMessageSeverity
    {
        Error,
        Warning,
        Information
    }

    /// <summary>
    /// One message a consumer or validator reports about a document.
    /// </summary>
    public class ProcessMessageDocument
    {
        public ProcessMessageDocument()
        {
            Severity = ProcessMessageSeverity.Error;
            Parameters = new List<IParameters>();
        }

        // the message code, e.g. "CMN.ATO.GEN.000001"
        public string Code { get; set; }

        public string Description { get; set; }

        public string LongDescription { get; set; }

        public ProcessMessageSeverity Severity { get; set; }

        // "Error", "Warning" or "Information", as the SBR messages spell severity codes
        public string SeverityAsString
        {
            get { return Severity.ToString(); }
        }

        // the path of the fact the message is about
        public string Location { get; set; }

        // values that fill the placeholders of the descriptions
        public List<IParameters> Parameters { get; set; }
    }

    public class ProcessMessageParameter : IParameters
    {
        public ProcessMessageParameter(string identifier, string text)
        {
            Identifier = identifier;
            Text = text;
        }

        public string Identifier { get; set; }

        public string Text { get; set; }

        public string getIdentifier()
        {
            return Identifier;
        }

        public string getText()
        {
            return Text;
        }
    }
}
