// Stand-in for the tax office's XBRL library (Au.Gov.Sbr.Xbrl): only the members this project calls.

namespace Au.Gov.Sbr.Xbrl.Metadata
{
    public class SBRDimensionDomain
    {
        public string Dimension { get; set; }
        public string Domain { get; set; }
    }

    public enum SBRExplicitOrTypedDimensionDomain_Type
    {
        EXPLICIT,
        TYPED
    }

    public class SBRExplicitOrTypedDimensionDomain
    {
        public string Dimension { get; set; }
        public SBRExplicitOrTypedDimensionDomain_Type DimensionType { get; set; }
    }
}
