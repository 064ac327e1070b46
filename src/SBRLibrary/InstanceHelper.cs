/*
 * Turns a mapped DataObject into an XBRL instance, or into plain XML when the data object names a
 * Root element, and checks each value against its type along the way. CreateInstanceReturningData
 * builds the root element and walks the facts recursively through AddFact. AddFact formats each
 * value with TryFormat and records a ValidationError instead of writing any value that fails.
 * Afterwards only the contexts and units the facts refer to are inserted. CreateInstance wraps
 * that build, stops when it produced new errors, and otherwise writes the file.
 * CreateInstanceBase, GetSbrDocument and the AddSbrElements overloads give an SBRDocument with a
 * flat element list, taken either from a built tree or straight from the data's facts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Au.Gov.Sbr.Xbrl.Document;
using Au.Gov.Sbr.Xbrl.Metadata;
using SBRLodge_Service;
using SBRMapping;
using static Common.Logger;

namespace SBRLibrary
{
    /// <summary>
    /// Builds XBRL instances from mapped form data, against the taxonomy of a partner type ("mode",
    /// e.g. "ATO Property").
    /// </summary>
    public class InstanceHelper
    {
        /// <summary>
        /// Read by CreateInstanceBase, which looks for the report properties under its Properties
        /// subfolder.
        /// </summary>
        public string TaxonomyPath { get; set; }
        // Name (without ".xml") of the report properties file under TaxonomyPath\Properties.
        public string REPORT_PROPERTY_FILE { get; set; }

        /// <summary>
        /// Set only by the three-argument constructor. With the other constructor it stays null, so
        /// CreateInstanceBase then matches only a Report entry without a reportName attribute.
        /// </summary>
        private readonly string _reportName;
        private readonly string _reportDescription;

        /// <summary>
        /// These are declared on the XBRL root with fixed prefixes, so the measure texts
        /// "iso4217:AUD" and "xbrli:pure" and the "/xbrli:xbrl" error paths resolve against them.
        /// </summary>
        private static readonly XNamespace Xbrli = "http://www.xbrl.org/2003/instance";
        private static readonly XNamespace Link = "http://www.xbrl.org/2003/linkbase";
        private static readonly XNamespace Xlink = "http://www.w3.org/1999/xlink";
        private static readonly XNamespace Xbrldi = "http://xbrl.org/2006/xbrldi";
        private static readonly XNamespace Iso4217 = "http://www.xbrl.org/2003/iso4217";

        // An empty taxonomyDir is the appSettings TaxonomyDir (default "Taxonomy") under the dll's
        // folder, where the build copies src/Taxonomy.
        public InstanceHelper(string mode, string taxonomyDir)
        {
            // The mode doubles as the name of the properties file that CreateInstanceBase loads.
            REPORT_PROPERTY_FILE = mode;
            TaxonomyPath = string.IsNullOrEmpty(taxonomyDir) ? GetDefaultTaxonomyPath() : taxonomyDir;
        }

        /// <summary>
        /// This constructor always uses the default taxonomy folder; reportName picks the Report
        /// entry in CreateInstanceBase.
        /// </summary>
        public InstanceHelper(string partnerType, string reportName, string reportDescription)
        {
            REPORT_PROPERTY_FILE = partnerType;
            TaxonomyPath = GetDefaultTaxonomyPath();
            _reportName = reportName;
            _reportDescription = reportDescription;
        }

        private static string GetDefaultTaxonomyPath()
        {
            // The folder of this assembly's file, not the process's working directory.
            var dllFolder = Path.GetDirectoryName(typeof(InstanceHelper).Assembly.Location);
            // If the TaxonomyDir setting is an absolute path, Path.Combine returns it unchanged; a
            // relative setting is resolved under the assembly folder.
            return Path.Combine(dllFolder, new LodgeServiceUtils(string.Empty, dllFolder).GetValueFromAppSettings("TaxonomyDir", "Taxonomy"));
        }

        /// <summary>
        /// Builds the instance and returns it; errors found go to validationErrors and, when
        /// sbrDocs is given, one document is added to it per instance. A value that is not of its
        /// item's type is left out, with an error naming its ELS tag. A data object with Root gives
        /// plain XML instead of XBRL.
        /// </summary>
        public XDocument CreateInstanceReturningData(string reportName, string fileName, DataObject dataObject, FormObject formObject,
            IList<ValidationError> validationErrors, IList<ExtendedSBRDocument> sbrDocs)
        {
            // Errors are collected locally first, so that each one can be given the finished root
            // as its Payload before it reaches the caller's list.
            var errors = new List<ValidationError>();
            bool xbrl = dataObject.Root == null;
            // Each prefix in Namespaces becomes an xmlns declaration on the root, in both modes;
            // GetName and AddSbrElements depend on these prefixes.
            var declarations = dataObject.Namespaces.Select(ns => new XAttribute(XNamespace.Xmlns + ns.Key, ns.Value));
            XElement root;
            if (xbrl)
            {
                // At this point schemaRef is the root's only child; contexts and units are later
                // inserted right after it, ahead of the facts.
                root = new XElement(Xbrli + "xbrl",
                    new XAttribute(XNamespace.Xmlns + "xbrli", Xbrli), new XAttribute(XNamespace.Xmlns + "link", Link),
                    new XAttribute(XNamespace.Xmlns + "xlink", Xlink), new XAttribute(XNamespace.Xmlns + "xbrldi", Xbrldi),
                    new XAttribute(XNamespace.Xmlns + "iso4217", Iso4217), declarations,
                    new XElement(Link + "schemaRef", new XAttribute(Xlink + "type", "simple"), new XAttribute(Xlink + "href", dataObject.SchemaRef)));
            }
            else
            {
                // In plain XML mode the root element's name is resolved from its "prefix:name"
                // through Namespaces.
                root = new XElement(GetName(dataObject, dataObject.Root), declarations);
            }

            // The prefix of every error location, for example "/xbrli:xbrl"; AddFact extends it
            // one step per tuple.
            var path = "/" + (xbrl ? "xbrli:xbrl" : dataObject.Root);
            foreach (var fact in dataObject.Facts)
            {
                AddFact(root, fact, path, dataObject, formObject, errors, xbrl);
            }

            if (xbrl)
            {
                // Only the contexts and units the facts use.
                var contextRefs = root.Descendants().Select(e => (string)e.Attribute("contextRef")).Where(c => c != null).ToList();
                // Unit ids are de-duplicated; the context ids are not, but they serve only for
                // Contains. Two amounts and one number give the unit ids AUD and pure.
                var unitRefs = root.Descendants().Select(e => (string)e.Attribute("unitRef")).Where(u => u != null).Distinct().ToList();
                // Contexts keep their order in dataObject.Contexts, and unused ones are dropped.
                // Only the contexts kept here can add date errors.
                var contexts = dataObject.Contexts.Where(c => contextRefs.Contains(c.Id)).Select(c => GetContext(c, formObject, errors)).ToList();
                // AddFact only ever writes the unit ids AUD and pure, so every id other than AUD
                // is given the pure measure.
                var units = unitRefs.Select(u => new XElement(Xbrli + "unit", new XAttribute("id", u),
                    new XElement(Xbrli + "measure", u == "AUD" ? "iso4217:AUD" : "xbrli:pure"))).ToList();
                // Contexts come first and units after them, both between schemaRef and the facts.
                root.Element(Link + "schemaRef").AddAfterSelf(contexts, units);
            }

            // Payload is set only here, after contexts and units were added, so every error
            // carries the complete tree.
            foreach (var error in errors)
            {
                error.Payload = root;
                validationErrors.Add(error);
            }
            // CreateInstance passes null here, so the files it writes never produce an
            // SBRDocument.
            if (sbrDocs != null)
            {
                var sbrDocument = GetSbrDocument(dataObject);
                // Only the top-level fact elements are walked: schemaRef, contexts and units are
                // in the xbrli or link namespace and are skipped.
                foreach (var element in root.Elements().Where(e => e.Name.Namespace != Xbrli && e.Name.Namespace != Link))
                {
                    AddSbrElements(sbrDocument.Elements, element);
                }
                sbrDocs.Add(new ExtendedSBRDocument { InstanceMapping = formObject, SbrDocument = sbrDocument, payload = root });
            }
            return new XDocument(root);
        }

        /// <summary>
        /// Builds the instance, writes it (to DataDir\_SBR\instances when instanceDir is empty) and
        /// returns its path; empty, with the errors in validationErrors (and shown when
        /// showErrorMessage and the software is not closing), when a value is wrong.
        /// </summary>
        public string CreateInstance(string reportName, string fileName, DataObject dataObject, FormObject formObject,
            IList<ValidationError> validationErrors, bool isSoftwareClosing, string instanceDir, bool showErrorMessage)
        {
            // The caller's list may already hold errors, so only those added after this count
            // belong to this build.
            int errorCount = validationErrors.Count;
            var xDoc = CreateInstanceReturningData(reportName, fileName, dataObject, formObject, validationErrors, null);
            if (validationErrors.Count > errorCount)
            {
                // The message joins the detailed descriptions of this call's errors only, one per
                // line.
                var message = string.Join("\n", validationErrors.Skip(errorCount).Select(e => e.DetailedDescription));
                Log.Error(message);
                if (showErrorMessage && !isSoftwareClosing)
                {
                    System.Windows.Forms.MessageBox.Show(message, reportName);
                }
                // On any new error nothing is written, and the empty string tells the caller so.
                return string.Empty;
            }

            // DataDir comes from appSettings or the registry with an empty default; when it is
            // empty, the result is the relative path "_SBR\instances".
            var dir = string.IsNullOrEmpty(instanceDir)
                ? Path.Combine(new LodgeServiceUtils(string.Empty, string.Empty).GetValueFromAppSettingsOrReg("DataDir", false, ""), "_SBR", "instances")
                : instanceDir;
            // Does nothing when the folder already exists.
            Directory.CreateDirectory(dir);
            var instanceFile = Path.Combine(dir, fileName);
            // Overwrites any earlier file of the same name; fileName is used exactly as given,
            // extension included.
            File.WriteAllText(instanceFile, xDoc.ToString());
            return instanceFile;
        }

        /// <summary>
        /// An empty document of this helper's report, carrying the report's structure: the Report
        /// entry of the properties file whose reportName is this helper's names the template and
        /// its year. Null when there is no such entry or template.
        /// </summary>
        public SBRDocument CreateInstanceBase()
        {
            // For mode "ATO Property" this loads TaxonomyPath\Properties\ATO Property.xml and
            // takes the first Report entry whose reportName equals this helper's.
            var report = XDocument.Load(Path.Combine(TaxonomyPath, "Properties", REPORT_PROPERTY_FILE + ".xml")).Root.Elements("Report")
                .FirstOrDefault(r => (string)r.Attribute("reportName") == _reportName);
            if (report == null)
            {
                return null;
            }
            FormObject formObject;
            // The template and its year both come from the Report entry; the FormObject that comes
            // out is not used further here.
            var dataObject = new MappingHelperService { sTemplateYear = (string)report.Attribute("year") }
                .PopulateStructure((string)report.Attribute("template"), out formObject);
            if (dataObject == null)
            {
                return null;
            }
            var sbrDocument = GetSbrDocument(dataObject);
            // Elements are built from the raw facts, not from a built instance, so values stay as
            // the ELS values came (ddMMyyyy dates, Y/N) and no type check runs.
            foreach (var fact in dataObject.Facts)
            {
                AddSbrElements(sbrDocument.Elements, fact);
            }
            return sbrDocument;
        }

        /// <summary>
        /// "tns:Name" becomes {uri of tns}Name through Namespaces; a name without a colon gets no
        /// namespace.
        /// </summary>
        private static XName GetName(DataObject dataObject, string qualifiedName)
        {
            var colon = qualifiedName.IndexOf(':');
            return colon < 0 ? XName.Get(qualifiedName) : XNamespace.Get(dataObject.Namespaces[qualifiedName.Substring(0, colon)]) + qualifiedName.Substring(colon + 1);
        }

        // Adds the path's elements below parent, reusing those of all steps but the last.
        private static XElement AddElement(XElement parent, DataObject dataObject, string path)
        {
            // For "tns:Group/tns:Amount", Group is reused when the parent already has one, and
            // Amount is always new, so repeated facts become siblings.
            var steps = path.Split('/');
            for (int i = 0; i < steps.Length - 1; i++)
            {
                var name = GetName(dataObject, steps[i]);
                var next = parent.Element(name);
                if (next == null)
                {
                    next = new XElement(name);
                    parent.Add(next);
                }
                parent = next;
            }
            var element = new XElement(GetName(dataObject, steps[steps.Length - 1]));
            parent.Add(element);
            return element;
        }

        private static void AddFact(XElement parent, DataObject.Fact fact, string path, DataObject dataObject, FormObject formObject,
            List<ValidationError> errors, bool xbrl)
        {
            // A fact with Children is a tuple: its element is created first and its children are
            // added inside it.
            if (fact.Children != null)
            {
                var tuple = AddElement(parent, dataObject, fact.Name);
                // The index counts the tuple's same-named siblings, itself included, giving a
                // 1-based step such as "tns:Group[2]" for the error locations of its children.
                var tuplePath = path + "/" + fact.Name + "[" + tuple.Parent.Elements(tuple.Name).Count() + "]";
                foreach (var child in fact.Children)
                {
                    AddFact(tuple, child, tuplePath, dataObject, formObject, errors, xbrl);
                }
                // A tuple all of whose children failed formatting is removed, so that no empty
                // tuple gets written.
                if (!tuple.HasElements)
                {
                    tuple.Remove();
                }
                return;
            }

            // The location of a fact, for example "/xbrli:xbrl/tns:Amount[@contextRef='c1']"; in
            // plain XML mode there is no predicate.
            var location = path + "/" + fact.Name + (xbrl ? "[@contextRef='" + fact.ContextId + "']" : string.Empty);
            string value;
            // A value that fails is reported and left out entirely; no element is created for it.
            if (!TryFormat(fact.Type, fact.Value, out value))
            {
                errors.Add(GetValueError(fact.Type, fact.Value, fact.ELS, fact.Name, location, fact.ContextId, formObject));
                return;
            }
            var element = AddElement(parent, dataObject, fact.Name);
            element.Value = value;
            if (xbrl)
            {
                element.Add(new XAttribute("contextRef", fact.ContextId));
                if (fact.Type == "amount" || fact.Type == "number")
                {
                    // decimals counts the digits after the point as the value was written:
                    // "-12.50" gives 2 and "100" gives 0.
                    var point = value.IndexOf('.');
                    element.Add(new XAttribute("unitRef", fact.Type == "amount" ? "AUD" : "pure"),
                        new XAttribute("decimals", point < 0 ? 0 : value.Length - point - 1));
                }
            }
        }

        private static XElement GetContext(DataObject.Context context, FormObject formObject, List<ValidationError> errors)
        {
            // Each context carries one identifier, whose scheme and text come straight from the
            // context.
            var entity = new XElement(Xbrli + "entity", new XElement(Xbrli + "identifier", new XAttribute("scheme", context.Scheme), context.Identifier));
            // A segment is written only for contexts that have dimensions, each dimension as an
            // explicitMember.
            if (context.Dimensions.Count > 0)
            {
                entity.Add(new XElement(Xbrli + "segment", context.Dimensions.Select(d =>
                    new XElement(Xbrldi + "explicitMember", new XAttribute("dimension", d.Dimension), d.Value))));
            }
            var location = "/xbrli:xbrl/xbrli:context[@id='" + context.Id + "']";
            var period = new XElement(Xbrli + "period");
            // An instant context uses EndDate and reports its errors under ELS tag ARB; a duration
            // uses StartDate with ARA and EndDate with ARB.
            if (context.Instant)
            {
                period.Add(new XElement(Xbrli + "instant", GetDate(context.EndDate, "ARB", location, context.Id, formObject, errors)));
            }
            else
            {
                period.Add(new XElement(Xbrli + "startDate", GetDate(context.StartDate, "ARA", location, context.Id, formObject, errors)),
                    new XElement(Xbrli + "endDate", GetDate(context.EndDate, "ARB", location, context.Id, formObject, errors)));
            }
            return new XElement(Xbrli + "context", new XAttribute("id", context.Id), entity, period);
        }

        // The date as yyyy-MM-dd, or as it came with an error.
        private static string GetDate(string value, string els, string location, string contextId, FormObject formObject, List<ValidationError> errors)
        {
            string date;
            if (!TryFormat("date", value, out date))
            {
                errors.Add(GetValueError("date", value, els, "the period", location, contextId, formObject));
            }
            // On failure TryFormat leaves the raw value, so the context is still written with the
            // unformatted text while the error is recorded.
            return date;
        }

        /// <summary>
        /// Checks an ELS value against its type and gives it as the instance writes it: amounts
        /// and numbers as they are ("-12.50"), dates from ddMMyyyy to yyyy-MM-dd, booleans from
        /// Y/N to true/false.
        /// </summary>
        private static bool TryFormat(string type, string value, out string result)
        {
            // Preset so that a failed check, or a type with no rule, hands back the input
            // unchanged.
            result = value;
            switch (type)
            {
                case "amount":
                case "number":
                    decimal number;
                    // Only a leading sign and a decimal point are allowed, so "1,000", " 5", "1e3"
                    // and an empty string all fail; a value that passes is written without change.
                    return decimal.TryParse(value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out number);
                case "date":
                    DateTime date;
                    // Exact ddMMyyyy only: "31012024" becomes "2024-01-31", while "1012024" or a
                    // null value fails.
                    if (!DateTime.TryParseExact(value, "ddMMyyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                    {
                        return false;
                    }
                    result = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    return true;
                case "boolean":
                    // Case-sensitive, so "y" or "Yes" fails.
                    if (value != "Y" && value != "N")
                    {
                        return false;
                    }
                    result = value == "Y" ? "true" : "false";
                    return true;
                // Any other type, text for example, is written as it came, with no check.
                default:
                    return true;
            }
        }

        private static ValidationError GetValueError(string type, string value, string els, string name, string location, string contextId, FormObject formObject)
        {
            // For an amount this gives "ERROR_XBRLPROC_INVALID_AMOUNT".
            var errorCode = "ERROR_XBRLPROC_INVALID_" + type.ToUpper();
            var shortDescription = string.Format("'{0}' is not a valid {1}", value, type);
            // For example: "The value '3101' of ELS tag ARB is not a valid date (ddMMyyyy) for the
            // period in context c1."
            var detailedDescription = string.Format("The value '{0}' of ELS tag {1} is not a valid {2}{3} for {4}{5}.", value, els, type,
                type == "date" ? " (ddMMyyyy)" : string.Empty, name, contextId == null ? string.Empty : " in context " + contextId);
            // The code serves as both of the first two arguments. The context list is empty when
            // the fact has no context id.
            return new ValidationError(errorCode, errorCode, null, null, shortDescription, detailedDescription, null, "Error",
                new List<string> { location }, contextId == null ? new List<string>() : new List<string> { contextId }, formObject.FormType, formObject, null);
        }

        // A document with the report's hypercubes and valid context segments (one per context
        // with dimensions).
        private static SBRDocument GetSbrDocument(DataObject dataObject)
        {
            var sbrDocument = new SBRDocument();
            // Each hypercube is added once, in the order in which it is first found among the
            // contexts.
            foreach (var hypercube in dataObject.Contexts.Select(c => c.Hypercube).Where(h => h != null).Distinct())
            {
                sbrDocument.HypercubeList.Add(hypercube);
            }
            // One segment per context that has dimensions; two contexts with the same dimensions
            // give two segments.
            foreach (var context in dataObject.Contexts.Where(c => c.Dimensions.Count > 0))
            {
                var segment = new SBRContextSegment();
                foreach (var dimension in context.Dimensions)
                {
                    segment.DimensionDomains.Add(new SBRDimensionDomain { Dimension = dimension.Dimension, Domain = dimension.Value });
                    // Every dimension is marked explicit, matching the explicitMember elements
                    // that GetContext writes.
                    segment.ExplicitOrTypedDimensionDomains.Add(new SBRExplicitOrTypedDimensionDomain { Dimension = dimension.Dimension, DimensionType = SBRExplicitOrTypedDimensionDomain_Type.EXPLICIT });
                }
                sbrDocument.ValidContextSegments.Add(segment);
            }
            return sbrDocument;
        }

        // A fact of the instance, a tuple followed by its facts; ids are "prefix:name".
        private static void AddSbrElements(IList<SBRElement> elements, XElement element)
        {
            // The prefix is looked up in scope, so it is one of those declared on the root from
            // dataObject.Namespaces, for example "tns:Amount".
            var id = element.GetPrefixOfNamespace(element.Name.Namespace) + ":" + element.Name.LocalName;
            // Any element with children counts as a tuple; the tuple gets no value, and its
            // children follow it in the list.
            if (element.HasElements)
            {
                elements.Add(new SBRElement { IsTuple = true, Id = id, Name = element.Name.LocalName });
                foreach (var child in element.Elements())
                {
                    AddSbrElements(elements, child);
                }
                return;
            }
            var contextRef = (string)element.Attribute("contextRef");
            elements.Add(new SBRElement { Id = id, Name = element.Name.LocalName, Value = element.Value, Context = contextRef == null ? null : new SBRContext { Id = contextRef } });
        }

        private static void AddSbrElements(IList<SBRElement> elements, DataObject.Fact fact)
        {
            // "tns:Group/tns:Amount" gives the Name "Amount"; a name without a colon is kept
            // whole, because IndexOf returns -1 and the substring then starts at 0.
            var name = fact.Name.Split('/').Last();
            name = name.Substring(name.IndexOf(':') + 1);
            if (fact.Children != null)
            {
                // Unlike the instance-based overload, the Id here is the fact's full Name, path
                // steps included.
                elements.Add(new SBRElement { IsTuple = true, Id = fact.Name, Name = name });
                foreach (var child in fact.Children)
                {
                    AddSbrElements(elements, child);
                }
                return;
            }
            elements.Add(new SBRElement { Id = fact.Name, Name = name, Value = fact.Value, Context = fact.ContextId == null ? null : new SBRContext { Id = fact.ContextId } });
        }

        /// <summary>
        /// An Error-severity validation error with errorCode, whose descriptions are the exception's
        /// message (the innermost one when useInnerException); with includeStackTrace the detailed
        /// description is the whole exception text.
        /// </summary>
        public static ValidationError GetValidationErrorFromException(string formType, FormObject instanceMapping, Exception exception, string locationPath,
            string errorCode, bool useInnerException, bool includeStackTrace, XElement payload)
        {
            if (useInnerException)
            {
                // Walks down to the innermost exception, whose message is often more specific than
                // that of its wrappers.
                while (exception.InnerException != null)
                {
                    exception = exception.InnerException;
                }
            }
            var locationPaths = new List<string>();
            // A null or empty locationPath gives an empty location list instead of a list holding
            // an empty entry.
            if (!string.IsNullOrEmpty(locationPath))
            {
                locationPaths.Add(locationPath);
            }
            // The short description is always the plain message; the detailed one includes the
            // type and the stack trace only when asked.
            return new ValidationError(errorCode, errorCode, null, null, exception.Message, includeStackTrace ? exception.ToString() : exception.Message,
                null, "Error", locationPaths, new List<string>(), formType, instanceMapping, payload);
        }

        /// <summary>
        /// Creates the elements of path under root that are missing and returns the last one,
        /// marking it with the context attribute.
        /// </summary>
        public static XElement createSection(XNamespace ns, XmlNamespaceManager namespaceManager, XElement root, string[] path,
            string contextAttributeName, string contextValue, bool multiple)
        {
            // Each step reuses the first child of that name, except that with multiple the last
            // step is always a new element (one section per context). Empty steps (a leading "/")
            // are skipped; each step is in ns.
            // The context attribute is set on the last element when it has none yet.
            int lastStep = path.Length - 1;
            // Trailing empty steps are dropped, so that "multiple" applies to the last real step.
            // If every step is empty, lastStep becomes -1 and root itself is returned.
            while (lastStep >= 0 && string.IsNullOrEmpty(path[lastStep]))
            {
                lastStep--;
            }
            XElement current = root;
            for (int i = 0; i <= lastStep; i++)
            {
                string step = path[i];
                if (string.IsNullOrEmpty(step))
                {
                    continue;
                }
                // A null ns puts every step in no namespace.
                XName name = (ns ?? XNamespace.None) + step;
                // With multiple, calling twice with {"", "A", "B"} gives one A holding two B
                // elements; without it, both calls return the same B.
                XElement next = multiple && i == lastStep ? null : current.Element(name);
                if (next == null)
                {
                    next = new XElement(name);
                    current.Add(next);
                }
                current = next;
            }
            // Because the attribute is only set when it is missing, a reused element keeps the
            // context value from its first call.
            if (!string.IsNullOrEmpty(contextAttributeName) && current.Attribute(contextAttributeName) == null)
            {
                current.SetAttributeValue(contextAttributeName, contextValue);
            }
            return current;
        }
    }
}
