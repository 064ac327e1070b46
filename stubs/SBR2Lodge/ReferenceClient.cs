// Stand-in for the SBR2 gateway (SBR2Lodge.ReferenceClient, the AS4 client it drives and the tax office's SBR2 services behind it): only the members this project calls.
using System;
using System.Collections.Generic;
using System.IO;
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

        private readonly string _assemblyPath;
        private readonly bool _askForAuskeyPasswordIfNotCorrect;
        private readonly IWin32Window _ownerWindow;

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
            _assemblyPath = assemblyPath;
            _askForAuskeyPasswordIfNotCorrect = askForAuskeyPasswordIfNotCorrect;
            _ownerWindow = ownerWindow;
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
            if (answer.Documents.Count == 0)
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
        }

        #endregion
    }
}
