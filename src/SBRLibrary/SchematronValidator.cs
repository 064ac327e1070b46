using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using SBRMapping;

namespace SBRLibrary
{
    /// <summary>
    /// Checks instances against ISO Schematron rules. The config file in the base folder lists the
    /// rule files: &lt;Rules Folder="iitr" FormType="iitr" Year="2024" MainForm="false"
    /// File="iitr/iitr.2024.sch"/&gt;. MainForm rules check the Payloads element that holds the
    /// main form with its schedules; the others check one form's instance.
    /// </summary>
    public class SchematronValidator
    {
        // The file that marks a schematron base folder.
        public static string configFileName = "SchematronValidator.config";

        public enum LodgeTypes
        {
            PreLodge,
            Lodge
        }

        // The request type of each lodge type, by its value; also the phase of the rules that run.
        public static string[] LodgeTypeStr = { "Prelodge", "Lodge" };

        private static readonly XNamespace Sch = "http://purl.oclc.org/dsdl/schematron";

        private readonly string _baseDir;
        private readonly XElement _config;

        public SchematronValidator(string baseDir)
        {
            _baseDir = baseDir;
            _config = XElement.Load(Path.Combine(baseDir, configFileName));
        }

        /// <summary>
        /// Runs every rule file the config lists for the folder, form, year and kind (main form or
        /// not). A pattern runs when the file's phase named by the lodge type activates it, or
        /// always when there is no such phase. Each failed assert (or fired report) gives an error
        /// with the assert's id as code, its role as severity (Error by default), its text as the
        /// descriptions, the path of the node as location and its properties as parameters.
        /// </summary>
        public IEnumerable<ValidationError> Validate(string formType, string folder, LodgeTypes lodgeType, bool mainForm, XElement xml, int year,
            MappingHelper mappingHelper, string templateName)
        {
            var errors = new List<ValidationError>();
            var files = _config.Elements("Rules").Where(r => string.Compare((string)r.Attribute("Folder"), folder, true) == 0
                && string.Compare((string)r.Attribute("FormType"), formType, true) == 0
                && (int)r.Attribute("Year") == year
                && (bool)r.Attribute("MainForm") == mainForm);
            foreach (var file in files)
            {
                var schema = XElement.Load(Path.Combine(_baseDir, (string)file.Attribute("File")));
                var namespaces = new XmlNamespaceManager(new NameTable());
                foreach (var ns in schema.Elements(Sch + "ns"))
                {
                    namespaces.AddNamespace((string)ns.Attribute("prefix"), (string)ns.Attribute("uri"));
                }

                // A copy in a document of its own, so that paths from the root start at xml.
                var document = new XDocument(new XElement(xml));
                var instanceMapping = GetInstanceMapping(mappingHelper, templateName);
                foreach (var pattern in GetActivePatterns(schema, LodgeTypeStr[(int)lodgeType]))
                {
                    // A node is checked by the first rule of the pattern whose context matches it.
                    var checkedNodes = new HashSet<XElement>();
                    foreach (var rule in pattern.Elements(Sch + "rule"))
                    {
                        foreach (var node in document.XPathSelectElements((string)rule.Attribute("context"), namespaces).ToList())
                        {
                            if (!checkedNodes.Add(node))
                            {
                                continue;
                            }
                            foreach (var check in rule.Elements().Where(e => e.Name == Sch + "assert" || e.Name == Sch + "report"))
                            {
                                bool result = (bool)node.CreateNavigator().Evaluate(XPathExpression.Compile("boolean(" + (string)check.Attribute("test") + ")", namespaces));
                                if (result == (check.Name == Sch + "report"))
                                {
                                    errors.Add(GetError(schema, check, node, namespaces, formType, instanceMapping, xml));
                                }
                            }
                        }
                    }
                }
            }
            return errors;
        }

        private static IEnumerable<XElement> GetActivePatterns(XElement schema, string phaseId)
        {
            var phase = schema.Elements(Sch + "phase").FirstOrDefault(p => string.Compare((string)p.Attribute("id"), phaseId, true) == 0);
            if (phase == null)
            {
                return schema.Elements(Sch + "pattern");
            }
            var active = phase.Elements(Sch + "active").Select(a => (string)a.Attribute("pattern")).ToList();
            return schema.Elements(Sch + "pattern").Where(p => active.Contains((string)p.Attribute("id")));
        }

        private static ValidationError GetError(XElement schema, XElement check, XElement node, XmlNamespaceManager namespaces, string formType,
            FormObject instanceMapping, XElement payload)
        {
            var parameters = new Dictionary<string, string>();
            var propertyIds = ((string)check.Attribute("properties") ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var propertyId in propertyIds)
            {
                var property = schema.Descendants(Sch + "property").First(p => (string)p.Attribute("id") == propertyId);
                parameters[propertyId] = GetText(property, node, namespaces);
            }
            var text = GetText(check, node, namespaces);
            return new ValidationError((string)check.Attribute("id"), (string)check.Attribute("id"), null, null, text, text, parameters,
                (string)check.Attribute("role") ?? "Error", new List<string> { GetLocationPath(node, namespaces) }, new List<string>(),
                formType, instanceMapping, payload);
        }

        // The element's text, each sch:value-of replaced by the string value of its select.
        private static string GetText(XElement element, XElement node, XmlNamespaceManager namespaces)
        {
            var text = new StringBuilder();
            foreach (var part in element.Nodes())
            {
                if (part is XText)
                {
                    text.Append(((XText)part).Value);
                }
                else if (part is XElement && ((XElement)part).Name == Sch + "value-of")
                {
                    var select = (string)((XElement)part).Attribute("select");
                    text.Append((string)node.CreateNavigator().Evaluate(XPathExpression.Compile("string(" + select + ")", namespaces)));
                }
            }
            return text.ToString().Trim();
        }

        /// <summary>
        /// "/xbrli:xbrl/tns:Name", with the rule file's prefixes; a step gets its 1-based position
        /// ("tns:Name[2]") when its parent has more than one element of that name.
        /// </summary>
        private static string GetLocationPath(XElement node, XmlNamespaceManager namespaces)
        {
            var path = new StringBuilder();
            foreach (var element in node.AncestorsAndSelf().Reverse())
            {
                var prefix = namespaces.LookupPrefix(element.Name.NamespaceName);
                path.Append("/").Append(string.IsNullOrEmpty(prefix) ? element.Name.LocalName : prefix + ":" + element.Name.LocalName);
                if (element.Parent != null && element.Parent.Elements(element.Name).Count() > 1)
                {
                    path.Append("[").Append(element.ElementsBeforeSelf(element.Name).Count() + 1).Append("]");
                }
            }
            return path.ToString();
        }

        // The form's mapping (its items with their ELS tags), from the mapping template named.
        private static FormObject GetInstanceMapping(MappingHelper mappingHelper, string templateName)
        {
            FormObject formObject;
            mappingHelper.MappingHelperService.PopulateStructure(templateName, out formObject);
            return formObject;
        }
    }
}
