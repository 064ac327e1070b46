using System.Collections.Generic;
using System.Linq;

namespace SBRLibrary
{
    /// <summary>
    /// One context: its label (the context id in an instance) and its dimension members.
    /// </summary>
    public class ContextStructure
    {
        public string Label { get; set; }
        public bool IgnoreMatchingValue { get; set; }
        public List<Member> Members { get; set; } = new List<Member>();

        /// <summary>
        /// True when both have the same dimensions, each with the same value unless
        /// ignoreMatchingValue; labels are not compared.
        /// </summary>
        public bool IsContextMatched(ContextStructure contextStructure, bool ignoreMatchingValue)
        {
            return Members.Count == contextStructure.Members.Count
                && contextStructure.Members.All(other => Members.Any(member => member.Dimension == other.Dimension
                    && (ignoreMatchingValue || member.Value == other.Value)));
        }

        /// <summary>
        /// An explicit member's value is its domain member; a typed member's is its text.
        /// </summary>
        public class Member
        {
            public string Dimension { get; set; }
            public string Value { get; set; }
        }
    }
}
