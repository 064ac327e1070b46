using System;
using System.Collections.Generic;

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

        public bool IsContextMatched(ContextStructure contextStructure, bool ignoreMatchingValue)
        {
            throw new NotImplementedException("issue 5");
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
