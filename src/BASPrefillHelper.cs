/*
 * Runs a two-step prefill exchange with the Australian Tax Office for activity statements. In the
 * first step, a list request finds which statements are available. In the second, a prefill
 * request for one chosen statement returns data that is turned back into ELS text. SendListRequest
 * and SendPrefillRequest map ELS text to a data object, write an instance file through one shared
 * InstanceHelper, send it with RequesterHelper, and leave the response or the error on a
 * RequestFile. CheckListResponse turns the list response into DocumentItems; GetPrefillRequest
 * builds the ELS text for a chosen item; checkPrefillResponse converts the returned document to
 * ELS. The AUSkey file, ABN and password come from LodgeServiceUtils whenever the caller passes
 * none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Xml.Linq;
using System.ComponentModel;
using System.Runtime.InteropServices;
using SBRLibrary;


namespace SBRLodge_Service
{
    /// <summary>
    /// Holds one LodgeServiceUtils for credential lookups and one lazily built InstanceHelper,
    /// which both send methods share across calls.
    /// </summary>
    public class BASPrefillHelper
    {

        LodgeServiceUtils Utility;
        /// <summary>
        /// Stays null until the first send creates it. That first call's partner type and tracking
        /// strings are passed to its constructor, and every later send on this helper reuses the
        /// same instance.
        /// </summary>
        SBRLibrary.InstanceHelper InstanceHelper;
        string AssistantHandle;
        /// <summary>
        /// Read only by SendPrefillRequest. SendListRequest takes its own prompt flag and owner
        /// window as parameters instead.
        /// </summary>
        bool AskForAuskeyPasswordIfNotCorrect;
        IWin32Window OwnerWindow;


        /// <summary>
        /// Only stores settings and builds the utility object. No credentials are read and no
        /// InstanceHelper is created until a method needs them.
        /// </summary>
        public BASPrefillHelper(string assistantHandle, string assemblyPath, bool askForAuskeyPasswordIfNotCorrect, IWin32Window ownerWindow)
        {

            this.AssistantHandle = assistantHandle;
            this.Utility = new LodgeServiceUtils(assistantHandle, assemblyPath);
            this.AskForAuskeyPasswordIfNotCorrect = askForAuskeyPasswordIfNotCorrect;
            this.OwnerWindow = ownerWindow;
        }

        /// <summary>
        /// Checks the credentials in order and stops at the first failure. A missing AUSkey path
        /// gives -1, a path whose file does not exist gives -2, and no ABN (neither passed nor
        /// stored) gives -3. Otherwise it returns 0.
        /// </summary>
        public int CheckCredentials(string abn="")
        {
            string auskeyFile = this.Utility.GetAusKeyFile();

            int errorCode = 0;

            if (string.IsNullOrEmpty(auskeyFile))
            {
                errorCode = -1;
            }
            else if (!File.Exists(auskeyFile))
            {
                errorCode = -2;
            }
            else
            {
                // An explicit abn argument wins; the stored ABN is looked up only when the
                // argument is empty.
                if (string.IsNullOrEmpty(abn))
                    abn = this.Utility.GetABN();

                if (string.IsNullOrEmpty(abn))
                {
                    errorCode = -3;
                }
                else
                {
                    // The password is fetched here, but its value does not affect the returned
                    // code.
                    this.Utility.GetPassword();
                }
            }

            return errorCode;
        }

        /// <summary>
        /// Turns a code into text for the user. Case -2 reads the AUSkey path again so the message
        /// names the file currently configured, and any code without its own case falls to the
        /// generic text.
        /// </summary>
        public string GetErrorFromCredentialsCode(int errorCode)
        {
            switch(errorCode)
            {
                case -1:
                    return "Cannot find Auskey path in registry";
                case -2:
                    string auskeyFile = this.Utility.GetAusKeyFile();
                    return "Cannot find " + auskeyFile;
                case -3:
                    return "Please provide your ABN in the ASSISTANT options.";
                case -4:
                    return "Cannot find AusKey password";
                case -9:
                    return "Error occurred";
                case 0:
                    return "Credential loaded.";
                default:
                     return "Error loading credentials";
            }
        }

        /// <summary>
        /// Send BAS or IAS request file
        /// </summary>
        /// <param name="reqFile"></param>
        /// <returns></returns>
        public RequestFile SendListRequest(RequestFile reqFile, bool askForAuskeyPasswordIfNotCorrect, IWin32Window ownerWindow, string abn = "", string password = "")
        {
            // Stays null when mapping yields no data object or no instance file is written.
            // Callers therefore get null, not an error-flagged RequestFile, for those failures.
            RequestFile result = null;

            List<RequestFileHelper> requestFiles = new List<RequestFileHelper>();
            string requestType = reqFile.RequestType;
            string instanceFile;
            // ToString gives the ELS text, taken from ElsData when it is loaded and otherwise read
            // from the file on disk.
            string elsText = reqFile.ToString();



            if (string.IsNullOrEmpty(abn))
                abn = this.Utility.GetABN();

            if (string.IsNullOrEmpty(password))
                password = this.Utility.GetPassword();

            
            string partnerTypeString;
            string trackingCategoryString;
            string trackingCategoryDescription;

            //Generate instance file
            FormObject initFormObject;
            // PopulateRequest can rewrite requestType through ref, so the tracking strings below
            // use the mapped value. The send call, however, still passes reqFile.RequestType.
            SBRLibrary.DataObject dataObject = new SBRMapping.MappingHelper().MappingHelperService.PopulateRequest(
                    0,
                    string.Empty,
                    elsText,
                    abn,
                    ref requestType,
                    string.Empty,
                    -1,
                    out initFormObject);


            if (dataObject != null)
            {
                // The TAN is taken from the in-memory ELS list when there is one and otherwise
                // from the file, the same order ToString uses.
                if (reqFile.ElsData != null)
                {
                    reqFile.TAN = new SBRMapping.MappingHelper().GetTAN(reqFile.ElsData);
                }
                else
                {
                    reqFile.TAN = new SBRMapping.MappingHelper().GetTAN(reqFile.File);
                }

                // The current tick count goes into the instance description so that each request
                // instance file gets a distinct name.
                string ticks = DateTime.Now.Ticks.ToString();

                partnerTypeString = "ATO Property";
                trackingCategoryString = string.Format("{0} {1} Request", dataObject.FormType, requestType);
                trackingCategoryDescription = string.Format("ATO {0} {1} {2} Request Instance {3}.xml", new object[]
				{
					dataObject.FormType,
                    requestType,
					reqFile.Year,
					ticks
				});
                IList<ValidationError> validationErrors = new List<ValidationError>();

                // Only the first call's tracking strings reach the constructor; CreateInstance
                // below is still given this call's strings.
                if (InstanceHelper == null)
                    InstanceHelper = new SBRLibrary.InstanceHelper(partnerTypeString, trackingCategoryString, trackingCategoryDescription);

				bool isSoftwareClosing = false;
                bool indShowErrMsg = false;

				instanceFile = this.InstanceHelper.CreateInstance(trackingCategoryString, trackingCategoryDescription, dataObject, initFormObject, validationErrors, isSoftwareClosing, "", indShowErrMsg);
                // An empty path means the instance could not be created. Nothing is sent and the
                // method returns null.
                if (!string.IsNullOrEmpty(instanceFile))
                {
                    requestFiles.Add(new RequestFileHelper { instanceFilePath = instanceFile, formType = dataObject.FormType});

                    try
                    {
                        //Send Request to ATO
                        RequesterHelper reqHelper = new RequesterHelper(askForAuskeyPasswordIfNotCorrect, ownerWindow);
                        SBRLibrary.ResponseModel responseModel = reqHelper.SendRequest(this.Utility.GetAusKeyFile(),
                            abn ,password , requestFiles,  dataObject.FormType, reqFile.RequestType, this.Utility.IsTestGateway);

                        // The response is stored on the caller's RequestFile, which
                        // CheckListResponse later reads.
                        reqFile.Response = responseModel;
                    }
                    catch (ABNMismatchException abnex)
                    {
                        reqFile.IsError = true;
                        reqFile.Error = "ABN does not match the AUSkey.";
                        Common.Logger.Log.Error(reqFile.Error, abnex);
                    }
                    catch (SBRLibrary.ConnectionException cex)
                    {
                        reqFile.IsError = true;
                        reqFile.Error = "We couldn’t connect to the Australian Tax Office." +
                            "Please check your Internet connection and try again." +
                            "If the problem persists, contact support on 1800 000 000.";

                        Common.Logger.Log.Error(reqFile.Error, cex);

                    }
                    catch (Exception ex)
                    {
                        reqFile.IsError = true;
                        reqFile.Error = "Prefill failure. Please contact Software Assistant Support.";
                        Common.Logger.Log.Error(reqFile.Error, ex);
                    }
                    finally
                    {
                        // Runs on success and after any caught exception, so once an instance file
                        // exists the caller always gets reqFile back.
                        result = reqFile;
                    }

                }
            }

			return result;
        }

        /// <summary>
        /// Check the response to the request for a ELS file
        /// </summary>
        /// <returns></returns>
        public BASPrefillStatus CheckListResponse(RequestFile rf, string currentMessage, string abn = "")
        {

            if (string.IsNullOrEmpty(abn))
                abn = this.Utility.GetABN();

            // The status always carries rf, even when rf is null or in error, so the caller can
            // tie it back to the request.
            BASPrefillStatus fileStatus = new BASPrefillStatus();
            fileStatus.Message = currentMessage;
            fileStatus.RequestFile = rf;

            if (rf != null)
            {

                if (!rf.IsError)
                {
                    SBRLibrary.ResponseModel responseModel = rf.Response;
                    SBRMapping.MappingHelper mh = new SBRMapping.MappingHelper();
                    List<string> mapList;
                    // The ELS list comes from memory when loaded and otherwise from the file. It
                    // is used both for display and for the reporting party ABN in the
                    // authorisation message.
                    if (rf.ElsData != null)
                    {
                        mapList = rf.ElsData;
                    }
                    else
                    {
                        mapList = mh.ReadElsFile(rf.File);
                    }

                    fileStatus.ELSDataList = mapList;

                    string messageType;
                    // Only an "Information" severity is treated as success. Any other value,
                    // including a missing one, takes the error branch.
                    if (responseModel.MaximumSeverityCode == "Information")
                    {
                        // Only the first document of the response is bound.
                        var docList = BindList(responseModel.Documents[0].Document, rf.FormType);
                        fileStatus.MessageList = docList;
                        if (docList.Count > 0)
                        {
                            // Example: one item with ProcessStatus "DSP" gives the single-prefill
                            // code. One item with any other status, or two or more items, gives
                            // the multiple code.
                            if (docList.Count == 1 && docList.First().ProcessStatus == "DSP") {
                                fileStatus.StatusCode = BASPrefillStatus.PS_SINGLE_BAS_PREFILL_AVAIL; //only draft 
                            } else {
                                fileStatus.StatusCode = BASPrefillStatus.PS_MULTIPLE_BAS_PREFILL_AVAIL; // logded & draft
                            }
                        }
                        else
                        {
                            fileStatus.StatusCode = BASPrefillStatus.PS_NO_BAS_PREFILL_AVAIL; // No Document On Received
                        }
                        // Set on the success path too, so MessageType alone does not tell a
                        // success from a warning.
                        messageType = "Warning";

                    }
                    else
                    {
                        // A non-empty ExceptionMessage replaces the message and is the only path
                        // that sets "Error".
                        fileStatus.IsErrorResponse = true;

                        //See if any error found

                        if (!string.IsNullOrEmpty(responseModel.ExceptionMessage))
                        {
                            fileStatus.Message = responseModel.ExceptionMessage;
                            messageType = "Error";
                        }
                        else
                        {
                            if (responseModel.MessageList != null && responseModel.MessageList.Count > 0)
                            {
                                foreach (SBRLibrary.ResponseModel.MessageItem msg in responseModel.MessageList)
                                {
                                    // This code overwrites the whole message with the
                                    // authorisation text, dropping anything gathered so far. Later
                                    // messages in the list are still appended after it.
                                    if (msg.MessageEventItemErrorCode == "CMN.ATO.GEN.200000") {
                                        fileStatus.Message = "You are not authorised to perform this task for this taxpayer.\n\rAgent ABN: "+ abn + "\n\rAgent no: " + new SBRMapping.MappingHelper().GetTAN(rf.File) + "\n\r Entity(Reporting party) ABN: " + mh.MappingHelperService.GetValueFromElsList(mapList, "EBN");
                                    } else {
                                        // Descriptions are appended with no separator. Example:
                                        // starting from an empty message, short descriptions "A"
                                        // and "B" give "AB".
                                        fileStatus.Message += msg.MessageEventItemShortDescription;
                                    }
                                }

                            }
                            else
                            {
                                fileStatus.Message = responseModel.Message;
                            }

                            messageType = "Warning";
                        }

                    }

                    fileStatus.MessageType = messageType;

                }
                else
                {
                    // A request that failed while sending shows its stored error here and is not
                    // parsed.
                    fileStatus.Message = rf.Error;
                    fileStatus.IsError = true;

                }



            }
            else
            {
                fileStatus.IsError = true;
            }
            return fileStatus;

        }
        //Binds the XML response to the List<T> object
        private List<DocumentItem> BindList(XElement xList, string formType)
        {
            List<DocumentItem> list = new List<DocumentItem>();

            if (xList != null)
            {
                if (xList.Elements("{http://sbr.gov.au/rprt/ato/as/as.0001.list.response.02.00.report}Statement").Count() > 0)
                {
                    foreach (XElement statementElement in xList.Elements("{http://sbr.gov.au/rprt/ato/as/as.0001.list.response.02.00.report}Statement"))
                    {

                        var item = new DocumentItem();

                        //Document ID
                        XElement docIDElement = statementElement.Element("{http://sbr.gov.au/icls/py/pyin/pyin.02.00.data}BusinessDocument.GovernmentGeneratedIdentifier.Text");
                        item.Identifier = docIDElement.Value;

                        // contextRef links the statement to a context element among xList's direct
                        // children, matched by its id attribute.
                        string contextRef = docIDElement.Attribute("contextRef").Value;

                        var contextElement = xList.Elements().FirstOrDefault(i => i.Name == "{http://www.xbrl.org/2003/instance}context" && i.Attribute("id") != null && i.Attribute("id").Value == contextRef);

                        // Without a matching context, ABN and the dates stay unset while the
                        // report fields are still filled.
                        if (contextElement != null)
                        {
                            var entityElement = contextElement.Element("{http://www.xbrl.org/2003/instance}entity");
                            if (entityElement != null)
                            {
                                XElement abnElement = entityElement.Element("{http://www.xbrl.org/2003/instance}identifier");

                                if (abnElement != null)
                                    item.ABN = abnElement.Value;

                            }
                            var periodElement = contextElement.Element("{http://www.xbrl.org/2003/instance}period");

                            if (periodElement != null)
                            {
                                var start = periodElement.Element("{http://www.xbrl.org/2003/instance}startDate");
                                var end = periodElement.Element("{http://www.xbrl.org/2003/instance}endDate");

                                if (start != null)
                                    item.StartDate = start.Value;

                                if (end != null)
                                    item.EndDate = end.Value;
                            }

                        }

                        // These report fields are read with .Value directly, so each Statement is
                        // expected to contain all of them.
                        item.ReportName = statementElement.Element("{http://sbr.gov.au/icls/py/pyin/pyin.02.00.data}Report.Name.Text").Value;

                        item.ReportType = statementElement.Element("{http://sbr.gov.au/icls/py/pyin/pyin.02.00.data}Report.TypeVariation.Code").Value;

                        item.PaymentDueDate = statementElement.Element("{http://sbr.gov.au/icls/py/pyin/pyin.02.00.data}PaymentRecord.Due.Date").Value;
                        item.Revision = statementElement.Element("{http://sbr.gov.au/icls/py/pyin/pyin.02.00.data}Report.Statement.Revision.Indicator").Value;
                        item.ProcessStatus = statementElement.Element("{http://sbr.gov.au/icls/py/pyin/pyin.02.00.data}Report.ProcessStatus.Code").Value;
                        item.LodgmentDueDate = statementElement.Element("{http://sbr.gov.au/icls/py/pyin/pyin.02.00.data}Lodgment.Due.Date").Value;

                        item.FormType = formType;

                        // Each form type accepts its own set of report type codes. A statement
                        // whose code is outside the set for formType is dropped.
                        if (formType == "IA" && (item.ReportType == "B" || item.ReportType == "I" || item.ReportType == "J" || item.ReportType == "N" || item.ReportType == "R"))
                        {
                            list.Add(item);
                        }
                        if (formType == "BA" && (item.ReportType == "A" || item.ReportType == "C" || item.ReportType == "D" || item.ReportType == "F" || item.ReportType == "G" || item.ReportType == "P" || item.ReportType == "U" || item.ReportType == "W" || item.ReportType == "X" || item.ReportType == "Y" || item.ReportType == "Z" || item.ReportType == "V" || item.ReportType == "S" || item.ReportType == "T" || item.ReportType == "H" || item.ReportType == "Q"))
                        {
                            list.Add(item);

                        }
                    }
                }
            }


            // For "OB" and "OI" the list is narrowed again by exact report name; any other form
            // type leaves it unchanged.
            switch (formType)
            {
                case "OB":
                    list = list.Where(i => (i.ReportName == "Business Activity Statement")).ToList();
                    break;
                case "OI":
                    list = list.Where(i => (i.ReportName == "Consolidated Activity Statement" || i.ReportName == "Instalment Activity Statement")).ToList();
                    break;
            }



            return list;
        }

        /// <summary>
        /// Generates prefill request set
        /// </summary>
        /// <param name="rf">request file</param>
        /// <param name="item">selected item</param>
        /// <returns></returns>
        public string GetPrefillRequest(RequestFile rf, DocumentItem item)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("^AWR" + rf.FormType);
            sb.Append("^EAA" + item.Identifier + "\r\n");
            sb.Append("^OBC1\r\n");
            // StartDate and EndDate come from the list response as text. They are parsed with the
            // current culture and written back as ddMMyyyy.
            sb.Append("^ARA" + DateTime.Parse(item.StartDate).ToString("ddMMyyyy") + "\r\n");
            sb.Append("^ARB" + DateTime.Parse(item.EndDate).ToString("ddMMyyyy") + "\r\n");
            sb.Append("^EBN" + item.ABN + "\r\n");

            // The AAE segment is left out when the list step found no TAN.
            if (!string.IsNullOrEmpty(rf.TAN))
                sb.Append("^AAE" + rf.TAN);

            sb.Append("^ZZZ");

            return sb.ToString();
        }

        /// <summary>
        /// Send BAS or IAS request file
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public RequestFile SendPrefillRequest(string data, string abn = "", string password = "")
        {
            if (string.IsNullOrEmpty(abn))
                abn =  this.Utility.GetABN();

            if (string.IsNullOrEmpty(password))
                password =  this.Utility.GetPassword();



            // Unlike SendListRequest, this method never returns null. If mapping or instance
            // creation fails, it returns an empty RequestFile with IsError false and no Response,
            // which checkPrefillResponse takes as an error.
            var result = new RequestFile();

            List<RequestFileHelper> requestFiles = new List<RequestFileHelper>();
            // Passed by ref, so the mapping may change it. The changed value is what the tracking
            // strings and the send call use.
            string requestType = "Prefill";
            string instanceFile;

            List<string> elsList = new List<string>();

            string partnerTypeString = string.Empty;
            string trackingCategoryString = string.Empty;
            string trackingCategoryDescription = string.Empty;

            //Generate instance file
            
            var mapHelper = new SBRMapping.MappingHelper();
            FormObject initFormObject;
            SBRLibrary.DataObject dataObject = mapHelper.MappingHelperService.PopulateRequest(
                    0, 
                    string.Empty, 
                    data, 
                    abn, 
                    ref requestType, 
                    string.Empty, 
                    -1, 
                    out initFormObject);


            if (dataObject != null)
            {
                // The tick count keeps each instance file name distinct. Unlike the list request,
                // the description has no year.
                string ticks = DateTime.Now.Ticks.ToString();
                // Track 
                partnerTypeString = "ATO Property";
                trackingCategoryString = string.Format("{0} {1} Request", dataObject.FormType, requestType);
                trackingCategoryDescription = string.Format("ATO {0} {1} Request Instance {2}.xml", dataObject.FormType, requestType, ticks);
                IList<ValidationError> validationErrors = new List<ValidationError>();

        
                // Reuses the helper created by any earlier send, so its constructor arguments may
                // come from a list request.
                if (InstanceHelper == null)
                    InstanceHelper = new InstanceHelper(partnerTypeString, trackingCategoryString, trackingCategoryDescription);

                bool isSoftwareClosing = false;
                bool indShowErrMsg = false;

                instanceFile = InstanceHelper.CreateInstance(trackingCategoryString, trackingCategoryDescription, dataObject, initFormObject, validationErrors, isSoftwareClosing, "", indShowErrMsg);

                if (!string.IsNullOrEmpty(instanceFile))
                {
                    requestFiles.Add(new RequestFileHelper { instanceFilePath = instanceFile, formType = dataObject.FormType });

                    try
                    {
                        //Send Request to ATO
                        SBRLibrary.ResponseModel responseModel = new RequesterHelper(AskForAuskeyPasswordIfNotCorrect, OwnerWindow).SendRequest(
                            this.Utility.GetAusKeyFile(), abn, password,
                            requestFiles, dataObject.FormType, requestType, this.Utility.IsTestGateway);

                        
                        result.Response = responseModel;


                        // FormType is copied from the request's own AWR entry only after a send
                        // that did not throw. checkPrefillResponse needs it to choose the mapping
                        // template.
                        if (!string.IsNullOrEmpty(data))
                        {
                            elsList = mapHelper.ReadElsData(data);
                            result.FormType = mapHelper.MappingHelperService.GetValueFromElsList(elsList, "AWR");
                        }

                        // The error path is taken only when severity is "Error" and a message is
                        // present. An error severity with an empty message keeps IsError false.
                        if (responseModel.MaximumSeverityCode.Equals("Error") && !string.IsNullOrEmpty(responseModel.Message))
                        {
                            result.IsError = true;
                            result.Error = responseModel.Message;
                            Common.Logger.Log.Error(result.Error);
                        }
                    }
                    catch (ABNMismatchException abnex)
                    {
                        result.IsError = true;
                        result.Error = "ABN does not match the AUSkey.";
                        Common.Logger.Log.Error(result.Error, abnex);
                    }
                    catch (SBRLibrary.ConnectionException cex)
                    {
                        result.IsError = true;
                        result.Error = "We couldn’t connect to the Australian Tax Office." +
                            "Please check your Internet connection and try again." +
                            "If the problem persists, contact support on 1800 000 000.";

                        Common.Logger.Log.Error(result.Error, cex);

                    }
                    catch (Exception ex)
                    {
                        result.IsError = true;
                        result.Error = "Prefill failure. Please contact Software Assistant Support.";
                        Common.Logger.Log.Error(result.Error, ex);
                    }
                    finally
                    {
                      
                    }
                }
            }


            return result;
        }

        /// <summary>
        /// Converts the first document of a prefill response into one ELS string, stored as the
        /// only entry of ELSDataList. When there are no documents, or the first has no XML, it
        /// returns a status that this method leaves with neither an error nor ELSDataList set.
        /// </summary>
        public BASPrefillStatus checkPrefillResponse(RequestFile reqFile)
        {
            BASPrefillStatus fileStatus = new BASPrefillStatus();

            if (reqFile != null)
            {
                // A request that was never sent (no Response) is an error with its Error as the
                // message.
                if (!reqFile.IsError && reqFile.Response != null)
                {
                    if (reqFile.Response.Documents != null && reqFile.Response.Documents.Count > 0)
                    {
                        var firstDoc = reqFile.Response.Documents.FirstOrDefault();

                        var mapHelper = new SBRMapping.MappingHelper();

                        if (firstDoc != null && firstDoc.Document != null)
                        {

                            
                            string map = "";

                            Common.Logger.Log.Debug("Prefill response:\n" + firstDoc.Document.ToString());
                        

                            // Form type "IA" uses the IA mapping template. Every other value,
                            // including null, uses the BA template.
                            if (reqFile.FormType == "IA")
                            {
                                map = new SBRMapping.MappingHelper().GenerateElsFile(firstDoc.Document, mapHelper.MappingHelperService.GetMappingTemplateFromResourceFile("IA"), "IA");
                            }
                            else
                            {
                                map = new SBRMapping.MappingHelper().GenerateElsFile(firstDoc.Document, mapHelper.MappingHelperService.GetMappingTemplateFromResourceFile("BA"), "BA");
                            }

                            fileStatus.ELSDataList = new List<string>();
                            fileStatus.ELSDataList.Add(map);

                        }
                    }

                }
                else
                {

                    fileStatus.IsError = true;
                    // Message is the stored Error, which stays null for a request that was built
                    // but never got a response.
                    fileStatus.Message = reqFile.Error;

                }
            }
            else
            {
                // A null request gives an error status with no message.
                fileStatus.IsError = true;
            }



            return fileStatus;

        }



    }

    /// <summary>
    /// Carries one request through the prefill steps. It holds the parsed ELS entries, the fields
    /// taken from them, the gateway response and the error state. It is exposed to COM through
    /// IRequestFile only, with no class interface generated.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    [Guid("30C8DC78-D65A-3CE5-B209-0F33A0DF54E7")]
    public class RequestFile : IRequestFile
    {
        public int ID { get; set; }

        public bool IsSelected { get; set; }
        public string File { get; set; }
        public string FileName { get; set; }
        public string FormType { get; set; }
        public string FormName { get; set; }
        public string Status { get; set; }
        public string Details { get; set; }
        public string FormData { get; set; }
        public string TAN { get; set; }
        public string RequestType { get; set; }
        public int? Year { get; set; }
        /// <summary>
        /// Filled from the ABB entry, or from CommonUtils.CurrentFinancialYear when ABB is absent.
        /// </summary>
        public int FinancialYear { get; set; }  // publishing year
        public string Version { get; set; }
        public bool IsSubmit { get; set; }
        public string BusinessName { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Period { get; set; }
        public string DocumentId { get; set; } // This field is in LDML segment 'EAA'
        public string LodgmentType { get; set; }
        /// <summary>
        /// Set by SendListRequest or SendPrefillRequest after a send that did not throw. It stays
        /// null when the request failed before or during sending.
        /// </summary>
        public ResponseModel Response { get; set; }
        public bool IsError { get; set; }
        public string Error { get; set; }
        public Exception Exception { get; set; }
        /// <summary>
        /// When non-null, ToString and the send methods use this list and do not read File again.
        /// </summary>
        public List<string> ElsData { get; set; }

        //reset
        public void Initialize()
        {
            this.IsSubmit = false;
            this.Exception = null;
            this.IsError = false;
            this.Error = "";
        }


        public RequestFile()
        {

        }

        /// <summary>
        /// Reads the ELS entries from the file once and keeps them in ElsData. ID is the FileInfo
        /// object's hash code.
        /// </summary>
        public RequestFile(FileInfo fileInfo, string requestType)
        {
            var mapHelper = new SBRMapping.MappingHelper();
            var dataList = mapHelper.ReadElsFile(fileInfo.FullName);


            PopulateData(mapHelper, dataList, requestType, fileInfo.GetHashCode(), fileInfo.FullName, fileInfo.Name);


        }


        /// <summary>
        /// Populate RequestFile by ELS data
        /// </summary>
        /// <param name="mapHelper"></param>
        /// <param name="list">ELS list</param>
        /// <param name="requestType"></param>
        /// <param name="id"></param>
        /// <param name="fullfileName"></param>
        /// <param name="fileName"></param>
        public void PopulateData(SBRMapping.MappingHelper mapHelper,List<string> list, string requestType, int id, string fullfileName, string fileName)
        {
            this.FormType = mapHelper.MappingHelperService.GetValueFromElsList(list, "AWR");
            // The form name depends on both the AWR form type and the request type.
            this.FormName = FormNames.getNameByType(FormType, requestType);
            string endDateFromElsString = mapHelper.MappingHelperService.GetValueFromElsList(list, "ARB");
            string strtDateFromElsString = mapHelper.MappingHelperService.GetValueFromElsList(list, "ARA");
            this.BusinessName = mapHelper.MappingHelperService.GetValueFromElsList(list, "AAU");
            this.FirstName = mapHelper.MappingHelperService.GetValueFromElsList(list, "ABG");
            this.LastName = mapHelper.MappingHelperService.GetValueFromElsList(list, "ABF");
            this.DocumentId = mapHelper.MappingHelperService.GetValueFromElsList(list, "EAA");
            this.Version = mapHelper.MappingHelperService.GetValueFromElsList(list, "BGF");
            string pubYear = mapHelper.MappingHelperService.GetValueFromElsList(list, "ABB");

            if (string.IsNullOrEmpty(pubYear))
                this.FinancialYear = Common.CommonUtils.CurrentFinancialYear();
            else
                this.FinancialYear = int.Parse(pubYear);


            // Year prefers the ABB publishing year. Otherwise it takes the last four characters of
            // the ddMMyyyy end date, the yyyy part, whether or not a '~' leads it. It stays null
            // when neither is present.
            int? year = null;

            // Example: with no ABB, an ARB value of "~31122020" ends in "2020", so Year is 2020.
            if (!string.IsNullOrEmpty(pubYear))
                year = int.Parse(pubYear);
            else if (!string.IsNullOrEmpty(endDateFromElsString))
                year = int.Parse(endDateFromElsString.Substring(endDateFromElsString.Length - 4));

            this.IsSelected = false;
            
            this.ID = id;
            this.File = fullfileName;
            this.FileName = fileName;
            // Every populated request starts as "Signed" and not submitted, whatever its earlier
            // state.
            this.Status = "Signed";
            this.IsSubmit = false;
            this.Details = "";
            this.FormData = "";
            this.RequestType = requestType;
            this.Year = year;
            this.Period = GetPeriod(strtDateFromElsString, endDateFromElsString);
            this.LodgmentType = "";
            this.ElsData = list;
        }



        public override string ToString()
        {
            //to improve peference, avoid reading files everytime

            if (ElsData != null)
            {
                var result = "";

                if (ElsData.Count > 0)
                    result = "^";

                // Each ELS entry is joined behind a leading "^", so entries "AWRBA" and "EAA1"
                // give "^AWRBA^EAA1"; no entries give "".
                return result + string.Join("^", ElsData);

            }
            else
            {
                // Without ElsData the file is read whole on each call; the using block closes the
                // reader even when reading throws.
                using (StreamReader sr = new StreamReader(this.File))
                {
                    return sr.ReadToEnd();
                }
            }

        }




        /// <summary>
        /// Turns ARA and ARB dates (ddMMyyyy, optionally after one leading '~') into a display
        /// period. It returns "" when either date is missing.
        /// </summary>
        private static string GetPeriod(string fromDate, string toDate)
        {

            if (string.IsNullOrEmpty(fromDate) || string.IsNullOrEmpty(toDate))
                return "";


            if (fromDate.IndexOf('~') == 0)
                fromDate = fromDate.Substring(1);

            if (toDate.IndexOf('~') == 0)
                toDate = toDate.Substring(1);


            // Reorders ddMMyyyy as yyyy/MM/dd before DateTime.Parse, so the parse does not depend
            // on whether the culture puts the day or the month first.
            string tempFromDate = fromDate.Substring(4) + "/" + fromDate.Substring(2, 2) + "/" + fromDate.Substring(0, 2);
            string tempToDate = toDate.Substring(4) + "/" + toDate.Substring(2, 2) + "/" + toDate.Substring(0, 2);
            DateTime from = DateTime.Parse(tempFromDate);
            DateTime to = DateTime.Parse(tempToDate);

            // Only month numbers are compared. Example: March to March gives "Mar yyyy" of the end
            // date, while July to September gives "Jul - Sep yyyy".
            if (from.Month == to.Month)
            {
                return to.ToString("MMM yyyy");
            }
            else
            {
                return from.ToString("MMM") + " - " + to.ToString("MMM yyyy");
            }
        }
    }
}
