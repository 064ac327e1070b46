using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace SBRMapping
{
    public class FormTypes
    {
        // The year-less template that names the forms by ELS code (see MappingHelperService).
        public const string TableName = "FormTypes";

        // The SBR form type of an ELS form code; name gets the form's name. Both are empty for an
        // unknown code.
        public string GetNameByType(string elsCode, out string name)
        {
            var row = Rows().FirstOrDefault(r => (string)r.Attribute("code") == elsCode);
            name = (string)row?.Attribute("name") ?? string.Empty;
            return (string)row?.Attribute("type") ?? string.Empty;
        }

        // The rows of the table, one a form.
        internal static IEnumerable<XElement> Rows()
        {
            return XElement.Parse(new MappingHelperService().GetMappingTemplateFromResourceFile(TableName)).Elements("FormType");
        }
    }
}
