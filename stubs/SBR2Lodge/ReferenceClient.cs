// Stand-in for the SBR2 gateway (SBR2Lodge.ReferenceClient, the AS4 client it drives and the tax office's SBR2 services behind it): only the members this project calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;

namespace SBR2Lodge
{
    /// <summary>
    /// Sends the request that Sbr2LodgementHelper wrote to BaseDirectory\Request\RequestFolder:
    ///   request.props                        ActionName, ServiceName, ProductID, BMS\ Vendor, ...
    ///   Attachments\AttachmentProps\N.props  part N: ContentID, ContentType, PartID, DocumentName,
    ///                                        DocumentType (Base, SCHEDULE), ...
    ///   Attachments\N.dat                    part N, an XML document
    /// or, for GRPT, CHTWTHHLD, Collect and the ELS batch, bulk data:
    ///   Attachments\Attachment.props         one for all parts (GRPT, CHTWTHHLD, ELS_PRIOR_YEAR)
    ///   Attachments\BBRPData\N.dat           part N; RecordDelimiter\N.props: DocumentID, ...
    ///   Attachments\BBRPData\*.zip           the ELS batch
    /// The answer is computed from the request and written to DataDir\Response\RequestFolder; its
    /// files come back in the shapes ClaimRequest parses:
    ///   no documents                 EventLog.xml (the message's own event, no items), Event.xml
    ///   documents, synchronous       Response.xml: the Event, then the documents (several roots)
    ///   documents, asynchronous      EventLog.xml, Event.xml, Document1.xml, Document2.xml ...
    /// A batch answer with its zip is Event.xml and the zip (ClaimRequest's zip branch).
    /// </summary>
    public class ReferenceClient
    {
        private static readonly XNamespace Evt = "http://sbr.gov.au/comn/event.02.data";
        private static readonly XNamespace Xbrli = "http://www.xbrl.org/2003/instance";
        private static readonly XNamespace Link = "http://www.xbrl.org/2003/linkbase";
        private static readonly XNamespace Xlink = "http://www.w3.org/1999/xlink";
        private static readonly XNamespace Pyin18 = "http://sbr.gov.au/icls/py/pyin/pyin.02.18.data";
        private static readonly XNamespace Pyin22 = "http://sbr.gov.au/icls/py/pyin/pyin.02.22.data";
        private static readonly XNamespace Iitr = "http://www.sbr.gov.au/ato/iitr";

        public string AuskeyLocation { get; set; }
        public string CertificateAlias { get; set; }
        public string AusKeyPassPhrase { get; set; }
        public string SecureMessagingFlag { get; set; }
        public string STSEndPoint { get; set; }
        public string As4ClientHome { get; set; }
        public string JreHome { get; set; }
        public string ConfigDir { get; set; }
        public string DataDir { get; set; }
        public string AuditDir { get; set; }
        public string ProfileName { get; set; }
        public string OverrideOwnerOrgBusinessId { get; set; }
        public string OverrideOwnerOrgBusinessIdType { get; set; }
        public string OverrideOwnerOrgRole { get; set; }
        public string BaseDirectory { get; set; }
        public string RequestFolder { get; set; }
        public string EnableAudit { get; set; }
        public string AttachmentTypeStr { get; set; }

        public ReferenceClient(string assemblyPath, bool askForAuskeyPasswordIfNotCorrect, IWin32Window ownerWindow)
        {
        }

        /// <summary>
        /// Signs in: the AUSkey file (a credential store) must hold the credential alias.
        /// </summary>
        public void Initialize()
        {
            if (string.IsNullOrEmpty(AuskeyLocation) || !File.Exists(AuskeyLocation))
            {
                throw new FileNotFoundException("AUSkey file not found: " + AuskeyLocation, AuskeyLocation);
            }
            var store = XDocument.Load(AuskeyLocation).Root;
            if (!store.Elements("credential").Any(c => (string)c.Attribute("alias") == CertificateAlias))
            {
                throw new InvalidOperationException("The AUSkey file " + AuskeyLocation + " holds no credential with alias '" + CertificateAlias + "'.");
            }
        }

        /// <summary>
        /// Sends the request in RequestFolder and returns the answer's files. A new message gets a
        /// new id; a given id is kept (the pull that follows a batch push).
        /// </summary>
        public List<string> SendRequest(ref string userMessageId)
        {
            if (string.IsNullOrEmpty(userMessageId))
            {
                userMessageId = Guid.NewGuid().ToString() + "@sbr2.gateway";
            }
            var request = ReadRequest(userMessageId);
            return WriteAnswer(AnswerTo(request));
        }

        #region The services

        /// <summary>
        /// The answer to one request, by service and action (the last part of ActionName).
        /// </summary>
        private static Answer AnswerTo(Request request)
        {
            if (string.IsNullOrEmpty(request.TaxAgentNumber))
            {
                return Error(request, "CMN.SBR2.0001", "The tax agent number is missing.",
                    "The message to {Service} names no tax agent number (TAN); the message must name the tax agent it is sent for.");
            }
            if (request.Parts.Count == 0)
            {
                return Error(request, "CMN.SBR2.0002", "The message holds no business document.",
                    "The message to {Service} holds no business document.");
            }
            switch (request.Service + " " + request.Action)
            {
                case "odrpt LIST":
                    return OdrptList(request);
                case "mat SUBMIT":
                    return MatSubmit(request);
                case "mrpts SUBMIT":
                    return MrptsAdd(request);
                case "dd SUBMIT":
                    return DdAdd(request);
                case "iitr GET":
                    return IitrPrefill(request);
                case "grpt GET":
                    return GrptGet(request);
                case "iitr VALIDATE":
                case "iitr SUBMIT":
                    return IitrLodge(request);
                case "ELStagFormat LODGE":
                    return ElsLodge(request);
                default:
                    return Error(request, "CMN.SBR2.0003", "The service action is not offered.",
                        "The gateway offers no action {Action} of service {Service}.");
            }
        }

        /// <summary>
        /// On-demand report list: the report that the request asks for, its identifier made of
        /// the tax agent number and a digest of the request's values.
        /// </summary>
        private static Answer OdrptList(Request request)
        {
            var identifier = request.TaxAgentNumber + Digits(6, request.Values().Prepend(request.Service).ToArray());
            var answer = new Answer();
            answer.Documents.Add(Instance(request, new XElement(Pyin18 + "BusinessDocument.GovernmentGenerated.Identifier", identifier)));
            answer.EventItems.Add(Item("Information", "CMN.SBR2.0100", "The report list holds one report.",
                "Report {ReportIdentifier} is listed for tax agent {TaxAgentNumber}.",
                "ReportIdentifier", identifier, "TaxAgentNumber", request.TaxAgentNumber));
            return answer;
        }

        /// <summary>
        /// Tax agent trust account submit: a receipt for this message.
        /// </summary>
        private static Answer MatSubmit(Request request)
        {
            return Receipt(request, "The trust account details were received.");
        }

        /// <summary>
        /// MRPTS add: the added details as the answer document, with a receipt for this message.
        /// </summary>
        private static Answer MrptsAdd(Request request)
        {
            return Receipt(request, "The report subscription was added.");
        }

        /// <summary>
        /// Direct debit add: the payment reference the agency gives the arrangement, in the plain
        /// XML of the direct debit forms.
        /// </summary>
        private static Answer DdAdd(Request request)
        {
            var reference = Digits(13, request.Values().Prepend(request.TaxAgentNumber).Prepend(request.MessageId).ToArray());
            var answer = new Answer();
            answer.Documents.Add(new XElement(Iitr + "DirectDebitResponse",
                new XAttribute(XNamespace.Xmlns + "iitr", Iitr.NamespaceName),
                new XElement(Iitr + "Identifiers.TaxAgentNumber.Identifier", request.TaxAgentNumber),
                new XElement(Iitr + "PaymentRecord.AgencyGeneratedReference.Number", reference)));
            answer.EventItems.Add(Item("Information", "CMN.SBR2.0100", "The direct debit arrangement was added.",
                "The direct debit arrangement was added with payment reference {Reference}.", "Reference", reference));
            return answer;
        }

        /// <summary>
        /// Get report: the tax agent's lodgment program report (type code LPR) for the request's
        /// period, asked for by type code or by identifier (the tax agent number and six digits,
        /// as the report list gives them; any other identifier is not found). The answer is bulk:
        /// a BASE marker naming the document (GRPT), a PARENT marker with the report's identifier,
        /// the report's header, then per client a CHILD marker and the client's detail. The
        /// clients, their returns, due dates and statuses are derived from the identifier and the
        /// period.
        /// </summary>
        private static Answer GrptGet(Request request)
        {
            XNamespace pyde = "http://sbr.gov.au/icls/py/pyde/pyde.02.00.data";
            XNamespace pyid = "http://sbr.gov.au/icls/py/pyid/pyid.02.00.data";
            var tan = request.TaxAgentNumber;
            var typeCode = (string)request.Main.Elements().FirstOrDefault(e => e.Name.LocalName == "Report.Type.Code") ?? string.Empty;
            var identifier = (string)request.Main.Elements().FirstOrDefault(e => e.Name.LocalName == "BusinessDocument.GovernmentGenerated.Identifier") ?? string.Empty;
            var period = request.Main.Element(Xbrli + "context").Element(Xbrli + "period");
            var start = (string)period.Element(Xbrli + "startDate");
            var end = (string)period.Element(Xbrli + "endDate");
            var answer = new Answer();
            if (identifier == string.Empty)
            {
                if (typeCode != "LPR")
                {
                    answer.EventItems.Add(Item("Error", "CMN.ATO.GRPT.000001", "Report type '" + typeCode + "' is not offered.",
                        "The report type {ReportTypeCode} is not offered; the gateway gives the lodgment program report (LPR).", "ReportTypeCode", typeCode));
                    return answer;
                }
                identifier = tan + Digits(6, request.Service, typeCode, start, end, tan);
            }
            else if (identifier.Length != tan.Length + 6 || !identifier.StartsWith(tan) || !identifier.Substring(tan.Length).All(char.IsDigit))
            {
                answer.EventItems.Add(Item("Error", "CMN.ATO.GRPT.000002", "Report " + identifier + " was not found.",
                    "No report {ReportIdentifier} is held for tax agent {TaxAgentNumber}.", "ReportIdentifier", identifier, "TaxAgentNumber", tan));
                return answer;
            }

            var clients = 1 + int.Parse(Digits(1, identifier, start, end)) % 3;
            var agent = GrptContext("INT", "http://www.ato.gov.au/TAN", tan, start, end);
            answer.Documents.Add(GrptMarker("BASE", request.MessageId, "GRPT", string.Empty));
            answer.Documents.Add(GrptMarker("PARENT", identifier, "LPR", request.MessageId));
            answer.Documents.Add(GrptDocument("header", new[] { agent },
                new XElement(pyid + "Identifiers.TaxAgentNumber.Identifier", new XAttribute("contextRef", "INT"), tan),
                new XElement(pyde + "Report.Type.Code", new XAttribute("contextRef", "INT"), "LPR"),
                new XElement(Pyin18 + "BusinessDocument.GovernmentGenerated.Identifier", new XAttribute("contextRef", "INT"), identifier),
                new XElement(pyde + "Period.Start.Date", new XAttribute("contextRef", "INT"), start),
                new XElement(pyde + "Period.End.Date", new XAttribute("contextRef", "INT"), end),
                new XElement(pyde + "Report.Client.Count", new XAttribute("contextRef", "INT"), clients)));

            // returns are due on the last day of the fourth month after the period
            var due = DateTime.Parse(end).AddDays(1).AddMonths(4).AddDays(-1).ToString("yyyy-MM-dd");
            string[][] names = { new[] { "Nguyen Family Trust", "TRT" }, new[] { "Harbour Cafe Pty Ltd", "CTR" },
                new[] { "J & M Smith Partnership", "PTR" }, new[] { "Robert Kelly", "ITR" } };
            for (int i = 1; i <= clients; i++)
            {
                var digits = Digits(11, identifier, start, end, i.ToString());
                var client = names[(digits[0] - '0') % names.Length];
                answer.Documents.Add(GrptMarker("CHILD", identifier + "." + i, "LPR", identifier));
                answer.Documents.Add(GrptDocument("detail", new[] { agent, GrptContext("RP", "http://www.ato.gov.au/tfn", digits.Substring(2), start, end) },
                    new XElement(pyid + "Identifiers.TaxAgentNumber.Identifier", new XAttribute("contextRef", "INT"), tan),
                    new XElement(pyid + "Identifiers.TaxFileNumber.Identifier", new XAttribute("contextRef", "RP"), digits.Substring(2)),
                    new XElement(pyde + "OrganisationNameDetails.OrganisationalName.Text", new XAttribute("contextRef", "RP"), client[0]),
                    new XElement(pyde + "Lodgment.Type.Code", new XAttribute("contextRef", "RP"), client[1]),
                    new XElement(pyde + "Lodgment.Due.Date", new XAttribute("contextRef", "RP"), due),
                    new XElement(pyde + "Lodgment.Status.Code", new XAttribute("contextRef", "RP"), (digits[1] - '0') % 2 == 0 ? "Lodged" : "Outstanding")));
            }
            answer.EventItems.Add(Item("Information", "CMN.SBR2.0100", "The report was found.",
                "Report {ReportIdentifier} lists {Count} client(s).", "ReportIdentifier", identifier, "Count", clients.ToString()));
            return answer;
        }

        // A bulk answer's record delimiter, as the request's RecordDelimiter props: its document's
        // id, type (BASE, PARENT, CHILD), name and the id of the document it belongs to.
        private static XElement GrptMarker(string type, string id, string name, string relatedId)
        {
            return new XElement("RecordDelimiter", new XAttribute("DocumentID", id), new XAttribute("DocumentType", type),
                new XAttribute("DocumentName", name), new XAttribute("RelatedDocumentID", relatedId));
        }

        private static XElement GrptContext(string id, string scheme, string entity, string start, string end)
        {
            return new XElement(Xbrli + "context", new XAttribute("id", id),
                new XElement(Xbrli + "entity", new XElement(Xbrli + "identifier", new XAttribute("scheme", scheme), entity)),
                new XElement(Xbrli + "period", new XElement(Xbrli + "startDate", start), new XElement(Xbrli + "endDate", end)));
        }

        // A part of the lodgment program report: schema lpr.0001.header or lpr.0001.detail.
        private static XElement GrptDocument(string part, XElement[] contexts, params XElement[] facts)
        {
            var document = new XElement(Xbrli + "xbrl",
                new XAttribute(XNamespace.Xmlns + "xbrli", Xbrli.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "link", Link.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "xlink", Xlink.NamespaceName),
                new XElement(Link + "schemaRef", new XAttribute(Xlink + "type", "simple"),
                    new XAttribute(Xlink + "href", "http://sbr.gov.au/taxonomy/sbr_au_reports/ato/lpr/lpr.0001." + part + ".02.00.report.xsd")),
                contexts, facts);
            foreach (var ns in facts.Select(f => f.Name.Namespace).Distinct())
            {
                document.SetAttributeValue(XNamespace.Xmlns + ns.NamespaceName.Split('/').Last().Split('.')[0], ns.NamespaceName);
            }
            return document;
        }

        /// <summary>
        /// Individual return, validate (prelodge) or submit (lodge): rejected when a context of its
        /// instances names no entity (e.g. a return without the client's TFN); a submit that
        /// passes gets a receipt.
        /// </summary>
        private static Answer IitrLodge(Request request)
        {
            var answer = new Answer();
            foreach (var identifier in request.Parts.Where(p => p.Document != null)
                .SelectMany(p => p.Document.Elements(Xbrli + "context").Descendants(Xbrli + "identifier"))
                .Where(i => string.IsNullOrWhiteSpace(i.Value)))
            {
                var scheme = ((string)identifier.Attribute("scheme")).Split('/').Last().ToUpper();
                answer.EventItems.Add(Item("Error", "CMN.SBR2.0300", "The " + scheme + " is missing.",
                    "Context {Context} names no {Scheme}; the entity identifier is required.",
                    "Context", (string)identifier.Parent.Parent.Attribute("id"), "Scheme", scheme));
            }
            if (answer.EventItems.Any())
            {
                return answer;
            }
            if (request.Action == "VALIDATE")
            {
                answer.EventItems.Add(Item("Information", "CMN.SBR2.0100", "The return passed validation.",
                    "The return of {Entity} passed validation.", "Entity", request.Main.Descendants(Xbrli + "identifier").First().Value));
                return answer;
            }
            return Receipt(request, "The individual income tax return was lodged.");
        }

        /// <summary>
        /// The prior-year ELS batch: a zip of ELS returns and their TXID header. The answer is a
        /// zip named with the receipt holding one file: TRANS.receipt when every return passes,
        /// else VALID.receipt; either lists each return, a return without the client's TFN (015)
        /// rejected.
        /// </summary>
        private static Answer ElsLodge(Request request)
        {
            var files = new SortedDictionary<string, string>();
            using (var zip = ZipFile.OpenRead(request.Parts[0].DataFile))
            {
                foreach (var entry in zip.Entries)
                {
                    using (var reader = new StreamReader(entry.Open()))
                    {
                        files[entry.Name] = reader.ReadToEnd();
                    }
                }
            }
            string header;
            if (!files.TryGetValue("TXID", out header))
            {
                return Error(request, "CMN.SBR2.0400", "The ELS batch has no TXID header.",
                    "The ELS batch sent to {Service} holds no TXID header file.");
            }

            var receipt = Digits(13, files.Select(f => f.Key + f.Value).Prepend(request.MessageId).ToArray());
            var lines = new List<string> { "ELS BATCH RECEIPT " + receipt + " SUBMITTED " + ElsValue(header, "AAW") + " BY " + ElsValue(header, "AAR") };
            var rejected = false;
            foreach (var file in files.Where(f => f.Key != "TXID"))
            {
                var tfn = ElsValue(file.Value, "015");
                var line = file.Key + " FORM " + ElsValue(file.Value, "AWR") + " YEAR " + ElsValue(file.Value, "ABB") + " TFN " + tfn;
                rejected |= tfn.Length == 0;
                lines.Add(line + (tfn.Length == 0 ? " REJECTED: the tax file number (015) is missing" : " ACCEPTED"));
            }

            var answer = new Answer { ZipEntry = (rejected ? "VALID." : "TRANS.") + receipt, ZipText = string.Join(Environment.NewLine, lines) };
            answer.EventItems.Add(Item("Information", "CMN.SBR2.0100", "The ELS batch was received.",
                "The ELS batch of {Count} returns was received with receipt {Receipt}.", "Count", (files.Count - 1).ToString(), "Receipt", receipt));
            return answer;
        }

        // The value of the first ELS record with the tag ("^015123456782" gives "123456782").
        private static string ElsValue(string els, string tag)
        {
            return els.Split('^').Select(r => r.Trim()).Where(r => r.StartsWith(tag)).Select(r => r.Substring(tag.Length)).FirstOrDefault() ?? string.Empty;
        }

        private static Answer Receipt(Request request, string text)
        {
            var receipt = Digits(10, request.Values().Prepend(request.TaxAgentNumber).Prepend(request.MessageId).ToArray());
            var answer = new Answer();
            answer.Documents.Add(Instance(request, new XElement(Pyin22 + "Lodgment.Receipt.Identifier", receipt)));
            answer.EventItems.Add(Item("Information", "CMN.SBR2.0100", text, text + " Receipt {Receipt}.", "Receipt", receipt));
            return answer;
        }

        private static Answer Error(Request request, string code, string shortDescription, string detailedDescription)
        {
            var answer = new Answer();
            answer.EventItems.Add(Item("Error", code, shortDescription, detailedDescription,
                "Service", request.ServiceName, "Action", request.ActionName));
            return answer;
        }

        /// <summary>
        /// Individual return prefill: the records the tax office holds for the client (the TFN of
        /// the request's context) and the period, one instance per kind: taxpayer, payment
        /// summaries, interest, dividends, government payments. Each has the client's context RP
        /// and, for the kinds with several entries, contexts RP.PayerSeqNum_n, RP.InstitutionSqNum_n,
        /// RP.CompanySeqNum_n, RP.BenefitSeqNum_n; names, dates and amounts are derived from the TFN
        /// and the period. A TFN failing its check digits is rejected with no records.
        /// </summary>
        private static Answer IitrPrefill(Request request)
        {
            var client = request.Main.Elements(Xbrli + "context")
                .FirstOrDefault(c => ((string)c.Descendants(Xbrli + "identifier").First().Attribute("scheme")).EndsWith("/tfn"));
            var tfn = (string)client?.Descendants(Xbrli + "identifier").First() ?? string.Empty;
            int[] tfnWeights = { 1, 4, 3, 7, 5, 8, 6, 9, 10 };
            var answer = new Answer();
            if (tfn.Length != 9 || !tfn.All(char.IsDigit) || tfn.Select((c, i) => (c - '0') * tfnWeights[i]).Sum() % 11 != 0)
            {
                answer.EventItems.Add(Item("Error", "CMN.SBR2.0200", "The client's tax file number is not valid.",
                    "The tax file number '{TFN}' of the client is not a valid TFN; no prefill is given for it.", "TFN", tfn));
                return answer;
            }
            var start = (string)client.Descendants(Xbrli + "startDate").First();
            var end = (string)client.Descendants(Xbrli + "endDate").First();
            // count digits derived from the client, the period and a key
            Func<string, int, string> d = (key, count) => Digits(count, tfn, start, end, key);
            Func<string, int, int> n = (key, count) => int.Parse(d(key, count));
            Func<string, string[], string> pick = (key, names) => names[n(key, 1) % names.Length];

            var born = DateTime.Parse(start).AddYears(-20 - n("age", 2) % 50);
            answer.Documents.Add(PrefillRecord(client,
                Fact("RP", "PersonNameDetails.FamilyName.Text", pick("family", new[] { "Citizen", "Nguyen", "Smith", "Papadopoulos", "Kelly" })),
                Fact("RP", "PersonNameDetails.GivenName.Text", pick("given", new[] { "Jane", "Minh", "Robert", "Eleni", "Sean" })),
                Fact("RP", "PersonDemographicDetails.Birth.Date", new DateTime(born.Year, 1 + n("month", 2) % 12, 1 + n("day", 2) % 28).ToString("yyyy-MM-dd")),
                Fact("RP", "AddressDetails.Postcode.Text", (2000 + n("postcode", 3)).ToString())));

            var payers = new List<XElement>();
            for (int i = 1; i <= 2; i++)
            {
                var payer = "RP.PayerSeqNum_" + i;
                var gross = 30000 + n("gross" + i, 4) * 5;
                // a valid ABN: the check digits before nine derived digits
                var body = d("abn" + i, 9);
                int[] abnWeights = { 3, 5, 7, 9, 11, 13, 15, 17, 19 };
                var abn = (10 + (89 - body.Select((c, k) => (c - '0') * abnWeights[k]).Sum() % 89) % 89) + body;
                payers.Add(Fact(payer, "Identifiers.AustralianBusinessNumber.Identifier", abn));
                payers.Add(Fact(payer, "OrganisationNameDetails.OrganisationalName.Text", pick("payer" + i, new[] { "Acme Pty Ltd", "Harbour Health Services", "Southern Freight Co", "City Council" })));
                // the second payer from the middle of the period
                payers.Add(Fact(payer, "Period.Start.Date", i == 1 ? start : DateTime.Parse(start).AddMonths(6).ToString("yyyy-MM-dd")));
                payers.Add(Fact(payer, "Period.End.Date", end));
                payers.Add(Fact(payer, "Income.SalaryOrWages.Amount", gross.ToString()));
                payers.Add(Fact(payer, "IncomeTax.PayAsYouGoWithholding.TaxWithheld.Amount", (gross / 5).ToString()));
                // reportable fringe benefits from the second payer only
                payers.Add(Fact(payer, "Income.FringeBenefitsReportable.Amount", i == 1 ? "0" : (1000 + n("fringe", 3)).ToString()));
            }
            answer.Documents.Add(PrefillRecord(client, payers.ToArray()));

            var interest = 100 + n("interest", 3);
            answer.Documents.Add(PrefillRecord(client,
                Fact("RP.InstitutionSqNum_1", "OrganisationNameDetails.OrganisationalName.Text", pick("bank", new[] { "Commonwealth Bank", "Westpac", "ANZ", "NAB" })),
                Fact("RP.InstitutionSqNum_1", "FinancialInstitutionAccount.BankStateBranch.Number", "0" + d("bsb", 5)),
                Fact("RP.InstitutionSqNum_1", "FinancialInstitutionAccount.FinancialInstitutionAccount.Number", "1" + d("account", 7)),
                Fact("RP.InstitutionSqNum_1", "Income.Interest.AccountHolders.Count", (1 + n("holders", 1) % 2).ToString()),
                Fact("RP.InstitutionSqNum_1", "Income.Interest.Gross.Amount", interest + "." + d("cents", 2)),
                Fact("RP.InstitutionSqNum_1", "IncomeTax.TFNAmountsWithheldFromGrossInterest.Amount", "0")));

            var franked = 500 + n("franked", 3);
            answer.Documents.Add(PrefillRecord(client,
                Fact("RP.CompanySeqNum_1", "OrganisationNameDetails.OrganisationalName.Text", pick("company", new[] { "BHP Group Ltd", "Telstra Group Ltd", "Woolworths Group Ltd" })),
                Fact("RP.CompanySeqNum_1", "Income.DividendsUnfranked.Amount", n("unfranked", 2).ToString()),
                Fact("RP.CompanySeqNum_1", "Income.DividendsFranked.Amount", franked.ToString()),
                Fact("RP.CompanySeqNum_1", "IncomeTax.FrankingCredits.Amount", (franked * 3 / 7m).ToString("0.00"))));

            answer.Documents.Add(PrefillRecord(client,
                Fact("RP.BenefitSeqNum_1", "Income.GovernmentPayment.Description.Text", pick("allowance", new[] { "Newstart Allowance", "Youth Allowance (YA)", "Sickness Allowance" })),
                Fact("RP.BenefitSeqNum_1", "Income.GovernmentPayment.Amount", (2000 + n("allowance", 3)).ToString()),
                Fact("RP.BenefitSeqNum_2", "Income.GovernmentPayment.Description.Text", pick("pension", new[] { "Age Pension", "Disability Support Pension", "Carer Payment" })),
                Fact("RP.BenefitSeqNum_2", "Income.GovernmentPayment.Amount", (8000 + n("pension", 3)).ToString())));

            answer.EventItems.Add(Item("Information", "CMN.SBR2.0100", "The prefill records were found.",
                "{Count} prefill records of {TFN} for {Start} to {End}.", "Count", answer.Documents.Count.ToString(), "TFN", tfn, "Start", start, "End", end));
            return answer;
        }

        private static XElement Fact(string contextRef, string name, string value)
        {
            return new XElement(Iitr + name, new XAttribute("contextRef", contextRef), value);
        }

        /// <summary>
        /// One prefill record: the client's context as RP, a context of the client and period per
        /// other contextRef of the facts, and the facts.
        /// </summary>
        private static XElement PrefillRecord(XElement client, params XElement[] facts)
        {
            var contexts = new[] { "RP" }.Concat(facts.Select(f => (string)f.Attribute("contextRef"))).Distinct()
                .Select(id => new XElement(Xbrli + "context", new XAttribute("id", id), client.Elements(Xbrli + "entity"), client.Elements(Xbrli + "period")));
            return new XElement(Xbrli + "xbrl",
                new XAttribute(XNamespace.Xmlns + "xbrli", Xbrli.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "link", Link.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "xlink", Xlink.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "iitr", Iitr.NamespaceName),
                new XElement(Link + "schemaRef", new XAttribute(Xlink + "type", "simple"), new XAttribute(Xlink + "href", "iitr.prefill.response.xsd")),
                contexts, facts);
        }

        #endregion

        #region Answer documents and files

        /// <summary>
        /// An event item; parameters are pairs of identifier and text.
        /// </summary>
        private static XElement Item(string severity, string code, string shortDescription, string detailedDescription, params string[] parameters)
        {
            var item = new XElement(Evt + "EventItem",
                new XElement(Evt + "Error.Code", code),
                new XElement(Evt + "Severity.Code", severity),
                new XElement(Evt + "Short.Description", shortDescription),
                new XElement(Evt + "Detailed.Description", detailedDescription));
            if (parameters.Length > 0)
            {
                var list = new XElement(Evt + "Parameters");
                for (int i = 0; i + 1 < parameters.Length; i += 2)
                {
                    list.Add(new XElement(Evt + "Parameter",
                        new XElement(Evt + "Parameter.Identifier", parameters[i]),
                        new XElement(Evt + "Parameter.Text", parameters[i + 1])));
                }
                item.Add(list);
            }
            return item;
        }

        private static XElement Event(string severity, IEnumerable<XElement> items)
        {
            var evt = new XElement(Evt + "Event", new XElement(Evt + "MaximumSeverity.Code", severity));
            if (items.Any())
            {
                evt.Add(new XElement(Evt + "EventItems", items));
            }
            return evt;
        }

        /// <summary>
        /// An XBRL answer of the request's service: the request's context, units and facts, and
        /// the answer's own facts, all in that context.
        /// </summary>
        private static XElement Instance(Request request, params XElement[] facts)
        {
            var main = request.Main;
            var context = main.Element(Xbrli + "context") != null
                ? new XElement(main.Element(Xbrli + "context"))
                : new XElement(Xbrli + "context", new XAttribute("id", "RP"),
                    new XElement(Xbrli + "entity", new XElement(Xbrli + "identifier", new XAttribute("scheme", "http://www.ato.gov.au/TAN"), request.TaxAgentNumber)),
                    new XElement(Xbrli + "period", new XElement(Xbrli + "instant", DateTime.Today.ToString("yyyy-MM-dd"))));
            var all = main.Elements().Where(e => e.Attribute("contextRef") != null).Select(e => new XElement(e)).Concat(facts).ToList();
            foreach (var fact in all)
            {
                fact.SetAttributeValue("contextRef", (string)context.Attribute("id"));
            }

            var instance = new XElement(Xbrli + "xbrl", main.Attributes().Where(a => a.IsNamespaceDeclaration));
            instance.SetAttributeValue(XNamespace.Xmlns + "xbrli", Xbrli.NamespaceName);
            instance.SetAttributeValue(XNamespace.Xmlns + "link", Link.NamespaceName);
            instance.SetAttributeValue(XNamespace.Xmlns + "xlink", Xlink.NamespaceName);
            foreach (var ns in facts.Select(f => f.Name.Namespace).Distinct())
            {
                // pyin.02.18.data is declared as pyin, unless the request uses that prefix already.
                var prefix = XNamespace.Xmlns + ns.NamespaceName.Split('/').Last().Split('.')[0];
                if (instance.Attribute(prefix) == null)
                {
                    instance.SetAttributeValue(prefix, ns.NamespaceName);
                }
            }
            instance.Add(new XElement(Link + "schemaRef",
                    new XAttribute(Xlink + "type", "simple"),
                    new XAttribute(Xlink + "href", request.Service + ".response.xsd")),
                context,
                main.Elements(Xbrli + "unit").Select(u => new XElement(u)),
                all);
            return instance;
        }

        /// <summary>
        /// A digest of the values as count decimal digits: the same values give the same digits.
        /// </summary>
        private static string Digits(int count, params string[] values)
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("|", values)));
                return string.Concat(hash.Take(count).Select(b => (b % 10).ToString()));
            }
        }

        private List<string> WriteAnswer(Answer answer)
        {
            var folder = Path.Combine(DataDir, "Response", RequestFolder);
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
            Directory.CreateDirectory(folder);

            var severity = answer.EventItems.Any(i => (string)i.Element(Evt + "Severity.Code") == "Error") ? "Error"
                : answer.EventItems.Any(i => (string)i.Element(Evt + "Severity.Code") == "Warning") ? "Warning"
                : "Information";
            var evt = Event(severity, answer.EventItems);
            // The message's own event: the gateway took the message. Its severity is the answer's,
            // so that either event read last gives the right one.
            var eventLog = Event(severity, Enumerable.Empty<XElement>());

            var files = new List<string>();
            if (answer.ZipEntry != null)
            {
                // The ELS batch: the event and a zip named with the receipt, holding one file.
                files.Add(Save(evt, folder, "Event.xml"));
                var path = Path.Combine(folder, answer.ZipEntry.Split('.').Last() + ".zip");
                using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
                using (var writer = new StreamWriter(zip.CreateEntry(answer.ZipEntry).Open()))
                {
                    writer.Write(answer.ZipText);
                }
                files.Add(path);
            }
            else if (answer.Documents.Count == 0)
            {
                files.Add(Save(eventLog, folder, "EventLog.xml"));
                files.Add(Save(evt, folder, "Event.xml"));
            }
            else if (IsSynchronous())
            {
                // Several roots and no XML declaration: ClaimRequest wraps the text in one root.
                var path = Path.Combine(folder, "Response.xml");
                File.WriteAllText(path, string.Join(Environment.NewLine, new[] { evt }.Concat(answer.Documents).Select(x => x.ToString())));
                files.Add(path);
            }
            else
            {
                files.Add(Save(eventLog, folder, "EventLog.xml"));
                files.Add(Save(evt, folder, "Event.xml"));
                for (int i = 0; i < answer.Documents.Count; i++)
                {
                    files.Add(Save(answer.Documents[i], folder, "Document" + (i + 1) + ".xml"));
                }
            }
            return files;
        }

        /// <summary>
        /// SingleSync answers on the same connection; the async, collect and batch profiles leave
        /// each part of the answer in its own file.
        /// </summary>
        private bool IsSynchronous()
        {
            var profile = ProfileName ?? string.Empty;
            return profile.IndexOf("sync", StringComparison.OrdinalIgnoreCase) >= 0
                && profile.IndexOf("async", StringComparison.OrdinalIgnoreCase) < 0;
        }

        private static string Save(XElement element, string folder, string name)
        {
            var path = Path.Combine(folder, name);
            element.Save(path);
            return path;
        }

        #endregion

        #region The request

        private Request ReadRequest(string messageId)
        {
            var folder = Path.Combine(BaseDirectory, "Request", RequestFolder);
            var props = ReadProps(Path.Combine(folder, "request.props"));
            var request = new Request
            {
                MessageId = messageId,
                TaxAgentNumber = OverrideOwnerOrgBusinessId,
                ServiceName = props["ServiceName"],
                ActionName = props["ActionName"]
            };

            var attachments = Path.Combine(folder, "Attachments");
            var bulk = Path.Combine(attachments, "BBRPData");
            var dataFiles = Directory.Exists(attachments) ? Directory.GetFiles(attachments, "*.dat").ToList() : new List<string>();
            if (Directory.Exists(bulk))
            {
                dataFiles.AddRange(Directory.GetFiles(bulk).Where(f => f.EndsWith(".dat") || f.EndsWith(".zip")));
            }
            foreach (var file in dataFiles)
            {
                int number;
                int.TryParse(Path.GetFileNameWithoutExtension(file), out number);
                var partProps = Path.Combine(attachments, "AttachmentProps", number + ".props");
                if (!File.Exists(partProps))
                {
                    partProps = Path.Combine(attachments, "Attachment.props");
                }
                request.Parts.Add(new Part
                {
                    Number = number,
                    DataFile = file,
                    Props = File.Exists(partProps) ? ReadProps(partProps) : new Dictionary<string, string>(),
                    Document = file.EndsWith(".dat") ? XElement.Load(file) : null
                });
            }
            request.Parts.Sort((a, b) => a.Number.CompareTo(b.Number));
            return request;
        }

        /// <summary>
        /// A Java properties file: key=value lines, spaces in keys escaped with a backslash.
        /// </summary>
        private static Dictionary<string, string> ReadProps(string file)
        {
            var props = new Dictionary<string, string>();
            foreach (var line in File.ReadAllLines(file))
            {
                var at = line.IndexOf('=');
                if (at > 0)
                {
                    props[line.Substring(0, at).Replace("\\ ", " ")] = line.Substring(at + 1);
                }
            }
            return props;
        }

        private class Request
        {
            public string MessageId;
            public string TaxAgentNumber;
            // e.g. http://sbr.gov.au/ato/odrpt/2014
            public string ServiceName;
            // e.g. ODRPT.2014.LIST
            public string ActionName;
            public List<Part> Parts = new List<Part>();

            // odrpt, mat, dd, iitr ...; ELStagFormat for the ELS batch
            public string Service
            {
                get
                {
                    var segments = ServiceName.Split('/');
                    return segments.Length > 1 ? segments[segments.Length - 2] : ServiceName;
                }
            }

            // LIST, SUBMIT, VALIDATE, GET ...
            public string Action
            {
                get { return ActionName.Split('.').Last().ToUpper(); }
            }

            // The main form's document: the Base part, else the first XML part.
            public XElement Main
            {
                get
                {
                    var xmlParts = Parts.Where(p => p.Document != null);
                    return (xmlParts.FirstOrDefault(p => p.Props.ContainsKey("DocumentType") && p.Props["DocumentType"] == "Base") ?? xmlParts.First()).Document;
                }
            }

            // The text of every leaf element of every XML part, in order.
            public IEnumerable<string> Values()
            {
                return Parts.Where(p => p.Document != null).SelectMany(p => p.Document.Descendants().Where(e => !e.HasElements).Select(e => e.Value));
            }
        }

        private class Part
        {
            public int Number;
            public string DataFile;
            public Dictionary<string, string> Props;
            public XElement Document;
        }

        private class Answer
        {
            public List<XElement> EventItems = new List<XElement>();
            public List<XElement> Documents = new List<XElement>();
            // The ELS batch's answer file (VALID.receipt or TRANS.receipt) and its text.
            public string ZipEntry;
            public string ZipText;
        }

        #endregion
    }
}
