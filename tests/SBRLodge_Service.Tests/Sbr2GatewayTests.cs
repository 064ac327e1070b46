using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using SBRLibrary;
using Xunit;

namespace SBRLodge_Service.Tests
{
    /// <summary>
    /// Sbr2LodgementHelper.ClaimRequest: the request folder it writes goes to the SBR2 gateway,
    /// and the answer's files are read by their count: two files are an event log and an event,
    /// one file or three and more hold the event and the response documents.
    /// </summary>
    public class Sbr2GatewayTests
    {
        private const string Tan = "12345678";
        private static readonly XNamespace Pyin18 = "http://sbr.gov.au/icls/py/pyin/pyin.02.18.data";

        private const string OdrptRequest =
            "<xbrli:xbrl xmlns:xbrli='http://www.xbrl.org/2003/instance' xmlns:link='http://www.xbrl.org/2003/linkbase'"
            + " xmlns:xlink='http://www.w3.org/1999/xlink' xmlns:pyde='http://sbr.gov.au/icls/py/pyde/pyde.02.00.data'>"
            + "<link:schemaRef xlink:type='simple' xlink:href='odrpt.request.xsd'/>"
            + "<xbrli:context id='RP'><xbrli:entity><xbrli:identifier scheme='http://www.ato.gov.au/TAN'>12345678</xbrli:identifier></xbrli:entity>"
            + "<xbrli:period><xbrli:instant>2026-06-30</xbrli:instant></xbrli:period></xbrli:context>"
            + "<pyde:Report.Type.Code contextRef='RP'>CL</pyde:Report.Type.Code>"
            + "</xbrli:xbrl>";

        private static ResponseModel ClaimOdrptList(string tan, string profile, Sbr2LodgementHelper.PackageMessageType messageType)
        {
            TestHost.SetOptions();
            var instance = Path.Combine(Path.GetTempPath(), "odrpt-request.xml");
            File.WriteAllText(instance, OdrptRequest);
            var helper = new Sbr2LodgementHelper("", TestHost.Folder, false, null)
            {
                AuskeyLocation = TestHost.KeyStore,
                CertificateAlias = "TESTAGENT01",
                AusKeyPassPhrase = "Password1",
                TaxAgentNumber = tan,
                RequestFiles = new List<RequestFileHelper> { new RequestFileHelper { instanceFilePath = instance, formType = "ODRPT" } },
                FormType = "ODRPT",
                RequestType = "List",
                Year = "2026",
                ProfileName = profile,
                MessageType = messageType
            };
            return helper.ClaimRequest();
        }

        // The files of the answer just given: its folder is the newest under DataDir\_SBR\data\Response.
        private static string[] LastAnswerFiles()
        {
            var responses = Path.Combine(Path.GetTempPath(), "SBRLodgeTestData", "_SBR", "data", "Response");
            var folder = new DirectoryInfo(responses).GetDirectories().OrderBy(d => d.CreationTimeUtc).Last();
            return folder.GetFiles().Select(f => f.Name).OrderBy(n => n).ToArray();
        }

        [Fact]
        public void TwoFilesAreTheEventLogAndTheEventWithoutDocuments()
        {
            var response = ClaimOdrptList("", "SingleSync", Sbr2LodgementHelper.PackageMessageType.SingleSync);

            Assert.Equal(new[] { "Event.xml", "EventLog.xml" }, LastAnswerFiles());
            Assert.Equal("Error", response.MaximumSeverityCode);
            Assert.False(string.IsNullOrEmpty(response.UserMessageId));
            Assert.Null(response.responses);
            var message = Assert.Single(response.MessageList);
            Assert.Equal("CMN.SBR2.0001", message.MessageEventItemErrorCode);
            Assert.Equal("Error", message.MessageEventItemSeverityCode);
            Assert.Equal("The tax agent number is missing.", message.MessageEventItemShortDescription);
            // the detailed description with its parameters put in
            Assert.StartsWith("The message to http://sbr.gov.au/ato/odrpt/2014 names no tax agent number", message.MessageEventItemDetailedDescription);
        }

        [Fact]
        public void OneFileHoldsTheEventAndTheDocuments()
        {
            var response = ClaimOdrptList(Tan, "SingleSync", Sbr2LodgementHelper.PackageMessageType.SingleSync);

            Assert.Equal(new[] { "Response.xml" }, LastAnswerFiles());
            Assert.Equal("Information", response.MaximumSeverityCode);
            var document = Assert.Single(response.responses);
            var identifier = document.Descendants(Pyin18 + "BusinessDocument.GovernmentGenerated.Identifier").Single().Value;
            Assert.StartsWith(Tan, identifier);
            var message = Assert.Single(response.MessageList);
            // the short description is read from the detailed one
            Assert.Equal("Report " + identifier + " is listed for tax agent " + Tan + ".", message.MessageEventItemShortDescription);
        }

        [Fact]
        public void ThreeFilesAndMoreAreTheEventLogTheEventAndOneFilePerDocument()
        {
            var response = ClaimOdrptList(Tan, "SingleAsync", Sbr2LodgementHelper.PackageMessageType.SingleASync);

            Assert.Equal(new[] { "Document1.xml", "Event.xml", "EventLog.xml" }, LastAnswerFiles());
            Assert.Equal("Information", response.MaximumSeverityCode);
            // the event log adds no message and is no response document
            Assert.Single(response.MessageList);
            Assert.Single(Assert.Single(response.responses).Descendants(Pyin18 + "BusinessDocument.GovernmentGenerated.Identifier"));
        }
    }
}
