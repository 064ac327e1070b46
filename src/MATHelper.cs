/*
 * Sends a single synchronous request built from tax agent trust account details and turns the
 * outcome into a COM-visible result. Submit encodes its arguments into a caret-delimited ELS
 * string and parses it with the mapping helper. It then fills a request file and passes it to the
 * lodgement object created by Init. Afterwards it copies severity, message, receipt number and XML
 * out of the response. Init must run, directly or through the four-argument constructor, before
 * Submit, or SbrLodgement is still null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SBRMapping;
using SBRLibrary;
using System.Xml.Linq;
using System.IO;
using System.Xml.Serialization;

namespace SBRLodge_Service
{
    [System.Runtime.InteropServices.Guid("0AC49B17-E9FD-32DB-8BAA-AD3F0C790227")]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [System.Runtime.InteropServices.ComVisible(true)]
    public class MATHelper : IMATHelper
    {

        private string AssistantHandle;
        private string AssemblyPath;
        /// <summary>
        /// Created by Init and replaced by a new instance on each later Init call.
        /// </summary>
        public SBRLodgement SbrLodgement;

        public MATHelper()
            : base()
        { }

        public MATHelper(string assistantHandle, string assemblyPath, bool askForAuskeyPasswordIfNotCorrect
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

        public MATResponse Submit(string TAN, int year, string periodStartDate, string periodEndDate, string agentABN
            , bool removeIndicator, string bsb, string accountNumber, string accountName
            , bool raiseExceptionIfValidationError = false)
        {
            MATResponse response = new MATResponse();

            // This BSB value skips mapping and sending entirely. agentABN is echoed inside a
            // Response element, and the result is marked as an error-free Information response.
            if (bsb == "DirectXMLImport")
            {
                response.XmlResponse = "<Response>" + agentABN + "</Response>";
                response.RequestFile = new RequestFile();
                response.RequestFile.IsError = false;
                response.MaximumSeverityCode = "Information";
                return response;
            }

            RequestFile requestFile = new RequestFile();
            MappingHelper mappingHelper = new MappingHelper();
            // Arguments fill fixed tagged segments between the ^AWRMAT header and the ^ZZZ
            // terminator. removeIndicator is written as "true" or "false" in lower case.
            string strELSInput = String.Format("^AWRMAT^ABB{0}^ARA{1}^ARB{2}^AAE{3}^005{4}^002{5}^003{6}^004{7}^ZZZ"
                , year, periodStartDate, periodEndDate, TAN, removeIndicator.ToString().ToLower()
                , bsb, accountNumber, accountName);
            List<string> lstELSData = mappingHelper.ReadElsData(strELSInput);
            string requestType = "Submit";

            requestFile.PopulateData(mappingHelper, lstELSData, requestType, 0, "", "");

            bool dontUseXWand = false; 
            response.RequestFile = this.SbrLodgement.SendRequest(requestFile, requestType, false, false, true
                , Sbr2LodgementHelper.PackageMessageType.SingleSync
                , raiseExceptionIfValidationError, agentABN, dontUseXWand);

            StringBuilder sb = new StringBuilder();
            var sbrResponse = response.RequestFile.Response;
            // Without a response model only RequestFile is set, and severity, message and
            // XmlResponse stay null.
            if (sbrResponse != null)
            {

                response.MaximumSeverityCode = sbrResponse.MaximumSeverityCode;
                response.Message = sbrResponse.Message;

                // The whole response model, not only its messages, is serialized to XML text for
                // the MessageList field.
                var xmlSerializer = new System.Xml.Serialization.XmlSerializer(typeof(ResponseModel));
                using (var textWriter = new StringWriter())
                {
                    xmlSerializer.Serialize(textWriter, sbrResponse);
                    response.MessageList = textWriter.ToString();
                }

                if (!response.RequestFile.IsError)
                {
                    // Falls back to the first message's short description only when the request
                    // file is not flagged as an error and no top-level message was given.
                    if (String.IsNullOrEmpty(response.Message) && sbrResponse.MessageList.Count > 0)
                    {
                        SBRLibrary.ResponseModel.MessageItem messageItem = sbrResponse.MessageList[0];
                        response.Message = messageItem.MessageEventItemShortDescription;
                    }

                    if (sbrResponse.MaximumSeverityCode == "Information" && sbrResponse.responses != null)
                    {
                        System.Xml.Linq.XNamespace rspNamespace = "http://sbr.gov.au/icls/py/pyin/pyin.02.22.data";
                        // Each response element is searched for a receipt identifier in the
                        // response data namespace. If several carry one, the last one found is
                        // kept.
                        foreach (var rsp in sbrResponse.responses)
                        {
                            System.Xml.Linq.XElement LodgmentReceiptIdentifier = rsp.Descendants(rspNamespace + "Lodgment.Receipt.Identifier").FirstOrDefault();
                            if (LodgmentReceiptIdentifier != null)
                            {
                                response.ReceiptNumber = LodgmentReceiptIdentifier.Value;
                            }
                        }
                    }
                    else if (!String.IsNullOrEmpty(response.Message))
                    {
                        Common.Logger.Log.Error("MAT error: " + response.Message);
                    }
                }

                // Response elements are wrapped in a single Response root so callers get one XML
                // document. With no elements the result is just the empty root.
                sb.AppendLine("<Response>");
                if (sbrResponse.responses != null)
                {
                    foreach (var rsp in sbrResponse.responses)
                    {
                        sb.AppendLine(rsp.ToString());
                    }
                }
                sb.AppendLine("</Response>");


                response.XmlResponse = sb.ToString();
            }

            return response;
        }
    }
}
