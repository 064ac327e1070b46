namespace SBRLibrary
{
    /// <summary>
    /// One row of a form's validation rule table.
    /// </summary>
    public class ValidationRuleInfo
    {
        public string MessageCode { get; set; }
        public string LegacyRule { get; set; }
        public string BusinessRule { get; set; }
        public string Alias { get; set; }
        public string Context { get; set; }
    }
}
