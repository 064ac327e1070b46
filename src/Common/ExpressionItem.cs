namespace Common
{
    /// <summary>
    /// One part of a prefill formula (CommonUtils.GetExpressionList): the text before a value
    /// (operators, commas, brackets, a function name with its "("), the value, and the ")" that
    /// closes a call or bracket the prefix opened right after the value.
    /// </summary>
    public class ExpressionItem
    {
        public string PrefixPart { get; set; }
        public string DataPart { get; set; }
        public string SuffixPart { get; set; }

        /// <summary>
        /// The suffix belongs to the prefix's "(": with the prefix cleared (as the transform does
        /// for "STRING(" once the value is quoted) the whole call is gone, "STRING(x)" gives "'x'".
        /// </summary>
        public override string ToString()
        {
            return PrefixPart + DataPart + (PrefixPart != null ? SuffixPart : null);
        }
    }
}
