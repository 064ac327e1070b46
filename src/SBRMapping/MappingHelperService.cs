using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using SBRLibrary;
using static Common.Logger;

namespace SBRMapping
{
    /*
     * Templates
     * ---------
     * Files directly in src/Templates/, embedded as "SBRLodge_Service.Templates.<file>".
     * GetMappingTemplateFromResourceFile(name) gives the text of <name>_<sTemplateYear>.<ext>
     * (e.g. IITR_2024.xml), else of <name>.<ext>, names compared without case; null when neither
     * exists.
     *
     * FormTypes.xml (year-less) names the forms by their ELS code (the AWR record):
     *   <FormTypes>
     *     <FormType code="EI" type="IITR" name="Individual income tax return"/>
     *     <FormType code="B" type="RS" name="Rental schedule" scheduleOf="IITR"/>
     *   </FormTypes>
     * type is the SBR form type; scheduleOf makes the code a schedule of that main form
     * (GetScheduleType).
     *
     * One mapping template per form and request, named as GetMappingTemplateName gives: the form
     * type for lodge and prelodge requests and for schedules ("IITR", "RS"), else the form type,
     * "_" and the request type ("IITR_Prefill", "AS_List", "ODRPT_List", "DDADD_Submit"); each
     * may be per year ("IITR_2024.xml").
     *
     *   <Mapping formType="IITR" schemaRef="http://sbr.gov.au/.../iitr.0001.lodge.request.xsd"
     *            xmlns:iitr="..." xmlns:dims="...">
     *     <Context id="RP" entity="015" scheme="tfn" period="duration" hypercube="iitr:RPHypercube">
     *       <Dimension name="dims:PartyTypeDimension" member="dims:ReportingParty"/>
     *     </Context>
     *     <Item name="iitr:Income.Salary.Amount" els="001" type="amount" context="RP"/>
     *     <Tuple name="iitr:PaymentSummary">
     *       <Item name="iitr:Payer.ABN" els="010" context="RP"/>
     *     </Tuple>
     *   </Mapping>
     *
     * - formType: the SBR form type. The root's namespace declarations are those of the names,
     *   dimensions and members, and all go into the instance (don't declare xbrli, link, xlink,
     *   xbrldi or iso4217: the instance has them).
     * - schemaRef: an XBRL instance (xbrli:xbrl, link:schemaRef with that xlink:href, whose file
     *   name must start with the lower-case form type). Or root="p:Name" instead: plain XML under
     *   that root, no contexts; item and tuple names are then paths below it ("p:Payer/p:Name"),
     *   steps shared but the last.
     * - Context: id, written with the schedule's sequence number (or 1) after it: "RP1", "RP2".
     *   entity: the ELS tag of the entity identifier, or "@agentABN" for the agent's ABN; scheme
     *   tfn or abn (http://www.ato.gov.au/tfn); period duration (ARA to ARB, the default) or
     *   instant (ARB). The entity tag, ARA and ARB come from the form's records, else from the main
     *   form's. Dimension: an explicit member of the segment. hypercube: optional.
     * - Item: name; els (the ELS tag: its first record); type string (the
     *   default), amount (unit AUD), number (unit pure), date (ELS ddMMyyyy, written yyyy-MM-dd)
     *   or boolean (Y/N); context (a Context id). An item without a value is left out.
     * - Tuple: name and its Items; one tuple per record of its tags, the n-th tuple taking the
     *   n-th record of each tag.
     * The records of a form run from its AWR record to the next AWR (or ZZZ); the main form's
     * from the first record.
     */
    public class MappingHelperService
    {
        private const string ResourcePrefix = "SBRLodge_Service.Templates.";

        public string sTemplateYear { get; set; }

        // The records of the form ReadScheduleData read last, and those of the main form.
        public List<string> ScheduleData { get; private set; } = new List<string>();
        public List<string> MainFormData { get; private set; } = new List<string>();

        public string GetMappingTemplateFromResourceFile(string name)
        {
            var assembly = typeof(MappingHelperService).Assembly;
            var names = assembly.GetManifestResourceNames().Where(n => n.StartsWith(ResourcePrefix, StringComparison.Ordinal)).ToList();
            string resource = null;
            if (!string.IsNullOrEmpty(sTemplateYear))
            {
                resource = FindResource(names, name + "_" + sTemplateYear);
            }
            resource = resource ?? FindResource(names, name);
            if (resource == null)
            {
                return null;
            }
            using (var reader = new StreamReader(assembly.GetManifestResourceStream(resource)))
            {
                return reader.ReadToEnd();
            }
        }

        private static string FindResource(List<string> names, string name)
        {
            return names.FirstOrDefault(n => string.Equals(Path.GetFileNameWithoutExtension(n.Substring(ResourcePrefix.Length)), name, StringComparison.OrdinalIgnoreCase));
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

        /// <summary>
        /// Maps the main form (empty scheduleCode) or the schedule whose AWR record is at index
        /// with its template; null when the form has no template. The template year is
        /// sTemplateYear, or else the ELS year (ABB, else ARB's), which then stays set.
        /// </summary>
        public DataObject PopulateRequest(int index, string scheduleCode, string els, string agentABN, ref string requestType, string scheduleType, int seq, out FormObject formObject)
        {
            formObject = null;
            var elsList = new MappingHelper().ReadElsData(els);
            ReadScheduleData(elsList, index, scheduleCode);

            bool isSchedule = !string.IsNullOrEmpty(scheduleCode);
            string formType = scheduleType;
            if (!isSchedule)
            {
                string name;
                formType = new FormTypes().GetNameByType(GetValueFromElsList(MainFormData, "AWR"), out name);
            }

            if (string.IsNullOrEmpty(sTemplateYear))
            {
                var year = GetValueFromElsList(elsList, "ABB");
                var end = GetValueFromElsList(elsList, "ARB");
                sTemplateYear = !string.IsNullOrEmpty(year) ? year : end.Length > 4 ? end.Substring(4) : string.Empty;
            }

            var templateName = GetMappingTemplateName(formType, isSchedule, requestType, true);
            var template = GetMappingTemplateFromResourceFile(templateName);
            if (template == null)
            {
                Log.Warn("No mapping template " + templateName + " for " + sTemplateYear);
                return null;
            }
            return Populate(XElement.Parse(template), agentABN, seq, false, out formObject);
        }

        /// <summary>
        /// The structure of a template (for this year) without ELS data: every context, item and
        /// tuple once, values empty, context ids ending in 1; null when there is no template.
        /// </summary>
        public DataObject PopulateStructure(string templateName, out FormObject formObject)
        {
            formObject = null;
            var template = GetMappingTemplateFromResourceFile(templateName);
            if (template == null)
            {
                return null;
            }
            ScheduleData = new List<string>();
            MainFormData = new List<string>();
            return Populate(XElement.Parse(template), string.Empty, -1, true, out formObject);
        }

        private DataObject Populate(XElement template, string agentABN, int seq, bool allItems, out FormObject formObject)
        {
            var suffix = (seq > 0 ? seq : 1).ToString();
            int year;
            int.TryParse(sTemplateYear, out year);
            var data = new DataObject
            {
                FormType = (string)template.Attribute("formType"),
                Year = year,
                SchemaRef = (string)template.Attribute("schemaRef"),
                Root = (string)template.Attribute("root")
            };
            foreach (var declaration in template.Attributes().Where(a => a.IsNamespaceDeclaration && a.Name.Namespace == XNamespace.Xmlns))
            {
                data.Namespaces[declaration.Name.LocalName] = declaration.Value;
            }
            formObject = new FormObject { FormType = data.FormType };

            foreach (var xContext in template.Elements("Context"))
            {
                var entity = (string)xContext.Attribute("entity");
                var context = new DataObject.Context
                {
                    Id = (string)xContext.Attribute("id") + suffix,
                    Scheme = "http://www.ato.gov.au/" + ((string)xContext.Attribute("scheme") ?? "tfn"),
                    Identifier = entity == "@agentABN" ? agentABN : GetContextValue(entity),
                    Instant = (string)xContext.Attribute("period") == "instant",
                    StartDate = GetContextValue("ARA"),
                    EndDate = GetContextValue("ARB"),
                    Hypercube = (string)xContext.Attribute("hypercube")
                };
                foreach (var dimension in xContext.Elements("Dimension"))
                {
                    context.Dimensions.Add(new ContextStructure.Member { Dimension = (string)dimension.Attribute("name"), Value = (string)dimension.Attribute("member") });
                }
                data.Contexts.Add(context);
                formObject.ContextList.Add(new ContextStructure { Label = context.Id, Members = context.Dimensions });
            }

            foreach (var element in template.Elements())
            {
                if (element.Name == "Item")
                {
                    formObject.ItemList.Add(GetFormItem(element));
                    var fact = GetFact(element, suffix, 0, allItems);
                    if (fact != null)
                    {
                        data.Facts.Add(fact);
                    }
                }
                else if (element.Name == "Tuple")
                {
                    var tupleItem = new FormObject.TupleItem { ItemID = GetUniqueId(element) };
                    tupleItem.ItemList.AddRange(element.Elements("Item").Select(GetFormItem));
                    formObject.TupleItemList.Add(tupleItem);

                    int count = allItems ? 1 : element.Elements("Item").Max(i => ScheduleData.Count(e => (string)i.Attribute("els") != null && e.StartsWith((string)i.Attribute("els"), StringComparison.Ordinal)));
                    for (int n = 0; n < count; n++)
                    {
                        var children = element.Elements("Item").Select(i => GetFact(i, suffix, n, allItems)).Where(f => f != null).ToList();
                        if (children.Count > 0)
                        {
                            data.Facts.Add(new DataObject.Fact { Name = (string)element.Attribute("name"), Children = children });
                        }
                    }
                }
            }
            return data;
        }

        // The n-th value of the item's tag in the form's records; null when it has none, unless
        // allItems.
        private DataObject.Fact GetFact(XElement item, string suffix, int n, bool allItems)
        {
            var els = (string)item.Attribute("els");
            var value = els == null ? null : ScheduleData.Where(e => e.StartsWith(els, StringComparison.Ordinal)).Skip(n).Select(e => e.Substring(els.Length)).FirstOrDefault();
            if (string.IsNullOrEmpty(value) && !allItems)
            {
                return null;
            }
            var context = (string)item.Attribute("context");
            return new DataObject.Fact
            {
                Name = (string)item.Attribute("name"),
                ContextId = context == null ? null : context + suffix,
                Type = (string)item.Attribute("type") ?? "string",
                Value = value ?? string.Empty,
                ELS = els
            };
        }

        private static FormObject.Item GetFormItem(XElement item)
        {
            return new FormObject.Item { UniqueID = GetUniqueId(item), ELS = (string)item.Attribute("els") };
        }

        // "{namespace}name" of the last step of the element's name.
        private static string GetUniqueId(XElement element)
        {
            var name = ((string)element.Attribute("name")).Split('/').Last();
            var colon = name.IndexOf(':');
            var ns = colon < 0 ? XNamespace.None : element.GetNamespaceOfPrefix(name.Substring(0, colon));
            return "{" + ns.NamespaceName + "}" + name.Substring(colon + 1);
        }

        private string GetContextValue(string tag)
        {
            if (string.IsNullOrEmpty(tag))
            {
                return string.Empty;
            }
            var value = GetValueFromElsList(ScheduleData, tag);
            return string.IsNullOrEmpty(value) ? GetValueFromElsList(MainFormData, tag) : value;
        }

        /// <summary>
        /// The SBR form type of a schedule code under the main form (FormTypes.xml rows with
        /// scheduleOf); empty when the code is not a schedule of that form. isException is left
        /// as it is.
        /// </summary>
        public static string GetScheduleType(string code, ref bool isException, string mainFormType)
        {
            var row = FormTypes.Rows().FirstOrDefault(r => (string)r.Attribute("code") == code
                && string.Equals((string)r.Attribute("scheduleOf"), mainFormType, StringComparison.OrdinalIgnoreCase));
            return (string)row?.Attribute("type") ?? string.Empty;
        }

        /// <summary>
        /// Keeps the records of the main form (from the first record up to the second AWR) and
        /// those of the form whose AWR record is at index (the main form for an empty
        /// scheduleCode) in MainFormData and ScheduleData.
        /// </summary>
        public void ReadScheduleData(List<string> elsList, int index, string scheduleCode)
        {
            MainFormData = new List<string>();
            int forms = 0;
            foreach (var entry in elsList)
            {
                if (entry.StartsWith("AWR", StringComparison.Ordinal) && ++forms == 2 || entry.StartsWith("ZZZ", StringComparison.Ordinal))
                {
                    break;
                }
                MainFormData.Add(entry);
            }

            if (string.IsNullOrEmpty(scheduleCode))
            {
                ScheduleData = MainFormData;
                return;
            }
            ScheduleData = new List<string> { elsList[index] };
            for (int i = index + 1; i < elsList.Count && !elsList[i].StartsWith("AWR", StringComparison.Ordinal) && !elsList[i].StartsWith("ZZZ", StringComparison.Ordinal); i++)
            {
                ScheduleData.Add(elsList[i]);
            }
        }

        /// <summary>
        /// FORM (upper case) for a schedule and for lodge and prelodge requests, else FORM and
        /// "_" and the request type, e.g. "IITR_Prefill". isAgent does not change it.
        /// </summary>
        public string GetMappingTemplateName(string FORM, bool isSchedule, string lodgeTypeStr, bool isAgent)
        {
            if (isSchedule || string.IsNullOrEmpty(lodgeTypeStr)
                || string.Equals(lodgeTypeStr, "Lodge", StringComparison.OrdinalIgnoreCase)
                || string.Equals(lodgeTypeStr, "Prelodge", StringComparison.OrdinalIgnoreCase))
            {
                return FORM.ToUpper();
            }
            return FORM.ToUpper() + "_" + lodgeTypeStr;
        }
    }
}
