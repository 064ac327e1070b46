/*
 * Converts ELS text to XBRL with SBRLodgeService and checks the XML that comes back, plus the
 * service's taxonomy structure lookup. ElsToXbrl adds the closing ^ZZZ record, converts and parses
 * the result, whose Errors and Payloads children the tests read. FormType calls the service's
 * private static getFormType by reflection to name each payload's form. Return is a 2024 main form
 * and Rental one schedule record; the tests append the schedule once, twice or with bad values.
 */
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using SBRMapping;
using Xunit;

namespace SBRLodge_Service.Tests
{
    public class MappingTests
    {
        private static readonly XNamespace Xbrli = "http://www.xbrl.org/2003/instance";
        private static readonly XNamespace Iitr = "http://sbr.gov.au/taxonomy/sbr_au_reports/ato/iitr/2024";
        private static readonly XNamespace Rs = "http://sbr.gov.au/taxonomy/sbr_au_reports/ato/rs/2024";

        /// <summary>
        /// A 2024 return: TFN 123456782 under tag 015, period 01072023 to 30062024, birth date
        /// 15031980, salary 85000 under 001, then two 010/011 pairs that give two payment-summary
        /// tuples with gross 50000 and 35000.50.
        /// </summary>
        private const string Return = "^AWREI\r\n^ABB2024\r\n^ARA01072023\r\n^ARB30062024\r\n^AAE12345678\r\n^015123456782\r\n^ABQ15031980\r\n"
            + "^00185000\r\n^010111111111\r\n^01150000\r\n^010222222222\r\n^01135000.50\r\n";
        /// <summary>
        /// AWRB opens a schedule record: an address under B01 and a rental amount of 26000 under
        /// B03, with no TFN or period of its own.
        /// </summary>
        private const string Rental = "^AWRB\r\n^B0112 Smith St\r\n^B0326000\r\n";

        private static XElement ElsToXbrl(string els)
        {
            TestHost.SetOptions();
            return XElement.Parse(new SBRLodgeService(false, TestHost.Folder).ELSToXBRL(els + "^ZZZ\r\n", false));
        }

        private static string FormType(XElement payload)
        {
            // The method is private and static, so it is found with NonPublic | Static and invoked
            // with a null target; it names a payload's form in lower case, such as iitr or rs.
            return (string)typeof(SBRLodgeService).GetMethod("getFormType", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { payload });
        }

        [Fact]
        public void ReturnWithScheduleGivesAnInstancePerForm()
        {
            var result = ElsToXbrl(Return + Rental);

            Assert.Empty(result.Element("Errors").Elements());
            var payloads = result.Element("Payloads").Elements("Payload").ToList();
            Assert.Equal(new[] { "iitr", "rs" }, payloads.Select(FormType));

            var iitr = payloads[0].Elements().Single();
            // Dates are turned from ddMMyyyy into ISO form, so 01072023 becomes 2023-07-01 in the
            // RP1 context.
            var rp = iitr.Elements(Xbrli + "context").Single(c => (string)c.Attribute("id") == "RP1");
            Assert.Equal("123456782", rp.Descendants(Xbrli + "identifier").Single().Value);
            Assert.Equal("2023-07-01", rp.Descendants(Xbrli + "startDate").Single().Value);
            Assert.Equal("2024-06-30", rp.Descendants(Xbrli + "endDate").Single().Value);
            // The INT1 identifier is the ABN that TestHost sets, not a value in the ELS text.
            Assert.Equal(TestHost.Abn, iitr.Elements(Xbrli + "context").Single(c => (string)c.Attribute("id") == "INT1").Descendants(Xbrli + "identifier").Single().Value);
            var salary = iitr.Element(Iitr + "Income.SalaryOrWages.Amount");
            Assert.Equal(new[] { "85000", "RP1", "AUD" }, new[] { salary.Value, (string)salary.Attribute("contextRef"), (string)salary.Attribute("unitRef") });
            Assert.Equal("1980-03-15", iitr.Element(Iitr + "PersonDemographicDetails.Birth.Date").Value);
            // The n-th tuple takes the n-th record of each of its tags.
            Assert.Equal(new[] { "50000", "35000.50" }, iitr.Elements(Iitr + "IncomeSalaryWagesPaymentSummary").Select(t => t.Element(Iitr + "Income.PaymentSummary.Gross.Amount").Value));

            // The schedule takes the entity and the period from the main form.
            var rs = payloads[1].Elements().Single();
            Assert.Equal("123456782", rs.Descendants(Xbrli + "identifier").Single().Value);
            Assert.Equal("26000", rs.Element(Rs + "Income.RealEstateProperty.Rental.Amount").Value);
        }

        [Fact]
        public void EachScheduleRecordGivesAnInstanceNumberedInItsContexts()
        {
            var payloads = ElsToXbrl(Return + Rental + "^AWRB\r\n^B0134 Jones Rd\r\n").Element("Payloads").Elements("Payload").ToList();

            Assert.Equal(new[] { "iitr", "rs", "rs" }, payloads.Select(FormType));
            // The second schedule instance numbers its context RP2, while the first keeps RP1.
            Assert.Equal("RP2", (string)payloads[2].Descendants(Xbrli + "context").Single().Attribute("id"));
            Assert.Equal("34 Jones Rd", payloads[2].Descendants(Rs + "AddressDetails.Line1.Text").Single().Value);
        }

        [Fact]
        public void ValueNotOfItsTypeIsLeftOutWithAnError()
        {
            // B03abc is no amount and B0231022019 names 31 February, so both values fail their
            // types while the address still maps.
            var result = ElsToXbrl(Return + "^AWRB\r\n^B0112 Smith St\r\n^B03abc\r\n^B0231022019\r\n");

            var errors = result.Element("Errors").Elements("Error").ToList();
            // The date error comes first, although B02 follows B03 in the input.
            Assert.Equal(new[] { "ERROR_XBRLPROC_INVALID_DATE", "ERROR_XBRLPROC_INVALID_AMOUNT" }, errors.Select(e => e.Element("ErrorCode").Value));
            var amount = errors[1];
            Assert.Equal("RS", amount.Element("FormType").Value);
            Assert.Equal("Error", amount.Element("SeverityCode").Value);
            Assert.Equal("'abc' is not a valid amount", amount.Element("ErrorDescription").Value);
            Assert.Contains("ELS tag B03", amount.Element("ErrorDetailedDescription").Value);
            // LocationPath is the XPath of the fact the bad value would have filled, in its own
            // instance's context.
            Assert.Equal("/xbrli:xbrl/rs:Income.RealEstateProperty.Rental.Amount[@contextRef='RP1']", amount.Descendants("LocationPath").Single().Element("Value").Value);

            var rs = result.Element("Payloads").Elements("Payload").Last();
            Assert.Empty(rs.Descendants(Rs + "Income.RealEstateProperty.Rental.Amount"));
            Assert.Single(rs.Descendants(Rs + "AddressDetails.Line1.Text"));
        }

        [Fact]
        public void FormWithoutTemplateForItsYearGivesNoPayload()
        {
            // With the year changed to 2023 no template is found, so the form is skipped and no
            // error is given.
            var result = ElsToXbrl(Return.Replace("ABB2024", "ABB2023"));

            Assert.Empty(result.Element("Errors").Elements());
            Assert.Empty(result.Element("Payloads").Elements());
        }

        [Fact]
        public void StructureListsElementsContextsHypercubesAndValidContexts()
        {
            // The structure of the 2024 IITR Lodge taxonomy lists its elements with their context,
            // its hypercubes and the segment domains valid in contexts.
            var structure = new SBRLodgeService(false, TestHost.Folder).GetSbrStructure("IITR", "Lodge", 2024, false);

            var tan = structure.Element("Elements").Elements().First(e => e.Element("Name").Value == "Identifiers.TaxAgentNumber.Identifier");
            Assert.Equal("INT1", tan.Element("Context").Value);
            var tuple = structure.Element("Elements").Elements().Single(e => e.Element("Name").Value == "IncomeSalaryWagesPaymentSummary");
            Assert.Null(tuple.Element("Context"));
            Assert.Equal(new[] { "iitr:ReportingPartyHypercube", "iitr:IntermediaryHypercube" }, structure.Element("HypercubeList").Elements().Select(h => h.Value));
            Assert.Equal(new[] { "RprtPyType:ReportingParty", "RprtPyType:Intermediary" }, structure.Element("ValidContextSegments").Descendants("Domain").Select(d => d.Value));

            // A year with no taxonomy gives null, not an empty structure.
            Assert.Null(new SBRLodgeService(false, TestHost.Folder).GetSbrStructure("IITR", "Lodge", 2023, false));
        }
    }
}
