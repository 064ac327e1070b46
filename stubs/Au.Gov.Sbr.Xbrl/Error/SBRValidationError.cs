// Stand-in for the tax office's XBRL library (Au.Gov.Sbr.Xbrl): only the members this project calls.

namespace Au.Gov.Sbr.Xbrl.Error
{
    public class SBRValidationError
    {
        public string ErrorCode { get; set; }
        public string SeverityCode { get; set; }
        public string ShortDescription { get; set; }
        public string DetailedDescription { get; set; }
        public string ParameterisedShortDescription { get; set; }
        public string ParameterisedDetailedDescription { get; set; }
    }
}
