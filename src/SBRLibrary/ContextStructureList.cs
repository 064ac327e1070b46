using System;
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
        /// explicit and typed members of its segment and scenario.
        /// </summary>
        public ContextStructureList(XElement instance)
        {
            foreach (var context in instance.Elements().Where(e => e.Name.LocalName == "context"))
            {
                var contextStructure = new ContextStructure { Label = context.Attribute("id")?.Value };
                foreach (var member in context.Descendants())
                {
                    if (member.Name.LocalName == "explicitMember")
                    {
                        contextStructure.Members.Add(new ContextStructure.Member { Dimension = member.Attribute("dimension")?.Value, Value = member.Value.Trim() });
                    }
                    else if (member.Name.LocalName == "typedMember")
                    {
                        contextStructure.Members.Add(new ContextStructure.Member { Dimension = member.Attribute("dimension")?.Value, Value = member.Value });
                    }
                }
                Add(contextStructure);
            }
        }

        public void PopulateContextFromString(string xml, string formType)
        {
            throw new NotImplementedException("issue 5");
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
