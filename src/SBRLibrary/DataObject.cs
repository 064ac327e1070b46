using System.Collections.Generic;

namespace SBRLibrary
{
    /// <summary>
    /// The data of one form, as the mapping populates it for an instance: what to write (an XBRL
    /// instance with SchemaRef, or plain XML under Root), its contexts and its facts with their
    /// ELS values as they came. InstanceHelper checks and formats the values.
    /// </summary>
    public class DataObject
    {
        public string FormType { get; set; }
        public string SubFormType { get; set; }
        public int Year { get; set; }
        public string SchemaRef { get; set; }
        // "prefix:name" of the root element of a plain XML request; null for XBRL.
        public string Root { get; set; }
        // The template's namespace declarations, by prefix: names and dimensions use them.
        public Dictionary<string, string> Namespaces { get; set; } = new Dictionary<string, string>();
        public List<Context> Contexts { get; set; } = new List<Context>();
        public List<Fact> Facts { get; set; } = new List<Fact>();

        public class Context
        {
            public string Id { get; set; }
            public string Scheme { get; set; }
            public string Identifier { get; set; }
            public bool Instant { get; set; }
            // ELS dates (ddMMyyyy); an instant context is at EndDate.
            public string StartDate { get; set; }
            public string EndDate { get; set; }
            public string Hypercube { get; set; }
            public List<ContextStructure.Member> Dimensions { get; set; } = new List<ContextStructure.Member>();
        }

        /// <summary>
        /// An item (Name "prefix:name", or a path "p:a/p:b" in plain XML) or, with Children, a
        /// tuple.
        /// </summary>
        public class Fact
        {
            public string Name { get; set; }
            public string ContextId { get; set; }
            // string, amount, number, date or boolean.
            public string Type { get; set; }
            public string Value { get; set; }
            public string ELS { get; set; }
            public List<Fact> Children { get; set; }
        }
    }
}
