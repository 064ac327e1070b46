/*
 * Runs GRPTHelper.Get two ways. Against the gateway it uses a report type or identifier. With
 * DirectXMLImport it converts the marker and XBRL documents built here to ELS without a request.
 * The facts check how markers steer the conversion: header records from a PARENT document, one
 * detail line per CHILD, and both from the single document of an EFT reconciliation report.
 */
using System;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace SBRLodge_Service.Tests
{
    /// <summary>
    /// GRPTHelper.Get: the report the SBR2 gateway stand-in gives, and its conversion to ELS. The
    /// answer's documents are markers (BASE naming the document, PARENT, CHILD, "EFT
    /// Reconciliation Report") each followed by the XBRL document it marks; the templates
    /// GRPT_[FORM_]Response_Header and GRPT_FORM_Response_Detail give the ELS records.
    /// </summary>
    public class GrptTests
    {
        private const string Tan = "12345678";

        private const string Namespaces = " xmlns:xbrli='http://www.xbrl.org/2003/instance' xmlns:link='http://www.xbrl.org/2003/linkbase'"
            + " xmlns:xlink='http://www.w3.org/1999/xlink' xmlns:pyid='http://sbr.gov.au/icls/py/pyid/pyid.02.00.data'"
            + " xmlns:pyde='http://sbr.gov.au/icls/py/pyde/pyde.02.00.data' xmlns:pyin='http://sbr.gov.au/icls/py/pyin/pyin.02.18.data'";

        /// <summary>
        /// All in the INT context: report type LPR, identifier R1, the 2023–24 period and a client
        /// count of 2.
        /// </summary>
        private const string HeaderFacts =
            "<pyde:Report.Type.Code contextRef='INT'>LPR</pyde:Report.Type.Code>"
            + "<pyin:BusinessDocument.GovernmentGenerated.Identifier contextRef='INT'>R1</pyin:BusinessDocument.GovernmentGenerated.Identifier>"
            + "<pyde:Period.Start.Date contextRef='INT'>2023-07-01</pyde:Period.Start.Date>"
            + "<pyde:Period.End.Date contextRef='INT'>2024-06-30</pyde:Period.End.Date>"
            + "<pyde:Report.Client.Count contextRef='INT'>2</pyde:Report.Client.Count>";

        // the client's name in RP; the practice's name in INT is not the client's
        private const string DetailFacts =
            "<pyde:OrganisationNameDetails.OrganisationalName.Text contextRef='INT'>Agent Practice</pyde:OrganisationNameDetails.OrganisationalName.Text>"
            + "<pyid:Identifiers.TaxFileNumber.Identifier contextRef='RP'>123456782</pyid:Identifiers.TaxFileNumber.Identifier>"
            + "<pyde:OrganisationNameDetails.OrganisationalName.Text contextRef='RP'>Harbour Cafe Pty Ltd</pyde:OrganisationNameDetails.OrganisationalName.Text>"
            + "<pyde:Lodgment.Type.Code contextRef='RP'>CTR</pyde:Lodgment.Type.Code>"
            + "<pyde:Lodgment.Due.Date contextRef='RP'>2024-10-31</pyde:Lodgment.Due.Date>";

        private static string Marker(string type, string id = "")
        {
            // DocumentID is what the ELS shows as ^001. A PARENT marked R2 over the same R1 facts
            // gives ^001R2.
            return "<RecordDelimiter DocumentType='" + type + "' DocumentName='GRPT' DocumentID='" + id + "'/>";
        }

        // An XBRL document of the schema (whose name gives the form, e.g. lpr.0001.detail -> LPR).
        private static string Document(string schema, string facts)
        {
            return "<xbrli:xbrl" + Namespaces + "><link:schemaRef xlink:type='simple' xlink:href='http://sbr.gov.au/taxonomy/" + schema + ".xsd'/>"
                + facts + "</xbrli:xbrl>";
        }

        private static string Import(params string[] documents)
        {
            // Year 0 and empty dates: with DirectXMLImport the concatenated documents are
            // converted as given, by a helper built without the test host's folder.
            return new GRPTHelper().Get(Tan, 0, "", "", "DirectXMLImport", "", string.Concat(documents), false).ELSResponse;
        }

        private static GRPTGetResponse Get(string reportTypeCode, string reportIdentifier)
        {
            TestHost.SetOptions();
            // The request folder is named by the second, and a bulk part is copied into it
            // without overwriting: one Get a second.
            Thread.Sleep(1000);
            return new GRPTHelper("", TestHost.Folder, false, null).Get(Tan, 2024, "01072023", "30062024", reportTypeCode, reportIdentifier, "", false);
        }

        [Fact]
        public void GetGivesTheReportAsElsAndDirectXmlImportOfItTheSame()
        {
            var response = Get("LPR", "");

            Assert.Equal("Information", response.MaximumSeverityCode);
            var documents = XElement.Parse(response.XmlResponse).Elements().ToList();
            Assert.Equal("GRPT", (string)documents[0].Attribute("DocumentName"));
            Assert.Equal("PARENT", (string)documents[1].Attribute("DocumentType"));
            var identifier = (string)documents[1].Attribute("DocumentID");
            // A PARENT's DocumentID is the TAN followed by six digits.
            Assert.Matches("^" + Tan + "[0-9]{6}$", identifier);
            // The header line repeats that identifier as ^001 and ^003, then gives the report
            // type, the period as ddMMyyyy and ^004.
            Assert.StartsWith("^AAE" + Tan + "^001" + identifier + "^002LPR^003" + identifier + "^ARA01072023^ARB30062024^004", response.ELSResponse);
            // one line of the client's records per CHILD
            var children = documents.Count(d => (string)d.Attribute("DocumentType") == "CHILD");
            Assert.Equal(children, response.ELSResponse.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).Count(l => l.StartsWith("^010")));
            // The due date 2024-10-31 becomes 31102024, and a ^014 status record follows it.
            Assert.Contains("^01331102024^014", response.ELSResponse);

            // Sending the answer's documents back through DirectXMLImport must give the same ELS.
            Assert.Equal(response.ELSResponse, Import(documents.Select(d => d.ToString()).ToArray()));
        }

        [Fact]
        public void AnUnknownReportIdentifierGetsTheGatewaysErrorAndNoEls()
        {
            // No report type code and an identifier the gateway doesn't have.
            var response = Get("", "999");

            Assert.Equal("Error", response.MaximumSeverityCode);
            Assert.Equal("Report 999 was not found.", response.Message);
            // On an error neither the XML nor its ELS is set.
            Assert.Null(response.XmlResponse);
            Assert.Null(response.ELSResponse);
        }

        [Fact]
        public void HeaderLinesComeFromTheFormsHeaderTemplateAndOnlyForTheFirstParent()
        {
            var els = Import(Marker("BASE"), Marker("PARENT", "R1"), Document("lpr.0001.header", HeaderFacts),
                Marker("PARENT", "R2"), Document("lpr.0001.header", HeaderFacts));

            // The second PARENT adds only its ^001 record, with no line break after it. ^0042 is
            // the client count 2 under ^004.
            Assert.Equal("^AAE" + Tan + "^001R1^002LPR^003R1^ARA01072023^ARB30062024^0042" + Environment.NewLine + "^001R2", els);
        }

        [Fact]
        public void AFormWithoutAHeaderTemplateOfItsOwnGetsTheGenericHeaderLines()
        {
            // OTHER has no header template of its own. Its facts move to RP, and the generic
            // template still reads them; ^002LPR comes from the report type fact, not the schema
            // name.
            var els = Import(Marker("BASE"), Marker("PARENT", "R1"), Document("other.0001.header", HeaderFacts.Replace("'INT'", "'RP'")));

            // GRPT_Response_Header: no client count, facts of any context
            Assert.Equal("^AAE" + Tan + "^001R1^002LPR^003R1^ARA01072023^ARB30062024" + Environment.NewLine, els);
        }

        [Fact]
        public void EachChildGivesItsDetailLineFromTheFactsOfTheNamedContext()
        {
            // Each detail line reads the RP facts (TFN, name, lodgment type and due date), so the
            // practice name in INT is passed over.
            var els = Import(Marker("BASE"), Marker("CHILD"), Document("lpr.0001.detail", DetailFacts),
                Marker("CHILD"), Document("lpr.0001.detail", DetailFacts + "<pyde:Lodgment.Status.Code contextRef='RP'>Lodged</pyde:Lodgment.Status.Code>"));

            // a fact the document lacks (the first's status) gives no record
            Assert.Equal("^AAE" + Tan
                + "^010123456782^011Harbour Cafe Pty Ltd^012CTR^01331102024" + Environment.NewLine
                + "^010123456782^011Harbour Cafe Pty Ltd^012CTR^01331102024^014Lodged" + Environment.NewLine, els);
        }

        [Fact]
        public void AnEftReconciliationReportIsOneDocumentGivingHeaderThenDetailLines()
        {
            var els = Import(Marker("BASE"), Marker("EFT Reconciliation Report"), Document("lpr.0001.detail", HeaderFacts + DetailFacts));

            // The header line has no ^001, as no PARENT marker gives an identifier. The detail
            // line follows it.
            Assert.Equal("^AAE" + Tan + "^002LPR^003R1^ARA01072023^ARB30062024^0042" + Environment.NewLine
                + "^010123456782^011Harbour Cafe Pty Ltd^012CTR^01331102024" + Environment.NewLine, els);
        }
    }
}
