/*
 * Builds SBR lodgement requests from a set of request files, sends them, and turns the returned
 * files into a ResponseModel of severity codes and message items. Callers set the public
 * properties, call Initialize to derive the working directories, then call ClaimRequest. With
 * useIbmClient set, ClaimRequest does three things in order: it re-derives the paths without
 * starting the client, writes a timestamped request folder of .props files and .dat attachments,
 * then configures, starts and sends through one shared ReferenceClient. Otherwise it builds an
 * SbrRequest from the same inputs. The result files are read either as an event file plus a second
 * file (an archive or an event log), or as any number of event or response XML files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SBRLibrary;
using SBR2Lodge;
using Common;
using BlueMoon.AUTax.SbrClient.Config;
using BlueMoon.AUTax.SbrClient.Interfaces;
using System.Xml;
using System.Xml.Linq;
using System.IO;
using System.Security;
using BlueMoon.AUTax.SbrClient.Request;
using BlueMoon.AUTax.SbrClient.Response;
using System.Windows.Forms;

namespace SBRLodge_Service
{
    /// <summary>
    /// Holds state between Initialize and ClaimRequest: the timestamped request folder, the
    /// directory paths derived from settings, and a single ReferenceClient reused across calls.
    /// </summary>
    public class Sbr2LodgementHelper
    {
        #region Fields
        /// <summary>
        /// Moment Initialize last ran; its text form names the request folder.
        /// </summary>
        private DateTime _time;
        private string _requestFolder;

        /// <summary>
        /// Chosen from form, sub-form, request type and year in ClaimRequest. CreatePropertyFile
        /// and CreateLodgmentArtefacts read its action name, service name and content type, so it
        /// must be set before they run.
        /// </summary>
        private ActionByType actionByType;

        /// <summary>
        /// The _sbrClient* and directory fields are filled by Initialize and copied onto the client
        /// by CreateReferenceClient; they stay null until Initialize has run.
        /// </summary>
        private string _sbrClientSecureMessagingFlag;
        private string _sbrClientVanguardEndPoint;
        private string _dataDir;
        private string _sbrClientBaseDirectory;
        private string _as4LibDirectory;
        private string _eLsBaseDirectory;

        private string _sbrClientAs4ClientHome;
        private string _sbrClientJreHome;
        private string _sbrClientConfigDir;
        private string _sbrClientDataDir;
        private string _sbrClientAuditDir;
        private string _sbrClientOverrideOwnerOrgBusinessId;
        private string _sbrClientOverrideOwnerOrgBusinessIdType;
        private string _sbrClientOverrideOwnerOrgRole;

        /// <summary>
        /// Both values are only handed to the ReferenceClient constructor.
        /// </summary>
        private bool askForAuskeyPasswordIfNotCorrect;
        private IWin32Window ownerWindow;

        private ReferenceClient sbrClient;
        private LodgeServiceUtils LodgeServiceUtils;
        private SbrApplication sbrApp;
        private SbrIdentity sbrIdentity;
        /// <summary>
        /// Setting the folder also pushes it to an existing client, so a folder renamed by a later
        /// Initialize reaches a client created earlier. Before the client exists only the field
        /// changes, and CreateReferenceClient copies it over.
        /// </summary>
        private string requestFolder
        {
            get
            {
                return _requestFolder;
            }
            set
            {
                _requestFolder = value;
                if (sbrClient != null)
                {
                    sbrClient.RequestFolder = _requestFolder;
                }
            }
        }

        public delegate string GetTestProfileNameDelegate(string mainProfileName);

        /// <summary>
        /// GetInvocationType maps this onto the client library's invocation type. Batch also
        /// triggers a second send in ClaimRequest, and Collect forces the BBRPData attachment
        /// layout in CreateLodgmentArtefacts.
        /// </summary>
        public enum PackageMessageType
        {
            SingleSync,
            SingleASync,
            Batch,
            Bulk,
            Collect
        }
        #endregion


        #region Properties
        public String AuskeyLocation { get; set; }
        public String CertificateAlias { get; set; }
        public String AusKeyPassPhrase { get; set; }
        public String TaxAgentNumber { get; set; }
        public List<RequestFileHelper> RequestFiles { get; set; }
        public string FormType { get; set; }
        public string SubFormType { get; set; }
        public string RequestType { get; set; }
        public string Year { get; set; }
        public string IsSchedule { get; set; }
        public bool IsTest { get; set; }
        public string ElsApprovalNumber { get; set; }
        public string ProfileName { get; set; }
        public PackageMessageType MessageType { get; set; }
        public string AssemblyPath { get; set; }

        /// <summary>
        /// Selects the path in Initialize and ClaimRequest. True uses the ReferenceClient with a
        /// props-file request folder; false uses SbrApplication, SbrIdentity and SbrRequest.
        /// </summary>
        bool useIbmClient = true;

        #endregion


        /// <summary>
        /// Only stores the arguments and creates the settings helper; no paths are derived until
        /// Initialize.
        /// </summary>
        public Sbr2LodgementHelper(string assistantHandle, string assemblyPath, bool pAskForAuskeyPasswordIfNotCorrect, IWin32Window pOwnerWindow)
        {
            AssemblyPath = assemblyPath;
            LodgeServiceUtils = new LodgeServiceUtils(assistantHandle, assemblyPath);
            askForAuskeyPasswordIfNotCorrect = pAskForAuskeyPasswordIfNotCorrect;
            ownerWindow = pOwnerWindow;
        }

        public void Initialize(bool dontInitRefClient = false)
        {
            _time = DateTime.Now;
            // The folder name is the current time to the second in yyyyMMddHHmmss form, so two
            // Initialize calls in the same second share one folder.
            requestFolder = _time.ToString("yyyyMMddHHmmss");

            _sbrClientSecureMessagingFlag = "true";
            _sbrClientVanguardEndPoint = IsTest ? "test" : "prod";
            // DataDir and MainDir come from app settings or the registry, defaulting to empty. An
            // empty DataDir gives a base directory of just the separator followed by "_SBR".
            _dataDir = LodgeServiceUtils.GetValueFromAppSettingsOrReg("DataDir", false, "");
            _sbrClientBaseDirectory = _dataDir + System.IO.Path.DirectorySeparatorChar + "_SBR";
            _as4LibDirectory = LodgeServiceUtils.GetValueFromAppSettingsOrReg("MainDir", false, "") + System.IO.Path.DirectorySeparatorChar + "SBR2";
            _eLsBaseDirectory = _dataDir + System.IO.Path.DirectorySeparatorChar + "_ELS";

            _sbrClientAs4ClientHome = _as4LibDirectory + System.IO.Path.DirectorySeparatorChar + "AS4EmbeddableClient";
            _sbrClientJreHome = _as4LibDirectory + System.IO.Path.DirectorySeparatorChar + "jre";
            _sbrClientConfigDir = _as4LibDirectory + System.IO.Path.DirectorySeparatorChar + "config";

            _sbrClientDataDir = _sbrClientBaseDirectory + System.IO.Path.DirectorySeparatorChar + "data";
            _sbrClientAuditDir = _sbrClientBaseDirectory + System.IO.Path.DirectorySeparatorChar + "audit";
            // The agent number is captured here, so setting TaxAgentNumber after Initialize does
            // not change the owner organisation id the client receives.
            _sbrClientOverrideOwnerOrgBusinessId = TaxAgentNumber;
            _sbrClientOverrideOwnerOrgBusinessIdType = @"http://ato.gov.au/PartyIdType/TAN";
            _sbrClientOverrideOwnerOrgRole = @"http://sbr.gov.au/ato/Role/Registered Agent";
            if (useIbmClient)
            {
                //use BMSSBR ibm client api that reference using embedded dlls
                //createRequest stage should show password dialog
                if (dontInitRefClient != true)
                {
                    CreateReferenceClient(ProfileName);
                    sbrClient.Initialize();
                }
            }
            else
            {
                //Using BMSSBR Bluemoon.ATO client API Libraries
                var lodgeServiceUtils = new LodgeServiceUtils(string.Empty, this.AssemblyPath);
                var productId = lodgeServiceUtils.GetValueFromAppSettings("PRODUCT_ID", "");
                ISbrEnvironment _env;

                if (IsTest)
                {
                    _env = new EndpointsEvte3(); //Start Test Environment
                }
                else
                {
                    _env = new EndpointsProd1(); //Start Prod Environment
                }
                
                SbrProduct _product = new SbrProduct("Software Assistant", productId, "CyvaVio", "2016.2");
                this.sbrApp = new SbrApplication(_env, _product);
                // The pass phrase is copied into a SecureString one character at a time; a null
                // AusKeyPassPhrase throws at its Length.
                var auskeyPassword = new SecureString();
                var pass = this.AusKeyPassPhrase;
                for (var i = 0; i < pass.Length; i++)
                {
                    auskeyPassword.AppendChar(pass[i]);
                }
                //Get the Bluemoon SBRClient IdentityObject
                this.sbrIdentity = new SbrIdentity(sbrApp, CertificateAlias, auskeyPassword, AuskeyLocation);
                

            }
        }

        /// <summary>
        /// Maps each message type one-to-one onto the client's invocation types, for example
        /// Collect to BundledCollectAsync. Any value outside the enum falls back to SingleSync.
        /// </summary>
        private InvocationType GetInvocationType()
        {
                switch (this.MessageType)
                {
                    case PackageMessageType.SingleSync:
                        return InvocationType.SingleSync;
                    case PackageMessageType.SingleASync:
                        return InvocationType.SingleAsync;
                    case PackageMessageType.Batch:
                        return InvocationType.BatchAsync;
                    case PackageMessageType.Bulk:
                        return InvocationType.BulkAsync;
                    case PackageMessageType.Collect:
                        return InvocationType.BundledCollectAsync;
                    default:
                        return InvocationType.SingleSync;
                }
        }

        /// <summary>
        /// Sends the request files and returns a ResponseModel. It carries the maximum severity,
        /// the message items, any receipt identifier, the response time and the message id reported
        /// by the send.
        /// </summary>
        public ResponseModel ClaimRequest()
        {
            LodgeServiceUtils lodgeServiceUtils = new LodgeServiceUtils(string.Empty, this.AssemblyPath);
            ResponseModel ResMsg = new ResponseModel();


            List<string> resultFiles = new List<string>();

            List<ResponseModel.MessageItem> msgItemList = new List<ResponseModel.MessageItem>();

            string userMessageId = "";
            if (!this.useIbmClient)
            {
                // On the SbrRequest path, files with no XML content are added as ELS parts from
                // their instance file path with the approval number; the rest are added as XML
                // parts.
                actionByType = Sbr2LodgementActionByType.ActionsByFormType(FormType, SubFormType, RequestType, Year);

                var request = new SbrRequest(this.sbrApp, this.sbrIdentity, this.actionByType, TaxAgentNumber);
                //Add parts
                foreach (var r in RequestFiles)
                {
                    //ELS stuff
                    if (r.xml == null)
                    {
                        request.AddRequestElsPart(r.formType, r.instanceFilePath, ElsApprovalNumber);
                    }
                    else
                    {
                        request.AddRequestPart(r.formType, r.xml);
                    }

                }

                userMessageId = request.MessageId;

                // ProcessWait receives the send result, a response folder under the client data
                // directory and the message id, and returns the paths of the response files.
                resultFiles = SbrProcessResponse.ProcessWait(request.Send(this.GetInvocationType()), this._sbrClientDataDir + @"\_SBR\Response", request.MessageId);

            }
            //IBM Client
            else
            {
                // Re-running Initialize without starting the client gives this claim a fresh
                // timestamped request folder and current paths. The artefacts and client settings
                // below all use them.
                Initialize(true);
                actionByType = Sbr2LodgementActionByType.ActionsByFormType(FormType, SubFormType, RequestType, Year);
                // The request folder is written before the client is configured and started on it.
                CreateLodgmentArtefacts(lodgeServiceUtils);
                CreateReferenceClient(ProfileName);
                // These form types send their attachment as BBRP, matching the BBRPData layout
                // that CreateLodgmentArtefacts writes for them.
                if (FormType == "GRPT" || FormType == "CHTWTHHLD")
                {
                    sbrClient.AttachmentTypeStr = "BBRP";
                }
                // If starting fails, the code waits ten seconds and tries once more. A second
                // failure is not caught and leaves ClaimRequest.
                try
                {
                    sbrClient.Initialize();
                }
                catch
                {
                    System.Threading.Thread.Sleep(10000);
                    sbrClient.Initialize();
                }
                Logger.Log.Info("In SBR2LodgementHelper.ClaimRequest, sending request to ATO.");
                // userMessageId is passed by reference so the send can set it for the returned
                // model.
                resultFiles = sbrClient.SendRequest(ref userMessageId);
                Logger.Log.Info("In SBR2LodgementHelper.ClaimRequest, sbrClient.SendRequest is called.");

                // For Batch, the same client is reconfigured with the batch/bulk profile and sent
                // again. The second send's files replace the first, and userMessageId goes in
                // holding the first send's value.
                if (MessageType == PackageMessageType.Batch)
                {
                    string batchBulkProfileName = lodgeServiceUtils.GetLodgementProfileName(MessageType, true);
                    CreateReferenceClient(batchBulkProfileName);
                    resultFiles = sbrClient.SendRequest(ref userMessageId);
                    Logger.Log.Info("In SBR2LodgementHelper.ClaimRequest, sbrClient.SendRequest (using BatchBulkAsyncPull) is called.");
                }
            }

            // Two files, or three on the SbrRequest path, are read as an event file plus a second
            // file. Any other count goes to ProceedAnyResult; an empty list only leaves responses
            // empty and adds no messages.
            if (resultFiles.Count == 2 || (resultFiles.Count == 3 && !this.useIbmClient))
            {
                ProceedTwoFilesResult(resultFiles, ResMsg, msgItemList);
            }
            else
            {
                ProceedAnyResult(resultFiles, ResMsg, msgItemList);
            }

            // Assigned here as well, so the list is attached even when the handlers added nothing.
            ResMsg.MessageList = msgItemList;
            ResMsg.ResponseDate = DateTime.Now;
            ResMsg.UserMessageId = userMessageId;


            return ResMsg;
        }

        /// <summary>
        /// Creates the ReferenceClient once and reuses it on later calls, then copies the current
        /// paths, endpoint, owner organisation and the given profile onto it.
        /// </summary>
        private void CreateReferenceClient(string profile)
        {
            if (sbrClient == null)
            {
                sbrClient = new ReferenceClient(AssemblyPath, askForAuskeyPasswordIfNotCorrect, ownerWindow);
            }
            // Credentials are copied only while the client has no key location. Changes to
            // AuskeyLocation, CertificateAlias or AusKeyPassPhrase after the first call do not
            // reach the existing client.
            if (string.IsNullOrEmpty(sbrClient.AuskeyLocation))
            {
                sbrClient.AuskeyLocation = AuskeyLocation;
                sbrClient.CertificateAlias = CertificateAlias;
                sbrClient.AusKeyPassPhrase = AusKeyPassPhrase;
            }

            // Every setting below is overwritten on each call, so a second call with another
            // profile retargets the same client.
            sbrClient.SecureMessagingFlag = _sbrClientSecureMessagingFlag;
            sbrClient.STSEndPoint = _sbrClientVanguardEndPoint;
            sbrClient.As4ClientHome = _sbrClientAs4ClientHome;
            sbrClient.JreHome = _sbrClientJreHome;
            sbrClient.ConfigDir = _sbrClientConfigDir;
            sbrClient.DataDir = _sbrClientDataDir;
            sbrClient.AuditDir = _sbrClientAuditDir;
            sbrClient.ProfileName = profile;
            sbrClient.OverrideOwnerOrgBusinessId = _sbrClientOverrideOwnerOrgBusinessId;
            sbrClient.OverrideOwnerOrgBusinessIdType = _sbrClientOverrideOwnerOrgBusinessIdType;
            sbrClient.OverrideOwnerOrgRole = _sbrClientOverrideOwnerOrgRole;
            sbrClient.BaseDirectory = _sbrClientBaseDirectory;
            sbrClient.RequestFolder = _requestFolder;
            sbrClient.EnableAudit = "true";
        }

        /// <summary>
        /// Loads each result file and passes its root, or each top-level element, to ProcessResult,
        /// which adds Event messages to msgItemList and keeps other elements in resMsg.responses.
        /// </summary>
        private static void ProceedAnyResult(List<string> resultFiles, ResponseModel resMsg, List<ResponseModel.MessageItem> msgItemList)
        {
            XNamespace tns = "http://sbr.gov.au/comn/event.02.data";
            // ProcessResult adds non-Event elements to this list without checking it, so it is
            // created here first.
            if (resMsg.responses == null)
            {
                resMsg.responses = new List<XElement>();
            }

            foreach (var result in resultFiles)
            {
                try
                {
                    XDocument myXML = XDocument.Load(result);
                    ProcessResult(myXML.Root, resMsg, msgItemList);
                }
                catch 
                {
                    //the returned XML contained several responses finishing with </Data>
                    //so wrap everything up and process the child nodes so we can read the response properly

                    string resultText = File.ReadAllText(result);
                    // Wrapping the text in a Data root turns several top-level elements into
                    // children of one document; each child is then processed on its own.
                    XDocument myXML = XDocument.Parse("<Data>" + resultText + "</Data>");
                    foreach (var item in myXML.Root.Elements())
                    {
                        ProcessResult(item, resMsg, msgItemList);
                    }
                }

                resMsg.MessageList = msgItemList;
            }
        }

        /// <summary>
        /// Elements whose local name is Event, in any namespace, become message items; any other
        /// element is kept whole in resMsg.responses.
        /// </summary>
        private static void ProcessResult(XElement element, ResponseModel resMsg, List<ResponseModel.MessageItem> msgItemList)
        {
            XNamespace tns = "http://sbr.gov.au/comn/event.02.data";

            if (element.Name.LocalName == "Event") {
                // MaximumSeverity.Code must exist on every Event element; without it Value is read
                // from null and throws. With several Event elements, the last one sets the code.
                resMsg.MaximumSeverityCode = element.Element(tns + "MaximumSeverity.Code").Value;

                IEnumerable<XElement> items = element.Descendants(tns + "EventItem");

                if (items.Any())
                {
                    // Items with neither a detailed nor a short description are dropped.
                    // ShortDescription prefers the short text and Description the detailed text,
                    // as in the event log of a two-file answer. Severity.Code is required on every
                    // item that is kept.
                    var events = items.Select(r => new { EventItem = r, DetailedDescEl = r.Element(tns + "Detailed.Description") })
                       .Select(r => new { Item = r, ShortDescEl = r.EventItem.Element(tns + "Short.Description") })
                       .Where(i => i.Item.DetailedDescEl != null || i.ShortDescEl != null)
                       .Select(e =>
                           new
                           {
                               ErrorCode = e.Item.EventItem.Element(tns + "Error.Code") != null ? e.Item.EventItem.Element(tns + "Error.Code").Value : "",
                               EventItemSeverityCode = e.Item.EventItem.Element(tns + "Severity.Code").Value,
                               ShortDescription = GetDescription(e.ShortDescEl != null ? e.ShortDescEl.Value : e.Item.DetailedDescEl != null ? e.Item.DetailedDescEl.Value : "", e.Item.EventItem.Element(tns + "Parameters")),
                               Description = GetDescription(e.Item.DetailedDescEl != null ? e.Item.DetailedDescEl.Value : e.ShortDescEl != null ? e.ShortDescEl.Value : "", e.Item.EventItem.Element(tns + "Parameters"))
                           }
                       );

                    foreach (var evt in events)
                    {
                        ResponseModel.MessageItem msg = new ResponseModel.MessageItem();

                        msg.MessageEventItemErrorCode = evt.ErrorCode;
                        msg.MessageEventItemSeverityCode = evt.EventItemSeverityCode;
                        msg.MessageEventItemShortDescription = evt.ShortDescription;
                        msg.MessageEventItemDetailedDescription = evt.Description;
                        
                        msgItemList.Add(msg);
                    }
                }

            }
            else { resMsg.responses.Add(element); }

        }

        /// <summary>
        /// Reads a two-file result. With an archive, index 0 is the event XML and index 1 the zip;
        /// otherwise index 1 is the event log and index 0 is not read.
        /// </summary>
        private void ProceedTwoFilesResult(List<string> resultFiles, ResponseModel resMsg, List<ResponseModel.MessageItem> msgItemList)
        {
            // A ".zip" anywhere in any of the paths selects the archive branch.
            if (resultFiles.Any(str => str.Contains(".zip"))) //this is now a zip file
            {
                //deal with xml within zip file
                //deal with validated xml

                XElement xeResultEvent = XElement.Load(resultFiles[0]);
                XNamespace tns = "http://sbr.gov.au/comn/event.02.data";

                resMsg.MaximumSeverityCode = xeResultEvent.Element(tns + "MaximumSeverity.Code").Value;
                ResponseModel.MessageItem msg = new ResponseModel.MessageItem();

                string[] filePaths;
                string errorMessage;
                //Decompress the returned archive
                var isArchiveOk = CompressUtil.ExtractToDirectory(resultFiles[1], resultFiles[1].Replace(".zip", ""), null, out errorMessage);

                if (isArchiveOk == false)
                {
                    Logger.Log.Error(errorMessage);
                }


                // Error messages are found in VALID_X file; an archive that failed to extract
                // gives neither file, and the event is kept without them.
                filePaths = isArchiveOk ? Directory.GetFiles(resultFiles[1].Replace(".zip", ""), "VALID*") : new string[0];

                if (filePaths.Length > 0)
                {
                    var validFileText = File.ReadAllText(filePaths[0]);
                    var validFileName = Path.GetFileName(filePaths[0]);
                    // The receipt id and the new file name use the text after the last dot.
                    // "VALID.12345" gives receipt "12345" and moves the file to "VALID_12345"; a
                    // name with no dot keeps the whole name.
                    var oldFileName = "VALID_" + validFileName.Substring(validFileName.LastIndexOf('.') + 1);
                    // File.Move throws if a file of that name already exists in the ELS directory.
                    File.Move(filePaths[0], _eLsBaseDirectory + Path.DirectorySeparatorChar + oldFileName);
                    msg.MessageEventItemDetailedDescription = validFileText;

                    resMsg.ReceiptIdentifier = validFileName.Substring(validFileName.LastIndexOf('.') + 1);
                }
                else
                {
                    // Passed validation, xml will be unzipped in TRANS_deliveryNumber file
                    string[] transFilePaths = isArchiveOk ? Directory.GetFiles(resultFiles[1].Replace(".zip", ""), "TRANS*") : new string[0];

                    if (transFilePaths.Length > 0)
                    {
                        var transFileText = File.ReadAllText(transFilePaths[0]);
                        var transFileName = Path.GetFileName(transFilePaths[0]);
                        var oldTransFileName = "TRANS_" + transFileName.Substring(transFileName.LastIndexOf('.') + 1);
                        File.Move(transFilePaths[0], _eLsBaseDirectory + Path.DirectorySeparatorChar + oldTransFileName);
                        msg.MessageEventItemDetailedDescription = transFileText;

                        resMsg.ReceiptIdentifier = transFileName.Substring(transFileName.LastIndexOf('.') + 1);
                    }
                }

                // One item is added in every case, holding no detailed description when neither
                // file was found.
                msgItemList.Add(msg);
            }
            else
            {
                //deal with event log

                //The second returned file
                XElement eventLog = XElement.Load(resultFiles[1]);
                XNamespace tns = "http://sbr.gov.au/comn/event.02.data";
                string longDesc = string.Empty;
                string locationPath = string.Empty;
                string lastElementName = string.Empty;

                // The event log's MaximumSeverity.Code is required. Each EventItem must also have
                // Short.Description, Error.Code and Severity.Code, or reading Value throws.
                resMsg.MaximumSeverityCode = eventLog.Element(tns + "MaximumSeverity.Code").Value;

                // Only EventItem elements directly under EventItems are read.
                if (eventLog.Elements(tns + "EventItems").Count() > 0)
                {
                    foreach (XElement eventItems in eventLog.Elements(tns + "EventItems"))
                    {
                        foreach (XElement eventItem in eventItems.Elements(tns + "EventItem"))
                        {
                            ResponseModel.MessageItem msg = new ResponseModel.MessageItem();
                            // Reset per item so a detailed description never leaks into the next
                            // item; the location variables are not reset.
                            longDesc = string.Empty;

                            var shortDesc = eventItem.Element(tns + "Short.Description").Value;
                            var errCode = eventItem.Element(tns + "Error.Code").Value;
                            var severityCode = eventItem.Element(tns + "Severity.Code").Value;

                            // Placeholders in the detailed description are filled from the item's
                            // Parameters; items without one start with an empty description.
                            if (eventItem.Element(tns + "Detailed.Description") != null)
                                longDesc = GetDescription(eventItem.Element(tns + "Detailed.Description").Value, eventItem.Element(tns + "Parameters"));

                            //if the event details have a location element, grab the location path
                            foreach (XElement location in eventItem.Elements(tns + "Locations"))
                            {
                                foreach (XElement locationElement in location.Elements(tns + "Location"))
                                {
                                    XElement path = locationElement.Element(tns + "Location.Path.Text");
                                    if (path != null)
                                    {
                                        // locationPath and lastElementName carry over between
                                        // items and locations, so a location with no path still
                                        // reuses the previous location's name.
                                        locationPath = path.Value;
                                        // For "a:b.c.d;" the text after the last colon is
                                        // "b.c.d;", dots become spaces and the trailing semicolon
                                        // is trimmed, giving "b c d".
                                        if (!String.IsNullOrEmpty(locationPath))
                                            lastElementName = locationPath.Substring(locationPath.LastIndexOf(":") + 1).Replace(".", " ").TrimEnd(';') ?? "";
                                    }
                                    // The prefix is prepended once per Location, so an item with
                                    // two locations named "x" and "y" ends up as "y - x - " before
                                    // its description.
                                    longDesc = (string.IsNullOrEmpty(locationPath) ? string.Empty : lastElementName + " - ") + longDesc;
                                }
                            }

                            msg.MessageEventItemErrorCode = errCode;
                            msg.MessageEventItemSeverityCode = severityCode;
                            msg.MessageEventItemShortDescription = shortDesc;
                            msg.MessageEventItemDetailedDescription = longDesc;

                            msgItemList.Add(msg);
                        }
                    }
                }
            }

            resMsg.MessageList = msgItemList;
        }

        /// <summary>
        /// Replaces each "{identifier}" in the description with that parameter's text. For example,
        /// "Value {1} is invalid" with parameter 1 of "ABN" becomes "Value ABN is invalid".
        /// Parameters lacking an identifier or text are skipped, leaving their placeholders in
        /// place.
        /// </summary>
        private static string GetDescription(string description, XElement parameters)
        {
            XNamespace tns = "http://sbr.gov.au/comn/event.02.data";
            if (parameters != null && parameters.Elements(tns + "Parameter").Any())
            {
                foreach (var parameter in parameters.Elements(tns + "Parameter"))
                {
                    var parameterIdentifier = parameter.Element(tns + "Parameter.Identifier");
                    if (parameterIdentifier != null)
                    {
                        var paraIdentity = parameterIdentifier.Value;
                        var parameterText = parameter.Element(tns + "Parameter.Text");
                        if (parameterText != null)
                        {
                            var parameterTxt = parameterText.Value;
                            // Replace swaps every occurrence, so a placeholder repeated in the
                            // text is filled each time.
                            description = description.Replace("{" + paraIdentity + "}", parameterTxt);
                        }
                    }
                }
            }

            return description;
        }

        /// <summary>
        /// Writes the request folder the ReferenceClient sends from: request.props, then one .props
        /// and one .dat per request file, numbered from 1 in list order. It must run after
        /// actionByType and the request folder are set.
        /// </summary>
        private void CreateLodgmentArtefacts(LodgeServiceUtils utility)
        {
            // int.Parse throws when PRODUCT_ID is missing or not numeric.
            CreatePropertyFile(int.Parse(utility.GetValueFromAppSettings("PRODUCT_ID", "")), this._sbrClientBaseDirectory, this._requestFolder, AssemblyPath);
            string firstDocumentId = string.Empty;
            string documentId;
            for (int i = 0; i < RequestFiles.Count; i++)
            {
                // The document id is the request folder name followed by the 1-based part number;
                // the second file (i = 1) ends in "2".
                documentId = this._requestFolder + (i + 1);
                var attachPart = i + 1;
                var docType = string.Empty;
                // ELS_PRIOR_YEAR marks every part. Otherwise a file whose form type equals the
                // main FormType is the Base document, and any other is a SCHEDULE.
                if (FormType == "ELS_PRIOR_YEAR")
                {
                    docType = "ELS_PRIOR_YEAR";
                }
                else if (FormType == RequestFiles[i].formType)
                {
                    docType = "Base";
                }
                else
                {
                    docType = "SCHEDULE";
                }
                var attachmentFolder = _sbrClientBaseDirectory + "\\Request\\";
                if (!Directory.Exists(attachmentFolder))
                {
                    Directory.CreateDirectory(attachmentFolder);
                }
                var requestFileFullPath = RequestFiles[i].instanceFilePath;
                // This call also creates the Attachments directory, which the XmlDocument.Save
                // further down needs to already exist.
                CreateAttachmentPropertyFile("Attachment" + attachPart,
                                                           actionByType.ContentType,
                                                           "Part" + attachPart,
                                                           attachPart.ToString(),
                                                           RequestFiles[i].formType,
                                                           docType,
                                                           _sbrClientBaseDirectory,
                                                           ElsApprovalNumber,
                                                           MessageType, this._requestFolder);
                // These forms and Collect messages use the BBRPData layout instead of saving the
                // XML directly under Attachments.
                if (FormType == "ELS_PRIOR_YEAR" || FormType == "GRPT" || FormType == "CHTWTHHLD" || MessageType == PackageMessageType.Collect)
                {
                    //Attachment part has file:  BBRPData\RecordDelimiter\__.dat
                    var bbrpattachmentFolder = _sbrClientBaseDirectory + "\\Request\\" + this._requestFolder + "\\Attachments\\BBRPData";
                    if (!Directory.Exists(bbrpattachmentFolder))
                    {
                        Directory.CreateDirectory(bbrpattachmentFolder);
                    }
                    if (FormType == "ELS_PRIOR_YEAR")
                    {
                        //Attachment part has file:  BBRPData\~.Dat
                        File.Move(requestFileFullPath, _sbrClientBaseDirectory + "\\Request\\" + this._requestFolder + "\\Attachments" + "\\BBRPData" + "\\" + System.IO.Path.GetFileName(requestFileFullPath));
                    }
                    else
                    {
                        Directory.CreateDirectory(bbrpattachmentFolder + "\\RecordDelimiter");
                        File.Copy(requestFileFullPath, _sbrClientBaseDirectory + "\\Request\\" + this._requestFolder + "\\Attachments" + "\\BBRPData" + "\\" + attachPart + ".dat");
                        // RelatedDocumentID points every part at the first document; the first
                        // part gets an empty value because firstDocumentId is only set at the end
                        // of its iteration.
                        CreateDocumentPropertyFile(attachPart, documentId, docType, RequestFiles[i].formType, firstDocumentId, (bbrpattachmentFolder + "\\RecordDelimiter"));
                        //Create .props file in RecordDelimiter folder
                    }
                }
                else
                {
                    var xmlDoc = new XmlDocument();
                    xmlDoc.Load(requestFileFullPath);

                    // The XML declaration nodes are removed before saving, so the .dat holds only
                    // the document element and any other top-level nodes.
                    xmlDoc.ChildNodes.OfType<XmlNode>().Where(x => x.NodeType == XmlNodeType.XmlDeclaration).ToList().ForEach(x => xmlDoc.RemoveChild(x));
                    xmlDoc.Save(_sbrClientBaseDirectory + "\\Request\\" + this._requestFolder + "\\Attachments\\" + attachPart + ".dat");
                }
                if (i == 0) { firstDocumentId = documentId; }
            }
        }
        





        /// <summary>
        /// Writes request.props with the action, service, product id and the vendor, product and
        /// version settings, replacing any existing file. actionByType must already be set.
        /// </summary>
        public void CreatePropertyFile(int productId, string baseDirectory, string requestDirectory, string assemblyPath)
        {

            var lodgeServiceUtils = new LodgeServiceUtils(string.Empty, assemblyPath);
            
            //Use ELSLodgementActionsByChargeCode or SBRLodgementActionsByFormType
            string props = "ActionName=" + this.actionByType.ActionName + "\r\n" +
                            "ServiceName=" + this.actionByType.ServiceName + "\r\n" +
                            "ProductID=" + productId + "\r\n" +
                            "BMS\\ Vendor=" + lodgeServiceUtils.GetValueFromAppSettings("ORGANISATION", "") + "\r\n" +
                            "BMS\\ Name=" + lodgeServiceUtils.GetValueFromAppSettings("PRODUCT", "") + "\r\n" +
                            "BMS\\ Version=" + lodgeServiceUtils.GetValueFromAppSettings("SOFTWARE_VERSION", "") + "\r\n";

            string requestDirPath = baseDirectory + "\\Request\\" + requestDirectory + "\\";

            if (!Directory.Exists(requestDirPath))
            {
                Directory.CreateDirectory(requestDirPath);
            }
            string fileName = baseDirectory + "\\Request\\" + requestDirectory + "\\request.props";
            if (File.Exists(fileName)) { File.Delete(fileName); }
            Utils.WriteString2File(props, fileName);
        }


        //This method will write *.props file
        public static void CreateAttachmentPropertyFile(string contentId, string contentType, string originalFileName, string partId, string documentName, string documentType, string baseDirectory, string elsApprovalNumber, PackageMessageType messageType, string requestDirectory)
        {
            // ITR is written as IITR, and the name is upper-cased in the file.
            if (documentName == "ITR") { documentName = "IITR"; }
            string propsDirectory;
            string propsFileName;
            // The ELS approval line is added only when an approval number is given; otherwise the
            // file ends after DocumentType.
            string attachmentProps = "ContentID=" + contentId + "\r\n" +
                                        "ContentType=" + contentType + "\r\n" +
                                        "PartID=" + partId + "\r\n" +
                                        "OriginalFileName=" + originalFileName + "\r\n" +
                                        "DocumentName=" + documentName.ToUpper() + "\r\n" +
                                        "DocumentType=" + documentType + (string.IsNullOrEmpty(elsApprovalNumber) ? "" : "\r\n" + "ELS\\ Approval\\ Number=" + elsApprovalNumber);
            // These document names write a single Attachment.props directly under Attachments, so
            // when several parts share one of these names, the last part's file remains. Every
            // other part writes its own partId.props under Attachments\AttachmentProps.
            if (documentName == "ELS_PRIOR_YEAR" || documentName == "GRPT" || documentName.StartsWith("CHTWTHHLD"))
            {
                propsFileName = "Attachment";
                propsDirectory = baseDirectory + "\\Request\\" + requestDirectory + "\\Attachments\\";

            }
            else {
                propsDirectory = "AttachmentProps";
                propsFileName = partId;
                propsDirectory = baseDirectory + "\\Request\\" + requestDirectory + "\\Attachments\\" + propsDirectory + "\\";

            }
            if (!Directory.Exists(propsDirectory))
            {
                Directory.CreateDirectory(propsDirectory);
            }

            string propsFileFullName = propsDirectory + propsFileName + ".props";
            // Any earlier file of the same name is deleted before writing.
            if (File.Exists(propsFileFullName)) { File.Delete(propsFileFullName); }

            Utils.WriteString2File(attachmentProps, propsFileFullName);
        }

        //This method will write *.props file
        public static void CreateDocumentPropertyFile(int partId, string documentId, string documentType, string documentName, string relatedDocumentID, string directory)
        {
            // Same ITR-to-IITR renaming as for attachments, but the name keeps its original case
            // here.
            if (documentName == "ITR") { documentName = "IITR"; }
            string documentProps = "DocumentID=" + documentId + "\r\n" +
                                        "DocumentType=" + documentType + "\r\n" +
                                        "DocumentName=" + documentName + "\r\n" +
                                        "RelatedDocumentID=" + relatedDocumentID;
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // One file per part number in the given directory, replacing any earlier file for that
            // part.
            string propsFileFullName = directory + "\\" + partId + ".props";
            if (File.Exists(propsFileFullName)) { File.Delete(propsFileFullName); }

            Utils.WriteString2File(documentProps, propsFileFullName);

        }
    }
}
