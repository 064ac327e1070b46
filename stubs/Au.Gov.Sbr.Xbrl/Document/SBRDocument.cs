// Stand-in for the tax office's XBRL library (Au.Gov.Sbr.Xbrl): only the members this project calls.
using System.Collections.Generic;
using Au.Gov.Sbr.Xbrl.Metadata;

namespace Au.Gov.Sbr.Xbrl.Document
{
    /// <summary>
    /// A report instance with the structure of its taxonomy: the facts, the hypercubes and the
    /// valid context segments and scenarios.
    /// </summary>
    public class SBRDocument
    {
        public IList<SBRElement> Elements { get; set; } = new List<SBRElement>();
        public IList<string> HypercubeList { get; set; } = new List<string>();
        public IList<SBRContextScenario> ValidContextScenarios { get; set; } = new List<SBRContextScenario>();
        public IList<SBRContextSegment> ValidContextSegments { get; set; } = new List<SBRContextSegment>();
    }
}
