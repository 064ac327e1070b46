namespace Common
{
    /// <summary>
    /// One part of a prefill formula (CommonUtils.GetExpressionList): the text before a value
    /// and the value.
    /// </summary>
    public class ExpressionItem
    {
        public string PrefixPart { get; set; }
        public string DataPart { get; set; }

        public override string ToString()
        {
            return PrefixPart + DataPart;
        }
    }
}
