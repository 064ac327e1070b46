/*
 * Exposes to COM a single request: List builds a caret-delimited lodgement string from its
 * arguments, turns it into a RequestFile, sends it synchronously through SbrLodgement, and copies
 * the severity, message, serialized response and any government-generated identifier into an
 * ODRPTListResponse. Init, called by the four-argument constructor or directly after the
 * parameterless one, must run first, since it alone creates SbrLodgement.
 */
using SBRLibrary;
using SBRMapping;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace SBRLodge_Service
{
    [Guid("4618C7DB-B90F-3CF0-9440-436108E65987"), ClassInterface(ClassInterfaceType.None), ComVisible(true)]
    public class ODRPTHelper : IODRPTHelper
    {
        string AssistantHandle;
        string AssemblyPath;
        public SBRLodgement SbrLodgement;

        /// <summary>
        /// Parameterless so COM clients can create the object; Init must be called before List.
        /// </summary>
        public ODRPTHelper()
        {
        }


        public ODRPTHelper(string assistantHandle, string assemblyPath, bool askForAuskeyPasswordIfNotCorrect, System.Windows.Forms.IWin32Window ownerWindow)
        {
            Init(assistantHandle, assemblyPath, askForAuskeyPasswordIfNotCorrect, ownerWindow);
        }

        public void Init(string assistantHandle, string assemblyPath, bool askForAuskeyPasswordIfNotCorrect, System.Windows.Forms.IWin32Window ownerWindow)
        {
            AssistantHandle = assistantHandle;
            AssemblyPath = assemblyPath;
            SbrLodgement = new SBRLodgement(assistantHandle, assemblyPath, askForAuskeyPasswordIfNotCorrect, ownerWindow);
        }
        public ODRPTListResponse List(string TAN, int year, string periodDate, string reportTypeCode, bool WholeOfPractice, string ABN, string TFN, string agentABN)
        {
            return this.List(TAN, year, periodDate, reportTypeCode, WholeOfPractice, ABN, TFN, agentABN, false);
        }

        /// <summary>
        /// Optional ABN and TFN segments are left out when empty, and the string always ends with
        /// ^ZZZ; periodDate fills two fields.
        /// </summary>
        public ODRPTListResponse List(string TAN, int year, string periodDate, string reportTypeCode, bool WholeOfPractice, string ABN, string TFN, string agentABN, bool raiseExceptionIfValidationError)
        {
            var requestType = "List";
            RequestFile requestFile = new RequestFile();
            MappingHelper mapping = new MappingHelper();
            var odrptListString = "^AWRODRPT"
                + "^ABB" + year
                + "^ARA" + periodDate
                + "^ARB" + periodDate
                + "^AAE" + TAN
                + "^002" + ((WholeOfPractice) ? "Y" : "N")
                + "^005" + reportTypeCode
                + ((string.IsNullOrEmpty(ABN)) ? "" : "^003" + ABN)
                + ((string.IsNullOrEmpty(TFN)) ? "" : "^004" + TFN)
                + "^ZZZ";


            var lodgeElsList = mapping.ReadElsData(odrptListString);

            ODRPTListResponse response = new ODRPTListResponse();
            requestFile.PopulateData(mapping, lodgeElsList, requestType, 0, "", "");

            bool dontUseXWand = false;

            // Sent as a single synchronous message; raiseExceptionIfValidationError and agentABN
            // are passed through unchanged.
            response.RequestFile = SbrLodgement.SendRequest(
                requestFile
                , requestType
                , false
                , false
                , true
                , Sbr2LodgementHelper.PackageMessageType.SingleSync
                , raiseExceptionIfValidationError
                , agentABN
                , dontUseXWand);

            // Stays empty unless a successful Information response carries an identifier.
            response.ReportIdentifier = "";

            var sbrResponse = response.RequestFile.Response;

            if (sbrResponse != null)
            {
                response.MaximumSeverityCode = sbrResponse.MaximumSeverityCode;
                response.Message = sbrResponse.Message;

                // serialize and save SBRResponse
                System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(ResponseModel));
                using (var sww = new System.IO.StringWriter())
                {
                    // The whole ResponseModel is stored as XML text in MessageList, so COM callers
                    // receive a string instead of a typed list.
                    serializer.Serialize(sww, sbrResponse);

                    response.MessageList = sww.ToString();
                }

                if (response.RequestFile.IsError == false)
                {
                    // Falls back to the first message's short description when the response has no
                    // top-level message.
                    if (string.IsNullOrEmpty(response.Message) && sbrResponse.MessageList.Count > 0)
                    {
                        ResponseModel.MessageItem message = sbrResponse.MessageList[0];

                        response.Message = message.MessageEventItemShortDescription;
                    }

                    // The string comparison is case-sensitive, so only the exact value
                    // "Information" leads to the identifier search.
                    if (sbrResponse.MaximumSeverityCode == "Information" && sbrResponse.responses != null)
                    {
                        XNamespace ns = "http://sbr.gov.au/icls/py/pyin/pyin.02.18.data";

                        foreach (var doc in sbrResponse.responses)
                        {
                            // Each returned document is searched; if several carry the element,
                            // the last one found is kept.
                            var govGenId = doc.Descendants(ns + "BusinessDocument.GovernmentGenerated.Identifier").FirstOrDefault();
                            if (govGenId != null)
                            {
                                response.ReportIdentifier = govGenId.Value;
                            }
                        }
                    }
                    else if (!string.IsNullOrEmpty(response.Message))
                    {
                        // Runs for any other severity, but only when there is a message to log.
                        Common.Logger.Log.Error("ODRPT error: " + response.Message);
                    }
                }
            }

            return response;
        }
    }
}
