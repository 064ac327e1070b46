/*
 * Sends a single synchronous Add request for a reporting period and wraps the outcome in a
 * COM-visible result. Add builds a caret-delimited ELS string, parses and maps it into a request
 * file, and sends it through the lodgement object set up by Init. It then copies severity, message
 * and XML back. Init must run, directly or through the four-argument constructor, before Add, or
 * SbrLodgement is still null.
 */
using System;
using System.Collections.Generic;
using System.Text;
using SBRMapping;
using SBRLibrary;
using System.IO;
using System.Xml.Serialization;

namespace SBRLodge_Service
{
    [System.Runtime.InteropServices.Guid("EECBBEBB-19E8-30DC-8E50-0CF8789DEDA3")]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [System.Runtime.InteropServices.ComVisible(true)]
    public class MRPTSHelper : IMRPTSHelper
    {
        private string AssistantHandle;
        private string AssemblyPath;
        public SBRLodgement SbrLodgement;

        public MRPTSHelper()
            : base()
        { }

        public MRPTSHelper(string assistantHandle, string assemblyPath, bool askForAuskeyPasswordIfNotCorrect
            , System.Windows.Forms.IWin32Window ownerWindow)
            : base()
        {
            Init(assistantHandle, assemblyPath, askForAuskeyPasswordIfNotCorrect, ownerWindow);
        }



        public void Init(string assistantHandle, string assemblyPath, bool askForAuskeyPasswordIfNotCorrect
            , System.Windows.Forms.IWin32Window ownerWindow)
        {
            this.AssistantHandle = assistantHandle;
            this.AssemblyPath = assemblyPath;
            this.SbrLodgement = new SBRLodgement(assistantHandle, assemblyPath, askForAuskeyPasswordIfNotCorrect
                , ownerWindow);
        }

        public MRPTSAddResponse Add(string TAN, int year, string periodStartDate, string periodEndDate, string agentABN
            , string reportType, bool raiseExceptionIfValidationError)
        {
            string requestType = "Add";
            RequestFile requestFile = new RequestFile();
            MappingHelper mappingHelper = new MappingHelper();
            // The report type segment is left out when reportType is null or empty. The string
            // then runs straight from the TAN segment to the fixed ^003Add segment.
            string strELSInput = "^AWRMRPTS^ABB" + year.ToString() + "^ARA" + periodStartDate + "^ARB" + periodEndDate + "^AAE" + TAN
                + (String.IsNullOrEmpty(reportType) ? "" : ("^002" + reportType)) + "^003Add^ZZZ";
            List<string> lstELSData = mappingHelper.ReadElsData(strELSInput);
            MRPTSAddResponse response = new MRPTSAddResponse();



            requestFile.PopulateData(mappingHelper, lstELSData, requestType, 0, "", "");

            bool dontUseXWand = false; 
            response.RequestFile = this.SbrLodgement.SendRequest(requestFile, requestType, false, false, true
                , Sbr2LodgementHelper.PackageMessageType.SingleSync
                , raiseExceptionIfValidationError, agentABN, dontUseXWand);

            var sbrResponse = response.RequestFile.Response;
            if (sbrResponse != null)
            {

                response.MaximumSeverityCode = sbrResponse.MaximumSeverityCode;
                response.Message = sbrResponse.Message;
                // With no top-level message, the text is taken from the message list instead,
                // whether or not the request file is flagged as an error.
                if (String.IsNullOrEmpty(response.Message))
                {
                    response.Message = ResponseHelper.GetErrorMessageFromMessageList(sbrResponse.MessageList);
                }


                // The whole response model is serialized here, so MessageList holds more than the
                // messages alone.
                var xmlSerializer = new System.Xml.Serialization.XmlSerializer(typeof(ResponseModel));
                using (var textWriter = new StringWriter())
                {
                    xmlSerializer.Serialize(textWriter, sbrResponse);
                    response.MessageList = textWriter.ToString();
                }
                // Unlike severity and message, XmlResponse stays null when the response carries no
                // response elements.
                if (sbrResponse.responses != null)
                {
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine("<Response>");
                    foreach (var rsp in sbrResponse.responses)
                    {
                        sb.AppendLine(rsp.ToString());
                    }
                    sb.AppendLine("</Response>");


                    response.XmlResponse = sb.ToString();
                }
            }
            return response;
        }
    }
}
