/*
 * Exposes a COM class that requests prefill data and turns the reply into two text blocks. Init
 * builds the SBRLodgement used for sending, so it must run before Prefill, either directly or
 * through the four-argument constructor. The short Prefill overload strips non-ASCII characters
 * from TAN and then calls the full one. The full overload either transforms caller-supplied XML
 * directly, or builds a caret-tagged input string, maps it into a RequestFile, sends it and
 * concatenates the returned elements into raw and transformed output.
 */
using SBRLibrary;
using SBRMapping;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Runtime.InteropServices;

namespace SBRLodge_Service
{
    [Guid("065E1793-F225-3745-9BBC-3164D508D52B")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class PrefillHelper : IPrefillHelper
    {
        #region Global Variables

        private string AssistantHandle;
        private string AssemblyPath;

        /// <summary>
        /// Null until Init runs. Prefill dereferences it for every form type except
        /// DirectXMLImport, so calling Prefill on a default-constructed instance without Init
        /// throws NullReferenceException.
        /// </summary>
        public SBRLodgement SbrLodgement;

        #endregion Global Variables

        #region Constructor

        /// <summary>
        /// Parameterless constructor for COM creation; the caller must then call Init.
        /// </summary>
        public PrefillHelper()
        {
            //Default Ctor
        }

        public PrefillHelper(string assistantHandle, string assemblyPath, bool askForAuskeyPasswordIfNotCorrect, IWin32Window ownerWindow)
        {
            this.Init(assistantHandle, assemblyPath, askForAuskeyPasswordIfNotCorrect, ownerWindow);
        }

        #endregion Constructor

        #region Prefill Service Methods

        /// <summary>
        /// Each call replaces SbrLodgement with a new instance built from these arguments.
        /// </summary>
        public void Init(string assistantHandle, string assemblyPath, bool askForAuskeyPasswordIfNotCorrect, IWin32Window ownerWindow)
        {
            AssistantHandle = assistantHandle;
            AssemblyPath = assemblyPath;
            SbrLodgement = new SBRLodgement(assistantHandle, assemblyPath, askForAuskeyPasswordIfNotCorrect, ownerWindow);
        }

        public PrefillResponse Prefill(string ELSFormType, string TAN, string agentABN, int year, string startDate, string endDate, string TFN)
        {
            // Removes every run of characters outside the ASCII range; for example, a no-break
            // space between digits disappears. A null TAN makes Regex.Replace throw. Only this
            // overload strips characters: the full overload uses TAN exactly as given.
            string asciiTAN = Regex.Replace(TAN, @"[^\u0000-\u007F]+", string.Empty);
            // By default, validation errors are not raised as exceptions and the XWand file is
            // used.
            return Prefill(ELSFormType, asciiTAN, agentABN, year, startDate, endDate, TFN, false, false);
        }

        /// <summary>
        /// Method to prefill based on the written objective with reading inout data in .XWand file.
        /// </summary>
        /// <param name="ELSFormType">Form Type</param>
        /// <param name="TAN">TAN Number of the business</param>
        /// <param name="agentABN">ABN No. of the Business</param>
        /// <param name="year">Year for which prefill is requried</param>
        /// <param name="startDate">Starting Date for Prefill</param>
        /// <param name="endDate">Ending Date for Prefill</param>
        /// <param name="TFN">TFN Number</param>
        /// <param name="raiseExceptionIfValidationError">Raise exception if there is any error/validation by passing all gracefully</param>
        /// <param name="dontUseXWand">Prefill without .XWand file</param>
        /// <returns>Return Prefill Response</returns>
        public PrefillResponse Prefill(string ELSFormType, string TAN, string agentABN, int year, string startDate, string endDate, string TFN, bool raiseExceptionIfValidationError, bool dontUseXWand)
        {
            PrefillResponse prefillResponse = new PrefillResponse();

            //direct xml load
            if (ELSFormType == "DirectXMLImport")
            {
                prefillResponse.ATOResponses = "";
                prefillResponse.AssistantXMLResponses = "";

                // In this mode TAN carries the XML text itself. It is transformed for the year and
                // also returned unchanged, and no request is sent.
                string xml = TAN;
                prefillResponse.AssistantXMLResponses += PrefillTransform.TransformUsingEmbededSettings(xml, year);
                prefillResponse.ATOResponses += xml;                

                return prefillResponse;
            }

            string requestType = "Prefill";
            RequestFile requestFile = new RequestFile();
            MappingHelper mappingHelper = new MappingHelper();

            mappingHelper.MappingHelperService.sTemplateYear = year.ToString();

            // Each field is a caret, a three-character tag and its value, and ^ZZZ closes the
            // string. The TFN segment appears only when TFN is non-empty. For example, form "F",
            // year Y, start "S", end "E", TAN "T" and no TFN give "^AWRF^ABBY^ARAS^ARBE^AAET^ZZZ".
            string strInput = "^AWR" + ELSFormType
                                    + "^ABB" + year.ToString() //B>42 Year
                                    + "^ARA" + startDate //B>42.1 Start date
                                    + "^ARB" + endDate //B>42.2	End Date
                                    + "^AAE" + TAN
                                    + (string.IsNullOrEmpty(TFN) ? "" : "^015" + TFN) //optional
                                    + "^ZZZ";

            List<string> lstInput = mappingHelper.ReadElsData(strInput); //read ELS data
            requestFile.PopulateData(mappingHelper, lstInput, requestType, 0, "", "");

            // The returned RequestFile is stored on the response whatever the outcome, so callers
            // can inspect it even when no XML is produced.
            prefillResponse.RequestFile = SbrLodgement.SendRequest(requestFile, requestType, false, false, true, Sbr2LodgementHelper.PackageMessageType.SingleSync, raiseExceptionIfValidationError, agentABN, dontUseXWand);

            // ATOResponses stays null unless an Information-level reply that has responses
            // arrives, which lets callers tell no data apart from an empty reply.
            prefillResponse.ATOResponses = null;
            if (prefillResponse.RequestFile.Response != null)
            {
                // Severity and message are copied even when IsError is set, so callers can report
                // why the call failed; without a message of the response, its event items' give it.
                prefillResponse.MaximumSeverityCode = prefillResponse.RequestFile.Response.MaximumSeverityCode;
                prefillResponse.Message = prefillResponse.RequestFile.Response.Message ?? ResponseHelper.GetErrorMessageFromMessageList(prefillResponse.RequestFile.Response.MessageList);
            }

            if (!prefillResponse.RequestFile.IsError)
            {
                ResponseModel modelResponse = prefillResponse.RequestFile.Response;
                if (modelResponse != null)
                {
                    // Only the exact, case-sensitive severity "Information" yields output. Any
                    // other value leaves ATOResponses null.
                    if (modelResponse.MaximumSeverityCode == "Information")
                    {
                        if (modelResponse.responses != null)
                        {
                            prefillResponse.ATOResponses = "";
                            prefillResponse.AssistantXMLResponses = "";

                            // A single element is returned bare, but two or more are wrapped so
                            // each field has one XML root. For example, elements A and B give
                            // "<Response>", A, a newline, B, then "</Response>", and the
                            // transformed pair is wrapped in <Data> the same way.
                            if (modelResponse.responses.Count > 1)
                            {
                                prefillResponse.ATOResponses += "<Response>";
                                prefillResponse.AssistantXMLResponses += "<Data>";
                            }
                            for (int i = 0; i < modelResponse.responses.Count; i++)
                            {
                                XElement element = modelResponse.responses[i];

                                // Elements are transformed and serialized in list order, so items
                                // in the raw and transformed outputs stay in matching positions.
                                prefillResponse.AssistantXMLResponses += PrefillTransform.TransformUsingEmbededSettings(element, year);
                                prefillResponse.ATOResponses += element.ToString();

                                // A newline separates consecutive items, and none follows the last
                                // one.
                                if (i < modelResponse.responses.Count - 1)
                                {
                                    prefillResponse.ATOResponses += "\n";
                                    prefillResponse.AssistantXMLResponses += "\n";
                                }
                            }

                            if (modelResponse.responses.Count > 1)
                            {
                                prefillResponse.ATOResponses += "</Response>";
                                prefillResponse.AssistantXMLResponses += "</Data>";
                            }
                        }
                    }
                }
            }
            return prefillResponse;
        }

        #endregion Prefill Service Methods        
    }
}
