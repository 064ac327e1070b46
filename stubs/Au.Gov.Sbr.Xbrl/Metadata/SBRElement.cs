// Stand-in for the tax office's XBRL library (Au.Gov.Sbr.Xbrl): only the members this project calls.

namespace Au.Gov.Sbr.Xbrl.Metadata
{
    /// <summary>
    /// A fact or a tuple of a report. A tuple has no context and no value.
    /// </summary>
    public class SBRElement
    {
        public bool IsTuple { get; set; }
        public SBRContext Context { get; set; }
        public string Id { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class SBRContext
    {
        public string Id { get; set; }
    }
}
