using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace SBRComparator
{
    /// <summary>
    /// Compares two sets of SBR payloads, side A and side B, and lists their differences.
    /// Each side is a Payloads element (Payload children holding one instance each), one Payload,
    /// or one xbrli:xbrl instance. Facts are matched by form type, context and element: a fact
    /// on both sides with another value is an SbrValue difference, a fact on one side only an
    /// SbrElement difference (MissingInA when only side B has it).
    /// </summary>
    public class SbrComparator
    {
        private XElement documentA;
        private XElement documentB;

        public SbrComparisonErrorList ErrorList { get; private set; } = new SbrComparisonErrorList();

        public void LoadStringData(string documentA, string documentB)
        {
            this.documentA = XElement.Parse(documentA);
            this.documentB = XElement.Parse(documentB);
        }

        public void CompareDocuments()
        {
            ErrorList = new SbrComparisonErrorList();
            List<Fact> factsA = GetFacts(documentA);
            List<Fact> factsB = GetFacts(documentB);
            Dictionary<string, Fact> factsByKeyA = factsA.ToDictionary(f => f.Key);
            Dictionary<string, Fact> factsByKeyB = factsB.ToDictionary(f => f.Key);

            foreach (Fact factA in factsA)
            {
                Fact factB;
                if (!factsByKeyB.TryGetValue(factA.Key, out factB))
                    ErrorList.Add(NewError(ComparisonErrorType.SbrElement, factA, null));
                else if (!SameValue(factA.Value, factB.Value))
                    ErrorList.Add(NewError(ComparisonErrorType.SbrValue, factA, factB));
            }
            foreach (Fact factB in factsB.Where(f => !factsByKeyA.ContainsKey(f.Key)))
            {
                SBRComparisonError error = NewError(ComparisonErrorType.SbrElement, null, factB);
                error.MissingInA = true;
                ErrorList.Add(error);
            }
        }

        private static SBRComparisonError NewError(ComparisonErrorType type, Fact factA, Fact factB)
        {
            SBRComparisonError error = new SBRComparisonError { ComparisonErrorType = type };
            error.SbrValues.LocalName = (factA ?? factB).LocalName;
            if (factA != null)
            {
                error.SbrValues.FormTypeA = factA.FormType;
                error.SbrValues.ContextReferenceA = factA.ContextRef;
            }
            if (factB != null)
            {
                error.SbrValues.FormTypeB = factB.FormType;
                error.SbrValues.ContextReferenceB = factB.ContextRef;
            }
            return error;
        }

        // Equal text, or equal numbers ("100" and "100.00").
        private static bool SameValue(string a, string b)
        {
            decimal numberA, numberB;
            if (decimal.TryParse(a, NumberStyles.Number, CultureInfo.InvariantCulture, out numberA)
                && decimal.TryParse(b, NumberStyles.Number, CultureInfo.InvariantCulture, out numberB))
                return numberA == numberB;
            return a == b;
        }

        private class Fact
        {
            public string Key;
            public string FormType;
            public string ContextRef;
            public string LocalName;
            public string Value;
        }

        // The facts of every instance in the document. The key is the form type (with its
        // occurrence when a form type repeats), the context's content (entity, period and
        // dimension members, so renumbered contexts still match), the tuple path and the
        // element, with its occurrence when it repeats.
        private static List<Fact> GetFacts(XElement document)
        {
            List<Fact> facts = new List<Fact>();
            Dictionary<string, int> formTypeCounts = new Dictionary<string, int>();
            foreach (XElement instance in document.DescendantsAndSelf().Where(e => e.Name.LocalName == "xbrl"))
            {
                string formType = GetFormType(instance);
                string formKey = formType + "#" + Occurrence(formTypeCounts, formType);
                Dictionary<string, string> contextKeys = instance.Elements()
                    .Where(e => e.Name.LocalName == "context" && e.Attribute("id") != null)
                    .ToDictionary(e => e.Attribute("id").Value, GetContextKey);
                AddFacts(facts, instance, formType, formKey, "", contextKeys);
            }
            return facts;
        }

        private static void AddFacts(List<Fact> facts, XElement parent, string formType, string keyPrefix, string path, Dictionary<string, string> contextKeys)
        {
            Dictionary<string, int> counts = new Dictionary<string, int>();
            foreach (XElement element in parent.Elements().Where(IsItemOrTuple))
            {
                XAttribute contextRef = element.Attribute("contextRef");
                string name = path + element.Name;
                if (contextRef == null)
                {
                    AddFacts(facts, element, formType, keyPrefix, name + "#" + Occurrence(counts, name) + "/", contextKeys);
                    continue;
                }
                string contextKey;
                if (!contextKeys.TryGetValue(contextRef.Value, out contextKey))
                    contextKey = contextRef.Value;
                string occurrence = "#" + Occurrence(counts, contextKey + "|" + name);
                facts.Add(new Fact
                {
                    Key = keyPrefix + "|" + contextKey + "|" + name + occurrence,
                    FormType = formType,
                    ContextRef = contextRef.Value,
                    LocalName = element.Name.LocalName,
                    Value = element.Value.Trim()
                });
            }
        }

        // Facts and tuples: not the instance's contexts and units (xbrli) nor its schemaRef and
        // other linkbase parts (link).
        private static bool IsItemOrTuple(XElement element)
        {
            string ns = element.Name.NamespaceName;
            return ns != "http://www.xbrl.org/2003/instance" && ns != "http://www.xbrl.org/2003/linkbase";
        }

        private static int Occurrence(Dictionary<string, int> counts, string key)
        {
            int count;
            counts.TryGetValue(key, out count);
            counts[key] = count + 1;
            return count;
        }

        // As ChangeTracking keys its context lists: the schemaRef's file name up to the first dot.
        private static string GetFormType(XElement instance)
        {
            XElement schemaRef = instance.Elements().FirstOrDefault(e => e.Name.LocalName == "schemaRef");
            XAttribute href = schemaRef?.Attributes().FirstOrDefault(a => a.Name.LocalName == "href");
            return href == null ? string.Empty : Path.GetFileName(href.Value).Split('.')[0];
        }

        private static string GetContextKey(XElement context)
        {
            // One part a leaf: entity identifier (with its scheme), period dates, explicit
            // members, and typed members' values under their typedMember's dimension.
            IEnumerable<string> parts = context.Descendants()
                .Where(e => !e.HasElements)
                .Select(e => ((string)e.Attribute("dimension") ?? (string)e.Parent.Attribute("dimension") ?? e.Name.LocalName)
                    + "=" + (string)e.Attribute("scheme") + ":" + e.Value.Trim())
                .OrderBy(p => p, StringComparer.Ordinal);
            return string.Join(";", parts);
        }
    }
}
