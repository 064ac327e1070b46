// Stand-in for the SBR Core gateway and its client (SBRLibrary.RequesterHelper): it answers the
// activity statement instance files it is handed as the gateway does, every answer computed from
// the request: the list of a client's statements for the period, the prefill of one statement,
// and the lodgment of a statement. A client ABN that fails the ABN check digits is not known.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;

namespace SBRLibrary
{
    public class RequesterHelper
    {
        public static readonly XNamespace Xbrli = "http://www.xbrl.org/2003/instance";
        public static readonly XNamespace Pyin = "http://sbr.gov.au/icls/py/pyin/pyin.02.00.data";
        public static readonly XNamespace Pyde = "http://sbr.gov.au/icls/py/pyde/pyde.02.00.data";
        public static readonly XNamespace ListResponse = "http://sbr.gov.au/rprt/ato/as/as.0001.list.response.02.00.report";
        public const string NotAuthorisedCode = "CMN.ATO.GEN.200000";

        public RequesterHelper(bool askForAuskeyPasswordIfNotCorrect, IWin32Window ownerWindow)
        {
        }

        /// <summary>
        /// Sends the request files of one form as requestType ("List", "Prefill", "Prelodge",
        /// "Lodge") and returns the gateway's answer. Throws ABNMismatchException when no
        /// credential of the AUSkey file has abn, and ConnectionException when the AUSkey file
        /// can't be read.
        /// </summary>
        public ResponseModel SendRequest(string ausKeyFile, string abn, string password, List<RequestFileHelper> requestFiles,
            string formType, string requestType, bool isTestGateway)
        {
            XDocument keyStore;
            try
            {
                keyStore = XDocument.Load(ausKeyFile);
            }
            catch (Exception ex)
            {
                throw new ConnectionException("The AUSkey file " + ausKeyFile + " can't be read.", ex);
            }
            if (!keyStore.Root.Elements("credential").Any(c => Digits((string)c.Attribute("abn")) == Digits(abn)))
            {
                throw new ABNMismatchException("No credential of " + ausKeyFile + " has ABN " + abn + ".");
            }

            var instance = XDocument.Load(requestFiles.First().instanceFilePath).Root;
            var context = instance.Elements(Xbrli + "context").First();
            var clientAbn = Digits(context.Descendants(Xbrli + "identifier").First().Value);
            var start = DateTime.Parse(context.Descendants(Xbrli + "startDate").First().Value);
            var end = DateTime.Parse(context.Descendants(Xbrli + "endDate").First().Value);

            if (!IsValidAbn(clientAbn))
            {
                return Answer("Error", null, Message(NotAuthorisedCode, "Error", "The client " + clientAbn + " is not known."));
            }

            switch (requestType)
            {
                case "List":
                    // BA and IA are both the form AS: the request's report type code (the ELS form
                    // code) tells business from instalment activity statements.
                    return Answer("Information", ListStatements(clientAbn, (string)instance.Element(Pyde + "Report.Type.Code"), start, end));
                case "Prefill":
                    return Answer("Information", PrefillStatement(instance, context, clientAbn, start, end));
                default:
                    return Lodge(instance, clientAbn, requestType);
            }
        }

        /// <summary>
        /// One statement a quarter that the period overlaps and that has ended; the latest is
        /// the draft (DSP) to prefill, earlier ones are lodged (RCVD). reportType is BA or IA.
        /// </summary>
        private static XElement ListStatements(string clientAbn, string reportType, DateTime start, DateTime end)
        {
            var list = new XElement("StatementList", new XAttribute(XNamespace.Xmlns + "xbrli", Xbrli),
                new XAttribute(XNamespace.Xmlns + "pyin", Pyin), new XAttribute(XNamespace.Xmlns + "aslist", ListResponse));
            var quarters = new List<DateTime>();
            for (var quarter = new DateTime(start.Year, (start.Month - 1) / 3 * 3 + 1, 1); quarter <= end && quarter.AddMonths(3) <= DateTime.Today; quarter = quarter.AddMonths(3))
            {
                quarters.Add(quarter);
            }
            for (int i = 0; i < quarters.Count; i++)
            {
                var quarterEnd = quarters[i].AddMonths(3).AddDays(-1);
                var contextId = "CTX" + (i + 1);
                list.Add(Context(contextId, clientAbn, quarters[i], quarterEnd));
                list.Add(new XElement(ListResponse + "Statement",
                    new XElement(Pyin + "BusinessDocument.GovernmentGeneratedIdentifier.Text", new XAttribute("contextRef", contextId), StatementIdentifier(clientAbn, quarterEnd)),
                    new XElement(Pyin + "Report.Name.Text", reportType == "IA" ? "Instalment Activity Statement" : "Business Activity Statement"),
                    new XElement(Pyin + "Report.TypeVariation.Code", reportType == "IA" ? "R" : "A"),
                    new XElement(Pyin + "PaymentRecord.Due.Date", DueDate(quarterEnd)),
                    new XElement(Pyin + "Report.Statement.Revision.Indicator", "false"),
                    new XElement(Pyin + "Report.ProcessStatus.Code", i == quarters.Count - 1 ? "DSP" : "RCVD"),
                    new XElement(Pyin + "Lodgment.Due.Date", DueDate(quarterEnd))));
            }
            return list;
        }

        /// <summary>
        /// The statement's prefill: its identifier and period, with the PAYG instalment the
        /// client's ABN and the quarter give.
        /// </summary>
        private static XElement PrefillStatement(XElement request, XElement context, string clientAbn, DateTime start, DateTime end)
        {
            var identifier = request.Descendants(Pyin + "BusinessDocument.GovernmentGeneratedIdentifier.Text").FirstOrDefault()?.Value
                ?? StatementIdentifier(clientAbn, end);
            var contextId = (string)context.Attribute("id");
            var instalment = clientAbn.Sum(c => c - '0') * 100 + end.Month * 25;
            return new XElement(Xbrli + "xbrl", new XAttribute(XNamespace.Xmlns + "xbrli", Xbrli),
                new XAttribute(XNamespace.Xmlns + "pyin", Pyin), new XAttribute(XNamespace.Xmlns + "pyde", Pyde),
                new XAttribute(XNamespace.Xmlns + "iso4217", "http://www.xbrl.org/2003/iso4217"),
                Context(contextId, clientAbn, start, end),
                new XElement(Xbrli + "unit", new XAttribute("id", "u1"), new XElement(Xbrli + "measure", "iso4217:AUD")),
                new XElement(Pyin + "BusinessDocument.GovernmentGeneratedIdentifier.Text", new XAttribute("contextRef", contextId), identifier),
                new XElement(Pyde + "IncomeTax.PayAsYouGoInstalment.Amount", new XAttribute("contextRef", contextId),
                    new XAttribute("unitRef", "u1"), new XAttribute("decimals", "0"), instalment),
                new XElement(Pyde + "IncomeTax.PayAsYouGoInstalment.Rate", new XAttribute("contextRef", contextId),
                    new XAttribute("unitRef", "u1"), new XAttribute("decimals", "1"), (clientAbn[10] - '0') + 1 + ".5"));
        }

        /// <summary>
        /// A statement is accepted when it names its statement; the receipt comes from the
        /// statement identifier and the client's ABN.
        /// </summary>
        private static ResponseModel Lodge(XElement request, string clientAbn, string requestType)
        {
            var identifier = request.Descendants(Pyin + "BusinessDocument.GovernmentGeneratedIdentifier.Text").FirstOrDefault()?.Value;
            if (string.IsNullOrEmpty(identifier))
            {
                return Answer("Error", null, Message("CMN.ATO.AS.000001", "Error", "The statement identifier (BusinessDocument.GovernmentGeneratedIdentifier.Text) is missing."));
            }
            var answer = Answer("Information", null, Message("CMN.ATO.GEN.OK", "Information", requestType + " of statement " + identifier + " accepted."));
            if (requestType == "Lodge")
            {
                answer.ReceiptIdentifier = (Math.Abs((identifier + clientAbn).Aggregate(17L, (h, c) => h * 31 + c) % 900000000L) + 100000000L).ToString();
            }
            return answer;
        }

        private static ResponseModel Answer(string severity, XElement document, ResponseModel.MessageItem message = null)
        {
            var answer = new ResponseModel
            {
                MaximumSeverityCode = severity,
                Message = message?.MessageEventItemShortDescription ?? string.Empty,
                ResponseDate = DateTime.Now,
                UserMessageId = Guid.NewGuid().ToString(),
                Documents = new List<ResponseModel.ResponseDocument>()
            };
            if (message != null)
            {
                answer.MessageList.Add(message);
            }
            if (document != null)
            {
                answer.Documents.Add(new ResponseModel.ResponseDocument { Document = document });
            }
            return answer;
        }

        private static ResponseModel.MessageItem Message(string code, string severity, string text)
        {
            return new ResponseModel.MessageItem
            {
                MessageEventItemErrorCode = code,
                MessageEventItemSeverityCode = severity,
                MessageEventItemShortDescription = text,
                MessageEventItemDetailedDescription = text,
                Parameters = new List<ResponseModel.Parameter>()
            };
        }

        private static XElement Context(string id, string abn, DateTime start, DateTime end)
        {
            return new XElement(Xbrli + "context", new XAttribute("id", id),
                new XElement(Xbrli + "entity", new XElement(Xbrli + "identifier", new XAttribute("scheme", "http://www.ato.gov.au/abn"), abn)),
                new XElement(Xbrli + "period", new XElement(Xbrli + "startDate", start.ToString("yyyy-MM-dd")),
                    new XElement(Xbrli + "endDate", end.ToString("yyyy-MM-dd"))));
        }

        private static string StatementIdentifier(string clientAbn, DateTime quarterEnd)
        {
            return "4" + clientAbn.Substring(5) + quarterEnd.ToString("yyyyMM");
        }

        private static string DueDate(DateTime quarterEnd)
        {
            return quarterEnd.AddDays(28).ToString("yyyy-MM-dd");
        }

        private static string Digits(string abn)
        {
            return new string((abn ?? string.Empty).Where(char.IsDigit).ToArray());
        }

        /// <summary>
        /// The ABN check digits: take 1 from the first digit, weight the digits 10, 1, 3, 5 ... 19,
        /// and the sum is a multiple of 89.
        /// </summary>
        public static bool IsValidAbn(string abn)
        {
            if (abn.Length != 11)
            {
                return false;
            }
            var weights = new[] { 10, 1, 3, 5, 7, 9, 11, 13, 15, 17, 19 };
            var sum = 0;
            for (int i = 0; i < 11; i++)
            {
                sum += ((abn[i] - '0') - (i == 0 ? 1 : 0)) * weights[i];
            }
            return sum % 89 == 0;
        }
    }
}
