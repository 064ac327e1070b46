/*
 * Builds a new XML document from a source XML element by applying a list of prefill transform
 * settings, which are deserialized from a file, a string or a year-specific embedded resource.
 * Transform creates the result root and then runs three passes in a fixed order: settings matched
 * to source child elements by name and contextRef, settings that select source data by XPath, and
 * settings whose values are computed from formulas over the result built so far. The element-name
 * pass can narrow the context by regex, gate a setting on a chain of And/Or conditions, swap
 * element values, evaluate formulas and reformat dates before writing. Every pass ends in
 * CreateElementFromTranformSetting, which finds or creates the target section and element, keyed
 * by a Context attribute where needed, and writes either an attribute or the element text. The
 * setting classes carry each rule's configuration, plus the Result and LabelByDesc working state
 * that the condition logic writes on a per-element copy.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.Xml.XPath;
using Common;
using static Common.Logger;
using LINQtoCSV;
using SBRMapping;

namespace SBRLodge_Service
{
    /// <summary>
    /// Static entry points and helpers; no state is kept between calls, so each Transform call
    /// builds its result only from its arguments and the settings passed in.
    /// </summary>
    public class PrefillTransform
    {
        /// <summary>
        /// Prefix put in front of every unprefixed step of a SourceXPath when the settings list
        /// declares a RootNamespaceUrl, so that the step is looked up through the namespace manager
        /// rather than in the empty namespace.
        /// </summary>
        private const string ROOT_NS = "root";

        /// <summary>
        /// Reads the whole settings file into memory and defers to the string overload, so file and
        /// string sources deserialize the same way.
        /// </summary>
        public static PrefillTransformSettingList GetXMLTransFormSettingListFromFile(string xmlFileName)
        {
            string xmlContent = File.ReadAllText(xmlFileName);
            return GetXMLTransFormSettingListFromXmlString(xmlContent);
        }

        /// <summary>
        /// XmlSerializer throws InvalidOperationException when the text does not match the
        /// PrefillTransformSettingList shape, and that exception reaches the caller.
        /// </summary>
        public static PrefillTransformSettingList GetXMLTransFormSettingListFromXmlString(string xmlContent)
        {
            PrefillTransformSettingList transformSettingList;
            var xSerializer = new XmlSerializer(typeof(PrefillTransformSettingList));
            using (var sr = new StringReader(xmlContent))
            {
                transformSettingList = (PrefillTransformSettingList)xSerializer.Deserialize(sr);
            }

            return transformSettingList;
        }

        /// <summary>
        /// Looks up an embedded resource named with the year, for example
        /// PrefillTransformSettings_2024.xml for 2024, and falls back to the unnumbered resource
        /// when that one is absent.
        /// </summary>
        public static PrefillTransformSettingList GetXMLTransFormSettingFromEmbedSettings(int year)
        {
            var xSerializer = new XmlSerializer(typeof(PrefillTransformSettingList));
            // Find setting for specific year
            var stream =
                Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("SBRLodge_Service.PrefillTransformSettings_" + year + ".xml");
            // Default value (last year xml)
            if (stream == null)
            {
                stream =
                    Assembly.GetExecutingAssembly()
                        .GetManifestResourceStream("SBRLodge_Service.PrefillTransformSettings.xml");
            }

            // If neither resource exists the stream is still null here, and the StreamReader
            // constructor in MaintainPrefillSetting throws ArgumentNullException.
            return MaintainPrefillSetting(year, stream, xSerializer);
        }

        /// <summary>
        /// Reads the resource as text, substitutes the year placeholder and deserializes the
        /// result; the stream passed in is closed here, so callers must not use it afterwards.
        /// </summary>
        private static PrefillTransformSettingList MaintainPrefillSetting(int year, Stream stream, XmlSerializer xSerializer)
        {
            PrefillTransformSettingList transformSettingList;
            string replacedXml;

            try
            {
                using (StreamReader stream_reader = new StreamReader(stream))
                {
                    replacedXml = stream_reader.ReadToEnd();
                    stream_reader.Close();
                }

                // Each occurrence of the placeholder becomes the year's digits, e.g. 2024 gives
                // "2024", so one resource file can serve any year.
                replacedXml = replacedXml.Replace("$FINANCE_YEAR$", year.ToString());
            }
            finally
            {
                if (stream != null)
                {
                    stream.Close();
                    stream.Dispose();
                }
            }

            // Round-trips the edited text through a MemoryStream so the serializer can read it as
            // a stream; the StreamWriter writes with its default UTF-8 encoding.
            MemoryStream writeStream = new MemoryStream();
            try
            {
                using (StreamWriter stream_writer = new StreamWriter(writeStream))
                {
                    stream_writer.Write(replacedXml);
                    // Flush pushes buffered characters into the MemoryStream; without it the
                    // serializer could read an empty or truncated document.
                    stream_writer.Flush();

                    // Writing left the position at the end, so it is rewound before reading,
                    // otherwise Deserialize would see no content.
                    writeStream.Position = 0;

                    transformSettingList = (PrefillTransformSettingList)xSerializer.Deserialize(writeStream);
                }
            }
            finally
            {
                writeStream.Close();
                writeStream.Dispose();
            }

            return transformSettingList;
        }

        public static string TransformUsingEmbededSettings(string source, int year)
        {
            // XElement.Parse throws XmlException for source text that is not well-formed XML.
            return TransformUsingEmbededSettings(XElement.Parse(source), year);
        }

        public static string TransformUsingEmbededSettings(XElement sourceEle, int year)
        {
            var transformSettingList = GetXMLTransFormSettingFromEmbedSettings(year);
            // The settings resource is read and deserialized again on every call; nothing is
            // cached.
            return Transform(sourceEle, transformSettingList).ToString();
        }

        public static string TransformUsingTransformXmlFilename(string source, string transformXmlFileName)
        {
            // The settings file is read as text and parsed through the same string-based path as
            // Transform(string, string).
            return Transform(source, File.ReadAllText(transformXmlFileName));
        }

        public static string Transform(string source, string transformXml)
        {
            var sourceEle = XElement.Parse(source);
            // Returns the serialized result XML as text; the parsed source element is discarded
            // afterwards.
            return Transform(sourceEle, transformXml).ToString();
        }

        public static XElement Transform(XElement source, string tranformXml)
        {
            var xmlTransformSettingList = GetXMLTransFormSettingListFromXmlString(tranformXml);
            // Deserializes the settings text on each call before running the element-level
            // Transform.
            return Transform(source, xmlTransformSettingList);
        }

        /// <summary>
        /// Core transform; the three passes share the one result element, so later passes can find
        /// and extend sections created by earlier ones.
        /// </summary>
        public static XElement Transform(XElement source, PrefillTransformSettingList xmlTransformSettingList)
        {
            // RootName overrides the root name; otherwise only the source's local name is used, so
            // the source namespace does not carry over to the result root.
            var rootElementName = !string.IsNullOrEmpty(xmlTransformSettingList.RootName)
                                      ? xmlTransformSettingList.RootName
                                      : source.Name.LocalName;
            var result = new XElement(rootElementName);
            CreateElementsBaseOnSourceElementNames(source, xmlTransformSettingList, result);
            CreateElementsBaseOnSourceXPath(source, xmlTransformSettingList, result);
            // Calculated settings run last because their formulas read from the result, and only
            // elements written by the two earlier passes are there to be read.
            CreateCalculatedElements(xmlTransformSettingList, result);

            return result;
        }

        private static void CreateCalculatedElements(PrefillTransformSettingList transFormSettingList,
                                                     XElement result)
        {
            // Only settings with a formula and neither ElementName nor SourceXPath land here; a
            // setting with ElementName or SourceXPath is handled by one of the earlier passes
            // instead.
            var calcuatedTransFormSttings = transFormSettingList.XMLTransFormSettings.Where(
                tranformSetting =>
                !string.IsNullOrEmpty(tranformSetting.Calculate)
                && string.IsNullOrEmpty(tranformSetting.ElementName)
                && string.IsNullOrEmpty(tranformSetting.SourceXPath));

            foreach (var tranformSetting in calcuatedTransFormSttings)
            {
                // The formula is evaluated against the result, and with no current element a "."
                // term resolves to null.
                var elementValue = CalcElementValue(tranformSetting.Calculate, result, null);
                // ContextRef is used as the context, and it must be non-null because
                // CreateElementFromTranformSetting calls Contains on it.
                CreateElementFromTranformSetting(result, tranformSetting, tranformSetting.ContextRef, elementValue, tranformSetting.TargetContextRef);
            }
        }

        /// <summary>
        /// Splits the formula into expression parts through CommonUtils, resolves each data part to
        /// a literal, joins the parts back into text and hands that text to CommonUtils.Evaluate.
        /// </summary>
        private static string CalcElementValue(String formula, XElement source, XElement currentElement)
        {
            var expressions = CommonUtils.GetExpressionList(formula);
            foreach (var expression in expressions)
            {
                if (expression.DataPart != null)
                {
                    // Each data part is resolved as follows: a double-quoted literal becomes
                    // single-quoted, a single-quoted literal is kept, "." takes the current
                    // element's text, and anything else is treated as an XPath against source.
                    expression.DataPart = expression.DataPart.Trim();
                    XmlNamespaceManager nsmgr = MappingHelper.GetXbrlNamespaceManager(source, null);
                    //cs - c sharp so we don't treat it as xpath when it begins with quote
                    if (expression.DataPart.StartsWith("\"") && expression.DataPart.EndsWith("\""))
                    {
                        // For example the data part "abc" in double quotes becomes 'abc'; the
                        // inner text is copied unchanged.
                        expression.DataPart = "'" + expression.DataPart.Substring(1, expression.DataPart.Length - 2) + "'";
                    }
                    else if (!(expression.DataPart.StartsWith(@"'") && expression.DataPart.EndsWith(@"'")))
                    {
                        if (expression.DataPart.Equals("."))
                        {
                            expression.DataPart = currentElement?.Value;
                        }
                        else
                        {
                            // XPath results are reduced to a single string by getValueFromXPath,
                            // which may return null for an empty node-set or the path itself when
                            // conversion fails.
                            expression.DataPart = getValueFromXPath(source, expression.DataPart, nsmgr);
                        }
                    }

                    // Add single quote to take string and evaluator the string correct.
                    // only required when SUBSTRING (PrefixPart) is used.
                    if (String.Compare(expression.PrefixPart?.Trim(), "SUBSTRING(", StringComparison.CurrentCultureIgnoreCase) == 0
                        && !String.IsNullOrEmpty(expression.DataPart))
                    {
                        expression.DataPart = "'" + expression.DataPart + "'";
                    } else if (String.Compare(expression.PrefixPart?.Trim(), "STRING(", StringComparison.CurrentCultureIgnoreCase) == 0
                        && !String.IsNullOrEmpty(expression.DataPart))
                    {
                        expression.DataPart = "'" + expression.DataPart + "'";
                        // The STRING( prefix is dropped after quoting, so the quoted value alone
                        // stands in its place in the joined formula.
                        expression.PrefixPart = null;
                    }
                }
            }

            var formulas = new StringBuilder();
            foreach (var expr in expressions)
            {
                formulas.Append(expr.ToString());
            }

            try
            {
                // If evaluation throws for any reason, the joined formula text itself is returned
                // as the value, so a non-numeric result such as plain text still reaches the
                // output.
                return CommonUtils.Evaluate(formulas.ToString());
            }
            catch
            {
                return formulas.ToString();
            }
        }

        /// <summary>
        /// Converts any XPathEvaluate result to one string: strings as they are, numbers and
        /// booleans through ToString with the current culture, and node-sets by the text of their
        /// last node.
        /// </summary>
        private static string getValueFromXPath(XElement source, string path, XmlNamespaceManager xmlNamespaceManager)
        {
            // This call sits outside the try, so an invalid XPath expression throws to the caller
            // instead of returning the path.
            var xpathResult = source.XPathEvaluate(path, xmlNamespaceManager);
            string value = null;
            try
            {
                if (xpathResult is String)
                {
                    value = (String)xpathResult;
                }
                else if (xpathResult is Double)
                {
                    value = ((Double)xpathResult).ToString();
                }
                else if (xpathResult is Boolean)
                {
                    value = ((Boolean)xpathResult).ToString();
                }
                else
                {
                    var enumerable = (IEnumerable)xpathResult;
                    try
                    {
                        // Cast is lazy, so an element in the sequence throws InvalidCastException
                        // during LastOrDefault and the code retries, treating the node-set as
                        // elements; an empty node-set gives null.
                        value = enumerable.Cast<XAttribute>().LastOrDefault()?.Value;
                    }
                    catch
                    {
                        value = enumerable.Cast<XElement>().LastOrDefault()?.Value;
                    }
                }
                return value;
            }
            catch
            {
                // If the node-set holds neither all attributes nor all elements, for example text
                // nodes, the original path string is returned as the value.
                return path;
            }
        }

        /// <summary>
        /// For each direct child of source, picks every setting whose ElementName and
        /// PrefillContextRef match it, and writes one target per setting that passes its
        /// conditions.
        /// </summary>
        private static void CreateElementsBaseOnSourceElementNames(XElement source, PrefillTransformSettingList xmlTransformSettingList,
                                                             XElement result)
        {
            foreach (var element in source.Elements())
            {
                
                var contextAttribute = element.Attribute(CONTEXTREF_ATT_NAME);
                // A child without contextRef gets an empty context, which never matches the
                // required non-empty PrefillContextRef, so such children are skipped.
                var context = contextAttribute != null ? contextAttribute.Value : "";
                // ElementName matches the local name exactly and case-sensitively; the context
                // matches PrefillContextRef ignoring case, or starts with it followed by SeqNum_
                // or SqNum_, e.g. PrefillContextRef "CY" matches "cy", "CYSeqNum_2" and
                // "CYSqNum_1".
                var transFormSettings = xmlTransformSettingList.XMLTransFormSettings.Where(
                    transformSetting =>
                    !string.IsNullOrEmpty(transformSetting.TargetElementName)
                    && transformSetting.ElementName == element.Name.LocalName
                    && (!string.IsNullOrEmpty(transformSetting.PrefillContextRef)
                        && (String.Compare(context, transformSetting.PrefillContextRef, StringComparison.OrdinalIgnoreCase) == 0
                        || context.StartsWith(transformSetting.PrefillContextRef + SEQNUM_PREFIX)
                        || context.StartsWith(transformSetting.PrefillContextRef + SQNUM_PREFIX)
                        || context.StartsWith(transformSetting.PrefillContextRef + SEQNUM_PREFIX + SEQNUM_SUFFIX_INSTANT))));
                foreach (var setting in transFormSettings)
                {
                    // Each setting works on its own copy of the context and of itself, so a context
                    // replacement or a condition's target redirect holds for this setting and
                    // element only.
                    var settingContext = context;
                    // MemberwiseClone is shallow: the lists are shared with the original, but only
                    // scalar properties such as Result, LabelByDesc, TargetXPath and
                    // TargetAttributeName are written, so the configured setting stays unchanged.
                    var transformSetting = (PrefillTransformSetting)setting.Clone();
                    //perform replacement to context first before any one of it
                    if (transformSetting.ReplaceContextList != null && transformSetting.ReplaceContextList.Count > 0)
                    {
                        ReplaceContext(transformSetting, ref settingContext, element);
                    }

                    bool shouldProceed;
                    if (transformSetting.ConditionItemList != null && transformSetting.ConditionItemList.Count > 0)
                    {
                        // Without any condition items a matched setting always proceeds.
                        shouldProceed = ProceedConditions(source, transformSetting, settingContext, element);
                    }
                    else
                    {
                        shouldProceed = true;
                    }

                    if (shouldProceed)
                    {
                        if (transformSetting.ReplaceItemList != null && transformSetting.ReplaceItemList.Count > 0)
                        {
                            // Replacement writes into the source element itself, so later settings
                            // that match the same element, and any XPath read of it, see the
                            // replaced value.
                            ReplaceElementValue(transformSetting, element);
                        }

                        var elementValue = element.Value;
                        if (!string.IsNullOrEmpty(transformSetting.Calculate))
                        {
                            // Calculate is evaluated against the partly built result, with "."
                            // meaning this source element's text.
                            elementValue =
                                CalcElementValue(transformSetting.Calculate, result, element);
                        }

                        if (!string.IsNullOrEmpty(transformSetting.SourceCalculate))
                        {
                            // SourceCalculate is evaluated against the source and runs after
                            // Calculate, so when both are set its value wins.
                            elementValue =
                                CalcElementValue(transformSetting.SourceCalculate, source, element);
                        }

                        ProceedMarkers(transformSetting, ref elementValue);

                        // The possibly narrowed context is passed on, and a TargetContextRef can
                        // still replace it inside CreateElementFromTranformSetting.
                        CreateElementFromTranformSetting(result, transformSetting, settingContext, elementValue, transformSetting.TargetContextRef);
                    }
                }
            }
        }

        /// <summary>
        /// Each matching item applies its Value as a regex to the current context and keeps only
        /// the matched text, e.g. context "CYSeqNum_3" with pattern "^CY" becomes "CY"; later items
        /// see the already narrowed context.
        /// </summary>
        private static void ReplaceContext(PrefillTransformSetting transformSetting, ref string context, XElement element)
        {
            foreach (var replaceContextItem in transformSetting.ReplaceContextList)
            {
                if (!string.IsNullOrEmpty(replaceContextItem.Key)
                    && replaceContextItem.Key.Equals("PrefillContextRef", StringComparison.InvariantCultureIgnoreCase)
                    && !string.IsNullOrEmpty(replaceContextItem.ReplacementType))
                {
                    // ReplacementType only needs to be non-empty; its content is not inspected. A
                    // pattern that does not match leaves the context as it was.
                    var match = Regex.Match(context, replaceContextItem.Value);
                    if (match.Success)
                    {
                        context = match.Value;
                    }
                }
            }
        }

        /// <summary>
        /// Evaluates the condition items in order and returns the setting's Result flag, not the
        /// last single-condition outcome; Result is the running state that And/Or items read and
        /// write.
        /// </summary>
        private static bool ProceedConditions(XElement source, PrefillTransformSetting transformSetting, string context,
                                              XElement element)
        {
            // Starts from false so that an "And" item ahead of any passing item fails.
            transformSetting.Result = false;
            var shouldProceed = false;
            var labelByDescCondition = false;
            foreach (var conditionItem in transformSetting.ConditionItemList)
            {
                string conditionalValue;
                if (conditionItem.AttributeCondition != null)
                {
                    // An attribute condition reads another source child: the first with the given
                    // ElementName whose contextRef equals the setting's context exactly; with no
                    // such child the value is null.
                    conditionalValue =
                        source.Elements()
                            .Where(x => x.Name.LocalName == conditionItem.ElementName)
                            .Where(z => z.Attribute(CONTEXTREF_ATT_NAME)?.Value == context)
                            .FirstOrDefault()?.Value;
                }
                else
                {
                    //take element's value
                    conditionalValue = element.Value;
                }

                if (conditionItem.FunctionalCondition != null && !string.IsNullOrEmpty(conditionItem.FunctionName)
                    && conditionItem.FunctionName.Equals("GetLabelByDescription", StringComparison.InvariantCultureIgnoreCase) && !String.IsNullOrEmpty(conditionalValue))
                {
                    //value of elementName 
                    transformSetting.LabelByDesc = PrefillConstants.GetLabelByDesc(conditionalValue);
                }

                shouldProceed = RunSingleCondition(transformSetting, conditionItem, conditionalValue);
                // Tracks whether the most recently evaluated item was a label-by-description one,
                // which decides the override after the loop.
                labelByDescCondition = conditionItem.LabelByDescCondition != null;
                if (shouldProceed && conditionItem.LabelByDescCondition != null)
                {
                    // Only a passing label-by-description item ends the loop early; any other item
                    // lets evaluation continue through the list.
                    break;
                }
            }
            // When the loop ends on a label-by-description item that did not pass, the result is
            // forced to false regardless of earlier items.
            if (!shouldProceed && labelByDescCondition)
            {
                transformSetting.Result = false;
            }
            return transformSetting.Result;
        }

        /// <summary>
        /// Parses with float and the current culture, so a value like "1,5" counts as numeric only
        /// where the comma is the decimal separator.
        /// </summary>
        private static bool IsNumeric(string value)
        {
            float output;
            return float.TryParse(value, out output);
        }

        /// <summary>
        /// Applies one comparison and, through ConditionItemCase, updates Result and the target
        /// overrides; the return value is this item's pass or fail.
        /// </summary>
        private static bool RunSingleCondition(PrefillTransformSetting transformSetting, ConditionItem conditionItem, string conditionalValue)
        {
            var shouldProceed = false;
            // neither.
            if (conditionItem.AttributeCondition == null && conditionItem.LabelByDescCondition == null)
            {
                // An item with neither attribute nor label condition fails without changing
                // Result.
                return false;
            }

            if (conditionItem.LabelByDescCondition != null)
            {
                conditionalValue = transformSetting.LabelByDesc;
            }


            // Condition names are compared exactly and case-sensitively; any other value leaves
            // the item failed and Result unchanged.
            switch (conditionItem.Condition)
            {
                case "Equal":
                        // A failed Equal or NotEqual comparison leaves Result as it was, while a
                        // failed More or Less comparison on a non-label item sets it to false.
                        shouldProceed = HandleEqualNotEqual(transformSetting, conditionalValue, conditionItem, true);
                        if (conditionItem.BooleanOperatorType != null && transformSetting.Result.Equals(true))
                        {
                            shouldProceed = true;
                        }
                    break;
                case "NotEqual":
                        shouldProceed = HandleEqualNotEqual(transformSetting, conditionalValue, conditionItem, false);
                        if (conditionItem.BooleanOperatorType != null && transformSetting.Result.Equals(true))
                        {
                            shouldProceed = true;
                        }
                    break;
                case "More":
                        if (IsNumeric(conditionalValue))
                        {
                            // For example, a compared value of "150" against Value "100" passes
                            // More and then goes through the And/Or logic.
                            if (Convert.ToDouble(conditionalValue) > Convert.ToDouble(conditionItem.Value))
                            {
                                shouldProceed = ConditionItemCase(transformSetting, conditionItem);
                                if (conditionItem.BooleanOperatorType != null && transformSetting.Result.Equals(true))
                                {
                                    shouldProceed = true;
                                }
                            }
                            else
                            {
                                if (conditionItem.LabelByDescCondition == null)
                                {
                                    transformSetting.Result = false;
                                }
                            }
                        }
                    break;
                case "Less":
                        if (IsNumeric(conditionalValue))
                        {
                            if (Convert.ToDouble(conditionalValue) < Convert.ToDouble(conditionItem.Value))
                            {
                                shouldProceed = ConditionItemCase(transformSetting, conditionItem);
                                if (conditionItem.BooleanOperatorType != null && transformSetting.Result.Equals(true))
                                {
                                    shouldProceed = true;
                                }
                            }
                            else
                            {
                                //this is for Labelbydesc conditions only. If one of the equalities fails, then we should let the prefill move down to the next equality condition
                                if(conditionItem.LabelByDescCondition == null)
                                {
                                    transformSetting.Result = false;
                                }
                            }
                        }
                    break;
            }

            return shouldProceed;
        }

        private static bool HandleEqualNotEqual(PrefillTransformSetting transformSetting, string conditionalValue, ConditionItem conditionItem, bool handleEqual)
        {
            // Two null-or-empty strings count as equal; otherwise the comparison ignores case
            // under the current culture, so "yes" equals "YES".
            var isEqual =
                        ((string.IsNullOrEmpty(conditionalValue) && string.IsNullOrEmpty(conditionItem.Value))
                        || (conditionalValue != null && conditionalValue.Equals(conditionItem.Value, StringComparison.CurrentCultureIgnoreCase)));

            var shouldProceed = false;
            // Equal passes on a match and NotEqual passes on a mismatch; only a pass reaches
            // ConditionItemCase.
            if ((handleEqual && isEqual) || (!handleEqual && !isEqual))
            {
                shouldProceed = ConditionItemCase(transformSetting, conditionItem);
                if (conditionItem.BooleanOperatorType != null)
                {
                    //actually just to check if set, don't put transformSetting true here because after evaluating equality boolean ops, we still have to re-evaluate the result of all the ops
                    transformSetting.Result.Equals(true);
                    return shouldProceed;
                }
            }
            else if (conditionItem.LabelByDescCondition == null)
            {
                //this is for Labelbydesc conditions only. If one of the equalities fails, then we should let the prefill move down to the next equality condition
                shouldProceed = false;
            }
            return shouldProceed;
        }

        /// <summary>
        /// Turns a passed comparison into the chained outcome: "Or" always passes, while no
        /// operator or "And" passes only if Result is already true (for "And"). A pass copies the
        /// item's target overrides onto the setting and sets Result.
        /// </summary>
        private static bool ConditionItemCase(PrefillTransformSetting transformSetting, ConditionItem conditionItem)
        {
            // Operator names ignore case, so "or" and "OR" behave like "Or".
            if (conditionItem.BooleanOperatorType != null && conditionItem.BooleanOperatorType.Equals("Or", StringComparison.CurrentCultureIgnoreCase))
            {
                if (!string.IsNullOrEmpty(conditionItem.TargetAttributeName)) // TargetAttributeName
                {
                    transformSetting.TargetAttributeName = conditionItem.TargetAttributeName;
                }

                if (!string.IsNullOrEmpty(conditionItem.TargetXPath)) // TargetXPath
                {
                    transformSetting.TargetXPath = conditionItem.TargetXPath;
                }

                transformSetting.Result = true;
                return true;
            }
            // only when result from previous conditionItem is true, we will then proceed for other "and" conditions.
            else if (conditionItem.BooleanOperatorType == null || (conditionItem.BooleanOperatorType.Equals("And", StringComparison.CurrentCultureIgnoreCase) && transformSetting.Result))
            {
                // A passing item can redirect the output to another attribute or section path for
                // this setting copy only.
                if (!string.IsNullOrEmpty(conditionItem.TargetAttributeName)) // TargetAttributeName
                {
                    transformSetting.TargetAttributeName = conditionItem.TargetAttributeName;
                }

                if (!string.IsNullOrEmpty(conditionItem.TargetXPath)) // TargetXPath
                {
                    transformSetting.TargetXPath = conditionItem.TargetXPath;
                }

                transformSetting.Result = true;
                return true;
            }
            else
            {
                // A failed "And" sets Result to false; a label-by-description item still returns
                // true here, while other items return false.
                transformSetting.Result = false;

                //we have to differentiate for label by desc conditions. 
                //Otherwise for regular attribute conditions, if one of the "and" conditions fail, resulting in terminating early, everything that comes after may not get evaluated even if they are "or" conditions
                if(conditionItem.LabelByDescCondition != null)
                    return true;
            }

            return false;
        }

        private static void ProceedMarkers(PrefillTransformSetting transformSetting, ref string elementValue)
        {
            // A DateMarker of any non-null value turns on date reformatting; its content is not
            // read.
            if (transformSetting.DateMarker != null)
            {
                ProceedDateMarker(transformSetting, ref elementValue);
            }
        }

        private static void ProceedDateMarker(PrefillTransformSetting transformSetting, ref string elementValue)
        {
            if (!string.IsNullOrEmpty(elementValue))
            {
                var provider = CultureInfo.InvariantCulture;
                // The value must be exactly yyyy-MM-dd or ParseExact throws FormatException, which
                // is not caught in the element-name pass and ends the whole Transform.
                DateTime date = DateTime.ParseExact(elementValue, "yyyy-MM-dd", provider);

                // For example "2023-06-30" becomes "30/06/2023"; an empty value is left as is.
                elementValue = date.ToString("dd/MM/yyyy", provider);
            }
        }

        private static void ReplaceElementValue(PrefillTransformSetting transformSettings, XElement element)
        {
            // The first matching item wins: an empty Key matches any non-empty value, otherwise
            // the element text must equal Key exactly; an empty element is never replaced.
            foreach (var replaceItem in transformSettings.ReplaceItemList)
            {
                // blank key for any other condition
                if (!string.IsNullOrEmpty(element.Value) && string.IsNullOrEmpty(replaceItem.Key))
                {
                    // Because of the break, an empty-key item placed ahead of keyed items replaces
                    // every non-empty value, so item order decides the outcome.
                    element.Value = replaceItem.Value;
                    break;
                }

                if (!string.IsNullOrEmpty(element.Value) && element.Value == replaceItem.Key)
                {
                    element.Value = replaceItem.Value;
                    break;
                }
            }
        }

        /// <summary>
        /// Finds or creates the target section and element under root and writes the value;
        /// repeated calls for the same section and context reuse existing nodes rather than
        /// duplicating them.
        /// </summary>
        private static void CreateElementFromTranformSetting(XElement root, PrefillTransformSetting transformSetting,
                                                             string context, string value, string targetContextRef)
        {
            var elementToWorkOn = root;

            // A context containing SeqNum_ or SqNum_ marks a repeating target: instances of one
            // element when an attribute is written, whole repeated sections otherwise.
            var multipleInstanceContext = context.Contains(SEQNUM_PREFIX) && !string.IsNullOrEmpty(transformSetting.TargetAttributeName)
                                           || context.Contains(SQNUM_PREFIX) && !string.IsNullOrEmpty(transformSetting.TargetAttributeName);
            var multipleSectionContext = context.Contains(SEQNUM_PREFIX) && string.IsNullOrEmpty(transformSetting.TargetAttributeName) 
                                         || context.Contains(SQNUM_PREFIX) && string.IsNullOrEmpty(transformSetting.TargetAttributeName);

            // if MultipleItem is true(Asscciate transform setting MultipleItem value is true)
            if (!string.IsNullOrEmpty(transformSetting.MultipleItem))
            {
                // An explicit MultipleItem overrides the derived flag; TryParse sets it to false
                // for text that is not a boolean.
                Boolean.TryParse(transformSetting.MultipleItem, out multipleInstanceContext);
            }

            // if MultipleSection is true(Asscciate transform setting MultipleSection value is true)
            if (!string.IsNullOrEmpty(transformSetting.MultipleSection))
            {
                Boolean.TryParse(transformSetting.MultipleSection, out multipleSectionContext);
            }

            //If targetContextRef exists in the xml, instead of using context which is prefillcontextref, use targetContextRef
            if (!string.IsNullOrEmpty(targetContextRef) && string.Compare(context, targetContextRef, StringComparison.CurrentCultureIgnoreCase) != 0)
            {
                // A different TargetContextRef, compared ignoring case, replaces the context and
                // always forces a repeating target of the kind that matches TargetAttributeName.
                context = targetContextRef;

                //mark as multiple instance or section
                if (!string.IsNullOrEmpty(transformSetting.TargetAttributeName))
                {
                    multipleInstanceContext = true;
                }
                else
                {
                    multipleSectionContext = true;
                }
            }

            var contextName = "";
            var contextValue = "";
            // For repeating instances the Context attribute goes on the element rather than the
            // section, so the section is created without one.
            if (!multipleInstanceContext)
            {
                contextName = "Context";
                contextValue = context;
            }

            if (!string.IsNullOrEmpty(transformSetting.TargetXPath))
            {
                // Looks for an existing section at TargetXPath whose Context attribute equals the
                // context, so each context gets its own section.
                elementToWorkOn =
                    root.XPathSelectElement(transformSetting.TargetXPath + "[@Context='" + context + "']");
                if (elementToWorkOn == null)
                {
                    // When none is found, the path is split on "/" and
                    // SBRLibrary.InstanceHelper.createSection builds it with the given Context
                    // attribute name and value and the repeat flag.
                    elementToWorkOn = SBRLibrary.InstanceHelper.createSection(null, null, root,
                                                                  transformSetting.TargetXPath.Split(new[] { "/" },
                                                                                             StringSplitOptions.None),
                                                                                contextName, contextValue,
                                                                                multipleSectionContext);
                }
            }

            XElement element;
            if (multipleInstanceContext)
            {
                // Repeating instances are told apart by their Context attribute, e.g.
                // Amount[@Context='CYSeqNum_2'].
                element =
                    elementToWorkOn.XPathSelectElement(transformSetting.TargetElementName + "[@Context='" + context + "']");
            }
            else
            {
                // For a single instance the first child with that name is reused, so later values
                // for it overwrite earlier ones.
                element = elementToWorkOn.Element(transformSetting.TargetElementName);
            }

            if (element == null)
            {
                // The new element is appended under the section or root, and only repeating
                // instances carry a Context attribute.
                element = new XElement(transformSetting.TargetElementName);
                elementToWorkOn.Add(element);
                if (multipleInstanceContext)
                {
                    element.Add(new XAttribute("Context", context));
                }
            }

            if (!String.IsNullOrEmpty(transformSetting.TargetAttributeName))
            {
                try
                {
                    // Adding an attribute that already exists on the element, or a null value,
                    // throws; the error is logged and the element is kept without the new value.
                    element.Add(new XAttribute(transformSetting.TargetAttributeName, value));
                }
                catch (Exception ex)
                {
                    Log.Error("Error in CreateElementFromTranformSetting attributeName:" + transformSetting.TargetAttributeName + " attributeValue:" + value, ex);
                }
            }
            else
            {
                // Text assignment replaces any earlier text, and a null value makes the setter
                // throw ArgumentNullException to the caller.
                element.Value = value;
            }
        }

        /// <summary>
        /// For each setting with a SourceXPath, reads one value from the source and writes it under
        /// PrefillContextRef; a failure in one setting is contained so the remaining settings still
        /// run.
        /// </summary>
        private static void CreateElementsBaseOnSourceXPath(XElement source, PrefillTransformSettingList transFormSettingList,
                                                      XElement result)
        {
            var xpathTransFormSttings = transFormSettingList.XMLTransFormSettings.Where(
                tranformSetting =>
                !string.IsNullOrEmpty(tranformSetting.SourceXPath));

            // One namespace manager built from the source serves every setting and the fallback
            // evaluation.
            XmlNamespaceManager nsmgr = MappingHelper.GetXbrlNamespaceManager(source, null);

            foreach (var tranformSetting in xpathTransFormSttings)
            {
                try
                {
                    XElement basedElement;
                    if (!string.IsNullOrEmpty(transFormSettingList.RootNamespaceUrl))
                    {
                        // With a root namespace URL, unprefixed steps get the root prefix and are
                        // resolved through the namespace manager; otherwise the path is used
                        // without namespaces.
                        var xpathWithNameSpace = GetXPathWithNameSpace(tranformSetting);
                        basedElement = source.XPathSelectElement(xpathWithNameSpace, nsmgr);
                    }
                    else
                    {
                        // XPathSelectElement returns only the first matching element, so later
                        // matches are ignored.
                        basedElement = source.XPathSelectElement(tranformSetting.SourceXPath);
                    }

                    if (basedElement != null)
                    {
                        string elementValue = null;
                        if (!string.IsNullOrEmpty(tranformSetting.SourceAttrName))
                        {
                            var sourceAttribute = basedElement.Attribute(tranformSetting.SourceAttrName);
                            if (sourceAttribute != null)
                            {
                                // A missing attribute leaves the value null, which makes the later
                                // write throw and sends this setting into the fallback below.
                                elementValue = sourceAttribute.Value;
                            }
                        }
                        else
                        {
                            elementValue = basedElement.Value;
                        }

                        if (!string.IsNullOrEmpty(tranformSetting.SourceCalculate))
                        {
                            // SourceCalculate runs against the whole source, with "." meaning the
                            // selected element's text.
                            elementValue =
                                CalcElementValue(tranformSetting.SourceCalculate, source, basedElement);
                        }

                        // PrefillContextRef is the context for XPath settings; no contextRef is
                        // read from the source here.
                        CreateElementFromTranformSetting(result, tranformSetting, tranformSetting.PrefillContextRef,
                                                         elementValue, tranformSetting.TargetContextRef);
                    }
                }
                catch
                {
                    try
                    {
                        // After any failure above the raw SourceXPath, without root prefixes, is
                        // evaluated as a general XPath, which also covers expressions yielding
                        // strings, numbers or attributes; SourceAttrName and SourceCalculate are
                        // not applied on this path.
                        var elementValue = getValueFromXPath(source, tranformSetting.SourceXPath, nsmgr);
                        if (elementValue != null)
                        {
                            CreateElementFromTranformSetting(result, tranformSetting, tranformSetting.PrefillContextRef,
                                elementValue, tranformSetting.TargetContextRef);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only a failure in the fallback too is logged; the setting then produces
                        // no output and the loop moves on.
                        Log.Error("Error in CreateElementsBaseOnSourceXPath transformSetting.TargetContextRef:" + tranformSetting.TargetContextRef, ex);
                    }
                }
            }
        }

        /// <summary>
        /// Rewrites a SourceXPath step by step, for example "/a/x:b/c" becomes "root:a/x:b/root:c";
        /// the leading empty segment is dropped, so the result is relative to the source element.
        /// </summary>
        private static string GetXPathWithNameSpace(PrefillTransformSetting xmlTranformSetting)
        {
            var xPathElements = xmlTranformSetting.SourceXPath.Split(new[] { "/" }, StringSplitOptions.None).ToList();
            if (xPathElements.Any() && string.IsNullOrEmpty(xPathElements[0]))
            {
                xPathElements.RemoveAt(0);
            }

            var xpathBuilder = new StringBuilder();
            foreach (var xpathElement in xPathElements)
            {
                if (!xpathElement.Contains(":"))
                {
                    xpathBuilder.Append(ROOT_NS).Append(":").Append(xpathElement).Append("/");
                }
                else
                {
                    xpathBuilder.Append(xpathElement).Append("/");
                }
            }
            // Removes the trailing "/" added after the last step.
            xpathBuilder.Remove(xpathBuilder.Length - 1, 1);

            return xpathBuilder.ToString();
        }
        #region Constants
        /// <summary>
        /// contextRef att name
        /// </summary>
        private const string CONTEXTREF_ATT_NAME = "contextRef";
        /// <summary>
        /// Marker in a context name that flags a repeating item or section, as used in the context
        /// matching and in CreateElementFromTranformSetting.
        /// </summary>
        private const string SEQNUM_PREFIX = "SeqNum_";
        /// <summary>
        /// Alternative spelling of the sequence marker, checked alongside SEQNUM_PREFIX in every
        /// test.
        /// </summary>
        private const string SQNUM_PREFIX = "SqNum_";
        /// <summary>
        /// Suffix checked after the sequence marker in the element-name context match.
        /// </summary>
        private const string SEQNUM_SUFFIX_INSTANT = "_Instant";
        #endregion
    }

    [Serializable]
    public class PrefillTransformSetting
    {
        /// <summary>
        /// Shallow copy: scalar properties are copied, and the three item lists stay shared with
        /// the original.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }

        [CsvColumn(Name = "SeqNum")]
        public string SeqNum { get; set; }

        [CsvColumn(Name = "Alias")]
        public string Alias { get; set; }

        [CsvColumn(Name = "ElementName")]
        public string ElementName { get; set; }

        [CsvColumn(Name = "ContextRef")]
        public string ContextRef { get; set; }

        [CsvColumn(Name = "FieldLabel")]
        public string FieldLabel { get; set; }

        /// <summary>
        /// Second name for FieldLabel backed by the same value, so setting either one changes both.
        /// </summary>
        public string FieldLabel2
        {
            get { return FieldLabel; }
            set { FieldLabel = value; }
        }

        [CsvColumn(Name = "ELSTag")]
        public string ELSTag { get; set; }

        [CsvColumn(Name = "ELSLabel")]
        public string ELSLabel { get; set; }

        [CsvColumn(Name = "ELSFieldID")]
        public string ELSFieldID { get; set; }

        [CsvColumn(Name = "TargetXPath")]
        public string TargetXPath { get; set; }

        [CsvColumn(Name = "TargetElementName")]
        public string TargetElementName { get; set; }

        [CsvColumn(Name = "TargetAttributeName")]
        public string TargetAttributeName { get; set; }

        [CsvColumn(Name = "PrefillContextRef")]
        public string PrefillContextRef { get; set; }

        [CsvColumn(Name = "SourceXPath")]
        public string SourceXPath { get; set; }

        [CsvColumn(Name = "SourceAttrName")]
        public string SourceAttrName { get; set; }

        [CsvColumn(Name = "Calculate")]
        public string Calculate { get; set; }

        /// <summary>
        /// Working state filled during condition evaluation from PrefillConstants.GetLabelByDesc
        /// and then used as the compared value for label-by-description items.
        /// </summary>
        [CsvColumn(Name = "LabelByDesc")]
        public string LabelByDesc { get; set; }

        /// <summary>
        /// Running And/Or outcome written by the condition logic on the cloned setting;
        /// ProceedConditions returns it to decide whether the setting writes output.
        /// </summary>
        [CsvColumn(Name = "Result")]
        public bool Result { get; set; }

        /// <summary>
        /// Value swaps applied to the source element before its value is read; see
        /// ReplaceElementValue for the order rules.
        /// </summary>
        [CsvColumn(Name = "ReplaceItemList")]
        public List<ReplaceItem> ReplaceItemList { get; set; }

        /// <summary>
        /// Regex rules that narrow the matched context before conditions run.
        /// </summary>
        [CsvColumn(Name = "ReplaceContextList")]
        public List<ReplaceContextItem> ReplaceContextList { get; set; }

        [CsvColumn(Name = "DateMarker")]
        public string DateMarker { get; set; }

        /// <summary>
        /// Ordered conditions; their order matters because "And" items depend on the Result left by
        /// earlier items.
        /// </summary>
        [CsvColumn(Name = "ConditionItemList")]
        public List<ConditionItem> ConditionItemList { get; set; }

        /// <summary>
        /// When set and different from the context, output goes under this context and is treated
        /// as repeating.
        /// </summary>
        [CsvColumn(Name = "TargetContextRef")]
        public string TargetContextRef { get; set; }

        [CsvColumn(Name = "SourceCalculate")]
        public string SourceCalculate { get; set; }

        /// <summary>
        /// Text parsed as a boolean to force repeating instances on or off; empty leaves the
        /// context-based choice.
        /// </summary>
        [CsvColumn(Name = "MultipleItem")]
        public string MultipleItem { get; set; }

        /// <summary>
        /// Text parsed as a boolean to force repeated sections on or off; empty leaves the
        /// context-based choice.
        /// </summary>
        [CsvColumn(Name = "MultipleSection")]
        public string MultipleSection { get; set; }
    }

    [Serializable]
    public class ReplaceItem
    {
        /// <summary>
        /// Exact element text to replace; an empty Key matches any non-empty text.
        /// </summary>
        [CsvColumn(Name = "Key")]
        public string Key { get; set; }

        [CsvColumn(Name = "Value")]
        public string Value { get; set; }
    }

    [Serializable]
    public class ReplaceContextItem
    {
        /// <summary>
        /// Must equal "PrefillContextRef", ignoring case, for the item to be applied.
        /// </summary>
        [CsvColumn(Name = "Key")]
        public string Key { get; set; }

        /// <summary>
        /// Regex pattern; the context becomes the text it matches.
        /// </summary>
        [CsvColumn(Name = "Value")]
        public string Value { get; set; }

        /// <summary>
        /// Must be non-empty for the item to apply; its value is not otherwise read.
        /// </summary>
        [CsvColumn(Name = "ReplacementType")]
        public string ReplacementType { get; set; }
    }
}
