/*
 * Builds the plain-text lodgement response report for a RequestFile. The report has a header with
 * status, code, client, form and year, or a failure block when the request carries an exception.
 * After it come one numbered entry per response message, sorted by severity, and a closing
 * identifier with the transaction time. The externalCall flag selects the layout: true wraps
 * message text at 300 characters and adds padded blank lines and a watermark block, while false
 * (used by ShowResponse) adds a blank line only after a non-blank line. Prior-year returns, as
 * decided by isPriorYear, get no status fields and no per-message detail.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using SBRLibrary;
using SBRMapping;
using SBRComparator;
using static SBRLibrary.ResponseModel;

namespace SBRLodge_Service
{
    public static class ResponseReportBuilder
    {
        /// <summary>
        /// Appends a full stop only when the last character is a letter, so "Invalid ABN" becomes
        /// "Invalid ABN." while "Done." or "Code 5" are returned unchanged; null and empty strings
        /// come back as they are.
        /// </summary>
        public static string AddFullStop(string text)
        {
            if (!string.IsNullOrEmpty(text) && Char.IsLetter(text.LastOrDefault()))
                text += ".";

            return text;
        }

        /// <summary>
        /// Wraps at word boundaries by keying each word on its running length (word plus one space)
        /// divided by lineLength; for lineLength 10, "aaaa bbbb cccc" gives totals 5, 10, 15 and
        /// keys 0, 1, 1, so the lines are "aaaa" and "bbbb cccc". Every line, the last included,
        /// ends with a newline, and empty text returns an empty string.
        /// </summary>
        public static string SpliceText(string text, int lineLength)
        {
            var charCount = 0;
            var sb = new StringBuilder();
            var lines = text.Split(new[] {" "}, StringSplitOptions.RemoveEmptyEntries)
                .GroupBy(w => (charCount += w.Length + 1) / lineLength)
                .Select(g => string.Join(" ", g))
                .ToArray();

            foreach (var s in lines)
            {
                sb.AppendLine(s);
            }

            return sb.ToString();
        }

        /// <summary>
        /// BA and IA forms are never prior-year; EP, ET, MS and EF count as prior-year up to 2016,
        /// every other form up to 2015. A null returnYear makes the lifted comparison false, so the
        /// return is treated as current.
        /// </summary>
        public static bool isPriorYear(string formType,int? returnYear)
        {
            if (formType == "BA" || formType == "IA")
            {
                return false;
            }
            if ((formType == "EP" || formType == "ET" || formType == "MS" || formType == "EF"))
            {
                return returnYear <= 2016;
            }
            return returnYear <= 2015;
        }

        public static StringBuilder BuildResponseReport(RequestFile reqFile, bool externalCall = true)
        {
            StringBuilder report;
            
            // When both Response and Exception are missing, the header holds only the
            // missing-response error and the rest of this method adds just the trailing blank
            // line.
            BuildReportHeader(reqFile, externalCall, out report);

            var i = 0;
            if (reqFile.Response != null && reqFile.Response.MessageList != null && reqFile.Response.MessageList.Count > 0)
            {
                var messageComparator = new MessageEventItemSeverityComparator(StringComparer.CurrentCulture);

                foreach (var item in reqFile.Response.MessageList.OrderBy(y => y, messageComparator))
                {
                    // The counter advances for every message, so numbering follows the sorted
                    // order even when a message without a severity code gets no numbered heading.
                    i++;
                    if (!string.IsNullOrEmpty(item.MessageEventItemSeverityCode))
                    {
                        report.AppendLine($"{i}. {item.MessageEventItemSeverityCode} - {item.MessageEventItemErrorCode}");
                    }

                    var msg = AddFullStop(item.MessageEventItemShortDescription);
                    if (externalCall)
                        msg = ResponseReportBuilder.SpliceText(msg ?? "", 300);
                    report.AppendLine(msg);

                    if (String.IsNullOrEmpty(msg))
                    {
                        // if BIZ rule doesn't have a short description,
                        // it shows a detail message wich doesn't have any ssence(!)
                        // e.g. BIZRULE-5412345
                        msg = AddFullStop(item.MessageEventItemDetailedDescription);
                        if (!string.IsNullOrEmpty(msg))
                        {
                            report.AppendLine(msg);
                        }
                    }
                    // The mapper is created for every message, but its "Error" template for the
                    // financial year is parsed only for current-year returns.
                    var mapper = new MappingHelper();
                    mapper.MappingHelperService.sTemplateYear = reqFile.FinancialYear.ToString();
                    if (!isPriorYear(reqFile.FormType, reqFile.Year))
                    {
                        var messages = XElement.Parse(mapper.MappingHelperService.GetMappingTemplateFromResourceFile($"Error"));

                        if (!string.IsNullOrEmpty(item.Locations))
                        {
                            // Keeps the text after the last colon, turns dots into spaces and
                            // drops trailing semicolons, so "a:b:Form.Field.Name;" prints " - Form
                            // Field Name"; with no colon the whole string is used.
                            report.AppendLine($" - {item.Locations.Substring(item.Locations.LastIndexOf(":", StringComparison.Ordinal) + 1).Replace(".", " ").TrimEnd(';')}");
                        }

                        var text = GetDetailedDescription(item, messages, externalCall);
                        text = AddFullStop(text);
                        report.AppendLine(text);
                        AddEmtyLine(report, externalCall);
                    }
                }
            }

            AddEmtyLine(report, externalCall);
            // With no UserMessageId the line starts directly with " Transacted at"; the time uses
            // a 12-hour clock with AM/PM, and no line is written when ResponseDate is null.
            var atoIdentifier = String.IsNullOrEmpty(reqFile.Response?.UserMessageId) ? "" : "ATO IDENTIFIER : " + reqFile.Response?.UserMessageId;
            if (reqFile.Response?.ResponseDate != null)
                report.AppendLine(atoIdentifier + " Transacted at " + reqFile.Response?.ResponseDate.Value.ToString("dd/MM/yyyy hh:mm tt"));
            return report;
        }

        /// <summary>
        /// An Exception, with or without a Response, hands the header over to BuildExceptionReport
        /// before any response content is written.
        /// </summary>
        private static void BuildReportHeader(RequestFile reqFile, bool externalCall, out StringBuilder report)
        {
            report = new StringBuilder();

            if (reqFile?.Response == null)
            {
                if (reqFile?.Exception == null)
                {
                    report.AppendLine("ERROR: Missing Response");
                    return;
                }
            }

            var formName = FormNames.getNameByType(reqFile.FormType, reqFile.RequestType);
            var year = reqFile.Year;
            var lodge_id = "";

            // The lodge code is the file name up to its first dot, so "ABC123.v2.xml" gives
            // "ABC123"; a name without a dot leaves it empty.
            int endChar = reqFile.FileName.IndexOf(".", StringComparison.Ordinal);
            if (endChar > -1)
            {
                // Get from filename
                lodge_id = reqFile.FileName.Substring(0, endChar);
            }

            if (reqFile.Exception != null)
            {
                BuildExceptionReport(report, reqFile, externalCall);
                return;
            }

            // elsErrors may exist if using the official gateway (not the Simulator)(AUSKey) or may have
            // something like "Please lodge via AUSKEY".
            if (!string.IsNullOrEmpty(reqFile.Response?.ElsErrors))
            {
                report.AppendLine(reqFile.Response.ElsErrors);
                AddEmtyLine(report, externalCall);
            }

            if (!string.IsNullOrEmpty(reqFile.Response?.ExceptionMessage))
            {
                report.Append(reqFile.Response.ExceptionMessage);
            }

            string maximumSeverityCode = reqFile.Response?.MaximumSeverityCode;
            string status;

            // "Check response" forces REJECTED whatever the severity; otherwise only Information,
            // Warning and Accepted count as accepted, and any other or null severity is rejected.
            if (reqFile.Status == "Check response")
            {
                status = "REJECTED";
            }
            else if (maximumSeverityCode == "Information" || maximumSeverityCode == "Warning" || maximumSeverityCode == "Accepted")
            {
                status = "ACCEPTED";
            }
            else
            {
                status = "REJECTED";
            }
            if (!isPriorYear(reqFile.FormType,reqFile.Year))
            {
            report.AppendLine("STATUS: " + status);
            report.AppendLine("CODE: " + lodge_id);
            AddClientName(report, reqFile);
            report.AppendLine("FORM: " + formName);
            report.AppendLine("YEAR: " + year);
            }
            AddEmtyLine(report, externalCall);

            if (externalCall)
            {
                PutWaterMark(reqFile, report, maximumSeverityCode);
            }
        }

        /// <summary>
        /// For external calls this appends a line holding one space plus an empty line. Otherwise
        /// it splits on Environment.NewLine and, since text ending in a newline leaves an empty
        /// last element, checks the element before it: "STATUS: X\r\n" gets a blank line, while
        /// "X\r\n\r\n" is left as is, so blank lines never double.
        /// </summary>
        private static void AddEmtyLine(StringBuilder sb, bool externalCall)
        {
            // add an empty line (to the end of file) if
            // 1. externalCall, or (condition for displaying a WaterMark)
            string empty = " \r\n";

            if (!externalCall)
            {
                // not external call
                empty = "";
            }
            var lines = sb.ToString().Split(new[] {Environment.NewLine}, StringSplitOptions.None);

            if ((!externalCall) && lines.Length > 1 && lines[lines.Length - 2].Trim().Length > 0)
            {
                // if not externalCall, add an extra blank line if the last line is not empty
                sb.AppendLine(empty);
            }

            if (externalCall)
            {
                // always append \r\n for watermark
                sb.AppendLine(empty);
            }
        }

        /// <summary>
        /// Repeats the code, client, form and year fields under STATUS: FAILURE, then the stored
        /// error and, only when it differs ignoring case, the exception message too.
        /// </summary>
        private static void BuildExceptionReport(StringBuilder report, RequestFile reqFile, bool externalCall)
        {
            var formName = FormNames.getNameByType(reqFile.FormType, reqFile.RequestType);
            var year = reqFile.Year;
            var dotIndex = reqFile.FileName.IndexOf(".", StringComparison.Ordinal);
            var lodgeCode = dotIndex > -1 ? reqFile.FileName.Substring(0, dotIndex) : "";

            report.AppendLine("Oops... Something went wrong!");
            AddEmtyLine(report, externalCall);

            report.AppendLine("STATUS: FAILURE");
            report.AppendLine("CODE: " + lodgeCode);
            AddClientName(report, reqFile);
            report.AppendLine("FORM: " + formName);
            report.AppendLine("YEAR: " + year);

            AddEmtyLine(report, externalCall);

            report.AppendLine(AddFullStop(reqFile.Error));
            AddEmtyLine(report, externalCall);
            if (!reqFile.Error.ToUpperInvariant().Equals(reqFile.Exception.Message.ToUpperInvariant()))
            {
                report.AppendLine(AddFullStop(reqFile.Exception.Message));
            }
        }

        private static void AddClientName(StringBuilder report, RequestFile reqFile)
        {
            // if the business name is empty use the firstname and lastname
            var name = reqFile.BusinessName == "" ? reqFile.FirstName + " " + reqFile.LastName : reqFile.BusinessName;
            report.AppendLine("CLIENT NAME: " + name);
        }

        /// <summary>
        /// The watermark goes under RETURNS ACCEPTED for Information, Warning or Accepted
        /// severities and under RETURNS REJECTED otherwise, judged by severity alone, not
        /// reqFile.Status. File "ABC123.xml", year 2020, form IT gives
        /// "ABC123.xml////2020//IT//_IDENTITY_".
        /// </summary>
        private static void PutWaterMark(RequestFile reqFile, StringBuilder sb,string maximumSeverityCode)
        {
            // <filename>////<Year as YYYY>//<FormType>//_IDENTITY_
            var waterMark = reqFile.FileName + "////" + reqFile.Year + "//" + reqFile.FormType + "//" + "_IDENTITY_";
            sb.AppendLine("RETURNS ACCEPTED");
            if (maximumSeverityCode == "Information" || maximumSeverityCode == "Warning" || maximumSeverityCode == "Accepted")
            {
                sb.AppendLine(waterMark);
                sb.AppendLine("RETURNS REJECTED");
            }
            else
            {
                sb.AppendLine("RETURNS REJECTED");
                sb.AppendLine(waterMark);
            }

        }

        /// <summary>
        /// Return the detailed description.
        /// </summary>
        /// <param name="xMssages">XElement containing messages.</param>
        /// <param name="externalCall">Whether the call is external.</param>
        private static string GetDetailedDescription(MessageItem item, XElement xMssages, bool externalCall)
        {
            string detailedMessageText = string.Empty;

            if (string.IsNullOrEmpty(item.MessageEventItemDetailedDescription))
            {
                // null detailed description
                // Find detailed description from the messages based on this item ErrorCode.
                XElement element = xMssages.Elements("MessageEventItem").FirstOrDefault(a => a.Element("ErrorCode")?.Value == item.MessageEventItemErrorCode);
                if (element != null)
                {
                    // If Parameters is non-null but empty, or none of its identifiers match a
                    // template Parameter, the result stays empty instead of falling back to the
                    // raw template text.
                    if (item.Parameters != null)
                    {
                        // process parameters
                        foreach (Parameter param in item.Parameters)
                        {
                            XElement eParam = xMssages.Elements("Parameter").FirstOrDefault(a => a.Element("Identifier")?.Value == param.Identifier);
                            var eMatch = element.Element("DetailedDescription");
                            
                            if (eParam != null && eMatch != null)
                            {
                                XElement eOldParam = eParam.Element("Identifier");
                                if (eOldParam != null)
                                {
                                    XElement eNewParam = eParam.Element("Text");
                                    if (eNewParam != null)
                                    {
                                        // The first replacement starts from the template text and
                                        // each later one from the text so far, so every matching
                                        // parameter is substituted.
                                        detailedMessageText = (string.IsNullOrEmpty(detailedMessageText) ? eMatch.Value : detailedMessageText).Replace(eOldParam.Value, eNewParam.Value);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // no parameters
                        var detailedDescriptionElement = element.Element("DetailedDescription");
                        if (detailedDescriptionElement != null)
                        {
                            detailedMessageText = detailedDescriptionElement.Value;
                        }
                    }
                }
            }
            else
            {
                // Only these exact lowercase tags are removed, and the single CRLF pass shortens
                // three line breaks in a row to two, not one.
                var cleanedText = item.MessageEventItemDetailedDescription.Replace("<html>", "");
                cleanedText = cleanedText.Replace("</html>", "");
                cleanedText = cleanedText.Replace("<body>", "");
                cleanedText = cleanedText.Replace("</body>", "");
                cleanedText = cleanedText.Replace("<p>", "");
                cleanedText = cleanedText.Replace("</p>", "");
                cleanedText = cleanedText.Replace("<ul>", "");
                cleanedText = cleanedText.Replace("</ul>", "");
                cleanedText = cleanedText.Replace("<li>", "");
                cleanedText = cleanedText.Replace("</li>", "");
                cleanedText = cleanedText.Replace("\r\n\r\n", "\r\n");
                cleanedText = cleanedText.Replace("\t", "");

                // When ShortDescription and DetailedDescription has same values, DD is hidden.
                if ((item.MessageEventItemShortDescription != null) && (item.MessageEventItemShortDescription != cleanedText))
                {
                    detailedMessageText = AddFullStop(cleanedText);
                }
            }

            if (externalCall)
                detailedMessageText = ResponseReportBuilder.SpliceText(detailedMessageText, 300);
            return detailedMessageText;
        }

        public static string AddDelimeter()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("=======================================================");
            sb.AppendLine();
            return sb.ToString();
        }

        /// <summary>
        /// Internal layout: no wrapping, no watermark, and blank lines only after non-blank ones.
        /// </summary>
        public static string ShowResponse(RequestFile reqFile)
        {
            bool externalCall = false;
            return BuildResponseReport(reqFile, externalCall).ToString();
        }
    }
}
