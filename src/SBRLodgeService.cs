/*
 * Converts ELS lodgment text into XBRL payloads and reports validation errors as XML that points
 * back to ELS fields. The main ELSToXBRL works out the tax year from the ELS data and asks Mapping
 * to build one XBRL document per request file, wrapping each in a Payload element under a Payloads
 * root. When asked, it then runs C# and schematron validation, which append to the same error
 * list. The string-returning ELSToXBRL passes that list to GetErrorXml. GetErrorXml loads per-form
 * tables, resolves each error location path to an ELS tag and worksheet record through a chain of
 * lookups, and rebuilds the rule formula with the submitted values. The class also forwards change
 * tracking to a shared ChangeTracking instance, dumps the taxonomy structure for a report, and
 * opens a lodgment form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Xml.XPath;
using Au.Gov.Sbr.Xbrl.Document;
using Au.Gov.Sbr.Xbrl.Error;
using Au.Gov.Sbr.Xbrl.Infrastructure;
using SBRLibrary;
using SBRMapping;
using Common;
using Metadata = Au.Gov.Sbr.Xbrl.Metadata;

namespace SBRLodge_Service
{
    /// <summary>
    /// COM exposes this class only through ISBRLodgeService, because ClassInterfaceType.None stops
    /// a class interface from being generated. Members reached from COM must therefore also be
    /// declared on that interface.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    [Guid("37B8BA66-7F92-42FA-AC1F-9C0FD6292540")]
    public class SBRLodgeService : ISBRLodgeService
    {
        /// <summary>
        /// Both constructors set this to empty before CreateOthers passes it to LodgeServiceUtils,
        /// so _util gets the empty string. Setting the property later does not change the value
        /// _util already holds.
        /// </summary>
        public string AssistantHandle { get; set; }

        /// <summary>
        /// Passed to LodgeServiceUtils and to Mapping.CreateMappingFile on every conversion; the
        /// default constructor leaves it empty.
        /// </summary>
        private readonly string _assemblyPath;
        private readonly bool ValidateViaPrelodge;
        /// <summary>
        /// Stays null when CreateOthers finds no config file in either configured folder.
        /// SchematronValidate then returns without adding any errors.
        /// </summary>
        private SchematronValidator _schematronValidator;
        private LodgeServiceUtils _util;
        /// <summary>
        /// Public and created once in CreateOthers. AddELSChanges and TrackChanges both act on this
        /// same instance, so state built by one is seen by the other.
        /// </summary>
        public ChangeTracking ChangeTracking;

        /// <summary>
        /// ELSToXBRL names its wrapper element with this value, but other methods here test for the
        /// literal names "Payload" and "payloads". Changing these static fields without changing
        /// those literals would make them stop matching.
        /// </summary>
        public static string PayloadsElementName = "Payloads";
        public static string PayloadElementName = "Payload";

        /// <summary>
        /// Used by COM clients: it turns off prelodge validation and leaves the assembly path empty
        /// before building the helpers.
        /// </summary>
        public SBRLodgeService()
        {
            ValidateViaPrelodge = false;
            AssistantHandle = string.Empty;
            _assemblyPath = string.Empty;

            // Must run last, because CreateOthers reads AssistantHandle and _assemblyPath, and
            // those are only set on the lines above.
            CreateOthers();
        }

        /// <summary>
        /// Same as the default constructor, but the caller supplies the prelodge flag and the
        /// assembly path that later goes to the mapping code.
        /// </summary>
        public SBRLodgeService(bool pValidateViaPrelodge, string assemblyPath)
        {
            ValidateViaPrelodge = pValidateViaPrelodge;
            AssistantHandle = string.Empty;
            _assemblyPath = assemblyPath;

            CreateOthers();
        }

        public string ELSToXBRL(string elsData, bool preLodge, bool validateSchema = false)
        {
            // Uses an empty agent ABN and otherwise behaves exactly like the four-argument
            // overload.
            return ELSToXBRL(elsData, preLodge, string.Empty, validateSchema);
        }

        /// <summary>
        /// Returns text holding a Result root with an Errors element first, then the Payloads
        /// element, even when mapping produced no payloads.
        /// </summary>
        public string ELSToXBRL(string elsData, bool preLodge, string agentABN, bool validateSchema = false)
        {
            List<ValidationError> errors;

            // Nothing is written to disk on this path. Year and request type come back from the
            // core conversion so that the error report loads templates for the same year and
            // request.
            bool saveToFile = false;
            int? year;
            string requestType;
            var root = ELSToXBRL(elsData, preLodge, out errors, saveToFile, validateSchema, dontUseXWand:false, year: out year, requestType: out requestType, agentABN:agentABN);

            // The declaration asks for iso-8859-1, but the method returns a string, so the actual
            // bytes depend on how the caller writes it.
            var doc = new XDocument(new XDeclaration("1.0", "iso-8859-1", "yes")
                , new XElement("Result"));

            // Add errors to the result.
            var errorElement = GetErrorXml(errors, root, year, requestType);
            // Errors are added before the data, so consumers find the Errors element as the first
            // child of Result.
            doc.Root.Add(errorElement);

            // done with errors, now add data
            doc.Root.Add(root);


            // XDocument.ToString leaves out the XML declaration, so the declaration is joined on
            // by hand with a CRLF before the document text.
            var result = string.Concat(doc.Declaration, "\r\n", doc);
            Logger.Log.Debug("ELSToXBRL finished.");

            return result;
        }

        public bool AddELSChanges(string elsData)
        {
            // Forwards to the shared ChangeTracking instance and returns its result.
            return ChangeTracking.AddELSChanges(elsData);
        }

        /// <summary>
        /// Reads the schematron base folder from app settings relative to the current working
        /// directory, and falls back to a second setting when the config file is missing. If
        /// neither folder holds the config file, only a warning is logged.
        /// </summary>
        private void CreateOthers()
        {
            _util = new LodgeServiceUtils(AssistantHandle, _assemblyPath);

            // Path.Combine returns the setting unchanged when it is an absolute path, so either a
            // relative or an absolute folder works. An empty setting means the current directory
            // itself.
            string path = Path.Combine(Directory.GetCurrentDirectory(), _util.GetValueFromAppSettings("schematronValidatorBaseDir", ""));
            if (!File.Exists(path + "\\" + SchematronValidator.configFileName))
            {
                path = Path.Combine(Directory.GetCurrentDirectory(), _util.GetValueFromAppSettings("schematronValidatorBaseDir2", ""));
            }

            // The second check also covers the fallback folder. The validator is only built when
            // the config file is really there, so later code can treat null as meaning no
            // schematron check.
            if (File.Exists(path + "\\" + SchematronValidator.configFileName))
            {
                _schematronValidator = new SchematronValidator(path);
            }
            else
            {
                Common.Logger.Log.Warn("Unable to find " + path + "\\" + SchematronValidator.configFileName);
            }

            // Created after the validator so that a failure above leaves ChangeTracking null.
            ChangeTracking = new ChangeTracking();
        }

        /// <summary>
        /// Builds one Error element per validation error. Per-form tables are loaded only when an
        /// error's form type differs from the last one loaded, so runs of errors from the same form
        /// share them. Errors without location paths get only the basic fields from
        /// GetErrorXElement.
        /// </summary>
        private static XElement GetErrorXml(List<ValidationError> sbrValidationErrors, XElement data, int? year, string requestType)
        {
            Logger.Log.Debug("GetErrorXml called.");
            var errors = new XElement("Errors");

            var mappingHelper = new MappingHelper();
            // The template year is set before any template is loaded through this helper, because
            // every table read below goes through the same MappingHelperService.
            if (year.HasValue)
                mappingHelper.MappingHelperService.sTemplateYear = year.ToString();

            Logger.Log.Debug("Before calling GetElsEditList.");
            // The ELS edit list is loaded once and shared by every error, because it is filtered
            // later by return type rather than by form.
            var elsEditList = GetElsEditList(mappingHelper);
            Logger.Log.Debug("After calling GetElsEditList.");
            Common.Logger.FlushBuffers();
            // Form type of the first Payload in the data, or null when there is none. If it is
            // empty, the first error's own FormType becomes the main form type.
            string mainFormType = getFormType(data.Element("Payload"));
            ContextStructureList csListFromContextStructureTable = null;
            ContextStructureList csListFromMapping = null;
            string messageStructureFormType = string.Empty;
            ValidationRuleInfoList validationRuleInfoList = null;
            MessageStructureList messageStructureList = null;

            // Optional table that overrides the ELS tag for given aliases. It stays null when the
            // template is empty.
            string aliasToElsAdditionalMappingsStr = mappingHelper.MappingHelperService.GetMappingTemplateFromResourceFile("AliasToELSAdditionalMappings");
            XElement aliasToELSAdditionalMappings = null;
            if (!string.IsNullOrEmpty(aliasToElsAdditionalMappingsStr))
            {
                aliasToELSAdditionalMappings = XElement.Parse(aliasToElsAdditionalMappingsStr);
            }
            XElement customErrors = null;
            foreach (ValidationError sbrError in sbrValidationErrors)
            {
                if (string.IsNullOrEmpty(mainFormType))
                {
                    mainFormType = sbrError.FormType;
                }
                var xError = GetErrorXElement(sbrError);

                if (sbrError.LocationPaths != null && sbrError.LocationPaths.Count > 0)
                {
                    // Reloads the rule, message-structure and custom-error tables on the first
                    // located error and whenever the form type changes.
                    if (string.IsNullOrEmpty(messageStructureFormType) || sbrError.FormType != messageStructureFormType)
                    {
                        string formType = sbrError.FormType;
                        // A "crossform" error, matched case-insensitively, has no tables of its
                        // own, so the main form's tables are loaded instead.
                        if (string.Compare(formType, "crossform", true) == 0)
                            formType = mainFormType;
                        // The context structure table is keyed on the error's own FormType, not on
                        // the resolved formType. The mapping contexts come from the error's
                        // InstanceMapping.
                        csListFromContextStructureTable = GetCsListFromContextStructureTable(mappingHelper, sbrError);
                        csListFromMapping = ContextStructureList.GetContextStructureFromFormObjectContextList(sbrError.InstanceMapping.ContextList);

                        Logger.Log.Debug("Before calling GetMappingTemplateFromResourceFile to get message structure.");
                        validationRuleInfoList = new ValidationRuleInfoList(mappingHelper.MappingHelperService.GetMappingTemplateFromResourceFile(formType.ToUpper() + "_Validation_Rules"));
                        Logger.Log.Debug("Before calling GetMappingTemplateFromResourceFile to get context structure.");
                        var xStr = mappingHelper.MappingHelperService.GetMappingTemplateFromResourceFile(formType.ToUpper() + "_Message_Structure_Table");
                        // A missing structure table gives an empty list, so later lookups simply
                        // find nothing instead of failing on null.
                        messageStructureList = string.IsNullOrEmpty(xStr) ? new MessageStructureList() : Common.CommonUtils.GetObjectFromXml(typeof(MessageStructureList), xStr) as MessageStructureList;
                        // When any entry carries an XPath, GetElsTagIfFromTuplePath matches
                        // location paths only by XPath and skips its element-walking search.
                        messageStructureList.XPathExists = messageStructureList.FirstOrDefault(ms => !string.IsNullOrEmpty(ms.XPath)) != null;

                        var cusStr = mappingHelper.MappingHelperService.GetMappingTemplateFromResourceFile(formType.ToUpper() + "_Custom_Errors");
                        // customErrors is cleared for a form without a custom-errors template, so
                        // overrides from an earlier form are not applied to this one.
                        customErrors = string.IsNullOrEmpty(cusStr) ? null : XElement.Parse(cusStr);
                        messageStructureFormType = formType;
                    }

                    // Null unless exactly one rule row has this error code; with null, the
                    // location search skips the rule-table step and the ValidationRule element is
                    // empty.
                    var validationRuleInfo = GetValidationRuleInfo(validationRuleInfoList, sbrError.ErrorCode);
                    Logger.Log.Debug("Before calling GetLocationPathsXElement.");
                    var locationPaths = GetLocationPathsXElement(sbrError, csListFromContextStructureTable, csListFromMapping,
                        messageStructureList, elsEditList, validationRuleInfo, mainFormType, aliasToELSAdditionalMappings, requestType);
                    Logger.Log.Debug("After calling GetLocationPathsXElement.");
                    xError.Add(locationPaths);
                    // The edit list is searched with the return type of the form whose tables are
                    // loaded, and with the main form's return type as the fallback.
                    bool isIITR = mainFormType.ToLower().Equals("iitr");
                    bool sbr2Long = false;
                    string mainELSReturnType = FormNames.GetMatchingELSReturnType(isIITR, mainFormType, sbr2Long, requestType);
                    string elsReturnType = FormNames.GetMatchingELSReturnType(isIITR, messageStructureFormType, sbr2Long, requestType);
                    Logger.Log.Debug("Before calling GetValidationRule.");
                    var validationRule = GetValidationRule(validationRuleInfo, messageStructureList, elsEditList,
                        elsReturnType, mainELSReturnType, sbrError.ParametersMap);
                    Logger.Log.Debug("After calling GetValidationRule.");
                    xError.Add(validationRule);
                    // Custom errors are applied last, so they replace the generated
                    // ValidationRule, LocationPaths and descriptions instead of being overwritten
                    // by them.
                    SetValuesFromCustomError(xError, customErrors, sbrError.ErrorCode);
                    Logger.FlushBuffers();
                }
                // Every error is added, including those with no location paths.
                errors.Add(xError);
            }

            Logger.Log.Debug("GetErrorXml finished.");
            Logger.FlushBuffers();
            return errors;
        }

        /// <summary>
        /// Takes the first custom error whose ErrorCode child equals the code, ignoring case.
        /// Entries without an ErrorCode child never match, because the null-conditional gives null.
        /// </summary>
        private static void SetValuesFromCustomError(XElement error, XElement customErrors, string errorCode)
        {
            if (customErrors != null)
            {
                var customError = customErrors.Elements().FirstOrDefault(ce =>
                    ce.Element("ErrorCode")?.Value.ToLower() == errorCode.ToLower()
                    );

                if (customError != null)
                {
                    // Each of the four elements is replaced only when the custom entry supplies
                    // it; anything the entry lacks keeps its generated value.
                    SetValueFromCustomError(error, customError, "ValidationRule");
                    SetValueFromCustomError(error, customError, "LocationPaths");
                    SetValueFromCustomError(error, customError, "ErrorDetailedDescription");
                    SetValueFromCustomError(error, customError, "ErrorDescription");
                }
            }
        }

        /// <summary>
        /// The old element is removed before a copy is added, so the Error never holds two elements
        /// of the same name. The XElement copy constructor leaves the custom-errors table itself
        /// unchanged.
        /// </summary>
        private static void SetValueFromCustomError(XElement error, XElement customError, string elementName)
        {
            var element = customError.Element(elementName);
            if (element != null)
            {
                if (error.Element(elementName) != null)
                    error.Element(elementName).Remove();

                error.Add(new XElement(element));
            }
        }
        
        /// <summary>
        /// The rule text is the legacy rule, or the business rule if that is absent, split on
        /// newlines. The first block of non-empty lines is the formula and the lines after the
        /// blank separator describe fields. For example, "IF [A1] &gt; 0\n\n[A1] = Amount" gives
        /// the formula "IF [A1] &gt; 0" and the field line "[A1] = Amount".
        /// </summary>
        private static XElement GetValidationRule(ValidationRuleInfo validationRuleInfo, IEnumerable<MessageStructure> messageStructures,
            ELSEditList elsEditList, string elsReturnType, string mainELSReturnType, IDictionary<string, string> parameterMaps)
        {
            var xValidationRule = new XElement("ValidationRule");

            if (validationRuleInfo != null)
            {
                var ruleFromAtoTable = Common.CommonUtils.GetStringPartList(validationRuleInfo.LegacyRule, "\n");
                if (ruleFromAtoTable == null)
                {
                    // Falls back to the business rule only when the legacy rule yields a null
                    // list, not when it yields an empty one.
                    ruleFromAtoTable = Common.CommonUtils.GetStringPartList(validationRuleInfo.BusinessRule, "\n");
                }
                if (ruleFromAtoTable == null)
                {
                    // With neither rule present, the element stays empty, without Formula or
                    // FieldDescriptions children.
                    return xValidationRule;
                }

                for (int i = 0; i < ruleFromAtoTable.Count; i++)
                {
                    // Rules stored with CRLF leave a trailing \r on each part after splitting on
                    // \n. Removing it lets the empty-line tests below find the blank separator.
                    if (!string.IsNullOrEmpty(ruleFromAtoTable[i]))
                        ruleFromAtoTable[i] = ruleFromAtoTable[i].Replace("\r", "");
                }

                #region // Formula.

                var formulaBuilder = new StringBuilder();
                // The formula ends at the first empty line. AppendLine rejoins its lines with the
                // environment newline and adds one at the end.
                while (ruleFromAtoTable.Any() && !string.IsNullOrEmpty(ruleFromAtoTable[0]))
                {
                    formulaBuilder.AppendLine(ruleFromAtoTable[0]);
                    ruleFromAtoTable.RemoveAt(0);
                }
                string formula = formulaBuilder.ToString();
                // This copy is passed by ref to the field-description builders, which write each
                // field's value into it while the plain formula stays unchanged.
                string formulaValueSubst = formula;
                var xFormula = new XElement("Formula", formula);
                xValidationRule.Add(xFormula);

                #endregion

                #region // FieldDescriptions

                // Skips the blank separator lines, so the next builders see only field lines.
                while (ruleFromAtoTable.Any() && string.IsNullOrEmpty(ruleFromAtoTable[0]))
                {
                    ruleFromAtoTable.RemoveAt(0);
                }
                bool valuesSubtitued;
                // Three sources are tried in order, each only if the one before produced no Field:
                // the error's parameter names looked up in the message structure table, then the
                // description lines of the rule text, then the bracketed aliases in the formula.
                var xFieldDescriptions = GetFieldDescriptionsFromErrorParamAndMstTable(messageStructures, elsEditList,
                    elsReturnType, mainELSReturnType, parameterMaps, ruleFromAtoTable, out valuesSubtitued, ref formulaValueSubst);
                if (!xFieldDescriptions.HasElements)
                {
                    xFieldDescriptions = GetFieldDescriptionsFromATORuleTable(messageStructures, elsEditList, elsReturnType, mainELSReturnType, parameterMaps, ruleFromAtoTable,
                        out valuesSubtitued, ref formulaValueSubst);
                }
                if (!xFieldDescriptions.HasElements)
                {
                    xFieldDescriptions = GetFieldDescriptionsFromMstTable(messageStructures, elsEditList, elsReturnType, mainELSReturnType, parameterMaps, formula,
                        out valuesSubtitued, ref formulaValueSubst);
                }

                // If no builder wrote values into the formula, every error parameter is
                // substituted directly. For example, key "[A1]" with value "5" turns "[A1] > 0"
                // into "[A1](5) > 0".
                if (!valuesSubtitued)
                {
                    foreach (string key in parameterMaps.Keys)
                    {
                        // Regex is used here because a parameter like [G3C916A] can have groups [G3C916A(1)], [G3C916A(2)]... So this replaces only the exact expression.
                        formulaValueSubst = Regex.Replace(formulaValueSubst, key.Replace("[", "\\[").Replace("]", "\\]"), key + "(" + parameterMaps[key] + ")", RegexOptions.IgnoreCase);
                    }
                }

                // The children end up in the order Formula, FormulaWithValues, FieldDescriptions.
                xValidationRule.Add(new XElement("FormulaWithValues", formulaValueSubst));
                xValidationRule.Add(xFieldDescriptions);

                #endregion
            }
            return xValidationRule;
        }

        /// <summary>
        /// Tries one Field per error parameter, using the parameter key as the alias. Keys with no
        /// message-structure row are skipped.
        /// </summary>
        private static XElement GetFieldDescriptionsFromErrorParamAndMstTable(IEnumerable<MessageStructure> messageStructures, 
            ELSEditList elsEditList, string elsReturnType, string mainELSReturnType, IDictionary<string, string> parameterMaps,
            List<string> ruleFromAtoTable, out bool valuesSubtitued, ref string formulaValueSubst)
        {
            var xFieldDescriptions = new XElement("FieldDescriptions");
            valuesSubtitued = false;

            foreach (var parameter in parameterMaps)
            {
                var xField = GetFieldDescFromMstTable(messageStructures, elsEditList, elsReturnType, mainELSReturnType,
                    parameterMaps, ref valuesSubtitued, ref formulaValueSubst, parameter.Key, xFieldDescriptions);
                if (xField != null)
                    xFieldDescriptions.Add(xField);
            }
            return xFieldDescriptions;
        }

        /// <summary>
        /// Used last, when neither the parameters nor the rule text produced a field. It takes each
        /// distinct bracketed alias from the formula.
        /// </summary>
        private static XElement GetFieldDescriptionsFromMstTable(IEnumerable<MessageStructure> messageStructures,
            ELSEditList elsEditList, string elsReturnType, string mainElsReturnType, IDictionary<string, string> parameterMaps,
            string formula, out bool valuesSubtitued, ref string formulaValueSubst)
        {
            var xFieldDescriptions = new XElement("FieldDescriptions");
            valuesSubtitued = false;
            var aliasList = GetAliasListFromFormula(formula);
            foreach (var alias in aliasList)
            {
                var xField = GetFieldDescFromMstTable(messageStructures, elsEditList, elsReturnType, mainElsReturnType,
                    parameterMaps, ref valuesSubtitued, ref formulaValueSubst, alias, xFieldDescriptions);
                if (xField != null)
                    xFieldDescriptions.Add(xField);
            }
            return xFieldDescriptions;
        }

        /// <summary>
        /// Looks the alias up in the current form's structures, ignoring case. If it is not there,
        /// it loads the structure table of the form named by the alias's leading letters. Returns
        /// null when neither table has the alias, so that no Field is added.
        /// </summary>
        private static XElement GetFieldDescFromMstTable(IEnumerable<MessageStructure> messageStructures, ELSEditList elsEditList,
            string elsReturnType, string mainElsReturnType, IDictionary<string, string> parameterMaps, ref bool valuesSubtitued, 
            ref string formulaValueSubst, string alias, XElement xFieldDescriptions)
        {
            var messageStructure = messageStructures.FirstOrDefault(ms => string.Compare(ms.Alias, alias, StringComparison.CurrentCultureIgnoreCase) == 0);
            if (messageStructure == null)
            {
                // For example, alias "ABC12" gives "ABC", so the table
                // "ABC_Message_Structure_Table" is loaded on each miss. That table is not cached.
                var formTypeFromAlias = GetFormTypeFromAlias(alias);
                MappingHelper mappingHelper = new MappingHelper();
                var xStr = mappingHelper.MappingHelperService.GetMappingTemplateFromResourceFile(formTypeFromAlias.ToUpper() + "_Message_Structure_Table");
                var messageStructureList = string.IsNullOrEmpty(xStr)
                    ? new MessageStructureList()
                    : Common.CommonUtils.GetObjectFromXml(typeof(MessageStructureList), xStr) as MessageStructureList;
                messageStructureList.XPathExists = messageStructureList.FirstOrDefault(ms => !string.IsNullOrEmpty(ms.XPath)) != null;
                messageStructure =
                    messageStructureList.FirstOrDefault(
                        ms => string.Compare(ms.Alias, alias, StringComparison.CurrentCultureIgnoreCase) == 0);
            }
            if (messageStructure != null)
            {
                // The ELS edit is searched only in the current form's structures. An alias found
                // only in the other form's table therefore gets the empty default edit.
                var elsEdit = getELSEditFromAlias(alias, messageStructures, elsEditList, elsReturnType, mainElsReturnType);
                string elsDescription;
                if (elsEdit != null && !string.IsNullOrEmpty(elsEdit.ED_Label))
                {
                    elsDescription = elsEdit.ED_Label;
                }
                else
                {
                    elsDescription = string.Empty;
                }

                string value;
                string key = alias.ToUpper();
                // Parameters are looked up by the upper-cased alias. A missing key or a null value
                // is reported as "EMPTY" in both the Value attribute and the substituted formula.
                if (parameterMaps.ContainsKey(key))
                {
                    value = parameterMaps[key];
                    if (value == null)
                        value = "EMPTY";
                }
                else
                {
                    value = "EMPTY";
                }

                // For alias "A1" with value 5, "[A1] > 0" becomes "[A1](5) > 0". valuesSubtitued
                // is only set when there was formula text to substitute into.
                if (!string.IsNullOrEmpty(formulaValueSubst))
                {
                    // Regex is used here because a parameter like [G3C916A] can have groups [G3C916A(1)], [G3C916A(2)]... So this replaces only the exact expression.
                    string regexKey = "[" + alias + "]";
                    formulaValueSubst = Regex.Replace(formulaValueSubst, regexKey.Replace("[", "\\[").Replace("]", "\\]"), regexKey + "(" + value + ")", RegexOptions.IgnoreCase);
                    valuesSubtitued = true;
                }

                // Description comes from the message-structure label and Label from the ELS edit's
                // label, which is empty when no edit was found.
                return new XElement("Field"
                    , new XAttribute("Name", alias)
                    , new XAttribute("Description", messageStructure.Label)
                    , new XAttribute("Label", elsDescription)
                    , new XAttribute("Value", value)
                    );
            }

            return null;
        }

        /// <summary>
        /// Returns the characters before the first ASCII digit: "ABC12" gives "ABC", an alias with
        /// no digits comes back whole, and one that starts with a digit gives an empty string.
        /// </summary>
        private static string GetFormTypeFromAlias(string alias)
        {
            var result = new StringBuilder();
            for (int i = 0; i < alias.Length; i++)
            {
                if (alias[i] >= '0' && alias[i] <= '9')
                {
                    break;
                }
                result.Append(alias[i]);
            }
            return result.ToString();
        }

        /// <summary>
        /// Collects the distinct names inside square brackets, in order of first appearance. "[A1]
        /// + [B2] &gt; [A1]" gives A1 and B2. "[A1(1)]" is not matched, because \w excludes
        /// parentheses. Duplicates are compared case-sensitively.
        /// </summary>
        private static List<string> GetAliasListFromFormula(string formula)
        {
            var result = new List<string>();
            var regex = new Regex(@"(\[\w+\])", RegexOptions.IgnoreCase);
            for (var match = regex.Match(formula); match.Success; match = match.NextMatch())
            {
                if (match.Groups.Count > 1)
                {
                    // Drops the first and last characters, which are the brackets the pattern
                    // requires.
                    var alias = match.Groups[1].Value.Substring(1, match.Groups[1].Value.Length - 2);
                    if (result.IndexOf(alias) < 0)
                    {
                        result.Add(alias);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Reads each remaining rule line as "name = description". Lines that split into fewer than
        /// two parts are skipped. The Field Name keeps the name as written, brackets included.
        /// </summary>
        private static XElement GetFieldDescriptionsFromATORuleTable(IEnumerable<MessageStructure> messageStructures,
            ELSEditList elsEditList, string elsReturnType, string mainELSReturnType, IDictionary<string, string> parameterMaps,
            List<string> ruleFromAtoTable, out bool valuesSubtitued, ref string formulaValueSubst)
        {
            var xFieldDescriptions = new XElement("FieldDescriptions");
            valuesSubtitued = false;
            foreach (var line in ruleFromAtoTable)
            {
                var fieldPair = Common.CommonUtils.GetStringPartList(line, "=", 0);
                if (fieldPair != null && fieldPair.Count >= 2)
                {
                    var name = fieldPair[0].Trim();
                    // The alias for the lookups is the trimmed name, with one leading "[" and one
                    // trailing "]" removed, then upper-cased.
                    var alias = GetAliasWithoutBrackets(name);
                    if (!string.IsNullOrEmpty(alias)) 
                        alias = alias.ToUpper();
                    var elsEdit = getELSEditFromAlias(alias, messageStructures, elsEditList, elsReturnType, mainELSReturnType);
                    string elsDescription;
                    if (elsEdit != null && !string.IsNullOrEmpty(elsEdit.ED_Label))
                    {
                        elsDescription = elsEdit.ED_Label;
                    }
                    else
                    {
                        elsDescription = string.Empty;
                    }

                    string value;
                    if (parameterMaps.ContainsKey(alias))
                    {
                        value = parameterMaps[alias];
                        if (value == null)
                            value = "EMPTY";
                    }
                    else
                    {
                        value = "EMPTY";
                    }

                    // The substitution searches for the name exactly as written, so "[A1]" with
                    // value 5 becomes "[A1](5)". The pattern is case-insensitive, but only
                    // brackets are escaped in it.
                    if (!string.IsNullOrEmpty(formulaValueSubst))
                    {
                        // Regex is used here because a parameter like [G3C916A] can have groups [G3C916A(1)], [G3C916A(2)]... So this replaces only the exact expression.
                        formulaValueSubst = Regex.Replace(formulaValueSubst, name.Replace("[", "\\[").Replace("]", "\\]"), 
                            name + "(" + value + ")", RegexOptions.IgnoreCase);
                        valuesSubtitued = true;
                    }

                    var field = new XElement("Field"
                        , new XAttribute("Name", fieldPair[0].Trim())
                        , new XAttribute("Description", fieldPair[1].Trim())
                        , new XAttribute("Label", elsDescription)
                        , new XAttribute("Value", value)
                        );
                    xFieldDescriptions.Add(field);
                }
            }
            return xFieldDescriptions;
        }

        /// <summary>
        /// Returns a new empty ELSEdit when there are no structures or the alias has no row. When
        /// the row exists, it returns the edit found for the sub-form return type, else the one for
        /// the main return type, else null.
        /// </summary>
        public static ELSEdit getELSEditFromAlias(string alias, IEnumerable<MessageStructure> messageStructures, ELSEditList elsEditList,
            string elsReturnType, string mainELSReturnType)
        {
            if (messageStructures == null)
                return new ELSEdit();

            var messageStructure = messageStructures.Where(ms => string.Compare(ms.Alias, alias, true) == 0).FirstOrDefault();
            if (messageStructure != null)
            {
                // Edits are matched on return type, ignoring case, and on the structure's ELS tag
                // compared exactly.
                var elsEdit = elsEditList.Find(e => string.Compare(e.ED_Return, elsReturnType, true) == 0 &&
                    e.ED_Edit == messageStructure.ELSTag);
                // If EditData is not available in sub form, then check for value in main form.
                if (elsEdit == null)
                {
                    elsEdit = elsEditList.Find(e => string.Compare(e.ED_Return, mainELSReturnType, true) == 0 && 
                        e.ED_Edit == messageStructure.ELSTag);
                }
                return elsEdit;
            }
            return new ELSEdit();
        }

        /// <summary>
        /// Removes at most one bracket at each end, so "[A1]" gives "A1" and "A1" is returned
        /// unchanged.
        /// </summary>
        private static string GetAliasWithoutBrackets(string alias)
        {
            if (alias.StartsWith("["))
                alias = alias.Substring(1);
            if (alias.EndsWith("]"))
                alias = alias.Substring(0, alias.Length - 1);
            return alias;
        }

        /// <summary>
        /// Matches on message code ignoring case. Both no match and duplicate matches give null;
        /// for example, two rows with the same code leave the error without rule text.
        /// </summary>
        private static ValidationRuleInfo GetValidationRuleInfo(ValidationRuleInfoList validationRuleInfoList, string validationCode)
        {
            var matchingRules = validationRuleInfoList.Where(v => string.Compare(v.MessageCode, validationCode, true) == 0);
            ValidationRuleInfo validationRuleInfo = null;
            if (matchingRules.Count() == 1)
                validationRuleInfo = matchingRules.FirstOrDefault();
            return validationRuleInfo;
        }

        /// <summary>
        /// Each location path gets a LocationPath holding its raw Value. ELSInfo is added only when
        /// an edit was resolved, and its WorkSheetRecordNo is zero-based.
        /// </summary>
        private static XElement GetLocationPathsXElement(ValidationError sbrError, ContextStructureList csListFromContextStructureTable,
            ContextStructureList csListFromMapping, MessageStructureList messageStructureList, ELSEditList elsEditList,
            ValidationRuleInfo validationRuleInfo, string mainFormType, XElement aliasToELSAdditionalMappings, string requestType)
        {
            var locationPaths = new XElement("LocationPaths");

            foreach (var locationPath in sbrError.LocationPaths)
            {
                var xLocationPath = new XElement("LocationPath");
                xLocationPath.Add(new XElement("Value", locationPath));
                // The error's own payload, instance mapping and form type are used, so errors from
                // different sub-forms resolve against their own data.
                var elsEdit = GetELSEditFromLocationPath(locationPath, sbrError.ErrorCode, sbrError.InstanceMapping, csListFromContextStructureTable, 
                    csListFromMapping, messageStructureList, elsEditList, sbrError.FormType, validationRuleInfo, mainFormType, sbrError.Payload,
                    aliasToELSAdditionalMappings, requestType);
                if (elsEdit != null)
                {
                    var xElsInfo = new XElement("ELSInfo");
                    xLocationPath.Add(xElsInfo);
                    xElsInfo.Add(new XElement("ReturnType", elsEdit.ED_Return));
                    xElsInfo.Add(new XElement("ELSTag", elsEdit.ED_Edit));
                    xElsInfo.Add(new XElement("FieldIndex", elsEdit.ED_Index));
                    xElsInfo.Add(new XElement("WorkSheetID", elsEdit.ED_ShowWorksheet));
                    xElsInfo.Add(new XElement("WorkSheetRecordNo", elsEdit.workSheetRecNum));
                }
                locationPaths.Add(xLocationPath);
            }
            return locationPaths;
        }

        /// <summary>
        /// An error without a form type, or a form without this template, gets an empty list, which
        /// the context filters treat as having no entries.
        /// </summary>
        private static ContextStructureList GetCsListFromContextStructureTable(MappingHelper mappingHelper, ValidationError sbrError)
        {
            ContextStructureList csListFromContextStructureTable = new ContextStructureList();
            if (sbrError.FormType == null)
                return csListFromContextStructureTable;
            var xml = mappingHelper.MappingHelperService.GetMappingTemplateFromResourceFile(sbrError.FormType.ToUpper() + "_Context_Structure_Table");
            if (!string.IsNullOrEmpty(xml))
            {
                // Loads the context table from the template XML, passing an empty string as the
                // second argument.
                csListFromContextStructureTable.PopulateContextFromString(xml, string.Empty);
            }
            return csListFromContextStructureTable;
        }

        /// <summary>
        /// Uses the parameterised descriptions whenever they are non-null, and the plain ones
        /// otherwise.
        /// </summary>
        private static XElement GetErrorXElement(ValidationError sbrError)
        {
            var xError = new XElement("Error");
            xError.Add(new XElement("FormType", sbrError.FormType));
            xError.Add(new XElement("ErrorCode", sbrError.ErrorCode));
            xError.Add(new XElement("SeverityCode", sbrError.SeverityCode));
            xError.Add(new XElement("ErrorDescription", sbrError.ParameterisedShortDescription != null ? sbrError.ParameterisedShortDescription : sbrError.ShortDescription));
            xError.Add(new XElement("ErrorDetailedDescription", sbrError.ParameterisedDetailedDescription != null ? sbrError.ParameterisedDetailedDescription : sbrError.DetailedDescription));
            return xError;
        }

        /// <summary>
        /// Returns an empty list when the "edits" template is missing, so every later edit search
        /// returns nothing.
        /// </summary>
        private static ELSEditList GetElsEditList(MappingHelper mappingHelper)
        {
            Logger.Log.Debug("GetElsEditList called. Year=" + mappingHelper.MappingHelperService.sTemplateYear);
            var xml = mappingHelper.MappingHelperService.GetMappingTemplateFromResourceFile("edits");
            var elsEditList = new ELSEditList();
            if (!string.IsNullOrEmpty(xml))
            {
                elsEditList.LoadFromString(xml);
            }
            Logger.Log.Debug("GetElsEditList finished.");
            return elsEditList;
        }

        /// <summary>
        /// Resolves a location path to an ELS edit: it narrows the payload to the error's form,
        /// finds the ELS tag, then looks the edit up under the sub-form return type and then the
        /// main one.
        /// </summary>
        private static ELSEdit GetELSEditFromLocationPath(string locationPath, string validationCode, FormObject instanceMapping,
            ContextStructureList csListFromContextStructureTable, ContextStructureList csListFromMapping, MessageStructureList messageStructureList,
            ELSEditList elsEditList, string formType, ValidationRuleInfo validationRuleInfo, string mainFormType, XElement payload,
            XElement aliasToELSAdditionalMappings, string requestType)
        {
            // A Payloads element is replaced by the child whose form type matches; any other
            // payload passes through unchanged.
            payload = GetXbrlFromPayloads(payload, formType);

            ELSEdit elsEdit = null;

            bool isIITR = mainFormType.ToLower().Equals("iitr");
            bool sbr2Long = false;

            string elsReturnType = FormNames.GetMatchingELSReturnType(isIITR, formType, sbr2Long, requestType);
            string mainELSReturnType = FormNames.GetMatchingELSReturnType(isIITR, mainFormType, sbr2Long, requestType);
            var els = GetELSFromLocationPath(locationPath, validationCode, instanceMapping, 
                csListFromContextStructureTable, csListFromMapping, validationRuleInfo,
                messageStructureList, mainFormType, payload, elsEditList, elsReturnType, mainELSReturnType, aliasToELSAdditionalMappings);
            if (!string.IsNullOrEmpty(els))
            {
                elsEdit = elsEditList.Find(e => string.Compare(e.ED_Return, elsReturnType, true) == 0 && 
                    e.ED_Edit == els);
                // If EditData is not available in sub form, then check for value in main form.
                if (elsEdit == null)
                {
                    elsEdit = elsEditList.Find(e => string.Compare(e.ED_Return, mainELSReturnType, true) == 0 && 
                        e.ED_Edit == els);
                }
                if (elsEdit != null)
                {
                    // The edit is shared by every location path that finds it, so an earlier
                    // path's record number is not kept.
                    elsEdit.workSheetRecNum = 0;
                    // Only the first bracket in the path is read, so for a nested path the
                    // outermost index sets the record number.
                    var indexText = Common.CommonUtils.GetStringPart(locationPath, "[", 1);
                    int workSheetRecNum = 0;
                    if (!string.IsNullOrEmpty(indexText))
                    {
                        // Craft "SERV7[7]" is extracted to "7]" in the above statement.
                        var numberStr = Common.CommonUtils.GetStringPart(indexText, "]", 0);
                        // Numbers are one-based in location paths. For "SERV7[7]", 7 becomes
                        // record 6; 0 and negative numbers leave the reset value of 0.
                        if (int.TryParse(numberStr, out workSheetRecNum))
                        {
                            // Error location path starts with indexes from 1.
                            if (workSheetRecNum > 0 )
                                elsEdit.workSheetRecNum = workSheetRecNum - 1;
                        }
                        else
                        {
                            // When the bracket holds something other than a number, the text
                            // between the first pair of single quotes is read as a context id. Its
                            // sequence number, when positive, gives the record, minus one.
                            var context = Common.CommonUtils.GetStringPart(numberStr, "'", 1);
                            if (!string.IsNullOrEmpty(context))
                            {
                                int contextNum = Common.CommonUtils.GetContextSeq(context);
                                if (contextNum > 0)
                                    elsEdit.workSheetRecNum = contextNum - 1;
                            }
                        }                        
                    }
                }
            }

            return elsEdit;
        }

        /// <summary>
        /// Tries the resolvers in order and returns the first non-empty tag: an explicit "ELSTag="
        /// path, the context lookup, the tuple-path lookup, the rule table's alias, then the
        /// instance mapping.
        /// </summary>
        private static string GetELSFromLocationPath(string locationPath, string validationCode, 
            FormObject instanceMapping, ContextStructureList csListFromContextStructureTable,
            ContextStructureList csListFromMapping, ValidationRuleInfo validationRuleInfo, MessageStructureList messageStructureList,
            string mainFormType, XElement payload, ELSEditList elsEditList, string elsReturnType, string mainELSReturnType,
            XElement aliasToELSAdditionalMappings)
        {
            string els = null;
            // The prefix is compared ignoring case. "ELSTag=ABC" returns "ABC", the part after the
            // last "=", without touching the payload or any table.
            if (!string.IsNullOrEmpty(locationPath) && locationPath.ToLower().StartsWith("ELSTag".ToLower() + "="))
            {
                return Common.CommonUtils.GetStringPart(locationPath, "=", -1);
            }

            try
            {
                els = GetElsTagIfFromContext(locationPath, csListFromContextStructureTable, csListFromMapping, messageStructureList,
                    payload, elsEditList, elsReturnType, mainELSReturnType, aliasToELSAdditionalMappings);
                if (!string.IsNullOrEmpty(els))
                {
                    return els;
                }

                els = GetElsTagIfFromTuplePath(locationPath, 
                    csListFromContextStructureTable, csListFromMapping, messageStructureList, 
                    payload, elsEditList, elsReturnType, mainELSReturnType, aliasToELSAdditionalMappings);
                if (!string.IsNullOrEmpty(els))
                {
                    return els;
                }

                // If validationRuleInfo is not null. The ELS should be got fro ato mapping table that follows.
                if (validationRuleInfo != null)
                {
                    // Runs only when a rule row was found, and maps the rule's alias through the
                    // message structure table.
                    els = GetELSFromValidationRuleTable(messageStructureList, validationRuleInfo, aliasToELSAdditionalMappings);
                    if (!string.IsNullOrEmpty(els))
                    {
                        return els;
                    }
                }

                els = GetELSFromInstanceMapping(locationPath, validationCode, instanceMapping,
                    csListFromContextStructureTable, csListFromMapping, messageStructureList, validationRuleInfo,
                    elsEditList, elsReturnType);
            }
            catch (Exception ex)
            {
                // Any exception from the resolvers is logged and swallowed. Each earlier step
                // returned as soon as it had a non-empty tag, so the caller then gets null or an
                // empty string.
                Logger.Log.Error("Error in GetELSFromParamMap", ex);
            }

            return els;
        }

        /// <summary>
        /// Falls back to the XBRL-to-ELS instance mapping. The element name comes from the rule's
        /// alias when there is one, else from the end of the location path.
        /// </summary>
        private static string GetELSFromInstanceMapping(string key, string validationCode, FormObject instanceMapping,
            ContextStructureList csListFromContextStructureTable, ContextStructureList csListFromMapping, 
            MessageStructureList messageStructureList, ValidationRuleInfo validationRuleInfo, ELSEditList elsEditList,
            string elsReturnType)
        {
            string elementName;

            string els = null;

            string context;
            getContextElementFromATOTables(validationRuleInfo, messageStructureList, csListFromContextStructureTable, out context, out elementName);

            // If elementName is empty, it is got from the location path.
            if (string.IsNullOrEmpty(elementName))
            {
                // For "{ns}tns:Amount[2]" this gives "tns:Amount[2]" after the last "}" and then
                // "Amount[2]" after the last ":". Any index stays on the name for the next lookup
                // to read.
                elementName = Common.CommonUtils.GetStringPart(key, "}", -1);
                elementName = Common.CommonUtils.GetStringPart(elementName, ":", -1);
            }
            
            var item = GetItemFromInstanceMapping(validationCode, instanceMapping,
                csListFromContextStructureTable, csListFromMapping, context, elementName, elsEditList, elsReturnType);

            if (item == null)
            {
                // The second try matches any item whose UniqueID ends with the name, ignoring case
                // and the "}" boundary, with no index or context check.
                item = instanceMapping.ItemList.FirstOrDefault(formItem => formItem.UniqueID.ToUpper().EndsWith(elementName.ToUpper()));
            }

            if (item != null)
            {
                els = item.ELS;
                if (string.IsNullOrEmpty(els))
                {
                    // Items without their own ELS take the key of the last condition item that has
                    // a non-empty key.
                    foreach (var condItem in item.ConditionItemList)
                    {
                        if (!string.IsNullOrEmpty(condItem.Key))
                        {
                            els = condItem.Key;
                        }                            
                    }
                }
            }
            return els;
        }

        /// <summary>
        /// Finds the mapping item for an element name that may carry a one-based index. It searches
        /// plain items first and tuples only when no plain item matches.
        /// </summary>
        private static FormObject.Item GetItemFromInstanceMapping(string validationCode, FormObject instanceMapping, 
            ContextStructureList csListFromContextStructureTable, ContextStructureList csListFromMapping, 
            string context, string elementName, ELSEditList elsEditList, string elsReturnType)
        {
            FormObject.Item item = null;

            if (!string.IsNullOrEmpty(elementName))
            {
                int index = 0;
                var indexStr = Common.CommonUtils.GetStringPart(elementName, "[", -1);
                // The name is shorter after the cut only when it contains "[". For "Amount[2]" the
                // part after it is "2]", which becomes 2 and then index 1, with the name reduced
                // to "Amount".
                if (indexStr.Length < elementName.Length)
                {
                    indexStr = indexStr.Substring(0, indexStr.Length - 1);
                    // Only non-negative number is checked for.
                    int.TryParse(indexStr, out index);
                    // Sometimes, in error location path, the "Second" element in tuple starts with [1], in that case zeroth element should be accessed.
                    if (!validationCode.Equals("ERROR_XBRLPROC_INVALID_TUPLE_CONTENT") && index > 0)
                        index = index - 1;
                    elementName = Common.CommonUtils.GetStringPart(elementName, "[", -2);
                }

                ContextStructure csFromContextStructureTable = null;
                if (!string.IsNullOrEmpty(context))
                {
                    // Looks for the context table row whose label equals the rule's context,
                    // ignoring case; no context means no context filter.
                    csFromContextStructureTable = csListFromContextStructureTable.Where(i => string.Compare(i.Label, context, true) == 0).FirstOrDefault();
                }

                // Items must end with "}" plus the name. The context condition does not depend on
                // the item, so it keeps all name matches or drops all of them.
                var itemList = instanceMapping.ItemList.Where(formItem =>
                    formItem.UniqueID.ToUpper().EndsWith("}" + elementName.ToUpper())
                    && (csFromContextStructureTable == null || csListFromMapping.Any(cslfm => cslfm.IsContextMatched(csFromContextStructureTable, csFromContextStructureTable.IgnoreMatchingValue)))
                    ).ToList();
                // If there is no match in Item, search the Tuple.
                if (!itemList.Any())
                {
                    // Tuples are collected depth-first and the index picks among them. Inside the
                    // chosen tuple, the first child whose ELS has an edit for this return type
                    // wins, else the first child with any ELS.
                    var tupleItemList = GetMatchingTuples(instanceMapping.TupleItemList, csFromContextStructureTable, csListFromMapping, elementName).ToList();
                    if (index < tupleItemList.Count)
                    {
                        var tupleItem = tupleItemList[index];
                        FormObject.Item defaultItem = null;
                        foreach (var tItem in tupleItem.ItemList.Where(child => !string.IsNullOrEmpty(child.ELS)))
                        {
                            if (defaultItem == null)
                                defaultItem = tItem;
                            if (elsEditList.FirstOrDefault(e => string.Compare(e.ED_Return, elsReturnType, true) == 0 && e.ED_Edit.Equals(tItem.ELS)) != null)
                            {
                                return tItem;
                            }
                        }
                        if (defaultItem != null)
                            return defaultItem;
                    }
                }
                else
                {
                    // An index past the end of the matches gives null rather than an exception.
                    item = index < itemList.Count() ? itemList[index] : null;
                }
            }

            return item;
        }

        /// <summary>
        /// Maps the rule's alias to its structure row, ignoring case. The ELS tag is then taken
        /// from the additional mappings when they list that alias. Returns null without a rule, an
        /// alias or a structure list.
        /// </summary>
        private static string GetELSFromValidationRuleTable(MessageStructureList messageStructureList, 
            ValidationRuleInfo validationRuleInfo, XElement aliasToELSAdditionalMappings)
        {
            if (validationRuleInfo != null && !string.IsNullOrEmpty(validationRuleInfo.Alias) && messageStructureList != null)
            {
                var messageStructure = messageStructureList.Where(ms => ms.Alias != null && string.Compare(ms.Alias, validationRuleInfo.Alias, true) == 0).FirstOrDefault();
                if (messageStructure != null)
                {
                    return GetElsTagFromAliasToELSAdditionalMappings(aliasToELSAdditionalMappings, messageStructure);
                }
            }
            return null;
        }

        /// <summary>
        /// Handles location paths that select an XBRL context. It finds the first fact that uses
        /// that context and returns the ELS tag of the first structure row for that fact's element,
        /// but only when an edit exists for that tag.
        /// </summary>
        private static string GetElsTagIfFromContext(string key, ContextStructureList csListFromContextStructureTable, ContextStructureList csListFromMapping,
            MessageStructureList messageStructureList, XElement payload, ELSEditList elsEditList, string elsReturnType, string mainELSReturnType, XElement aliasToELSAdditionalMappings)
        {
            if (payload == null)
                return null;

            // The Payload doc has the required XML prefix, like "tns:" at the start of the key.
            string prefix = key.Contains("tns:") ? "tns" : null;
            var nsmgr = MappingHelper.GetXbrlNamespaceManager(payload, prefix);
            XElement xElementSearched;
            try
            {
                // A path that is not valid XPath for this payload is treated as not found, so the
                // next resolver is tried.
                xElementSearched = payload.XPathSelectElement(key, nsmgr);
            }
            catch
            {
                xElementSearched = null;
                // IGNORED
            }
            // Only a match whose local name is "context", in any case, is handled; any other match
            // falls through to null.
            if (xElementSearched != null && xElementSearched.Name.LocalName.ToLower().Equals("context"))
            {
                string contextId = xElementSearched.Attribute("id")?.Value;
                ContextStructure csFromMapping = null;
                if (!string.IsNullOrEmpty(contextId))
                {
                    // The XPath searches the whole payload for any element whose contextRef equals
                    // the context id; only the first such element is used.
                    var idElement = payload.XPathSelectElement("//*[@contextRef='" + contextId + "']");
                    if (idElement != null)
                    {
                        string eName = idElement.Name.LocalName;
                        csFromMapping = csListFromMapping.FirstOrDefault(i => string.Compare(i.Label, contextId, StringComparison.CurrentCultureIgnoreCase) == 0);
                        // Rows are matched by element name ignoring case. The context condition
                        // does not depend on the row, so it keeps all of them or none.
                        var messageStructures = messageStructureList.Where(ms => string.Compare(ms.ElementName, eName, StringComparison.CurrentCultureIgnoreCase) == 0 &&
                                (csFromMapping == null || csListFromContextStructureTable.Any(cs => cs.IsContextMatched(csFromMapping, csFromMapping.IgnoreMatchingValue)))
                                ).ToList();
                        MessageStructure firstMessageStructure = null;
                        string els = GetElsTagFromMessageStructureAndELSEdit(messageStructures, 1, elsEditList, elsReturnType, mainELSReturnType, ref firstMessageStructure);
                        if (!string.IsNullOrEmpty(els))
                        {
                            return els;
                        }
                    }
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Picks, from a Payloads element, the child whose form type matches, ignoring case. Each
        /// child is wrapped in a new Payload element because getFormType reads two levels below the
        /// element it is given. If nothing matches, the Payloads element is returned as is.
        /// </summary>
        private static XElement GetXbrlFromPayloads(XElement payload, string formType)
        {
            if (payload != null && payload.Name.LocalName.ToLower().Equals("payloads"))
            {
                foreach (var xElement in payload.Elements())
                {
                    if (string.Compare(getFormType(new XElement("Payload", xElement)), formType, StringComparison.CurrentCultureIgnoreCase) == 0)
                    {
                        payload = xElement;
                        break;
                    }
                }
            }
            return payload;
        }

        private static string GetElsTagIfFromTuplePath(string key, ContextStructureList csListFromContextStructureTable, ContextStructureList csListFromMapping,
            MessageStructureList messageStructureList, XElement payload, ELSEditList elsEditList, string elsReturnType, string mainELSReturnType, XElement aliasToELSAdditionalMappings)
        {
            // Handles location paths that end inside a tuple. The index comes from the last
            // bracket, and the search uses the key without its last segment.
            if (payload == null)
                return null;

            // For a key ending in "]/name", the text between the last "[" and "]/" is the 1-based
            // tuple index, and xPath is the key without its last segment. For example "a/b[3]/c"
            // gives tupleIndex 3 and xPath "a/b[3]".
            string lastTextElementName = Common.CommonUtils.GetStringPart(key, "]/", -1);
            int tupleIndex = 0;
            string xPath = null;
            if (lastTextElementName.Length < key.Length && payload != null)
            {
                string tupleElementAndIndex = Common.CommonUtils.GetStringPart(key, "[", -1);
                int.TryParse(tupleElementAndIndex.Substring(0, tupleElementAndIndex.Length - lastTextElementName.Length - 2), out tupleIndex);
                xPath = key.Substring(0, key.Length - lastTextElementName.Length - 1);
            }
            else if (key.Split(new string[] { "/" }, StringSplitOptions.None).Length >= 4)
            {
                lastTextElementName = Common.CommonUtils.GetStringPart(key, "/", -1);
                tupleIndex = 1;
                xPath = key.Substring(0, key.Length - lastTextElementName.Length - 1);
            }
            else
            {
                // Shorter keys are searched whole with tupleIndex 0, which goes to the XPath-based
                // lookup further down.
                xPath = key;
            }

            if (!string.IsNullOrEmpty(xPath))
            {

                // The Payload doc has the required XML prefix, like "tns:" at the start of the key.
                string prefix = xPath.Contains("tns:") ? "tns" : null;
                var nsmgr = MappingHelper.GetXbrlNamespaceManager(payload, prefix);
                XElement xElementSearched;
                // When the structure table has XPaths, only XPath matching is used: an exact
                // match, ignoring case, first, then the first XPath that starts with the key. The
                // tag is returned only if it has an edit.
                if (messageStructureList.XPathExists)
                {
                    MessageStructure messageStructure = GetMessageStructureFromXPath(messageStructureList, key);
                    if (messageStructure == null)
                    {
                        messageStructure = messageStructureList.FirstOrDefault(ms => ms.XPath != null && ms.XPath.ToLower().StartsWith(key.ToLower()));
                    }
                    if (messageStructure != null)
                    {
                        MessageStructure firstMessageStructure = null;
                        return GetElsTagFromMessageStructureAndELSEdit(new List<MessageStructure> { messageStructure }, 
                            1, elsEditList, elsReturnType, mainELSReturnType, ref firstMessageStructure);
                    }
                    return null;
                }

                // Evaluated relative to the narrowed payload, with the "tns" prefix bound when the
                // path uses it.
                xElementSearched = payload.XPathSelectElement(xPath, nsmgr);
                if (xElementSearched != null && tupleIndex > 0)
                {
                    string contextId;
                    // The first child's contextRef selects the context used to filter structure
                    // rows for the tuple's element.
                    var xElementFirst = xElementSearched.Elements().First();
                    if (xElementFirst != null)
                    {
                        var tupleElementName = Common.CommonUtils.GetStringPart(lastTextElementName, ":", -1);
                        contextId = xElementFirst.Attribute("contextRef")?.Value;
                        ContextStructure csFromMapping = null;
                        if (!string.IsNullOrEmpty(contextId))
                        {
                            csFromMapping = csListFromMapping.Where(i => string.Compare(i.Label, contextId, true) == 0).FirstOrDefault();
                        }

                        var messageStructures = messageStructureList.Where(ms => string.Compare(ms.ElementName, tupleElementName, true) == 0 &&
                            (csFromMapping == null || csListFromContextStructureTable.Any(cs => cs.IsContextMatched(csFromMapping, csFromMapping.IgnoreMatchingValue)))
                            ).ToList();
                        MessageStructure firstMessageStructure = null;
                        // Picks the tupleIndex-th matching row (one-based). For "a/b[3]/c" that is
                        // the third row named "c".
                        string els = GetElsTagFromMessageStructureAndELSEdit(messageStructures, tupleIndex, elsEditList, elsReturnType, mainELSReturnType, ref firstMessageStructure);
                        if (!string.IsNullOrEmpty(els))
                        {
                            return els;
                        }
                        firstMessageStructure = null;
                        // Then tries each child element of the tuple, matching rows by name or by
                        // the last part of their XPath. The same tupleIndex is used for every
                        // child.
                        foreach (var xElement in xElementSearched.Elements())
                        {
                            tupleElementName = xElement.Name.LocalName;
                            contextId = xElement.Attribute("contextRef")?.Value;
                            csFromMapping = null;
                            if (!string.IsNullOrEmpty(contextId))
                            {
                                csFromMapping = csListFromMapping.Where(i => string.Compare(i.Label, contextId, true) == 0).FirstOrDefault();
                            }

                            els = GetElsTagFromMessageStructureAndELSEdit(messageStructureList.Where(ms => (string.Compare(ms.ElementName, tupleElementName, true) == 0 ||
                                string.Compare(Common.CommonUtils.GetStringPart(ms.XPath, ":", -1), tupleElementName) == 0) &&
                                (csFromMapping == null || csListFromContextStructureTable.Any(cs => cs.IsContextMatched(csFromMapping, csFromMapping.IgnoreMatchingValue)))
                                ).ToList(), tupleIndex, elsEditList, elsReturnType, mainELSReturnType, ref firstMessageStructure);
                            if (!string.IsNullOrEmpty(els))
                            {
                                return els;
                            }
                        }
                        // If no candidate had an edit, the ELS tag of the first row seen that had
                        // a tag is returned, even without an edit.
                        return firstMessageStructure?.ELSTag;
                    }
                }
                else
                {
                    // Without a tuple index, it tries an exact XPath match first, then walks the
                    // path's segments through parent sequence numbers for the unprefixed element
                    // name.
                    var messageStructure = GetMessageStructureFromXPath(messageStructureList, key);
                    if (messageStructure == null)
                    {
                        messageStructure = GetMessageStructureFromXPath(messageStructureList, Common.CommonUtils.GetStringParts(xPath, "/", 2), 0,
                            Common.CommonUtils.GetStringPart(lastTextElementName, ":", -1));
                    }
                    if (messageStructure != null)
                    {
                        return GetElsTagFromAliasToELSAdditionalMappings(aliasToELSAdditionalMappings, messageStructure);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Alias matching is case-sensitive here. A listed alias returns its ELS child value, and
        /// any other alias returns the row's own ELS tag.
        /// </summary>
        private static string GetElsTagFromAliasToELSAdditionalMappings(XElement aliasToELSAdditionalMappings,
            MessageStructure messageStructure)
        {
            var additionalMapping = aliasToELSAdditionalMappings.Elements().FirstOrDefault(ele => string.Compare(ele.Element("Alias").Value, messageStructure.Alias) == 0);
            if (additionalMapping == null)
            {
                return messageStructure.ELSTag;
            }
            return additionalMapping.Element("ELS").Value;
        }

        /// <summary>
        /// Walks one path segment at a time. Each step finds the first row whose parent is that
        /// segment's tuple, whose element name is the target, and whose ParentSeqNum is above the
        /// previous match's SeqNum. For "tns:A/tns:B" it finds the row under A, then uses its
        /// SeqNum as the floor under B.
        /// </summary>
        private static MessageStructure GetMessageStructureFromXPath(MessageStructureList messageStructureList, string xPath, int parentSeqNo, string elementName)
        {
            var elementXPath = Common.CommonUtils.GetStringPart(xPath, "/", 0);
            var tupleName = Common.CommonUtils.GetStringPart(elementXPath, ":", -1);

            // Both sequence columns are parsed with int.Parse, so a non-numeric value in any row
            // that is checked throws.
            var match = messageStructureList.FirstOrDefault(ms => int.Parse(ms.ParentSeqNum) > parentSeqNo &&
            string.Compare(ms.ParentElementName, tupleName, true) == 0
            && string.Compare(ms.ElementName, elementName, true) == 0);

            var remainingXPath = xPath.Substring(elementXPath.Length).TrimStart('/');
            if (string.IsNullOrEmpty(remainingXPath))
            {
                // With no segments left, the current match, or null, is the result.
                return match;
            }

            if (match != null)
            {
                parentSeqNo = int.Parse(match.SeqNum);
                return GetMessageStructureFromXPath(messageStructureList, remainingXPath, parentSeqNo, elementName);
            }
            return null;
        }

        private static MessageStructure GetMessageStructureFromXPath(MessageStructureList messageStructureList, string elementXPath)
        {
            return messageStructureList.FirstOrDefault(ms => string.Compare(ms.XPath, elementXPath, true) == 0);
        }

        /// <summary>
        /// index is one-based and both callers pass at least 1; an index beyond the list gives
        /// null.
        /// </summary>
        private static string GetElsTagFromMessageStructureAndELSEdit(List<MessageStructure> messageStructures, int index, ELSEditList elsEditList, 
            string elsReturnType, string mainELSReturnType, ref MessageStructure firstMessageStructure)
        {
            if (index <= messageStructures.Count)
            {
                var messageStructure = messageStructures[index - 1];
                if (!string.IsNullOrEmpty(messageStructure.ELSTag))
                {
                    // Records the first row with a tag across calls through the ref, so the tuple
                    // search can fall back to it when no edit is ever found.
                    if (firstMessageStructure == null)
                        firstMessageStructure = messageStructure;
                    var elsEdit = elsEditList.Find(e => string.Compare(e.ED_Return, elsReturnType, true) == 0 &&
                        e.ED_Edit == messageStructure.ELSTag);
                    // If EditData is not available in sub form, then check for value in main form.
                    if (elsEdit == null)
                    {
                        elsEdit = elsEditList.Find(e => string.Compare(e.ED_Return, mainELSReturnType, true) == 0 &&
                            e.ED_Edit == messageStructure.ELSTag);
                    }
                    if (elsEdit != null)
                    {
                        return messageStructure.ELSTag;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns direct matches first, then the matches from each tuple's nested tuples in order,
        /// recursively. This order is what the caller's index counts through.
        /// </summary>
        private static IEnumerable<FormObject.TupleItem> GetMatchingTuples(List<FormObject.TupleItem> tupleItemList, ContextStructure csFromContextStructureTable, ContextStructureList csListFromMapping,
            string elementName)
        {
            var matchingTupleList = new List<FormObject.TupleItem>();


            var filteredTupleList = tupleItemList.Where(tupleItem =>
                tupleItem.ItemID.ToUpper().EndsWith("}" + elementName.ToUpper())
                && (csFromContextStructureTable == null || csListFromMapping.Any(cslfm => cslfm.IsContextMatched(csFromContextStructureTable, csFromContextStructureTable.IgnoreMatchingValue)))
                );
            matchingTupleList.AddRange(filteredTupleList);

            foreach (var tupleItem in tupleItemList)
            {
                filteredTupleList = GetMatchingTuples(tupleItem.TupleItemList, csFromContextStructureTable, csListFromMapping, elementName);
                matchingTupleList.AddRange(filteredTupleList);
            }
            return matchingTupleList;
        }

        /// <summary>
        /// When the rule's alias has a structure row, that row supplies the context and element
        /// name. Otherwise only the rule's own context is used and the element name stays empty, so
        /// the caller reads it from the location path.
        /// </summary>
        private static void getContextElementFromATOTables(ValidationRuleInfo validationRuleInfo, MessageStructureList messageStructureList,
            ContextStructureList csListFromContextStructureTable, out string context, out string elementName)
        {
            context = string.Empty;
            elementName = string.Empty;

            if (validationRuleInfo != null && !string.IsNullOrEmpty(validationRuleInfo.Alias) && messageStructureList != null)
            {
                var messageStructure = messageStructureList.Where(ms => string.Compare(ms.Alias, validationRuleInfo.Alias, true) == 0).FirstOrDefault();
                if (messageStructure != null)
                {
                    context = messageStructure.OrgContext;
                    elementName = messageStructure.ElementName;
                    return;
                }
                context = validationRuleInfo.Context;
            }
        }

        /// <summary>
        /// Core conversion. It finds the year, builds one payload per request file, and collects
        /// mapping errors, with optional C# and schematron checks appended to the same list. year
        /// and requestType are returned so that error reporting can use the same templates.
        /// </summary>
        public XElement ELSToXBRL(string elsData, bool preLodge, out List<ValidationError> sbrValidationErrors, bool saveToFile, bool validateSchema, bool dontUseXWand, out int? year, out string requestType, string agentABN = "")
        {
            Mapping Maps = new Mapping("");
            MappingHelper MapHelper = new MappingHelper();
            List<string> elsList = MapHelper.ReadElsData(elsData);
            string arb = MapHelper.MappingHelperService.GetValueFromElsList(elsList, "ARB");
            // If ABB is provided, this overrides ARB.
            string abb = MapHelper.MappingHelperService.GetValueFromElsList(elsList, "ABB");
            year = null;
            // ABB wins over ARB. An ABB of "2023" gives 2023, and an ARB of "XXXX2023" gives 2023
            // from its fifth character on. int.Parse throws on text that is not a number.
            if (!string.IsNullOrEmpty(abb))
                year = int.Parse(abb);
            else if (!string.IsNullOrEmpty(arb))
                year = int.Parse(arb.Substring(4));
            // With no year, ToString on the empty nullable gives an empty string.
            MapHelper.MappingHelperService.sTemplateYear = year.ToString();
            var lodgeType = preLodge ? SchematronValidator.LodgeTypes.PreLodge : SchematronValidator.LodgeTypes.Lodge;

            List<ExtendedSBRDocument> extendedSbrDocumentList = new List<ExtendedSBRDocument>();
            bool forcePeriodStartAndEnd = false;

            // Starts from the lodge type's name; CreateMappingFile takes it by ref and may change
            // it, and the changed value is what the caller gets back.
            requestType = SchematronValidator.LodgeTypeStr[(int)lodgeType];
            var requestFileHelpers = Maps.CreateMappingFile(elsData, year, 0, ref requestType, _assemblyPath,
                forcePeriodStartAndEnd, dontUseXWand, _util.GetValueFromAppSettings("TaxonomyDir", ""),
                saveToFile:false, sbrDocs: extendedSbrDocumentList, agentABN:agentABN);
            var data = new XElement(PayloadsElementName);
            foreach (var requestFileHelper in requestFileHelpers)
            {
                // Each request document's root goes into its own Payload element, in the order the
                // mapping returned them.
                data.Add(new XElement(PayloadElementName, requestFileHelper.xml.Root));
            }            
            // This is the mapping's own list, so the validation steps below add to it and the
            // caller receives everything in one list.
            sbrValidationErrors = Maps.sbrValidationErrors;

            if (validateSchema)
            {
                CSharpValidation.Validate(extendedSbrDocumentList, year, sbrValidationErrors, requestType);

                bool isAgent = true;
                Logger.Log.Debug("Before calling SchematronValidate.");
                SchematronValidate(sbrValidationErrors, data
                        , lodgeType, MapHelper, MapHelper.MappingHelperService.GetValueFromElsList(elsList, "AWR"),
                        year.GetValueOrDefault(),
                        elsData, isAgent);
                Logger.Log.Debug("After calling SchematronValidate.");
            }

            return data;
        }

        
        // Validates data against schematron.
        private void SchematronValidate(List<ValidationError> sbrValidationErrors, XElement data, SchematronValidator.LodgeTypes lodgeType,
            MappingHelper MapHelper, string mainElsFormType, int taxYear, string sEData, bool isAgent)
        {
            // Without a validator the error list is left as it is, and no main-form check runs.
            if (_schematronValidator == null)
            {
                return;
            }
            // Each payload is validated as a sub-form. The same inner documents are gathered here
            // so that the main form can be validated against all of them together.
            var mainXbrlData = new XElement(PayloadsElementName);
            // ELS type "EI" uses the "iitr" folder, "YY" and "XX" use their lower-case names, and
            // every other type uses "nitr".
            var xbrlFolderName = mainElsFormType.ToUpper() == "EI" ? "iitr" : mainElsFormType.ToUpper() == "YY" || mainElsFormType.ToUpper() == "XX" ? mainElsFormType.ToLower() : "nitr";
            var elsList = MapHelper.ReadElsData(sEData);
            var xCountryCodes = XElement.Parse(MapHelper.MappingHelperService.GetMappingTemplateFromResourceFile("CountryCode"));
            MapHelper.MappingHelperService.ReadScheduleData(elsList, 0, string.Empty);
            var lodgeTypeStr = SchematronValidator.LodgeTypeStr[(int)lodgeType];
            foreach (var xPayload in data.Elements())
            {
                string formType = getFormType(xPayload);
                XElement xml;
                if (xPayload.Name.LocalName == "Payload")
                {
                    // A Payload wrapper is unwrapped to its first child; any other element is
                    // validated as it is. An empty wrapper is skipped.
                    xml = xPayload.Elements().FirstOrDefault();
                }
                else
                {
                    xml = xPayload;
                }
                if (xml != null)
                {
                    string templateName = MapHelper.MappingHelperService.GetMappingTemplateName(formType.ToUpper(), false, lodgeTypeStr, isAgent);
                    var errors = _schematronValidator.Validate(formType, xbrlFolderName, lodgeType, false, xml, taxYear, MapHelper, templateName);

                    foreach (var validationError in errors)
                    {
                        sbrValidationErrors.Add(validationError);
                    }
                    // The element already belongs to a Payload, so LINQ to XML adds a copy here
                    // and the returned data is not changed.
                    mainXbrlData.Add(xml);
                }
            }
            
            // If any failure is for the sub form, then no need to validate the main form.
            if (!sbrValidationErrors.Any() && data.Elements().Any())
            {
                string name;
                // Maps the ELS form type to the form name used for template lookup and validation.
                var csharpFormType = new FormTypes().GetNameByType(mainElsFormType, out name);
                string templateName = MapHelper.MappingHelperService.GetMappingTemplateName(csharpFormType.ToUpper(), false, lodgeTypeStr, isAgent);
                var errors = _schematronValidator.Validate(csharpFormType, xbrlFolderName, lodgeType, true, mainXbrlData, taxYear, MapHelper, templateName);

                foreach (var validationError in errors)
                {
                    sbrValidationErrors.Add(validationError);
                }
            }
        }
        
        /// <summary>
        /// Reads the second attribute of the first grandchild, takes the file name from its value
        /// and splits it on ".". The first part is returned, or the second part when the first is
        /// "ato". For example, "ato.xyz.0001.xsd" gives "xyz". A null element gives null.
        /// </summary>
        private static string getFormType(XElement xEle)
        {
            try
            {
                if (xEle == null)
                    return null;
                string[] result = Path.GetFileName(xEle.Elements().FirstOrDefault().Elements().FirstOrDefault().Attributes().ToArray()[1].Value)
                    .Split(new string[] { "." }, StringSplitOptions.None).ToArray();
                if (result.Count() > 0)
                {
                    string returnType = result[0];
                    if (returnType == "ato" && result.Length > 1)
                    {
                        returnType = result[1];
                    }
                    return returnType;
                }
                return string.Empty;
            }
            catch (Exception ee)
            {
                // When the structure is not as expected, the wrapped root's name is checked
                // against a few known prefixes, ignoring case. Anything else is rethrown with the
                // original message.
                var firstElement = xEle.Elements().FirstOrDefault();
                if (firstElement != null)
                {
                    var rootElementName = firstElement.Name.LocalName;
                    if (rootElementName.ToLower().StartsWith("DDAdd".ToLower()))
                        return "DDAdd";
                    else if (rootElementName.ToLower().StartsWith("DDCancel".ToLower()))
                        return "DDCancel";
                    else if (rootElementName.ToLower().StartsWith("CUREL".ToLower()))
                        return "CUREL";
                    else if (rootElementName.ToLower().StartsWith("CUDTL".ToLower()))
                        return "CUDTL";
                    else if (rootElementName.ToLower().StartsWith("CUADDR".ToLower()))
                        return "CUADDR";
                }
                throw new Exception("Error in getFormType:" + ee.Message);
            }
        }

        public bool TrackChanges(ChangeTracking.GetElsDetailsDelegate getElsDetailsFunc, int waitTimeInMs, bool standaloneSchedule)
        {
            // Hands this service's ELSToXBRL conversion to the shared ChangeTracking so that it
            // can convert ELS data while tracking changes.
            return ChangeTracking.TrackChanges(ELSToXBRL, getElsDetailsFunc, waitTimeInMs, standaloneSchedule);
        }

        public XElement GetSbrStructure(string formType, string requestType, int year, bool preLodge)
        {
            Mapping maps = new Mapping("");
            // Builds an empty instance for the report named by request type, form type and year.
            // preLodge is not used in building it.
            var doc = new InstanceHelper("ATO Property"
                , maps.GetReportName(requestType, formType, year)
                , string.Empty
                ).CreateInstanceBase();
            if (doc != null)
            {
                // The result has the children Elements, HypercubeList, ValidContextScenarios and
                // ValidContextSegments, in that order; null is returned when no instance was
                // created.
                var root = new XElement("xbrl");
                root.Add(GetSbrElements(doc.Elements));
                root.Add(GetHypercubeList(doc.HypercubeList));
                root.Add(GetValidContextScenarios(doc.ValidContextScenarios));
                root.Add(GetValidContextSegments(doc.ValidContextSegments));
                return root;
            }

            return null;
        }

        private object GetValidContextSegments(IList<Metadata.SBRContextSegment> validContextSegments)
        {
            var root = new XElement("ValidContextSegments");

            foreach (Metadata.SBRContextSegment validContextSegment in validContextSegments)
            {
                var xValidContextSeg = new XElement("ValidContextSegment");
                root.Add(xValidContextSeg);
                // Failures reading dimension domains are ignored. The segment element is still
                // added, without DimensionDomains but with its explicit-or-typed list.
                try
                {
                    xValidContextSeg.Add(GetDimensionDomains(validContextSegment.DimensionDomains));
                }
                catch
                {
                    // !!! IGNORED
                }
                xValidContextSeg.Add(GetExplicitOrTypedDimensionDomains(validContextSegment.ExplicitOrTypedDimensionDomains));
            }
            return root;
        }

        private object GetValidContextScenarios(IList<Metadata.SBRContextScenario> validContextScenarios)
        {
            var root = new XElement("ValidContextScenarios");
            foreach (Metadata.SBRContextScenario validContextScenario in validContextScenarios)
            {
                var xValidContextScen = new XElement("ValidContextScenario");
                root.Add(xValidContextScen);
                // As with segments, a failed DimensionDomains read leaves the scenario without
                // that child but keeps the rest.
                try
                {
                    xValidContextScen.Add(GetDimensionDomains(validContextScenario.DimensionDomains));
                }
                catch
                {
                    // !!! IGNORED
                }
                xValidContextScen.Add(GetExplicitOrTypedDimensionDomains(validContextScenario.ExplicitOrTypedDimensionDomains));
            }
            return root;
        }

        private static XElement GetExplicitOrTypedDimensionDomains(IList<Metadata.SBRExplicitOrTypedDimensionDomain> explicitOrTypedDimensionDomains)
        {
            var root = new XElement("ExplicitOrTypedDimensionDomains");
            foreach (Metadata.SBRExplicitOrTypedDimensionDomain explicitOrTypedDimensionDomain in explicitOrTypedDimensionDomains)
            {
                var xExpOrTypeDimDom = new XElement("ExplicitOrTypedDimensionDomain");
                root.Add(xExpOrTypeDimDom);
                xExpOrTypeDimDom.Add(new XElement("Dimension", explicitOrTypedDimensionDomain.Dimension));
                // Any type other than EXPLICIT is written as "TYPED".
                xExpOrTypeDimDom.Add(new XElement("DimensionType", explicitOrTypedDimensionDomain.DimensionType == Metadata.SBRExplicitOrTypedDimensionDomain_Type.EXPLICIT
                    ? "EXPLICIT" : "TYPED"));
            }
            return root;
        }

        private static XElement GetDimensionDomains(IList<Metadata.SBRDimensionDomain> dimensionDomains)
        {
            var root = new XElement("DimensionDomains");

            foreach (Metadata.SBRDimensionDomain dimensionDomain in dimensionDomains)
            {
                var xDimensionDomain = new XElement("DemensionDomain");
                root.Add(xDimensionDomain);
                xDimensionDomain.Add(new XElement("Dimension", dimensionDomain.Dimension));
                xDimensionDomain.Add(new XElement("Domain", dimensionDomain.Domain));
            }
            return root;
        }

        private object GetHypercubeList(IList<string> hypercubeList)
        {
            var root = new XElement("HypercubeList");
            foreach (string hypercube in hypercubeList)
            {
                root.Add(new XElement("Hypercube", hypercube));
            }
            return root;
        }

        private object GetSbrElements(IList<Metadata.SBRElement> elements)
        {
            var root = new XElement("Elements");
            foreach (Metadata.SBRElement element in elements)
            {
                var xElement = new XElement("Element");
                root.Add(xElement);
                // Tuples get only Id and Name. Other elements also get Context, which is empty
                // when they have none, and Value.
                if (!element.IsTuple)
                {
                    xElement.Add(new XElement("Context", element.Context != null ? element.Context.Id : string.Empty));
                }
                xElement.Add(new XElement("Id", element.Id));
                xElement.Add(new XElement("Name", element.Name));
                if (!element.IsTuple)
                {
                    xElement.Add(new XElement("Value", element.Value));
                }
            }
            return root;
        }
        
        public void showLodgmentForm(string assistantHandle, string assemblyPath)
        {
            // Show opens the form without blocking, so the method returns while the form stays
            // open.
            var form = new SBRLodgmentForm();
            form.AssistantHandle = assistantHandle;
            form.AssemblyPath = assemblyPath;
            form.Show();
        }
    }
}
