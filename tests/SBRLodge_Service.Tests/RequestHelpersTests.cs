/*
 * Drives the request helpers the way the host does, one per test, and checks what each response
 * carries: the severity, the identifier formats, the answer XML and the message list. Each message
 * list is serialized XML, and `Read` turns it back into a `ResponseModel` so its fields can be
 * compared with the response's own. `AddDirectDebit` fixes every direct debit argument but the
 * TAN. That lets the success test and the empty-TAN test send the same request. The last test
 * sends all four requests without a TAN and expects the same error event from each.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;
using SBRLibrary;
using Xunit;

namespace SBRLodge_Service.Tests
{
    /// <summary>
    /// The request helpers as the host calls them: each builds its ELS request, which the mapping
    /// turns into the service's document and SBRLodgement sends to the SBR2 gateway stand-in.
    /// </summary>
    public class RequestHelpersTests
    {
        /// <summary>
        /// Serves both as the agent number sent in each request and as the prefix the report
        /// identifier must start with.
        /// </summary>
        private const string Tan = "12345678";
        /// <summary>
        /// Namespace of the receipt element that the MAT answer XML is searched for.
        /// </summary>
        private static readonly XNamespace Pyin22 = "http://sbr.gov.au/icls/py/pyin/pyin.02.22.data";

        /// <summary>
        /// xUnit builds a new instance for each test, so the default registry options are written
        /// again before every test here.
        /// </summary>
        public RequestHelpersTests()
        {
            TestHost.SetOptions();
        }

        /// <summary>
        /// `XmlSerializer.Deserialize` throws `InvalidOperationException` when the message list is
        /// not `ResponseModel` XML, so a malformed list fails the test right here.
        /// </summary>
        private static ResponseModel Read(string messageList)
        {
            using (var reader = new StringReader(messageList))
            {
                return (ResponseModel)new XmlSerializer(typeof(ResponseModel)).Deserialize(reader);
            }
        }

        /// <summary>
        /// Only the TAN varies between callers; the same fixed values keep the valid request and
        /// the empty-TAN request otherwise identical.
        /// </summary>
        private static DDAddResponse AddDirectDebit(string tan)
        {
            return new DDHelper("", TestHost.Folder, false, null).Add("C001", tan, 2024, "01072023", "30062024", "IND", "", "123456782", "",
                "Citizen", "Jane", "01011980", "01072024", "062000", "12345678", "J Citizen", 125.5,
                "", "Agent Contact", "02", "99998888", "01072024", "Y", false);
        }

        [Fact]
        public void OdrptListGivesTheReportIdentifierOfTheAnswer()
        {
            var response = new ODRPTHelper("", TestHost.Folder, false, null).List(Tan, 2024, "30062024", "CL", true, "", "", "");

            Assert.Equal("Information", response.MaximumSeverityCode);
            // the gateway's identifier: the TAN and six digits of the request's digest
            Assert.Matches("^" + Tan + "[0-9]{6}$", response.ReportIdentifier);
            // The message list repeats the response's severity in its own model.
            var model = Read(response.MessageList);
            Assert.Equal("Information", model.MaximumSeverityCode);
            // the short text is the event's short description, the values are in the detailed one
            var item = Assert.Single(model.MessageList);
            Assert.Equal("The report list holds one report.", item.MessageEventItemShortDescription);
            // Finding the identifier in the detailed text ties the single event to this response.
            Assert.Contains(response.ReportIdentifier, item.MessageEventItemDetailedDescription);
        }

        [Fact]
        public void MatSubmitGivesTheReceiptAndTheAnswerXml()
        {
            var response = new MATHelper("", TestHost.Folder, false, null).Submit(Tan, 2024, "01072023", "30062024", "", false, "062000", "12345678", "Trust");

            Assert.Equal("Information", response.MaximumSeverityCode);
            // The receipt must be exactly ten digits and must equal the one receipt element in the
            // answer XML.
            Assert.Matches("^[0-9]{10}$", response.ReceiptNumber);
            var answer = XElement.Parse(response.XmlResponse);
            // `Single` throws if the receipt element is missing or repeated.
            Assert.Equal(response.ReceiptNumber, answer.Descendants(Pyin22 + "Lodgment.Receipt.Identifier").Single().Value);
            // The `UserMessageId` in the message list must match the one kept on
            // `RequestFile.Response`, so both come from the same exchange.
            Assert.Equal(Read(response.MessageList).UserMessageId, response.RequestFile.Response.UserMessageId);
        }

        [Fact]
        public void MrptsAddGivesTheAnswerXmlWithTheRequestedReportType()
        {
            var response = new MRPTSHelper("", TestHost.Folder, false, null).Add(Tan, 2024, "01072023", "30062024", "", "CL", false);

            Assert.Equal("Information", response.MaximumSeverityCode);
            // The answer's root must hold exactly one document; its `Report.Type.Code` is found by
            // local name, so its namespace does not matter.
            var document = Assert.Single(XElement.Parse(response.XmlResponse).Elements());
            Assert.Equal("CL", document.Elements().Single(e => e.Name.LocalName == "Report.Type.Code").Value);
            Assert.Single(Read(response.MessageList).responses);
        }

        [Fact]
        public void DdAddIsSentAsAnAddAndGivesThePaymentReference()
        {
            var response = AddDirectDebit(Tan);

            // DA is the direct debit add form (DD would be the cancel)
            Assert.Equal("DA", response.RequestFile.FormType);
            Assert.Equal("Information", response.MaximumSeverityCode);
            // A payment reference counts only if it is exactly thirteen digits.
            Assert.Matches("^[0-9]{13}$", response.PaymentReferenceNumber);
            Assert.Equal("Information", Read(response.MessageList).MaximumSeverityCode);
        }

        [Fact]
        public void AnEmptyTanComesBackAsTheGatewaysErrorEvent()
        {
            // All four helpers get an empty TAN and otherwise the same arguments as their success
            // tests.
            var odrpt = new ODRPTHelper("", TestHost.Folder, false, null).List("", 2024, "30062024", "CL", true, "", "", "");
            var mat = new MATHelper("", TestHost.Folder, false, null).Submit("", 2024, "01072023", "30062024", "", false, "062000", "12345678", "Trust");
            var mrpts = new MRPTSHelper("", TestHost.Folder, false, null).Add("", 2024, "01072023", "30062024", "", "CL", false);
            var dd = AddDirectDebit("");

            // Pairing severity and message lets one array comparison check both for each helper in
            // turn.
            foreach (var answer in new[] { new[] { odrpt.MaximumSeverityCode, odrpt.Message }, new[] { mat.MaximumSeverityCode, mat.Message },
                new[] { mrpts.MaximumSeverityCode, mrpts.Message }, new[] { dd.MaximumSeverityCode, dd.Message } })
            {
                Assert.Equal(new[] { "Error", "The tax agent number is missing." }, answer);
            }
            // On failure the helpers leave different defaults: ODRPT and DD give an empty string,
            // MAT gives null.
            Assert.Equal("", odrpt.ReportIdentifier);
            Assert.Null(mat.ReceiptNumber);
            Assert.Equal("", dd.PaymentReferenceNumber);
            // The DD message list holds exactly one event, carrying the gateway's error code.
            Assert.Equal("CMN.SBR2.0001", Assert.Single(Read(dd.MessageList).MessageList).MessageEventItemErrorCode);
        }
    }
}
