using System;
using System.Collections.Generic;
using SBRLibrary;

namespace SBRMapping
{
    public class MappingHelperService
    {
        public string sTemplateYear { get; set; }

        public string GetMappingTemplateFromResourceFile(string name)
        {
            throw new NotImplementedException("issue 4");
        }

        /// <summary>
        /// The value of the first entry with the tag, e.g. "ABB" in "AWRBA", "ABB2020" gives
        /// "2020"; empty when no entry has it.
        /// </summary>
        public string GetValueFromElsList(List<string> elsList, string tag)
        {
            foreach (var entry in elsList)
            {
                if (entry.StartsWith(tag, StringComparison.Ordinal))
                {
                    return entry.Substring(tag.Length);
                }
            }

            return string.Empty;
        }

        public DataObject PopulateRequest(int index, string scheduleCode, string els, string agentABN, ref string requestType, string scheduleType, int seq, out FormObject formObject)
        {
            throw new NotImplementedException("issue 4");
        }

        public static string GetScheduleType(string code, ref bool isException, string mainFormType)
        {
            throw new NotImplementedException("issue 4");
        }

        public void ReadScheduleData(List<string> elsList, int index, string scheduleCode)
        {
            throw new NotImplementedException("issue 4");
        }

        public string GetMappingTemplateName(string FORM, bool isSchedule, string lodgeTypeStr, bool isAgent)
        {
            throw new NotImplementedException("issue 4");
        }
    }
}
