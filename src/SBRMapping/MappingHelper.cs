using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace SBRMapping
{
    public class MappingHelper
    {
        // One service per helper, so a template year set on it holds for the helper's later calls.
        public MappingHelperService MappingHelperService { get; } = new MappingHelperService();

        /// <summary>
        /// Splits ELS text into its records: each is "^" + a three-character tag + the value, and
        /// records may be separated by CRLF. Entries are tag and value without the caret, e.g.
        /// "^AWRBA\r\n^ABB2020^ZZZ" gives "AWRBA", "ABB2020", "ZZZ". Text before the first caret
        /// is not a record and is dropped.
        /// </summary>
        public List<string> ReadElsData(string elsData)
        {
            var list = new List<string>();
            var records = elsData.Split('^');

            for (var i = 1; i < records.Length; i++)
            {
                var record = records[i].TrimEnd('\r', '\n');
                if (record.Length > 0)
                {
                    list.Add(record);
                }
            }

            return list;
        }

        public List<string> ReadElsFile(string path)
        {
            return ReadElsData(File.ReadAllText(path));
        }

        // The tax agent number is the AAE record.
        public string GetTAN(List<string> elsList)
        {
            return MappingHelperService.GetValueFromElsList(elsList, "AAE");
        }

        public string GetTAN(string filePath)
        {
            return GetTAN(ReadElsFile(filePath));
        }

        /// <summary>
        /// Each AWR record after the first opens a schedule: its index in ReadElsData's list and
        /// its code, e.g. "^AWREI^ABB2024^AWRB^B01x^ZZZ" gives (2, "B").
        /// </summary>
        public IEnumerable<Tuple<int, string>> GetScheduleList(string els)
        {
            var elsList = ReadElsData(els);
            var schedules = new List<Tuple<int, string>>();
            bool mainForm = true;
            for (var i = 0; i < elsList.Count; i++)
            {
                if (elsList[i].StartsWith("AWR", StringComparison.Ordinal))
                {
                    if (!mainForm)
                    {
                        schedules.Add(Tuple.Create(i, elsList[i].Substring(3)));
                    }
                    mainForm = false;
                }
            }
            return schedules;
        }

        /// <summary>
        /// The ELS of an activity statement prefill instance, one record a line: "^AWR" + formType,
        /// a record per Els element of the template (BA.xml, IA.xml: tag, and the value of xpath
        /// in the instance, with the prefixes declared on the template's root;
        /// type="date" turns yyyy-MM-dd into ddMMyyyy; records without a value are left out),
        /// then "^ZZZ".
        /// </summary>
        public string GenerateElsFile(XElement xbrl, string template, string formType)
        {
            var mapping = XElement.Parse(template);
            var nsmgr = new XmlNamespaceManager(new NameTable());
            foreach (var declaration in mapping.Attributes().Where(a => a.IsNamespaceDeclaration && a.Name.Namespace == XNamespace.Xmlns))
            {
                nsmgr.AddNamespace(declaration.Name.LocalName, declaration.Value);
            }

            var records = new List<string> { "^AWR" + formType };
            foreach (var els in mapping.Elements("Els"))
            {
                var value = System.Xml.XPath.Extensions.XPathSelectElement(xbrl, (string)els.Attribute("xpath"), nsmgr)?.Value;
                if (string.IsNullOrEmpty(value))
                {
                    continue;
                }
                if ((string)els.Attribute("type") == "date")
                {
                    value = DateTime.ParseExact(value, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture).ToString("ddMMyyyy");
                }
                records.Add("^" + (string)els.Attribute("tag") + value);
            }
            records.Add("^ZZZ");
            return string.Join("\r\n", records);
        }

        /// <summary>
        /// ELS records from an XBRL document through a template (e.g. GRPT_Response_Header.xml)
        /// whose Items name, for each ELS tag (els), the fact it takes its value from (name, with a
        /// prefix the template declares) and, optionally, that fact's context id (context):
        ///   <Mapping xmlns:pyde="..."><Item els="ARA" name="pyde:Period.Start.Date" type="date" context="INT"/></Mapping>
        /// One record "^" + tag + value per Item, in the template's order, from the first such fact;
        /// none when there is no such fact or it is empty. type="date" writes yyyy-MM-dd as
        /// ddMMyyyy. formType and subFormType are not used.
        /// </summary>
        public string GenerateElsFileUsingMappingType4(XElement xbrl, XElement template, string formType, string subFormType)
        {
            var records = new List<string>();
            foreach (var item in template.Elements("Item"))
            {
                var name = ((string)item.Attribute("name")).Split(':');
                var context = (string)item.Attribute("context");
                var fact = xbrl.Elements(item.GetNamespaceOfPrefix(name[0]) + name[1])
                    .FirstOrDefault(f => context == null || (string)f.Attribute("contextRef") == context);
                if (fact == null || fact.Value.Length == 0)
                {
                    continue;
                }
                var value = fact.Value;
                if ((string)item.Attribute("type") == "date")
                {
                    value = value.Substring(8, 2) + value.Substring(5, 2) + value.Substring(0, 4);
                }
                records.Add("^" + (string)item.Attribute("els") + value);
            }
            return string.Concat(records);
        }

        /// <summary>
        /// Binds the prefixes declared in the document (the first declaration of each), "root" to
        /// the root element's namespace and, when asked and not declared, prefix to the namespace
        /// of the first fact (the first child outside the XBRL instance and linkbase namespaces),
        /// or else to the root's.
        /// </summary>
        public static XmlNamespaceManager GetXbrlNamespaceManager(XElement xbrl, string prefix)
        {
            var nsmgr = new XmlNamespaceManager(new NameTable());
            foreach (var declaration in xbrl.DescendantsAndSelf().Attributes().Where(a => a.IsNamespaceDeclaration && a.Name.Namespace == XNamespace.Xmlns))
            {
                if (nsmgr.LookupNamespace(declaration.Name.LocalName) == null)
                {
                    nsmgr.AddNamespace(declaration.Name.LocalName, declaration.Value);
                }
            }
            if (nsmgr.LookupNamespace("root") == null)
            {
                nsmgr.AddNamespace("root", xbrl.Name.NamespaceName);
            }
            if (!string.IsNullOrEmpty(prefix) && nsmgr.LookupNamespace(prefix) == null)
            {
                var fact = xbrl.Elements().FirstOrDefault(e => e.Name.NamespaceName != "http://www.xbrl.org/2003/instance"
                    && e.Name.NamespaceName != "http://www.xbrl.org/2003/linkbase");
                nsmgr.AddNamespace(prefix, fact != null ? fact.Name.NamespaceName : xbrl.Name.NamespaceName);
            }
            return nsmgr;
        }
    }
}
