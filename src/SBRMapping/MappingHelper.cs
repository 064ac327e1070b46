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

        public string GenerateElsFile(XElement xbrl, string template, string formType)
        {
            throw new NotImplementedException("issue 11");
        }

        public string GenerateElsFileUsingMappingType4(XElement xbrl, XElement template, string formType, string subFormType)
        {
            throw new NotImplementedException("issue 8");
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
