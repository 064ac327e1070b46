using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace SBRLibrary
{
    public class ContextStructureList : List<ContextStructure>
    {
        public ContextStructureList()
        {
        }

        /// <summary>
        /// One entry per context of an XBRL instance, labelled with the context id, with the
        /// explicit members of its segment and scenario.
        /// </summary>
        public ContextStructureList(XElement instance)
        {
            AddContexts(instance);
        }

        /// <summary>
        /// Reads a form's context structure table: contexts written as in an instance, each id a
        /// context label of the message structure table (e.g. "RP"); IgnoreMatchingValue="true" on
        /// a context lets its members match whatever value they have. The table is per form, so
        /// formType picks nothing.
        /// </summary>
        public void PopulateContextFromString(string xml, string formType)
        {
            AddContexts(XElement.Parse(xml));
        }

        private void AddContexts(XElement root)
        {
            foreach (var context in root.Elements().Where(e => e.Name.LocalName == "context"))
            {
                var contextStructure = new ContextStructure
                {
                    Label = context.Attribute("id")?.Value,
                    IgnoreMatchingValue = (bool?)context.Attribute("IgnoreMatchingValue") ?? false
                };
                foreach (var member in context.Descendants().Where(e => e.Name.LocalName == "explicitMember"))
                {
                    contextStructure.Members.Add(new ContextStructure.Member { Dimension = member.Attribute("dimension")?.Value, Value = member.Value.Trim() });
                }
                Add(contextStructure);
            }
        }

        public static ContextStructureList GetContextStructureFromFormObjectContextList(List<ContextStructure> contextList)
        {
            var result = new ContextStructureList();
            if (contextList != null)
            {
                result.AddRange(contextList);
            }
            return result;
        }
    }
}
