/*
 * Sends the individual return's prefill request through PrefillHelper for the 2024 period and
 * checks both parts of the PrefillResponse. ATOResponses holds the gateway's XBRL records inside a
 * Response element. AssistantXMLResponses holds those records transformed into Prefill sections
 * inside a Data element. A TFN that passes its check digits gets five records, while one that
 * fails gets only an error. DirectXMLImport runs a saved record back through the same transform
 * without the gateway.
 */
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace SBRLodge_Service.Tests
{
    /// <summary>
    /// PrefillHelper.Prefill: the individual return's Prefill request for a client and period
    /// through the SBR2 gateway; the records it sends, and the same transformed for the host.
    /// </summary>
    public class PrefillTests
    {
        private static readonly XNamespace Xbrli = "http://www.xbrl.org/2003/instance";

        private static PrefillResponse Prefill(string tfn)
        {
            TestHost.SetOptions();
            // The agent number, ABN, year and ddMMyyyy period bounds stay fixed; only the client's
            // TFN changes.
            return new PrefillHelper("", TestHost.Folder, false, null).Prefill("EI", "12345678", TestHost.Abn, 2024, "01072023", "30062024", tfn);
        }

        [Fact]
        public void PrefillGivesTheClientsRecordsAndTheirTransformWhichTheSavedRecordsGiveAgain()
        {
            var response = Prefill("123456782");

            Assert.Equal("Information", response.MaximumSeverityCode);
            var records = XElement.Parse(response.ATOResponses);
            Assert.Equal("Response", records.Name.LocalName);
            // One record per prefill section, each with the client's TFN and the period start in
            // its contexts.
            Assert.Equal(5, records.Elements().Count());
            Assert.All(records.Elements(), r => Assert.Equal("123456782", r.Descendants(Xbrli + "identifier").First().Value));
            Assert.All(records.Elements(), r => Assert.Equal("2023-07-01", r.Descendants(Xbrli + "startDate").First().Value));

            var prefills = XElement.Parse(response.AssistantXMLResponses);
            Assert.Equal("Data", prefills.Name.LocalName);
            Assert.Equal(new[] { "Taxpayer", "PaymentSummary", "Interest", "Dividends", "GovernmentPayments" },
                prefills.Elements("Prefill").Select(p => p.Elements().First().Name.LocalName));
            var payments = prefills.Elements("Prefill").ElementAt(1);
            var summaries = payments.Elements("PaymentSummary").ToList();
            // TotalTaxWithheld is the sum of the summaries' TaxWithheld, so it changes whenever a
            // summary is added.
            Assert.Equal(summaries.Sum(s => (decimal)s.Element("TaxWithheld")), (decimal)payments.Element("TotalTaxWithheld"));
            Assert.Equal("01/01/2024", (string)summaries[1].Element("PeriodStart"));
            // the first payer's reportable fringe benefits are 0: left out
            Assert.Equal(new[] { false, true }, summaries.Select(s => s.Element("ReportableFringeBenefits") != null));

            // a saved record, imported, gives its transform again
            var imported = new PrefillHelper().Prefill("DirectXMLImport", records.Elements().First().ToString(), "", 2024, "", "", "");
            Assert.Equal(prefills.Elements("Prefill").First().ToString(), XElement.Parse(imported.AssistantXMLResponses).ToString());
        }

        [Fact]
        public void AClientTheGatewayRejectsGetsItsErrorAndNoRecords()
        {
            // 123456789 fails the TFN check digits
            var response = Prefill("123456789");

            // On failure the severity is Error with a readable message, and both record strings
            // stay null.
            Assert.Equal("Error", response.MaximumSeverityCode);
            Assert.Equal("The client's tax file number is not valid.", response.Message);
            Assert.Null(response.ATOResponses);
            Assert.Null(response.AssistantXMLResponses);
        }
    }
}
