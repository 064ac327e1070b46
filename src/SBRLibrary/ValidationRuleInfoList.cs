using System.Collections.Generic;
using System.IO;
using System.Text;
using LINQtoCSV;

namespace SBRLibrary
{
    public class ValidationRuleInfoList : List<ValidationRuleInfo>
    {
        /// <summary>
        /// Reads a form's validation rule table: CSV whose header names the ValidationRuleInfo
        /// properties; a rule's text may span lines when quoted. A form without one (null or
        /// empty) gives an empty list.
        /// </summary>
        public ValidationRuleInfoList(string content)
        {
            if (string.IsNullOrEmpty(content))
            {
                return;
            }
            var fileDescription = new CsvFileDescription
            {
                SeparatorChar = ',',
                FirstLineHasColumnNames = true,
                IgnoreUnknownColumns = true
            };
            using (var reader = new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(content))))
            {
                AddRange(new CsvContext().Read<ValidationRuleInfo>(reader, fileDescription));
            }
        }
    }
}
