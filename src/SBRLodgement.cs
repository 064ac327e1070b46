/*
 * Takes one tax request held as ELS lines, turns it into lodgement files, sends it over one of two
 * lodgement paths and reports the result to an assistant window as pairs of numbers. SendRequest
 * drives everything. A prior-year request is written out as text files plus a TXID header in a
 * timestamped temp folder and zipped as one batch. Any other request is mapped into instance files
 * by Mapping.CreateMappingFile and can be validated. It is then lodged through GetVLodgeSbrCore
 * when LodgmentType is "SBRCore", or else through a Sbr2LodgementHelper that is created once,
 * configured and asked to ClaimRequest. Once the try block is entered, exceptions become IsError
 * and a user message on the RequestFile, and CheckResponse in the finally sets Status and sends
 * the assistant a report id, receipt parts, or 0 and 0.
 */
using Common;
using FormHandler;
using IBM_AS4Client;
using SBRLibrary;
using SBRMapping;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using static Common.Logger;


namespace SBRLodge_Service
{
    /// <summary>
    /// This class is designed to handle SBR related stuff
    /// </summary>
    public class SBRLodgement
    {
        /// <summary>
        /// Created on the first SendRequest and reused afterwards; its sbrValidationErrors list is
        /// read after each CreateMappingFile call to decide whether the request has errors.
        /// </summary>
        private Mapping elsMapping;
        private string AssistantHandle;
        private string AssemblyPath;
        private IWin32Window OwnerWindow;
        /// <summary>
        /// Source of gateway mode, key file, certificate alias, password, profile names and
        /// settings, and the channel that sends number pairs to the assistant window.
        /// </summary>
        private readonly LodgeServiceUtils _utility;
        /// <summary>
        /// Null until the first non-SBRCore lodgement, then kept for later calls, so credentials
        /// set by InitSbr2LodgementHelper carry over between requests on the same instance.
        /// </summary>
        private Sbr2LodgementHelper sbr2LodgementHelper;
        /// <summary>
        /// Passed to every CreateMappingFile call; it stays empty unless a caller sets it.
        /// </summary>
        public string TaxonomyDir { get; set; }
        /// <summary>
        /// Handed to both Sbr2LodgementHelper and RequesterHelper, so both lodgement paths use the
        /// same password-prompt setting and owner window.
        /// </summary>
        private bool AskForAuskeyPasswordIfNotCorrect;

        /// <summary>
        ///     ctor
        /// </summary>
        /// <param name="assistantHandle"></param>
        /// <param name="assemblyPath"></param>
        public SBRLodgement(string assistantHandle, string assemblyPath, bool askForAuskeyPasswordIfNotCorrect, IWin32Window ownerWindow)
        {
            // Only stores the arguments and builds _utility; the mapping and the lodgement helper
            // are created later, on first use in SendRequest.
            Log.Debug("In SBRLodgement.SBRLodgement().");
            TaxonomyDir = string.Empty;
            AssistantHandle = assistantHandle;
            AssemblyPath = assemblyPath;
            AskForAuskeyPasswordIfNotCorrect = askForAuskeyPasswordIfNotCorrect;
            OwnerWindow = ownerWindow;
            _utility = new LodgeServiceUtils(AssistantHandle, AssemblyPath);
            Log.Debug("SBRLodgement.SBRLodgement() finished.");
        }

        /// <summary>
        /// This function is used to initialize the SBR2LodgementHelper
        /// </summary>
        private void InitSbr2LodgementHelper(string agentABN = "")
        {
            // The helper is assigned before the try, so a failing setter or Initialize is logged
            // and swallowed but the field is no longer null; SendRequest then refills the key
            // location, alias and password if AuskeyLocation is still empty.
            sbr2LodgementHelper = new Sbr2LodgementHelper(AssistantHandle, AssemblyPath, AskForAuskeyPasswordIfNotCorrect, OwnerWindow);
            try
            {
                sbr2LodgementHelper.IsTest = _utility.IsTestGateway;
                sbr2LodgementHelper.AuskeyLocation = _utility.GetAusKeyFile();
                // The alias depends on agentABN only here, at first creation; later SendRequest
                // calls with another ABN reuse the same helper.
                sbr2LodgementHelper.CertificateAlias = _utility.GetCertificateAlias(agentABN);
                sbr2LodgementHelper.AusKeyPassPhrase = _utility.GetPassword();
                sbr2LodgementHelper.AssemblyPath = AssemblyPath;
                sbr2LodgementHelper.Initialize(false);
            }
            catch (Exception ex)
            {
                Log.Error("error in InitSbr2LodgementHelper", ex);
            }
        }

        /// <summary>
        ///     This function is used to do mapping and lodgment using the request file.
        /// </summary>
        /// <param name="reqFile">Request</param>
        /// <returns></returns>
        public RequestFile SendRequest(RequestFile reqFile, string requestType,
                                     bool preLodge, bool useRequestFile,
                                     bool forcePeriodStartAndEnd,
                                     Sbr2LodgementHelper.PackageMessageType messageType,
                                     bool raiseExceptionIfValidationError,
                                     string agentABN, bool dontUseXWand,
                                     bool validatePayload = false)
        {
            // The string form of the request, passed to the first mapping and again to the second
            // "Lodge" mapping after a prelodge.
            var eData = reqFile.ToString();

            if (elsMapping == null)
            {
                elsMapping = new Mapping("");
            }

            var mappingHelper = new MappingHelper();
            List<string> elsInfoList;

            // The list read here is used only to look up header values such as AAE, AAS, AAR and
            // AAT; the prior-year text files are still written from each item's own ElsData.
            if (useRequestFile)
            {
                elsInfoList = mappingHelper.ReadElsFile(Path.GetTempPath() + "\\AssistantTempDir\\ELSTOSBR-REQUEST");
            }
            else
            {
                elsInfoList = reqFile.ElsData;
            }
            // The AAE value becomes TaxAgentNumber on the lodgement helper.
            var taxAgentNumber = mappingHelper.MappingHelperService.GetValueFromElsList(elsInfoList, "AAE");

            //Convert req file object to Generic List
            var requestList = new List<RequestFile>();
            // The list holds just this request, so a prior-year batch contains one request file
            // and the TXID count AAN is 1.
            requestList.Add(reqFile);

            // Selects the zip-batch path over the mapping path, and later forces the Batch message
            // type and a blank Year.
            var isPriorYear = ResponseReportBuilder.isPriorYear(reqFile.FormType, reqFile.Year);

            var baseTempDirPath = Path.GetTempPath() + "\\AssistantTempDir";
            // ToFileTime counts 100-nanosecond intervals, which gives each call its own folder
            // name under the temp base.
            var requestFolderName = DateTime.Now.ToFileTime().ToString();

            if (!Directory.Exists(requestFolderName))
            {
                Directory.CreateDirectory(baseTempDirPath + "\\" + requestFolderName);
            }

            // prepare the instance
            List<RequestFileHelper> requestFiles;
            RequestFileHelper request;
            string formType;
            if (isPriorYear)
            {
                for (var i = 0; i < requestList.Count; i++)
                {
                    var item = requestList[i];
                    // LodgmentType "PriorYear" keeps this request off the SBRCore path and makes
                    // PostMessageToAssistant send receipt parts instead of writing a report file.
                    item.IsSubmit = true;
                    item.LodgmentType = "PriorYear";
                    if (string.IsNullOrEmpty(item.FileName))
                    {
                        // With i starting at 0 the first generated name is request1.txt; this code
                        // runs outside the try, so an IO failure here goes to the caller without
                        // CheckResponse.
                        item.FileName = "request" + (i + 1) + ".txt";
                        using (TextWriter tw = new StreamWriter(baseTempDirPath + "\\" + requestFolderName + "\\" + item.FileName))
                        {
                            foreach (string elsLine in item.ElsData)
                            {
                                tw.WriteLine(elsLine);
                            }
                        }
                    }
                    else
                    {
                        // An item that already has a FileName is copied from its File path instead
                        // of being written from ElsData.
                        File.Copy(item.File, baseTempDirPath + "\\" + requestFolderName + "\\" + item.FileName);
                    }
                }
                // The TXID header goes into the same folder before zipping, so it ends up inside
                // the archive next to the request files.
                CreatePriorTXIDFile(mappingHelper, elsInfoList, requestList, baseTempDirPath, requestFolderName);
                string zipFilePath = baseTempDirPath + "\\" + requestFolderName + ".zip";
                string error;
                // On failure the method returns before the try block, so the finally does not run
                // and CheckResponse sends no message to the assistant.
                if (!CompressUtil.CreateFromDirectory(baseTempDirPath + "\\" + requestFolderName, zipFilePath, out error, false, "", false))
                {
                    Log.Error(error);
                    reqFile.IsError = true;
                    reqFile.Error = "Unable to compress requests.";
                    return reqFile;
                }
                // The whole archive is lodged as one entry whose formType "ELS_PRIOR_YEAR"
                // identifies it downstream.
                requestFiles = new List<RequestFileHelper>();
                var requestFileHelper = new RequestFileHelper();
                requestFileHelper.instanceFilePath = zipFilePath;
                requestFileHelper.formType = "ELS_PRIOR_YEAR";
                requestFiles.Add(requestFileHelper);
            }
            else
            {

                // Variables
                var extendedSBRDocumentGenericList = new List<ExtendedSBRDocument>();

                // Perform mapping

                requestFiles = elsMapping.CreateMappingFile(eData, reqFile, ref requestType,
                                                       forcePeriodStartAndEnd, dontUseXWand, TaxonomyDir, true, extendedSBRDocumentGenericList, agentABN);

                // Perform data validation

                if (validatePayload)
                {
                    // The mapping's own error list is handed to the validator; it is the same list
                    // that the severity checks below inspect.
                    var errors = elsMapping.sbrValidationErrors;
                    CSharpValidation.Validate(extendedSBRDocumentGenericList,
                                              reqFile.Year,
                                              errors,
                                              requestType);
                }
            }

            // Only the first entry supplies formType and subFormType even if mapping returned
            // several; an empty list gives an empty formType and a null subFormType.
            request = requestFiles.FirstOrDefault();
            formType = request != null ? request.formType : string.Empty;

            // Overriding messageType here changes which profile GetLodgementProfileName picks
            // below.
            if(formType == "CHTWTHHLD" || isPriorYear)
            {
                messageType = Sbr2LodgementHelper.PackageMessageType.Batch;
            }

            try
            {
                // Any entry whose severity is "error", compared case-insensitively, throws when
                // raiseExceptionIfValidationError is set; the catch-all below takes it, so the
                // caller gets the generic lodgement failure message and not the list.
                if (elsMapping.sbrValidationErrors.FirstOrDefault(e => string.Compare(e.SeverityCode, "error", StringComparison.CurrentCultureIgnoreCase) == 0) != null &&
                    raiseExceptionIfValidationError)
                {
                    throw new SbrMappingException(GetExceptionErrorFromSbrValidationErrors(elsMapping.sbrValidationErrors));
                }

                // Without the raise flag, an error entry only marks IsError and sets a message,
                // such as "Validation error.\n" followed by the detailed description, or "CODE:
                // short description" when that is empty, and lodgement still goes ahead.
                if (elsMapping.sbrValidationErrors.FirstOrDefault(e => string.Compare(e.SeverityCode, "error", StringComparison.CurrentCultureIgnoreCase) == 0) != null)
                {
                    reqFile.IsError = true;
                    var validationMessage = "Validation error.\n";
                    if (!string.IsNullOrEmpty(elsMapping.sbrValidationErrors.FirstOrDefault(e => string.Compare(e.SeverityCode, "error", StringComparison.CurrentCultureIgnoreCase) == 0).ParameterisedDetailedDescription))
                    {
                        validationMessage += elsMapping.sbrValidationErrors.FirstOrDefault(e => string.Compare(e.SeverityCode, "error", StringComparison.CurrentCultureIgnoreCase) == 0).ParameterisedDetailedDescription;
                    }
                    else
                    {
                        validationMessage += elsMapping.sbrValidationErrors.FirstOrDefault(e => string.Compare(e.SeverityCode, "error", StringComparison.CurrentCultureIgnoreCase) == 0).ErrorCode + ": " + elsMapping.sbrValidationErrors.FirstOrDefault(e => string.Compare(e.SeverityCode, "error", StringComparison.CurrentCultureIgnoreCase) == 0).ParameterisedShortDescription;
                    }
                    reqFile.Error = validationMessage;
                    Log.Error(validationMessage);
                }

                // The bool returned by GetVLodgeSbrCore is ignored; its result is left in
                // reqFile.Response.
                if (reqFile.LodgmentType == "SBRCore")
                {
                    GetVLodgeSbrCore(requestFiles, formType, reqFile, elsMapping, eData, preLodge, forcePeriodStartAndEnd, dontUseXWand, agentABN);
                }
                else
                {
                    // Find Profile based on parameters
                    var profileName = _utility.GetLodgementProfileName(messageType, false);

                    // Created lazily here so that SBRCore requests never build the helper.
                    if (sbr2LodgementHelper == null)
                    {
                        InitSbr2LodgementHelper(agentABN);
                    }
                    // Fallback for a helper whose Initialize failed; the alias is then looked up
                    // with an empty ABN.
                    if (string.IsNullOrEmpty(sbr2LodgementHelper.AuskeyLocation))
                    {
                        sbr2LodgementHelper.AuskeyLocation = _utility.GetAusKeyFile();
                        sbr2LodgementHelper.CertificateAlias = _utility.GetCertificateAlias("");
                        sbr2LodgementHelper.AusKeyPassPhrase = _utility.GetPassword();
                    }
                    sbr2LodgementHelper.TaxAgentNumber = taxAgentNumber;

                    sbr2LodgementHelper.RequestFiles = requestFiles;

                    sbr2LodgementHelper.FormType = formType;

                    sbr2LodgementHelper.SubFormType = request != null ? request.subFormType : null;
                    sbr2LodgementHelper.RequestType = requestType;

                    // A prior-year batch is sent with an empty Year, while other requests pass the
                    // request's year as text.
                    if (isPriorYear)
                    {
                        sbr2LodgementHelper.Year = string.Empty;
                    }
                    else
                    {
                        sbr2LodgementHelper.Year = reqFile.Year.ToString();
                    }

                    sbr2LodgementHelper.IsSchedule = "";
                    sbr2LodgementHelper.IsTest = _utility.IsTestGateway;
                    // The AAS approval number is sent only for prior-year batches; otherwise it is
                    // empty.
                    sbr2LodgementHelper.ElsApprovalNumber = isPriorYear ? mappingHelper.MappingHelperService.GetValueFromElsList(elsInfoList, "AAS") : "";
                    sbr2LodgementHelper.ProfileName = profileName;
                    sbr2LodgementHelper.MessageType = messageType;
                    sbr2LodgementHelper.AssemblyPath = AssemblyPath;
                    // The first claim uses requestType as left by CreateMappingFile, which
                    // receives it by ref and can change it.
                    var responseModel = sbr2LodgementHelper.ClaimRequest();

                    // A null prelodge response returns without setting Response; the finally still
                    // runs CheckResponse, which then sets Status to "" and sends nothing unless
                    // IsError was set.
                    if (preLodge)
                    {
                        if(responseModel == null)
                        {
                            return reqFile;
                        }
                        reqFile.Response = responseModel;

                        // An Error already set, for example by the validation message above, stops
                        // here after the prelodge response is stored.
                        if (!string.IsNullOrEmpty(reqFile.Error))
                        {
                            return reqFile;
                        }

                        var lodgeRequestType = "Lodge";
                        // Second mapping for the real lodgement, with no extended document list
                        // and an empty agent ABN; unlike the first pass, an entry of any severity
                        // aborts.
                        requestFiles = elsMapping.CreateMappingFile(eData, reqFile, ref lodgeRequestType,
                                                                  forcePeriodStartAndEnd,
                                                                  dontUseXWand, TaxonomyDir, true, null, "");

                        if (elsMapping.sbrValidationErrors.Any())
                        {
                            throw new SbrMappingException(GetExceptionErrorFromSbrValidationErrors(elsMapping.sbrValidationErrors));
                        }

                        // The same helper is reused, and only its RequestType is switched before
                        // the second claim.
                        sbr2LodgementHelper.RequestType = "Lodge";
                        reqFile.Response = sbr2LodgementHelper.ClaimRequest();
                    }
                    else
                    {
                        reqFile.Response = responseModel;
                    }
                }
            }
            // Needs to process the error by error type
            catch (AS4ClientTooBigDataException ex)
            {
                // Every AS4 client exception and ConnectionException set this same connection
                // message; only ABNMismatchException and the final catch differ, and each keeps
                // the exception on reqFile.
                reqFile.IsError = true;
                reqFile.Error =
                    "We couldn’t connect to the Australian Tax Office.Please check your Internet connection and try again.If the problem persists, contact support on 1800 555 010.";
                Log.Error("We couldn’t connect to the Australian Tax Office.Please check your Internet connection and try again.If the problem persists, contact support on 1800 555 010.", ex);
                reqFile.Exception = ex;
            }
            catch (AS4ClientExistsException ex)
            {
                reqFile.IsError = true;
                reqFile.Error =
                    "We couldn’t connect to the Australian Tax Office.Please check your Internet connection and try again.If the problem persists, contact support on 1800 555 010.";
                Log.Error("We couldn’t connect to the Australian Tax Office.Please check your Internet connection and try again.If the problem persists, contact support on 1800 555 010.", ex);
                reqFile.Exception = ex;
            }
            catch (AS4ClientEbMSException ex)
            {
                reqFile.IsError = true;
                reqFile.Error =
                    "We couldn’t connect to the Australian Tax Office.Please check your Internet connection and try again.If the problem persists, contact support on 1800 555 010.";
                Log.Error("We couldn’t connect to the Australian Tax Office.Please check your Internet connection and try again.If the problem persists, contact support on 1800 555 010.", ex);
                reqFile.Exception = ex;
            }
            catch (AS4ClientClosedException ex)
            {
                reqFile.IsError = true;
                reqFile.Error =
                    "We couldn’t connect to the Australian Tax Office.Please check your Internet connection and try again.If the problem persists, contact support on 1800 555 010.";
                Log.Error("We couldn’t connect to the Australian Tax Office.Please check your Internet connection and try again.If the problem persists, contact support on 1800 555 010.", ex);
                reqFile.Exception = ex;
            }
            catch (AS4ClientException ex)
            {
                reqFile.IsError = true;
                reqFile.Error =
                    "We couldn’t connect to the Australian Tax Office.Please check your Internet connection and try again.If the problem persists, contact support on 1800 555 010.";
                Log.Error("We couldn’t connect to the Australian Tax Office.Please check your Internet connection and try again.If the problem persists, contact support on 1800 555 010.", ex);
                reqFile.Exception = ex;
            }
            catch (AS4ClientTooManyProfilesException ex)
            {
                reqFile.IsError = true;
                reqFile.Error =
                    "We couldn’t connect to the Australian Tax Office.Please check your Internet connection and try again.If the problem persists, contact support on 1800 555 010.";
                Log.Error("We couldn’t connect to the Australian Tax Office.Please check your Internet connection and try again.If the problem persists, contact support on 1800 555 010.", ex);
                reqFile.Exception = ex;
            }
            catch (AS4ClientIllegalRequestException ex)
            {
                reqFile.IsError = true;
                reqFile.Error =
                    "We couldn’t connect to the Australian Tax Office.Please check your Internet connection and try again.If the problem persists, contact support on 1800 555 010.";
                Log.Error("We couldn’t connect to the Australian Tax Office.Please check your Internet connection and try again.If the problem persists, contact support on 1800 555 010.", ex);
                reqFile.Exception = ex;
            }
            catch (AS4ClientRuntimeException ex)
            {
                reqFile.IsError = true;
                reqFile.Error =
                    "We couldn’t connect to the Australian Tax Office.Please check your Internet connection and try again.If the problem persists, contact support on 1800 555 010.";
                Log.Error("We couldn’t connect to the Australian Tax Office.Please check your Internet connection and try again.If the problem persists, contact support on 1800 555 010.", ex);
                reqFile.Exception = ex;
            }
            catch (ABNMismatchException ex)
            {
                // The only specific message apart from the connection text.
                reqFile.IsError = true;
                reqFile.Error =
                    "ABN does not match the AUSkey.";
                Log.Error(reqFile.Error, ex);
                reqFile.Exception = ex;
            }
            catch (ConnectionException ex)
            {
                reqFile.IsError = true;
                reqFile.Error =
                    "We couldn’t connect to the Australian Tax Office.Please check your Internet connection and try again.If the problem persists, contact support on 1800 555 010.";
                Log.Error("We couldn’t connect to the Australian Tax Office.Please check your Internet connection and try again.If the problem persists, contact support on 1800 555 010.", ex);
                reqFile.Exception = ex;
            }
            catch (System.Exception ex)
            {
                // Also receives the SbrMappingException thrown above and any error from the
                // helpers or mapping.
                reqFile.IsError = true;
                reqFile.Error = "Lodgment failure. Please contact Software Assistant Support.";
                Log.Error("Lodgment failure. Please contact Software Assistant Support.", ex);
                reqFile.Exception = ex;
            }
            finally
            {
                // The prior-year folder is removed recursively on every outcome once the try has
                // been entered.
                if (isPriorYear)
                {
                    Directory.Delete(baseTempDirPath + "\\" + requestFolderName, true);
                }
                // Runs after every outcome caught above and every return in the try, so the
                // assistant is always told the result, with 0 and 0 for failures.
                CheckResponse(reqFile);
            }
            return reqFile;
        }

        private void CreatePriorTXIDFile(MappingHelper mapHelper, List<string> elsInfoList, List<RequestFile> elsFiles, string tempDirPath, string requestFolderName)
        {
            // T marks the test gateway and P production in the AAZ field.
            var dstORtransmission = _utility.IsTestGateway ? "T" : "P";
            // Eight digits, day then month then four-digit year, written into AAW.
            var submittedDate = DateTime.Now.ToString("ddMMyyyy");
            var taxAgentServiceProviderIdentifier = mapHelper.MappingHelperService.GetValueFromElsList(elsInfoList, "AAT");
            var approvalNumber = mapHelper.MappingHelperService.GetValueFromElsList(elsInfoList, "AAS");
            var submitterReference = mapHelper.MappingHelperService.GetValueFromElsList(elsInfoList, "AAR");
            var softwareVersion = _utility.GetValueFromAppSettings("SOFTWARE_VERSION", "");

            // One line of caret-separated fields, each a three-letter code followed by its value,
            // ending with ^ZZZ; with one request the count part reads ^AAN1.
            var txidFileContent = "^" + "AAW" + submittedDate +
                               "^" + "AAT" + taxAgentServiceProviderIdentifier +
                               "^" + "AAS" + approvalNumber +
                               "^" + "AAR" + submitterReference +
                               "^" + "AAZ" + dstORtransmission +
                               "^" + "AAM" + softwareVersion +
                               "^" + "AAN" + elsFiles.Count +
                               "^" + "ZZZ";
            // The header file is named TXID with no extension and sits beside the request files.
            using (var outputFile = File.CreateText(tempDirPath + "\\" + requestFolderName + "\\" + "TXID"))
            {
                outputFile.WriteLine(txidFileContent);
            }
        }

        private void CheckResponse(RequestFile requestFile)
        {
            // Maps the response severity to a status: "Error" or "Exception" becomes "Rejected",
            // "Information" or "Warning" becomes "Accepted", and any other value stays as it is.
            if (requestFile != null && !requestFile.IsError)
            {
                requestFile.Status = "";
                if (requestFile != null && requestFile.Response != null)
                {
                    requestFile.Status = requestFile.Response.MaximumSeverityCode;
                    if (requestFile.Status == "Error" || requestFile.Status == "Exception")
                        requestFile.Status = "Rejected";
                    else if (requestFile.Status == "Information" || requestFile.Status == "Warning")
                        requestFile.Status = "Accepted";
                    // An empty severity leaves Status set but sends no message to the assistant.
                    if (!string.IsNullOrEmpty(requestFile.Response.MaximumSeverityCode))
                    {
                        Log.Debug("PostMessageToAssistant");
                        PostMessageToAssistant(requestFile);
                    }
                }
            }
            else
            {
                // IsError, or a null request, gives status "Error" when there is a request, and
                // always sends 0 and 0.
                if (requestFile != null) requestFile.Status = "Error";
                // Send 0 & 0 since it is a failed response
                _utility.SendMessageToAssistant(0, 0);
            }
        }

        /// <summary>
        /// This function is used to sent the message to assistant
        /// </summary>
        /// <param name="reqFile"></param>
        private void PostMessageToAssistant(RequestFile reqFile)
        {
            // This checks the RequestType on the request object, not the requestType argument of
            // SendRequest; prelodge and prefill results are never posted.
            if (reqFile.RequestType == "Prelodge" || reqFile.RequestType == "Prefill")
            {
                return;
            }
            if (reqFile.Response == null)
            {
                return;
            }

            // The timestamp is used both as a file name suffix and as the number sent to the
            // assistant. It runs from the month to the second, such as 0305143000, so that it
            // fits in an int.
            var reportId = int.Parse(DateTime.Now.ToString("MMddHHmmss"));
            // Non-prior-year results are written as a report file and the assistant gets 0 and
            // reportId.
            if (reqFile.LodgmentType != "PriorYear")
            {
                var swReport = ResponseReportBuilder.BuildResponseReport(reqFile, true);

                // If the DataDir registry value is missing, no report file is written but the
                // message below is still sent.
                var dataDir = CommonUtils.GetRegistryKeyValue("DataDir");
                if (!string.IsNullOrEmpty(dataDir))
                {
                    // A value such as C:\Data becomes C:\Data\_ELS, and the report is saved there
                    // as VALID_ followed by reportId.
                    dataDir = dataDir.EndsWith("\\") ? dataDir : dataDir + "\\";
                    dataDir += "_ELS";
                    Log.Debug("path " + dataDir);
                    // The assistant finds the report file from the number it is sent, so the
                    // "VALID_" file name must use the same reportId value that is sent below.
                    var reportPath = dataDir + "\\" + "VALID_" + reportId;
                    Log.Debug("file " + reportPath);
                    using (var outputFile = new StreamWriter(reportPath))
                    {
                        outputFile.Write(swReport);
                    }
                }
                Log.Debug("fileName1 " + reportId);
                _utility.SendMessageToAssistant(0, reportId);
            }
            else
            {
                if (!string.IsNullOrEmpty(reqFile.Response.ReceiptIdentifier))
                {
                    string lParamText;
                    string wParamText;
                    // A 13-character receipt is split into a 6-character and a 7-character number;
                    // 1234567890123 sends wParam 123456 and lParam 7890123, and Convert.ToInt32
                    // needs both parts to be digits.
                    if (reqFile.Response.ReceiptIdentifier.Length == 13)
                    {
                        lParamText = reqFile.Response.ReceiptIdentifier.Substring(6, 7);
                        wParamText = reqFile.Response.ReceiptIdentifier.Substring(0, 6);
                    }
                    else
                    {
                        // Any other receipt length falls back to the timestamp with a zero wParam.
                        lParamText = reportId.ToString();
                        wParamText = "0";
                    }
                    _utility.SendMessageToAssistant(Convert.ToInt32(wParamText), Convert.ToInt32(lParamText));
                }
                else
                {
                    // With no receipt the assistant gets 0 and reportId, but this branch writes no
                    // report file.
                    _utility.SendMessageToAssistant(0, reportId);
                    Log.Debug("fileName2 " + reportId);
                }
            }
        }

        /// <summary>
        /// Each validation entry adds one line: its detailed description when that is not null,
        /// otherwise its short description.
        /// </summary>
        private string GetExceptionErrorFromSbrValidationErrors(List<ValidationError> sbrValidationErrors)
        {
            var sb = new StringBuilder();
            foreach (var sbrValidationError in sbrValidationErrors)
            {
                if (sbrValidationError.ParameterisedDetailedDescription != null)
                {
                    sb.AppendLine(sbrValidationError.ParameterisedDetailedDescription);
                }
                else
                {
                    sb.AppendLine(sbrValidationError.ParameterisedShortDescription);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Builds its own LodgeServiceUtils and returns the DataDir value followed by _SBR, Logs,
        /// Instance and a 14-digit timestamp folder; an empty DataDir leaves a path that starts
        /// with a separator.
        /// </summary>
        public string GetDefaultInstanceLoggerPath()
        {
            var utility = new LodgeServiceUtils(AssistantHandle, AssemblyPath);
            var dataDir = utility.GetValueFromAppSettingsOrReg("DataDir", false, "");
            var logFolderName = DateTime.Now.ToString("yyyyMMddHHmmss");
            var instanceLogPath = dataDir + Path.DirectorySeparatorChar + "_SBR" + Path.DirectorySeparatorChar + "Logs" + "/" + "Instance" + Path.DirectorySeparatorChar + logFolderName;
            return instanceLogPath;
        }

        /// <summary>
        /// Returns true when nothing was lodged because the prelodge gave no result or did not
        /// pass, and false after a lodge request was sent.
        /// </summary>
        private bool GetVLodgeSbrCore(List<RequestFileHelper> requestList, string formType, RequestFile reqFile, Mapping elsMapping, string eData, bool preLodge, bool forcePeriodStartAndEnd, bool dontUseXWand, string agentABN)
        {
            // An empty ABN is replaced by the one from _utility, and the same ABN is used for both
            // the prelodge and the lodge.
            if (string.IsNullOrEmpty(agentABN))
            {
                agentABN = _utility.GetABN();
            }

            if (preLodge)
            {
                // The prelodge sends the files from the first mapping together with the key file,
                // password and gateway mode.
                var responseModel = new RequesterHelper(AskForAuskeyPasswordIfNotCorrect, OwnerWindow).SendRequest(_utility.GetAusKeyFile(), agentABN, _utility.GetPassword(), requestList, formType,
                                "Prelodge", _utility.IsTestGateway);
                if (responseModel != null)
                {
                    reqFile.Response = responseModel;
                    // Only "Information" or "Warning" counts as a pass; any other severity keeps
                    // the prelodge response in reqFile.Response and stops.
                    if (reqFile.Response.MaximumSeverityCode == "Information" || reqFile.Response.MaximumSeverityCode == "Warning")
                    {
                        var requestType = "Lodge";
                        requestList = elsMapping.CreateMappingFile(eData, reqFile, ref requestType,
                                                                  forcePeriodStartAndEnd,
                                                                  dontUseXWand, TaxonomyDir, true, null, "");
                        // Any entry aborts the lodge; the exception goes up to the catch blocks in
                        // SendRequest.
                        if (elsMapping.sbrValidationErrors.Any())
                        {
                            throw new SbrMappingException(GetExceptionErrorFromSbrValidationErrors(elsMapping.sbrValidationErrors));
                        }
                    }
                    else
                    {
                        requestList = null;
                    }
                }
                else
                {
                    requestList = null;
                }
            }
            if (requestList == null)
            {
                return true;
            }

            //Set Instance logger path if it is not already specified.
            if (InstanceLogger.InstanceLog == null)
            {
                // A default per-run log folder is set only when no instance log has been
                // configured yet.
                InstanceLogger.SetInstanceLoggerPath(GetDefaultInstanceLoggerPath());
            }

            // The lodge response replaces the prelodge response stored earlier on reqFile.
            reqFile.Response = new RequesterHelper(AskForAuskeyPasswordIfNotCorrect, OwnerWindow).SendRequest(_utility.GetAusKeyFile(), agentABN, _utility.GetPassword(), requestList, formType,
                            "Lodge", _utility.IsTestGateway);

            return false;
        }
    }
}
