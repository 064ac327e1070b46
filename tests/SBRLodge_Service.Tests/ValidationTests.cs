/*
 * Runs ELS returns through `ELSToXBRL` and checks how errors are reported in the result XML. That
 * covers the error codes, the XBRL location paths, the ELS tag and worksheet record each error
 * maps back to, and the rule's formula with the values filled in. `Validate` resets the options,
 * adds the closing record and parses the result. `Error` and `ElsInfo` pick fields out of one
 * error. The last test builds its own schematron rule folder and calls `SchematronValidator`
 * directly. That shows which patterns a lodge type runs and how the tax year selects the rules.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using SBRLibrary;
using SBRMapping;
using Xunit;

namespace SBRLodge_Service.Tests
{
    public class ValidationTests
    {
        /// <summary>
        /// Common records placed before each test's own records, so every return starts out
        /// complete.
        /// </summary>
        private const string Header = "^AWREI\r\n^ABB2024\r\n^ARA01072023\r\n^ARB30062024\r\n^ABFCITIZEN\r\n^ABQ15031980\r\n^00185000\r\n^0025000\r\n";

        /// <summary>
        /// `validateSchema` is passed through; the first test shows that with false no rule runs.
        /// </summary>
        private static XElement Validate(string els, bool validateSchema = true)
        {
            TestHost.SetOptions();
            // `^ZZZ` is appended here, so callers pass only the body records.
            return XElement.Parse(new SBRLodgeService(false, TestHost.Folder).ELSToXBRL(els + "^ZZZ\r\n", false, validateSchema));
        }

        /// <summary>
        /// `Single` fails the test if no error, or more than one, has this code.
        /// </summary>
        private static XElement Error(XElement result, string code)
        {
            return result.Element("Errors").Elements("Error").Single(e => (string)e.Element("ErrorCode") == code);
        }

        /// <summary>
        /// A missing ELSInfo child casts to null rather than an empty string, so a missing field
        /// fails the comparison.
        /// </summary>
        private static string[] ElsInfo(XElement error)
        {
            var info = error.Element("LocationPaths").Element("LocationPath").Element("ELSInfo");
            return new[] { "ReturnType", "ELSTag", "WorkSheetID", "WorkSheetRecordNo" }.Select(n => (string)info.Element(n)).ToArray();
        }

        [Fact]
        public void CSharpAndSchematronErrorsNameTheirElsTagsAndRules()
        {
            // 123456789 fails the TFN check digits (C# validator); negative interest breaks a
            // schematron rule.
            var result = Validate(Header + "^015123456789\r\n^003-25\r\n");

            // Exactly two errors: the TFN check from the C# validator and the interest rule from
            // schematron.
            Assert.Equal(2, result.Element("Errors").Elements().Count());
            var tfn = Error(result, "CMN.ATO.IITR.000002");
            Assert.Equal("/xbrli:xbrl/tns:Identifiers.TaxFileNumber.Identifier", (string)tfn.Element("LocationPaths").Element("LocationPath").Element("Value"));
            // A tag outside any repeated tuple has an empty worksheet ID and record 0.
            Assert.Equal(new[] { "EI", "015", "", "0" }, ElsInfo(tfn));
            Assert.Equal("The tax file number 123456789 is not nine digits or its check digit is wrong.", (string)tfn.Element("ErrorDetailedDescription"));
            var rule = tfn.Element("ValidationRule");
            Assert.StartsWith("IF [IITR2] <> NULLORBLANK", (string)rule.Element("Formula"));
            // `FormulaWithValues` writes each field's value in parentheses after its name.
            Assert.StartsWith("IF [IITR2](123456789) <> NULLORBLANK", (string)rule.Element("FormulaWithValues"));
            var field = rule.Element("FieldDescriptions").Element("Field");
            Assert.Equal(new[] { "IITR2", "Tax file number", "Tax file number", "123456789" },
                new[] { "Name", "Description", "Label", "Value" }.Select(a => (string)field.Attribute(a)));

            var interest = Error(result, "CMN.ATO.IITR.000005");
            Assert.Equal("iitr", (string)interest.Element("FormType"));
            Assert.Equal(new[] { "EI", "003", "", "0" }, ElsInfo(interest));
            Assert.Contains("[IITR9](-25) < 0", (string)interest.Element("ValidationRule").Element("FormulaWithValues"));

            // Mended, the same return has no errors; without validateSchema no rule runs at all.
            Assert.Empty(Validate(Header + "^015123456782\r\n^00325\r\n").Element("Errors").Elements());
            // The broken return gives no errors once schema validation is off.
            Assert.Empty(Validate(Header + "^015123456789\r\n^003-25\r\n", false).Element("Errors").Elements());
        }

        [Fact]
        public void ErrorInARepeatedTupleNamesItsWorksheetRecord()
        {
            // The second payment summary withholds more than it pays: its path has no row of the
            // message structure table, so the rule's alias gives the tag and the path's position
            // the record.
            var result = Validate(Header + "^015123456782\r\n^010111111111\r\n^0115000\r\n^012500\r\n^010222222222\r\n^0112000\r\n^0123000\r\n");

            // Only one error: the first summary withholds 500 of 5000, and only the second, 3000
            // of 2000, breaks the rule.
            var error = result.Element("Errors").Elements("Error").Single();
            Assert.Equal("/xbrli:xbrl/tns:IncomeSalaryWagesPaymentSummary[2]/tns:IncomeTax.PaymentSummary.TaxWithheld.Amount",
                (string)error.Element("LocationPaths").Element("LocationPath").Element("Value"));
            // Path position [2] becomes worksheet record 1, so records count from zero.
            Assert.Equal(new[] { "EI", "012", "PAYSUM", "1" }, ElsInfo(error));
            // The second summary's two field values, 2000 and 3000, are listed in that order.
            Assert.Equal(new[] { "2000", "3000" }, error.Element("ValidationRule").Element("FieldDescriptions").Elements("Field").Select(f => (string)f.Attribute("Value")));
        }

        [Fact]
        public void SchematronRunsThePhaseOfTheLodgeType()
        {
            // A private folder holding its own config and rule file, so the validator sees only
            // these rules.
            var dir = Path.Combine(Path.GetTempPath(), "SBRLodgeSchematronTest");
            Directory.CreateDirectory(dir);
            // Registers `rules.sch` for form iitr and year 2024 only.
            File.WriteAllText(Path.Combine(dir, SchematronValidator.configFileName),
                "<SchematronValidator><Rules Folder='iitr' FormType='iitr' Year='2024' MainForm='false' File='rules.sch' /></SchematronValidator>");
            File.WriteAllText(Path.Combine(dir, "rules.sch"),
                "<sch:schema xmlns:sch='http://purl.oclc.org/dsdl/schematron'><sch:ns prefix='t' uri='urn:t' />"
                + "<sch:phase id='Lodge'><sch:active pattern='lodge' /></sch:phase>"
                + "<sch:pattern id='lodge'><sch:rule context='/t:r/t:a'>"
                + "<sch:report id='R1' role='Warning' properties='P' test='. = 2'>a is <sch:value-of select='.' /></sch:report></sch:rule></sch:pattern>"
                + "<sch:pattern id='prelodge'><sch:rule context='/t:r/t:a'><sch:assert id='R2' test='. &lt; 0'>a</sch:assert></sch:rule></sch:pattern>"
                + "<sch:properties><sch:property id='P'><sch:value-of select='../t:b' /></sch:property></sch:properties></sch:schema>");
            // There are two `a` values, 1 and 2, and one `b` value, "x".
            var xml = XElement.Parse("<r xmlns='urn:t'><a>1</a><a>2</a><b>x</b></r>");
            var mappingHelper = new MappingHelper();
            // The template year is set before validation runs.
            mappingHelper.MappingHelperService.sTemplateYear = "2024";
            var validator = new SchematronValidator(dir);

            // The Lodge phase runs only the `lodge` pattern, whose report fires for a = 2. The
            // result is one error at `a[2]`, with property P taken from `../t:b` as "x".
            var error = validator.Validate("iitr", "iitr", SchematronValidator.LodgeTypes.Lodge, false, xml, 2024, mappingHelper, "IITR").Single();
            Assert.Equal(new[] { "R1", "Warning", "a is 2", "/t:r/t:a[2]", "x" },
                new[] { error.ErrorCode, error.SeverityCode, error.ShortDescription, error.LocationPaths.Single(), error.ParametersMap["P"] });
            // The error's instance mapping still carries items from the IITR mapping, such as ELS
            // 015.
            Assert.Contains(error.InstanceMapping.ItemList, i => i.ELS == "015");

            // Without a phase of its name, every pattern runs.
            Assert.Equal(new[] { "R1", "R2", "R2" }, validator.Validate("iitr", "iitr", SchematronValidator.LodgeTypes.PreLodge, false, xml, 2024, mappingHelper, "IITR").Select(e => e.ErrorCode).OrderBy(c => c));
            // Year 2023 has no config entry, so no rules run and nothing is reported.
            Assert.Empty(validator.Validate("iitr", "iitr", SchematronValidator.LodgeTypes.Lodge, false, xml, 2023, mappingHelper, "IITR"));
        }
    }
}
