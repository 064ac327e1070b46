using System;
using System.Collections.Generic;
using System.IO;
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

        public IEnumerable<Tuple<int, string>> GetScheduleList(string els)
        {
            throw new NotImplementedException("issue 4");
        }

        public string GenerateElsFile(XElement xbrl, string template, string formType)
        {
            throw new NotImplementedException("issue 11");
        }

        public string GenerateElsFileUsingMappingType4(XElement xbrl, XElement template, string formType, string subFormType)
        {
            throw new NotImplementedException("issue 8");
        }

        public static XmlNamespaceManager GetXbrlNamespaceManager(XElement xbrl, string prefix)
        {
            throw new NotImplementedException("issue 4");
        }
    }
}
