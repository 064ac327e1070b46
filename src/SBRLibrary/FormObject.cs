using System.Collections.Generic;

namespace SBRLibrary
{
    /// <summary>
    /// The mapping of one form: the contexts it uses and, per element, the ELS tag it comes from.
    /// Unique ids and item ids take the form "{namespace}name".
    /// </summary>
    public class FormObject
    {
        public string FormType { get; set; }
        public string SubFormType { get; set; }
        public bool IsStandaloneSchedule { get; set; }
        public bool ForcePeriodStartAndEnd { get; set; }
        public List<ContextStructure> ContextList { get; set; } = new List<ContextStructure>();
        public List<Item> ItemList { get; set; } = new List<Item>();
        public List<TupleItem> TupleItemList { get; set; } = new List<TupleItem>();

        public class Item
        {
            public string UniqueID { get; set; }
            public string ELS { get; set; }
            public List<ConditionItem> ConditionItemList { get; set; } = new List<ConditionItem>();
        }

        /// <summary>
        /// An ELS tag whose value decides an item's value; Key is the tag.
        /// </summary>
        public class ConditionItem
        {
            public string Key { get; set; }
        }

        public class TupleItem
        {
            public string ItemID { get; set; }
            public List<Item> ItemList { get; set; } = new List<Item>();
            public List<TupleItem> TupleItemList { get; set; } = new List<TupleItem>();
        }
    }
}
