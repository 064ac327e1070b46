/*
 * Builds PREFILL-REQUEST files and runs them through BASPrefillHelper and MessageForm against
 * RequesterHelper. List writes the request and feeds the list answer straight into
 * CheckListResponse, and the facts then check its status code, statuses and messages. The prefill
 * facts turn a listed statement, or a hand-built XBRL instance, into ELS. The window facts run
 * LodgedFolder.RunWindow and check which files are left behind. Each expected identifier and
 * quarter is what RequesterHelper computes from ClientAbn and the request period.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using SBRLibrary;
using Xunit;

namespace SBRLodge_Service.Tests
{
    /// <summary>
    /// The activity statement list and prefill of a PREFILL-REQUEST, as MessageForm runs them:
    /// the list request to the SBR Core gateway stand-in, its statuses, and the prefill of the
    /// chosen statement turned into ELS.
    /// </summary>
    public class ActivityStatementTests
    {
        /// <summary>
        /// Passes RequesterHelper.IsValidAbn: the first digit less one (4), with all eleven digits
        /// weighted 10, 1, 3 ... 19, sums to 445 = 5 × 89.
        /// </summary>
        private const string ClientAbn = "53004085616";

        public ActivityStatementTests()
        {
            TestHost.SetOptions();
        }

        private static BASPrefillHelper Helper()
        {
            return new BASPrefillHelper("", TestHost.Folder, false, null);
        }

        // The host's PREFILL-REQUEST for the period (ddMMyyyy), listed and checked as MessageForm does.
        private static BASPrefillStatus List(string form, string start, string end, string abn = ClientAbn)
        {
            var file = Path.Combine(Path.GetTempPath(), "SBRLodgeTestData", "PREFILL-REQUEST");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // One ELS record per line: ^AWR the form (BA or IA), ^ARA and ^ARB the period as
            // ddMMyyyy, ^EBN the client's ABN, ^AAE the number the not-authorised message gives as
            // agent number, ^ZZZ the end.
            File.WriteAllText(file, "^AWR" + form + "\r\n^ARA" + start + "\r\n^ARB" + end + "\r\n^EBN" + abn + "\r\n^AAE12345678\r\n^ZZZ");
            var helper = Helper();
            return helper.CheckListResponse(helper.SendListRequest(new RequestFile(new FileInfo(file), "List"), false, null, "", ""), "", "");
        }

        [Fact]
        public void APrefillRequestForOneStatementGoesStraightToItsPrefill()
        {
            // the window as the host opens it on the lone PREFILL-REQUEST; the prefill ends the application
            var files = LodgedFolder.RunWindow(new Dictionary<string, string>
            {
                { "PREFILL-REQUEST", "^AWRBA\r\n^ARA01072024\r\n^ARB30092024\r\n^EBN" + ClientAbn + "\r\n^AAE12345678\r\n^ZZZ" }
            }, form => { });

            // The statement identifier is 4, then the ABN from its sixth digit on (085616), then
            // the quarter end as yyyyMM: 4 + 085616 + 202409 = 4085616202409, carried as ^EAA.
            Assert.StartsWith("^AWRBA\r\n^EAA4085616202409\r\n^ARA01072024\r\n^ARB30092024\r\n^EBN" + ClientAbn, files["PREFILL-RESPONSE"]);
        }

        [Fact]
        public void AListOrPrefillThatFailsEndsTheWindowWithoutAResponse()
        {
            // a request of no known form is not sent: the window ends, no message box waits
            var files = LodgedFolder.RunWindow(new Dictionary<string, string>
            {
                { "PREFILL-REQUEST", "^AWRZZ\r\n^ARA01072024\r\n^ARB30092024\r\n^EBN" + ClientAbn + "\r\n^AAE12345678\r\n^ZZZ" }
            }, form => form.UnitTesting = true);
            Assert.Equal(new[] { "PREFILL-REQUEST" }, files.Keys);

            // a prefill whose sending throws (its instance can't be written: DataDir is a file)
            // ends it as well
            using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Common.CommonUtils.RegistryKeyPath))
                key.SetValue("DataDir", TestHost.KeyStore);
            try
            {
                files = LodgedFolder.RunWindow(new Dictionary<string, string>(), form =>
                {
                    form.UnitTesting = true;
                    // The prefill is sent by a second MessageForm, owned by the window, once the
                    // window is shown.
                    form.Shown += (s, e) => new MessageForm("", TestHost.Folder) { Owner = form }.SendPrefillRequest(
                        "^AWRBA^EAA4085616202409\r\n^OBC1\r\n^ARA01072024\r\n^ARB30092024\r\n^EBN" + ClientAbn + "\r\n^AAE12345678^ZZZ");
                });
            }
            finally
            {
                // Run in finally so that later tests get the test options back even if RunWindow
                // throws, and don't run with DataDir pointing at a file.
                TestHost.SetOptions();
            }
            Assert.Empty(files);
        }

        [Fact]
        public void APrefillThatIsNotSentIsAnError()
        {
            var helper = Helper();

            // no form of that type: nothing is mapped or sent
            var status = helper.checkPrefillResponse(helper.SendPrefillRequest("^AWRZZ\r\n^EAA1\r\n^ARA01072024\r\n^ARB30092024\r\n^EBN" + ClientAbn + "\r\n^ZZZ"));

            Assert.True(status.IsError);
            Assert.Null(status.ELSDataList);
        }

        [Fact]
        public void SeveralStatementsAreStatus2()
        {
            // The period starts in the July 2024 quarter. Each quarter that has ended by today is
            // listed, the latest as DSP (shown New) and the earlier ones as RCVD (shown Lodged).
            var status = List("BA", "01072024", "30062025");

            Assert.Equal(BASPrefillStatus.PS_MULTIPLE_BAS_PREFILL_AVAIL, status.StatusCode);
            Assert.Equal(new[] { "Lodged", "Lodged", "Lodged", "New" }, status.MessageList.Select(d => d.StatusStr));
            Assert.Equal("Jan - Mar 2025", status.MessageList[2].Period);
        }

        [Fact]
        public void NoStatementIsStatus3()
        {
            var nextYear = DateTime.Today.Year + 1;
            // Every quarter of next year ends after today, so nothing is listed. An empty list is
            // status 3, not an error.
            var status = List("BA", "0101" + nextYear, "3103" + nextYear);

            Assert.Equal(BASPrefillStatus.PS_NO_BAS_PREFILL_AVAIL, status.StatusCode);
            Assert.Empty(status.MessageList);
            Assert.False(status.IsErrorResponse);
        }

        [Fact]
        public void InstalmentRequestListsInstalmentStatements()
        {
            // Two quarters, July and October 2024. RequesterHelper gives IA statements variation
            // code R, which shows as IAS-R.
            var status = List("IA", "01072024", "31122024");

            Assert.Equal(new[] { "IAS-R", "IAS-R" }, status.MessageList.Select(d => d.ReportNameStr));
        }

        [Fact]
        public void UnknownClientIsNotAuthorised()
        {
            // 12345678901 fails the check digits: 0×10 + 2×1 + 3×3 + ... + 1×19 = 455, and 455 mod
            // 89 = 10. The answer is therefore CMN.ATO.GEN.200000, and the helper's message names
            // agent and client.
            var status = List("BA", "01072024", "30092024", "12345678901");

            Assert.True(status.IsErrorResponse);
            Assert.Equal("You are not authorised to perform this task for this taxpayer.\n\rAgent ABN: " + TestHost.Abn
                + "\n\rAgent no: 12345678\n\r Entity(Reporting party) ABN: 12345678901", status.Message);
        }

        [Fact]
        public void PrefillOfTheChosenStatementGivesItsEls()
        {
            var status = List("BA", "01072024", "30062025");
            // Index 1 is October to December 2024, so its identifier is 4085616202412.
            var chosen = status.MessageList[1];
            var helper = Helper();

            var prefill = helper.checkPrefillResponse(helper.SendPrefillRequest(helper.GetPrefillRequest(status.RequestFile, chosen)));

            var els = Assert.Single(prefill.ELSDataList);
            // For a period ending in December the instalment after ^T07 is the ABN's digit sum 38
            // × 100 + 12 × 25 = 4100.
            Assert.StartsWith("^AWRBA\r\n^EAA" + chosen.Identifier + "\r\n^ARA01102024\r\n^ARB31122024\r\n^EBN" + ClientAbn + "\r\n^T07", els);
            Assert.EndsWith("\r\n^ZZZ", els);
        }

        [Fact]
        public void InstalmentPrefillBecomesIaEls()
        {
            XNamespace xbrli = "http://www.xbrl.org/2003/instance";
            XNamespace pyin = "http://sbr.gov.au/icls/py/pyin/pyin.02.00.data";
            XNamespace pyde = "http://sbr.gov.au/icls/py/pyde/pyde.02.00.data";
            var instance = new XElement(xbrli + "xbrl",
                new XElement(xbrli + "context", new XAttribute("id", "RP1"),
                    new XElement(xbrli + "entity", new XElement(xbrli + "identifier", ClientAbn)),
                    new XElement(xbrli + "period", new XElement(xbrli + "startDate", "2025-01-01"), new XElement(xbrli + "endDate", "2025-03-31"))),
                new XElement(pyin + "BusinessDocument.GovernmentGeneratedIdentifier.Text", new XAttribute("contextRef", "RP1"), "4085616202503"),
                new XElement(pyde + "IncomeTax.PayAsYouGoInstalment.Amount", new XAttribute("contextRef", "RP1"), "1250"));
            var prefill = new RequestFile
            {
                FormType = "IA",
                Response = new ResponseModel { Documents = new List<ResponseModel.ResponseDocument> { new ResponseModel.ResponseDocument { Document = instance } } }
            };

            // The instance is handed in as a ready answer, so nothing is sent.
            var status = Helper().checkPrefillResponse(prefill);

            // dates as ELS ddMMyyyy; the rate the prefill lacks is left out
            Assert.Equal("^AWRIA\r\n^EAA4085616202503\r\n^ARA01012025\r\n^ARB31032025\r\n^EBN" + ClientAbn + "\r\n^T071250\r\n^ZZZ",
                Assert.Single(status.ELSDataList));
        }
    }
}
