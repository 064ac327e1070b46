/*
 * Builds caret-tagged request strings such as "^AWRGRPT^ABB2020…^ZZZ", loads them into a
 * RequestFile through MappingHelper, sends them through SBRLodgement and reshapes the reply for
 * the caller. GRPTHelper fetches reports and turns the returned XML documents into tagged ELS
 * text, using mapping templates chosen by document name and form type. DDHelper submits payment
 * details and pulls a payment reference number out of the reply. MessageForm runs credential, list
 * and prefill requests on BackgroundWorker threads and reacts in their completion handlers; the
 * prefill path ends by writing a temp file and posting a window message. Both helper classes need
 * Init, either directly or through their parameterised constructor, before any request, because
 * SbrLodgement starts out null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.ComponentModel;
using System.Xml.Serialization;
using System.Xml.XPath;
using System.IO;
using SBRLibrary;
using Common;
using SBRMapping;
using System.Xml.Linq;

namespace SBRLodge_Service
{
    /// <summary>
    /// ClassInterfaceType.None gives COM clients no class interface, so they reach this type only
    /// through IGRPTHelper, and the fixed Guid keeps its COM identity stable across builds.
    /// </summary>
    [ComVisible(true),
    ClassInterface(ClassInterfaceType.None),
    Guid("0E3528CA-1F87-31C9-8923-A0A0F9BE6121")]
    public class GRPTHelper: IGRPTHelper
    {
        private string AssistantHandle = "";
        private string AssemblyPath = "";
        /// <summary>
        /// Stays null until Init runs; Get dereferences it, so an instance made with the
        /// parameterless constructor throws NullReferenceException in Get unless Init is called
        /// first.
        /// </summary>
        public SBRLodgement SbrLodgement = null;

        /// <summary>
        /// COM activation needs a public parameterless constructor; callers created this way must
        /// call Init before Get.
        /// </summary>
        public GRPTHelper() { }

        public GRPTHelper(string assistantHandle, string assemblyPath, bool askForAuskeyPasswordIfNotCorrect, IWin32Window ownerWindow)
        {
            Init(assistantHandle, assemblyPath, askForAuskeyPasswordIfNotCorrect, ownerWindow);
        }

        public void Init(string assistantHandle, string assemblyPath, bool askForAuskeyPasswordIfNotCorrect, IWin32Window ownerWindow)
        {
            AssistantHandle = assistantHandle;
            AssemblyPath = assemblyPath;
            // Each Init call replaces the lodgement object, so calling it again discards any
            // credentials or state held by the previous one.
            SbrLodgement = new SBRLodgement(assistantHandle, assemblyPath, askForAuskeyPasswordIfNotCorrect, ownerWindow);
        }

        /// <summary>
        /// Three paths: "DirectXMLImport" converts caller-supplied XML locally without sending
        /// anything; otherwise a Get request is sent as a Collect package. When a ResponseModel
        /// comes back, its severity and message are copied and the whole model is serialized into
        /// MessageList. Every returned XElement is then converted to ELS text under TAN. When no
        /// ResponseModel comes back, only RequestFile is filled in.
        /// </summary>
        public GRPTGetResponse Get(string TAN, int year, string periodStartDate, string periodEndDate, string reportTypeCode, string reportIdentifier, string agentABN, bool raiseExceptionIfValidationError)
        {
            // A report identifier takes precedence over the type code: with reportIdentifier "R1"
            // and reportTypeCode "X", the code is cleared, so no ^002 segment is written and the
            // string carries "^003R1".
            if (!String.IsNullOrEmpty(reportIdentifier))
            {
                reportTypeCode = String.Empty;
            }

            GRPTGetResponse grptResponse = new GRPTGetResponse();
            
            // Because the clearing above runs first, this path is reached only when
            // reportIdentifier is null or empty.
            if (reportTypeCode == "DirectXMLImport")
            {
                // agentABN is inserted unescaped as the inner XML of a Response root;
                // XElement.Parse in XmlResponseToELS throws if the result is not well-formed, and
                // it also throws if no child carries a BASE DocumentName.
                grptResponse.XmlResponse = @"<Response>" + agentABN + @"</Response>";
                grptResponse.ELSResponse = XmlResponseToELS(TAN, grptResponse.XmlResponse);
                grptResponse.RequestFile = new RequestFile();
                grptResponse.RequestFile.IsError = false;
                grptResponse.MaximumSeverityCode = "Information";
                
                return grptResponse;
            }

            const string requestType = "Get";

            RequestFile requestFile = new RequestFile();
            MappingHelper mappingHelper = new MappingHelper();

            // With year 2020, start "S", end "E", TAN "T", no type code and an empty identifier,
            // this gives "^AWRGRPT^ABB2020^ARAS^ARBE^AAET^003^ZZZ"; ^003 is always written, even
            // when empty.
            string requestString = "^AWRGRPT" +
                                "^ABB" + year.ToString() +
                                "^ARA" + periodStartDate +
                                "^ARB" + periodEndDate +
                                "^AAE" + TAN +
                                (String.IsNullOrEmpty(reportTypeCode) ? "" : "^002" + reportTypeCode) + // see GRPT Table MC_GRPT_document_type_code for valid values.
                                "^003" + reportIdentifier +
                                "^ZZZ";


            List<string> elsDatas = mappingHelper.ReadElsData(requestString);
            requestFile.PopulateData(mappingHelper, elsDatas, requestType, 0, "", "");

            // Sent as a Collect package; agentABN and raiseExceptionIfValidationError are passed
            // through. The returned RequestFile, not the local one, is kept and later read for
            // Response and IsError.
            grptResponse.RequestFile = SbrLodgement.SendRequest(requestFile, requestType, false, false, true, Sbr2LodgementHelper.PackageMessageType.Collect, raiseExceptionIfValidationError, agentABN, false, false);
            StringBuilder sbXmlResponse = new StringBuilder();
            ResponseModel responseModel = grptResponse.RequestFile.Response;
                        
            // With no ResponseModel, MaximumSeverityCode, Message, XmlResponse and ELSResponse
            // keep their defaults and only RequestFile is set.
            if ((responseModel != null))
            {
                grptResponse.MaximumSeverityCode = responseModel.MaximumSeverityCode;
                grptResponse.Message = responseModel.Message;

                // Falls back to the first message's short description when the top-level message
                // is empty; the Count check keeps an empty list from being indexed.
                if (String.IsNullOrEmpty(grptResponse.Message) && responseModel.MessageList.Count > 0) { 
                    var msgItem= responseModel.MessageList[0];               
                    grptResponse.Message = msgItem.MessageEventItemShortDescription;
                }

                // Non-Information severity or a request error is only logged; it does not stop
                // serialization or the ELS conversion below.
                if ((responseModel.MaximumSeverityCode != "Information") || (grptResponse.RequestFile.IsError))
                {
                    if (!string.IsNullOrEmpty(grptResponse.Message))
                    {
                        Logger.Log.Error("GRPT error: " + grptResponse.Message);
                    }
                }

                // MessageList receives the whole ResponseModel as XML, not just its message items.
                XmlSerializer serializer = new XmlSerializer(typeof(ResponseModel));
                using (StringWriter sw = new StringWriter())
                {
                   serializer.Serialize(sw, responseModel);
                   grptResponse.MessageList = sw.ToString();
                }
                
                // The returned elements are wrapped in one <Response> root because XElement.Parse
                // needs a single root; each becomes a direct child that XmlResponseToELS walks in
                // order.
                if (responseModel.responses != null)
                {
                    sbXmlResponse.AppendLine("<Response>");
                    foreach (XElement xResponse in responseModel.responses)
                    {
                        sbXmlResponse.AppendLine(xResponse.ToString());
                    }
                    sbXmlResponse.AppendLine("</Response>");
                    
                    grptResponse.XmlResponse = sbXmlResponse.ToString();
                    grptResponse.ELSResponse = XmlResponseToELS(TAN, grptResponse.XmlResponse);
                }           
            }
            return grptResponse;
        }

        /// <summary>
        /// Parses the wrapped text and hands the root to the XElement overload.
        /// </summary>
        private static string XmlResponseToELS(string TAN, string xmlResponses)
        {
            return XmlResponseToELS(TAN, XElement.Parse(xmlResponses));
        }

        /// <summary>
        /// Walks the root's direct children in document order as a small state machine. A PARENT
        /// marker writes ^001 plus its DocumentID and flags the next element as the header. A CHILD
        /// marker flags the next element as a detail. An "EFT Reconciliation Report" marker flags
        /// the next element as both. For children [BASE, PARENT id 7, X1, CHILD, X2], the output is
        /// "^AAE"+TAN+"^0017", then X1 converted with a header template, then X2 with a detail
        /// template. The BASE element matches no branch and only supplies the document name.
        /// </summary>
        private static string XmlResponseToELS(string TAN, XElement response)
        {
            StringBuilder elsResponse = new StringBuilder();
            elsResponse.Append("^AAE").Append(TAN);

            string documentName = GetDocumentName(response);
            MappingHelper templateHelper = new MappingHelper();

            // The generic header template is required up front, so a missing one throws even when
            // no PARENT marker ever appears.
            string responseHeaderMapping = templateHelper.MappingHelperService.GetMappingTemplateFromResourceFile(documentName + "_Response_Header");
            if (string.IsNullOrEmpty(responseHeaderMapping))
            {
                throw new Exception("Mapping file for " + documentName + " response header not found.");
            }

            // mappingElements and prevFormType persist across iterations, so GetELSFromChildDoc
            // can reuse the parsed detail template for consecutive elements of the same form type.
            XElement mappingElements = null;
            
            string prevFormType = "";
            var mappingHelper = new MappingHelper();

            bool nextElementIsHeader = false;
            bool nextElementIsDetail = false;
            bool isEft = false;
            // Only the first header element is converted; later PARENT markers still append their
            // ^001 id, but the element after them is skipped as a header.
            bool isHeaderProcessed = false;

            foreach (XElement documentElement in response.Elements())
            {
                XAttribute docAttr = documentElement.Attribute("DocumentType");
                                
                if (nextElementIsHeader)
                {
                    if (!isHeaderProcessed)
                    {                        
                        string formType = GetFormTypeFromXbrl(documentElement);
                                       
                        // A form-specific header template such as
                        // documentName_FORM_Response_Header is preferred, and the generic one is
                        // used when it is missing. If the element has no schemaRef href, formType
                        // is null and ToUpper throws NullReferenceException.
                        string headerMapping = templateHelper.MappingHelperService.GetMappingTemplateFromResourceFile(documentName + "_" + formType.ToUpper() + "_Response_Header");
                       
                        if (string.IsNullOrEmpty(headerMapping))
                        {
                            headerMapping = responseHeaderMapping;
                        }

                         elsResponse.AppendLine(XbrlToELS(mappingHelper, XElement.Parse(headerMapping), documentElement, false));
                    }
                    nextElementIsHeader = false;
                    isHeaderProcessed = true;
                }


                // Placed after the header block so that, after an EFT marker, the same element is
                // converted first as a header and then as a detail in one iteration.
                if (nextElementIsDetail)
                {
                    string detailELS = GetELSFromChildDoc(documentElement, ref mappingElements, templateHelper, documentName, mappingHelper, ref prevFormType, isEft);
                    if (!string.IsNullOrEmpty(detailELS))
                    {
                        elsResponse.AppendLine(detailELS);
                    }
                    nextElementIsDetail = false;
                }

                // Both flags were cleared above, so the element just consumed is also checked as a
                // marker; flags set here take effect only on the next iteration.
                if (!nextElementIsHeader && !nextElementIsDetail && docAttr != null)
                {
                    if (string.Compare(docAttr.Value, "PARENT", true) == 0)
                    {
                        // DocumentID is read without a null check, so a PARENT element without it
                        // throws NullReferenceException.
                        string docId = documentElement.Attribute("DocumentID").Value;
                        elsResponse.Append("^001").Append(docId);
                        nextElementIsHeader = true;
                    }
                    else if (string.Compare(docAttr.Value, "CHILD", true) == 0)
                    {
                        nextElementIsDetail = true;
                    }
                    else if(string.Compare(docAttr?.Value, "EFT Reconciliation Report", StringComparison.CurrentCultureIgnoreCase) == 0)
                    {
                        nextElementIsDetail = true;
                        nextElementIsHeader = true;
                        isEft = true;
                    }
                }
            }

            return elsResponse.ToString();
        }

        /// <summary>
        /// Returns null when the element yields no form type, and the caller then appends nothing.
        /// The template is reloaded only when the form type changes: for form types A, A, B, the A
        /// template is parsed once and B once. The ref parameters carry that cache back to the
        /// caller.
        /// </summary>
        private static string GetELSFromChildDoc(XElement element, ref XElement mappingElements, MappingHelper templateHelper, string documentName, MappingHelper mappingHelper, ref string prevFormType, bool elementsRepeated)
        {
            string elsResponse = null;
            string formType = GetFormTypeFromXbrl(element);

            if (!String.IsNullOrEmpty(formType))
            {
                if (mappingElements == null || String.IsNullOrEmpty(prevFormType) || prevFormType != formType)
                {
                    // load mapping edit box data from the resource file
                    string mappingTemplate = templateHelper.MappingHelperService.GetMappingTemplateFromResourceFile(documentName + "_" + formType.ToUpper() + "_Response_Detail");
                    
                    if (string.IsNullOrEmpty(mappingTemplate))
                    {
                        // Thrown when the template for this document name and form type is absent;
                        // the message names only the document.
                        throw new Exception("Mapping file for " + documentName + " response detail not found.");
                    }
                    mappingElements = XElement.Parse(mappingTemplate);
                }

                elsResponse = XbrlToELS(mappingHelper, mappingElements, element, elementsRepeated);
                prevFormType = formType;
            }
            return elsResponse;
        }

        /// <summary>
        /// Reads the xlink:href attribute of a direct link:schemaRef child, takes the last "/"
        /// part, then the first "." part; when that part is "ato", the second "." part is used
        /// instead. Returns null when schemaRef or href is missing or the file part is empty, and
        /// only direct children are searched.
        /// </summary>
        public static string GetFormTypeFromXbrl(XElement element)
        {
            string formType = null;

            XNamespace ns = "http://www.xbrl.org/2003/linkbase";
            XElement schemaRefElement = element.Element(ns + "schemaRef");

            if (schemaRefElement != null)
            {
                XNamespace xlinkns = "http://www.w3.org/1999/xlink";
                XAttribute hrefAttr = schemaRefElement.Attribute(xlinkns + "href");
                
                if (hrefAttr != null)
                {
                    string fileName = hrefAttr.Value.GetStringPart("/", -1);
                    if (!string.IsNullOrEmpty(fileName))
                    {
                        formType = fileName.GetStringPart(".", 0); // remove the .xsd part.
                        if (formType == "ato")
                        {
                            formType = fileName.GetStringPart(".", 1);
                        }
                    }
                }
            }
            return formType;
        }

        /// <summary>
        /// Picks the first direct child whose DocumentType is BASE, compared ignoring case, and
        /// which has a DocumentName attribute; with none, it throws instead of returning an empty
        /// name.
        /// </summary>
        private static string GetDocumentName(XElement response)
        {
            string documentName = "";
            var lstDocuments = response.Elements().Where(e => e.Attribute("DocumentType") != null && string.Compare(e.Attribute("DocumentType").Value, "BASE", true) == 0 && e.Attribute("DocumentName") != null);

            if (lstDocuments.FirstOrDefault() != null)
            {
                documentName = lstDocuments.FirstOrDefault().Attribute("DocumentName").Value;
            }
            else
            {
                throw new Exception("Document name not found in GRPT response.");
            }
            return documentName;
        }

        /// <summary>
        /// Delegates to the mapping-type-4 generator, passing empty strings for its two trailing
        /// arguments.
        /// </summary>
        private static string XbrlToELS(MappingHelper mappingHelper, XElement mappingData, XElement xbrl, bool elementsRepeated)
        {
            return mappingHelper.GenerateElsFileUsingMappingType4(xbrl, mappingData, "", "");
        }
    }

    /// <summary>
    /// A small progress window. Each operation starts a BackgroundWorker whose DoWork calls
    /// PrefillHelper off the UI thread, and whose completion handler updates labels, shows message
    /// boxes and closes the form or the application. Several branches cast Owner to
    /// SBRLodgmentForm, so those paths need the form shown with such an owner.
    /// </summary>
    public class MessageForm : Form
    {
        private const string Caption = "PLS lodgment module";
        /// <summary>
        /// Holds only the list-request worker; LoadCredential and SendPrefillRequest declare local
        /// workers with the same name instead.
        /// </summary>
        public BackgroundWorker worker;
        private LodgeServiceUtils Utility = null;
        private SBRLibrary.InstanceHelper InstanceHelper = null;
        private BASPrefillHelper PrefillHelper = null;
        public RequestFile ReqFile { get; set; }
        public String PrefillMessage { get; set; }
        public String AssistantHandle { get; set; }

        public MessageForm(String assistantHandle, string assemblyPath)
        {
            InitializeComponent();
            AssistantHandle = assistantHandle;
            Utility = new LodgeServiceUtils(AssistantHandle, assemblyPath );
            // PrefillHelper gets this form as its owner window, so any dialogs it raises are
            // parented here.
            PrefillHelper = new BASPrefillHelper(AssistantHandle, assemblyPath, true, this);
        }	

        /// <summary>
        /// The worker result is an integer status from CheckCredentials: 0 sets DialogResult OK,
        /// which closes the form when it was opened with ShowDialog; any other code is mapped to
        /// text and shown in an error box.
        /// </summary>
        public void LoadCredential()
        {
            lblProcessMessage.Text = "Loading credential, please waiting...";
            palMessage.Visible = false;

            BackgroundWorker worker = new BackgroundWorker { WorkerSupportsCancellation = true };
            worker.DoWork += new DoWorkEventHandler(BeginLoadCredentials);
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(EndLoadCredentials);
            worker.RunWorkerAsync();
        }

        private void BeginLoadCredentials(object sender, DoWorkEventArgs e)
        {
            e.Result = PrefillHelper.CheckCredentials("");
        }

        private void EndLoadCredentials(object sender, RunWorkerCompletedEventArgs e)
        {
            // A null result leaves the loading text showing and the message panel hidden.
            if (e.Result != null)
            {
                int statusCode = Convert.ToInt32(e.Result);
                if (statusCode != 0)
                {
                    lblMessage.Text = PrefillHelper.GetErrorFromCredentialsCode(statusCode);
                    lblMessage.ForeColor = System.Drawing.Color.Red;
                    ShowMessageBox(lblMessage.Text, "Error");
                }
                else
                {
                    lblMessage.Text = "Credential loaded.";
                    lblMessage.ForeColor = System.Drawing.Color.Green;
                    DialogResult = DialogResult.OK;
                }
                palMessage.Visible = true;
                lblProcessMessage.Visible = false;
            }
        }

        /// <summary>
        /// Does nothing when ReqFile is null; otherwise it marks the file as submitted with a
        /// progress status and passes it to the worker as its argument.
        /// </summary>
        public void SendListRequest()
        {
            if (ReqFile != null)
            {
                palMessage.Visible = false;
                lblProcessMessage.Text = "Requesting document list from SBR...";
                ReqFile.Status = "Requesting document list from SBR...";	
                ReqFile.IsSubmit = true;
                                                
                worker = new BackgroundWorker();
                worker.DoWork += new DoWorkEventHandler(BeginSendListRequest);
                worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(EndSendListRequest);
                worker.RunWorkerAsync(ReqFile); 
           }
        }

        /// <summary>
        /// The code "EM112InvalidABNorTFN" is replaced by readable text and forced to an error
        /// icon; any MessageType other than "Error" gets a warning icon. The form is hidden first,
        /// and with an empty message it stays hidden but open. An OK-only box returns OK, so a
        /// shown message always ends by closing the form.
        /// </summary>
        private void ShowMessageBox(string message, string MessageType)
        {
            if (message == "EM112InvalidABNorTFN")
            {
                message = "Invalid ABN or TFN";
                MessageType = "Error";
            }
            Hide();
            if (!string.IsNullOrEmpty(message))
            {
                DialogResult dr = MessageBox.Show(message, Caption, MessageBoxButtons.OK, MessageType == "Error" ? MessageBoxIcon.Error : MessageBoxIcon.Warning);

                if (dr == DialogResult.OK || dr == DialogResult.Cancel)
                {
                    Close();
                }
            }
        }

        private void BeginSendListRequest(object sender, DoWorkEventArgs e)
        {
            try
            {
                // The exception is caught here, so the worker completes normally with a null
                // Result, and that null is what EndSendListRequest passes to CheckListResponse.
                e.Result = PrefillHelper.SendListRequest((RequestFile)e.Argument, true, this, "", "");
            }
            catch (Exception ex)
            {
                ReqFile.Status = "Error";
                Logger.Log.Error("MessageForm", ex);
                Utility.SendMessageToAssistant(0, 0);
                MessageBox.Show(ex.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        /// <summary>
        /// Three outcomes. A fatal status closes the form and exits the application. An error
        /// response shows its message. Otherwise the status code selects the branch: one document
        /// triggers a prefill request at once, several hand the list to the owner form, and
        /// anything else gives a warning.
        /// </summary>
        private void EndSendListRequest(object sender, RunWorkerCompletedEventArgs e)
        {
            BASPrefillStatus ps = PrefillHelper.CheckListResponse((RequestFile)e.Result, lblMessage.Text, "");
            if (!ps.IsError)
            {
                if (!ps.IsErrorResponse)
                {
                    // handle list response
                    switch (ps.StatusCode)
                    {
                        case BASPrefillStatus.PS_SINGLE_BAS_PREFILL_AVAIL: //One document                            
                            // With one document, the first list entry becomes a prefill request
                            // and the form stays open while that second worker runs.
                            DocumentItem doc = ps.MessageList.First();
                            SendPrefillRequest(PrefillHelper.GetPrefillRequest(ps.RequestFile, doc));
                            break;
                        case BASPrefillStatus.PS_MULTIPLE_BAS_PREFILL_AVAIL: // Multiple response
                            // For several documents, the form reports OK and the owner receives
                            // the caption, the document list and the request file to let the user
                            // choose.
                            DialogResult = System.Windows.Forms.DialogResult.OK;
                            SBRMapping.MappingHelper mappingHelper = new SBRMapping.MappingHelper();
                            // Form type, period end and period start are read from the ELS values
                            // under AWR, ARB and ARA. With "BA", "01072019" and "30092019", the
                            // caption becomes "BAS forms for period 01/07/2019 - 30/09/2019"; any
                            // form type other than BA or IA stays as its raw code.
                            string formType = mappingHelper.MappingHelperService.GetValueFromElsList(ps.ELSDataList, "AWR");
                            string periodEndDate = mappingHelper.MappingHelperService.GetValueFromElsList(ps.ELSDataList, "ARB");
                            string periodStartDate = mappingHelper.MappingHelperService.GetValueFromElsList(ps.ELSDataList, "ARA");
                            if (formType == "BA")                                                        
                            {
                                formType = "BAS forms for period";
                            }
                            if (formType == "IA")
                            {
                                formType = "IAS forms for period";
                            }

                            ((SBRLodgmentForm)Owner).ListCapiton = formType + " " + FormateDate(periodStartDate) + " - " + FormateDate(periodEndDate);
                            ((SBRLodgmentForm)Owner).FormList = ps.MessageList;
                            ((SBRLodgmentForm)Owner).ReqFile = ps.RequestFile;
                            break;
                        default: // Error
                            ShowMessageBox("There are no activity statements matching your selection. Change your criteria.", "Warning");
                            palMessage.Visible = true;
                            lblProcessMessage.Visible = false;
                            break;
                    }
                }
                else
                {
                    if (!string.IsNullOrEmpty(ps.Message))
                    {
                        lblMessage.Text = ps.Message;                        
                        // The owner's UnitTesting flag suppresses the dialog, and the form just
                        // closes.
                        if (!((SBRLodgmentForm)Owner).UnitTesting)
                        {
                           ShowMessageBox(lblMessage.Text, ps.MessageType);
                        }
                        else
                        {
                            Close();
                        }
                    }
                }
            }
            else
            {
                // The fatal path closes the form and then ends the whole application whether or
                // not a message was shown.
                Close();
                // handle fatal error
                if (!string.IsNullOrEmpty(ps.Message))
                {
                    if (!((SBRLodgmentForm)Owner).UnitTesting)
                    {
                        MessageBox.Show(ps.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    }
                }
                else
                {
                    Hide();
                }
                System.Windows.Forms.Application.Exit();
            }
        }

        /// <summary>
        /// Inserts slashes after the second and fourth characters: "01072019" gives "01/07/2019",
        /// and "0107" gives "01/07/". A shorter string or null throws inside the try and is
        /// returned unchanged.
        /// </summary>
        private string FormateDate(string date)
        {
            try
            {
                return date.Substring(0, 2) + "/" + date.Substring(2, 2) + "/" + date.Substring(4);
            }
            catch
            {
                return date;
            }
        }

        private void MessageForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (worker != null && worker.WorkerSupportsCancellation && worker.IsBusy)
            {
                worker.CancelAsync(); 
            }
        }

        /// <summary>
        /// An optional PrefillMessage replaces the progress text; file is passed to the worker as
        /// its argument.
        /// </summary>
        public void SendPrefillRequest(string file)
        {
            if (!string.IsNullOrEmpty(PrefillMessage))
            {
                lblProcessMessage.Text = PrefillMessage;
            }

            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += new DoWorkEventHandler(BeginSendPrefillRequest);
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(EndSendPrefillRequest);
            worker.RunWorkerAsync(file);
        }

        private void BeginSendPrefillRequest(object sender, DoWorkEventArgs e)
        {
            // The worker argument is converted with ToString, so a null argument throws
            // NullReferenceException inside the worker.
            e.Result = PrefillHelper.SendPrefillRequest(e.Argument.ToString(), "", "");
        }

        private void EndSendPrefillRequest(object sender, RunWorkerCompletedEventArgs e)
        {
            // A request that threw in the worker has no result to read; its exception is the error.
            BASPrefillStatus ps = PrefillHelper.checkPrefillResponse(e.Error == null ? (RequestFile)e.Result : new RequestFile { IsError = true, Error = e.Error.Message });
            // On success, the first ELS entry is written to PREFILL-RESPONSE in AssistantTempDir
            // under the temp path, and WM_ASSISTANT is posted to the target window. Every outcome
            // ends in Application.Exit.
            if (!ps.IsError)
            {
                if ((ps.ELSDataList != null) && (ps.ELSDataList.Count > 0))
                {
                    string response = ps.ELSDataList[0];
                    if (!string.IsNullOrEmpty(response))
                    {
                        string userTempDir = System.IO.Path.GetTempPath() + @"\AssistantTempDir";
                       
                        if (!string.IsNullOrEmpty(userTempDir))
                        {
                            // StreamWriter does not create directories, so AssistantTempDir has to
                            // exist already or this throws.
                            using (StreamWriter outfile = new StreamWriter(userTempDir + @"\PREFILL-RESPONSE"))
                            {
                                outfile.Write(response);
                            }
                        }
                        // The handle found by the window title "ASSISTANT" is used only when
                        // AssistantHandle is empty; a set value overrides it and must be numeric,
                        // or Convert.ToInt32 throws FormatException.
                        int assistantHandle = LodgeServiceUtils.FindWindow(null, "ASSISTANT");
                        if (!string.IsNullOrEmpty(AssistantHandle))
                        {
                            assistantHandle = Convert.ToInt32(AssistantHandle);
                        }
                        // A handle of 0 means no window was found, so no message is posted even
                        // though the file was written.
                        if (assistantHandle > 0)
                        {
                            LodgeServiceUtils.PostMessage(assistantHandle, LodgeServiceUtils.WM_ASSISTANT, 0, 0);
                        }
                    }
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(ps.Message))
                {
                    if (!((SBRLodgmentForm)Owner).UnitTesting)
                    {
                        MessageBox.Show(ps.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    }
                    Close();
                }
                else
                {
                    Hide();
                }
            }
            System.Windows.Forms.Application.Exit();
        }

        /// <summary>
        /// Disposes the designer component container, then the base form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// palMessage fills the client area with lblMessage inside it and stays hidden until an
        /// operation finishes; lblProcessMessage shows progress text in the meantime.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MessageForm));
            this.palMessage = new System.Windows.Forms.Panel();
            this.lblMessage = new System.Windows.Forms.Label();
            this.lblProcessMessage = new System.Windows.Forms.Label();
            this.palMessage.SuspendLayout();
            this.SuspendLayout();
            // 
            // palMessage
            // 
            this.palMessage.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.palMessage.Controls.Add(this.lblMessage);
            this.palMessage.Dock = System.Windows.Forms.DockStyle.Fill;
            this.palMessage.Location = new System.Drawing.Point(0, 0);
            this.palMessage.Margin = new System.Windows.Forms.Padding(4, 37, 4, 4);
            this.palMessage.Name = "palMessage";
            this.palMessage.Size = new System.Drawing.Size(664, 96);
            this.palMessage.TabIndex = 0;
            this.palMessage.Visible = false;
            // 
            // lblMessage
            // 
            this.lblMessage.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblMessage.Location = new System.Drawing.Point(0, 0);
            this.lblMessage.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lblMessage.Name = "lblMessage";
            this.lblMessage.Size = new System.Drawing.Size(660, 92);
            this.lblMessage.TabIndex = 0;
            // 
            // lblProcessMessage
            // 
            this.lblProcessMessage.AutoSize = true;
            this.lblProcessMessage.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.lblProcessMessage.Location = new System.Drawing.Point(132, 33);
            this.lblProcessMessage.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lblProcessMessage.Name = "lblProcessMessage";
            this.lblProcessMessage.Size = new System.Drawing.Size(0, 18);
            this.lblProcessMessage.TabIndex = 1;
            // 
            // MessageForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(664, 96);
            this.Controls.Add(this.lblProcessMessage);
            this.Controls.Add(this.palMessage);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MessageForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "PLS lodgment";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.MessageForm_FormClosed);
            this.palMessage.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Panel palMessage;
        private System.Windows.Forms.Label lblMessage;
        private System.Windows.Forms.Label lblProcessMessage;
    }

    /// <summary>
    /// Result object for DDHelper.Add; MessageList holds the serialized ResponseModel XML, and
    /// PaymentReferenceNumber stays empty unless a clean reply carries one.
    /// </summary>
    [ComVisible(true),
    ClassInterface(ClassInterfaceType.None),
    Guid("FD9CB999-8A8E-34F7-852E-96658408B293")]
    public class DDAddResponse : IDDAddResponse
    {
        public RequestFile RequestFile { get; set; }

        public string PaymentReferenceNumber { get; set; }

        public string MaximumSeverityCode { get; set; }

        public string Message { get; set; }

        public string MessageList { get; set; }
    }

    /// <summary>
    /// Uses the same Init pattern as GRPTHelper: SbrLodgement is null until Init runs, and Add
    /// dereferences it.
    /// </summary>
    [ComVisible(true),
    ClassInterface(ClassInterfaceType.None),
    Guid("7EF7F4C9-CB08-31F3-B494-42E7F532C921")]
    public class DDHelper : IDDHelper
    {
        private string AssistantHandle = "";
        private string AssemblyPath = "";
        public SBRLodgement SbrLodgement = null;

        public DDHelper() { }

        public DDHelper(string assistantHandle, string assemblyPath, bool askForAuskeyPasswordIfNotCorrect, IWin32Window ownerWindow)
        {
            Init(assistantHandle, assemblyPath, askForAuskeyPasswordIfNotCorrect, ownerWindow);
        }

        public void Init(string assistantHandle, string assemblyPath, bool askForAuskeyPasswordIfNotCorrect, IWin32Window ownerWindow)
        {
            AssistantHandle = assistantHandle;
            AssemblyPath = assemblyPath;
            SbrLodgement = new SBRLodgement(assistantHandle, assemblyPath, askForAuskeyPasswordIfNotCorrect, ownerWindow);
        }

        /// <summary>
        /// Builds a Submit request in which each empty argument, or an amount of 0, drops its tag.
        /// The request is sent as a SingleSync package and named clientCode plus ".ddAdd". The
        /// message and severity are then copied from the reply, and the payment reference is
        /// extracted only from a clean Information reply.
        /// </summary>
        public DDAddResponse Add(string clientCode, string TAN, int year, string periodStartDate, string periodEndDate,
                                    string roleType, string ABN, string TFN, string organisationalName, string familyName, string givenName, string DOB,
                                    string arrangedPaymentDate, string BSB, string accountNumber, string accountName, double amount,
                                    string agentABN, string agentContactName, string agentPhoneAreaCode, string agentPhoneNumber,
                                    string signatureDate, string signatureIndicator, bool raiseExceptionIfValidationError)
        {
            const string requestType = "Submit";

            RequestFile requestFile = new RequestFile();
            MappingHelper mappingHelper = new MappingHelper();

            string requestString = "^AWRDA" +
                                 "^ABB" + year.ToString() +
                                 "^ARA" + periodStartDate +
                                 "^ARB" + periodEndDate +
                                 "^AAE" + TAN +
                                (string.IsNullOrEmpty(roleType) ? "" : "^009" + roleType) +
                                (string.IsNullOrEmpty(ABN) ? "" : "^004" + ABN) +
                                (string.IsNullOrEmpty(TFN) ? "" : "^AAD" + TFN) +
                                (string.IsNullOrEmpty(organisationalName) ? "" : "^AAU" + organisationalName) +
                                (string.IsNullOrEmpty(familyName) ? "" : "^ABF" + familyName) +
                                (string.IsNullOrEmpty(givenName) ? "" : "^ABG" + givenName) +
                                (string.IsNullOrEmpty(DOB) ? "" : "^ABQ" + DOB) +
                                (string.IsNullOrEmpty(arrangedPaymentDate) ? "" : "^014" + arrangedPaymentDate) +
                                (string.IsNullOrEmpty(BSB) ? "" : "^ABV" + BSB) +
                                (string.IsNullOrEmpty(accountNumber) ? "" : "^BFE" + accountNumber) +
                                (string.IsNullOrEmpty(accountName) ? "" : "^ANH" + accountName) +
                                 (amount == 0 ? "" : "^018" + amount) +
                                (string.IsNullOrEmpty(agentABN) ? "" : "^001" + agentABN) +
                                (string.IsNullOrEmpty(agentContactName) ? "" : "^ACR" + agentContactName) +
                                (string.IsNullOrEmpty(agentPhoneAreaCode) ? "" : "^BLI" + agentPhoneAreaCode) +
                                (string.IsNullOrEmpty(agentPhoneNumber) ? "" : "^BLJ" + agentPhoneNumber) +
                                (string.IsNullOrEmpty(signatureDate) ? "" : "^022" + signatureDate) +
                                (string.IsNullOrEmpty(signatureIndicator) ? "" : "^019" + signatureIndicator) +
                                 "^ZZZ";


            List<string> elsDatas = mappingHelper.ReadElsData(requestString);
            DDAddResponse DDAddResponse = new DDAddResponse();
            requestFile.PopulateData(mappingHelper, elsDatas, requestType, 0, "", "");

            requestFile.FileName = clientCode + ".ddAdd";
            // Year 2017 gives false and 2018 or later gives true; the flag is passed to
            // SendRequest.
            bool isCore2 = year >= 2018;
            DDAddResponse.RequestFile = SbrLodgement.SendRequest(requestFile, requestType, false, false, true, Sbr2LodgementHelper.PackageMessageType.SingleSync, raiseExceptionIfValidationError, agentABN, isCore2, true);
            DDAddResponse.PaymentReferenceNumber = "";

            var responseModel = DDAddResponse.RequestFile.Response;

            if ((responseModel != null))
            {
                DDAddResponse.MaximumSeverityCode = responseModel.MaximumSeverityCode;
                DDAddResponse.Message = responseModel.Message;
                                                
                if (string.IsNullOrEmpty(DDAddResponse.Message) && responseModel.MessageList.Count > 0)
                {
                    // The loop does not stop at the first match, so the last Error item wins: for
                    // items Error "a", Warning "b", Error "c", Message becomes "c". The comparison
                    // is case-sensitive, and a null severity throws.
                    foreach (var msgItem in responseModel.MessageList) 
                    {
                        if (msgItem.MessageEventItemSeverityCode.Equals("Error"))
                        {
                            DDAddResponse.Message = msgItem.MessageEventItemShortDescription;
                        }
                    }
                    if (string.IsNullOrEmpty(DDAddResponse.Message))
                    {
                        var msgItem = responseModel.MessageList[0];
                        DDAddResponse.Message = msgItem.MessageEventItemShortDescription;
                    }
                }
               
                // Any non-empty message is logged as an error, including a purely informational
                // one.
                if (!string.IsNullOrEmpty(DDAddResponse.Message))
                {
                    Logger.Log.Error("DDAdd error: " + DDAddResponse.Message);
                }
                XmlSerializer serializer = new XmlSerializer(typeof(ResponseModel));
                using (StringWriter sw = new StringWriter())
                {
                    serializer.Serialize(sw, responseModel);
                    DDAddResponse.MessageList = sw.ToString();
                }

                // The reference is taken only when the request had no error and the severity is
                // exactly "Information"; when several responses hold the element, the last one
                // found wins.
                if ((!(DDAddResponse.RequestFile.IsError)) && (responseModel.MaximumSeverityCode == "Information") && (responseModel.responses != null))
                {
                    XNamespace iitrNS = "http://www.sbr.gov.au/ato/iitr";

                    foreach (XElement response in responseModel.responses)
                    {
                        XElement confirmationNumberEle = response.Descendants(iitrNS + "PaymentRecord.AgencyGeneratedReference.Number").FirstOrDefault();
                        if (confirmationNumberEle != null)
                        {
                            DDAddResponse.PaymentReferenceNumber = confirmationNumberEle.Value;
                        }
                    }
                }
            }
            else
            {
                // With no ResponseModel, the error text comes from the local requestFile that was
                // populated and sent, not from the returned one.
                DDAddResponse.MaximumSeverityCode = "Error";
                DDAddResponse.Message = requestFile.Error;
            }
            return DDAddResponse;
        }
    }
}
