using System.Xml.Linq;
using Au.Gov.Sbr.Xbrl.Document;

namespace SBRLibrary
{
    /// <summary>
    /// An instance as the validators take it: the parsed document, the mapping it was built from
    /// and its XML.
    /// </summary>
    public class ExtendedSBRDocument
    {
        public FormObject InstanceMapping { get; set; }
        public SBRDocument SbrDocument { get; set; }
        public XElement payload { get; set; }
    }
}
