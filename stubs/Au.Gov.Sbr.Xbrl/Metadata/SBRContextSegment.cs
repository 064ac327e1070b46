// Stand-in for the tax office's XBRL library (Au.Gov.Sbr.Xbrl): only the members this project calls.
using System.Collections.Generic;

namespace Au.Gov.Sbr.Xbrl.Metadata
{
    public class SBRContextSegment
    {
        public IList<SBRDimensionDomain> DimensionDomains { get; set; } = new List<SBRDimensionDomain>();
        public IList<SBRExplicitOrTypedDimensionDomain> ExplicitOrTypedDimensionDomains { get; set; } = new List<SBRExplicitOrTypedDimensionDomain>();
    }

    public class SBRContextScenario
    {
        public IList<SBRDimensionDomain> DimensionDomains { get; set; } = new List<SBRDimensionDomain>();
        public IList<SBRExplicitOrTypedDimensionDomain> ExplicitOrTypedDimensionDomains { get; set; } = new List<SBRExplicitOrTypedDimensionDomain>();
    }
}
