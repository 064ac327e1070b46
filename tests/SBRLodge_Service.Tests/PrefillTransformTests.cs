/*
 * Tests PrefillTransform, which builds the host's prefill XML from a prefill XBRL record by a list
 * of settings, and the CommonUtils formula helpers behind it. Record wraps facts in an instance
 * whose one declared context, RP, holds TFN 123456782 and the 2023-24 period. Fact writes a pfr
 * fact naming a contextRef. Transform runs the settings in order into a result rooted at Prefill,
 * so a later Calculate can read what an earlier setting wrote.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Common;
using Xunit;

namespace SBRLodge_Service.Tests
{
    public class PrefillTransformTests
    {
        // A prefill record as the tax office sends it: contexts by id, facts with a contextRef.
        private static XElement Record(string body)
        {
            // Facts may name undeclared contexts such as RP.PayerSeqNum_1; the tests show they are
            // matched by their contextRef text alone.
            return XElement.Parse("<xbrli:xbrl xmlns:xbrli='http://www.xbrl.org/2003/instance' xmlns:pfr='http://example.org/pfr'>"
                + "<xbrli:context id='RP'><xbrli:entity><xbrli:identifier scheme='http://www.ato.gov.au/tfn'>123456782</xbrli:identifier></xbrli:entity>"
                + "<xbrli:period><xbrli:startDate>2023-07-01</xbrli:startDate><xbrli:endDate>2024-06-30</xbrli:endDate></xbrli:period></xbrli:context>"
                + body + "</xbrli:xbrl>");
        }

        private static string Fact(string name, string context, string value)
        {
            // The pfr prefix used here is bound on Record's root element.
            return "<pfr:" + name + " contextRef='" + context + "'>" + value + "</pfr:" + name + ">";
        }

        private static XElement Transform(XElement record, params PrefillTransformSetting[] settings)
        {
            return PrefillTransform.Transform(record, new PrefillTransformSettingList { RootName = "Prefill", XMLTransFormSettings = settings.ToList() });
        }

        [Fact]
        public void ElementsByNameGoToTheirSectionOnePerSequencedContext()
        {
            // Gross is under two payer contexts, spelt SeqNum and SqNum, and under RP.Other, which
            // the RP.Payer prefix does not match.
            var record = Record(Fact("Name", "RP", "Citizen") + Fact("Gross", "RP.PayerSeqNum_1", "1000") + Fact("Gross", "RP.PayerSqNum_2", "2000")
                + Fact("Gross", "RP.Other", "9"));
            // PrefillContextRef matches a context by prefix regardless of case, so rp finds RP,
            // and RP.Payer finds both payer contexts but not RP.Other.
            var result = Transform(record,
                new PrefillTransformSetting { ElementName = "Name", PrefillContextRef = "rp", TargetXPath = "Taxpayer", TargetElementName = "FamilyName" },
                new PrefillTransformSetting { ElementName = "Gross", PrefillContextRef = "RP.Payer", TargetXPath = "Income/Summary", TargetElementName = "Gross" },
                new PrefillTransformSetting { ElementName = "Name", TargetElementName = "NoContextNoMatch" });

            Assert.Equal("Prefill", result.Name.LocalName);
            Assert.Equal("Citizen", (string)result.Element("Taxpayer").Element("FamilyName"));
            // Each section written records the matched fact's context in a Context attribute.
            Assert.Equal("RP", (string)result.Element("Taxpayer").Attribute("Context"));
            var summaries = result.Element("Income").Elements("Summary").ToList();
            // One Summary is written per matched context, in the record's order.
            Assert.Equal(new[] { "RP.PayerSeqNum_1", "RP.PayerSqNum_2" }, summaries.Select(s => (string)s.Attribute("Context")));
            Assert.Equal(new[] { "1000", "2000" }, summaries.Select(s => (string)s.Element("Gross")));
            Assert.Null(result.Element("NoContextNoMatch"));
        }

        [Fact]
        public void AttributeTargetsRepeatTheElementPerContext()
        {
            // Two company contexts; the second has no Franked fact.
            var record = Record(Fact("Company", "RP.CompanySeqNum_1", "Acme") + Fact("Franked", "RP.CompanySeqNum_1", "700")
                + Fact("Company", "RP.CompanySeqNum_2", "Bolt"));
            // Both settings target the same Dividend element with different attributes, so the
            // facts of one context fill one element.
            var result = Transform(record,
                new PrefillTransformSetting { ElementName = "Company", PrefillContextRef = "RP.Company", TargetXPath = "Dividends", TargetElementName = "Dividend", TargetAttributeName = "Company" },
                new PrefillTransformSetting { ElementName = "Franked", PrefillContextRef = "RP.Company", TargetXPath = "Dividends", TargetElementName = "Dividend", TargetAttributeName = "Franked" });

            var dividends = result.Elements("Dividends").Single().Elements("Dividend").ToList();
            // One Dividends section holds one Dividend per context, and a missing fact leaves its
            // attribute out.
            Assert.Equal(2, dividends.Count);
            Assert.Equal("RP.CompanySeqNum_1", (string)dividends[0].Attribute("Context"));
            Assert.Equal("Acme", (string)dividends[0].Attribute("Company"));
            Assert.Equal("700", (string)dividends[0].Attribute("Franked"));
            Assert.Equal("Bolt", (string)dividends[1].Attribute("Company"));
            Assert.Null(dividends[1].Attribute("Franked"));
        }

        [Fact]
        public void XPathSettingsReadTheInstanceWithOrWithoutTheRootPrefix()
        {
            var record = Record("");
            // SourceXPath reads the instance itself, from its root, with or without a leading
            // slash; SourceAttrName reads an attribute of the node found instead of its text.
            var settings = new List<PrefillTransformSetting>
            {
                new PrefillTransformSetting { SourceXPath = "context[@id='RP']/entity/identifier", PrefillContextRef = "RP", TargetElementName = "TFN" },
                new PrefillTransformSetting { SourceXPath = "/context[@id='RP']/entity/identifier", SourceAttrName = "scheme", PrefillContextRef = "RP", TargetElementName = "Scheme" },
                new PrefillTransformSetting { SourceXPath = "context[@id='RP']/period/endDate", PrefillContextRef = "RP", TargetElementName = "Period", TargetAttributeName = "End" },
                new PrefillTransformSetting { SourceXPath = "context[@id='NONE']", PrefillContextRef = "RP", TargetElementName = "Missing" },
            };
            // With RootNamespaceUrl set, unprefixed steps are read in that namespace, so context
            // finds xbrli:context.
            var list = new PrefillTransformSettingList { RootNamespaceUrl = "http://www.xbrl.org/2003/instance", XMLTransFormSettings = settings };
            var result = PrefillTransform.Transform(record, list);

            // without RootName the source root's local name is kept
            Assert.Equal("xbrl", result.Name.LocalName);
            Assert.Equal("123456782", (string)result.Element("TFN"));
            Assert.Equal("http://www.ato.gov.au/tfn", (string)result.Element("Scheme"));
            Assert.Equal("2024-06-30", (string)result.Element("Period").Attribute("End"));
            // A path that finds nothing writes nothing.
            Assert.Null(result.Element("Missing"));

            // without a root namespace URL the paths name the instance's own prefixes
            var prefixed = Transform(record, new PrefillTransformSetting { SourceXPath = "xbrli:context[@id='RP']/xbrli:period/xbrli:startDate", PrefillContextRef = "RP", TargetElementName = "Start" });
            Assert.Equal("2023-07-01", (string)prefixed.Element("Start"));
        }

        [Fact]
        public void CalculationsReadTheSourceTheResultAndTheCurrentValue()
        {
            var record = Record(Fact("BSB", "RP", "062000") + Fact("Postcode", "RP", "0800") + Fact("Holders", "RP", "2") + Fact("Gross", "RP", "250.50")
                + Fact("Tax", "RP.PayerSeqNum_1", "100.25") + Fact("Tax", "RP.PayerSeqNum_2", "200"));
            // In a formula a dot is the matched fact's value. SUBSTRING takes a zero-based start
            // and a length, so 062000 becomes 062-000. STRING keeps 0800 as text, while a bare dot
            // reads it as the number 800.
            var result = Transform(record,
                new PrefillTransformSetting { ElementName = "BSB", PrefillContextRef = "RP", TargetElementName = "BSB", SourceCalculate = "SUBSTRING(., 0, 3) + '-' + SUBSTRING(., 3, 3)" },
                new PrefillTransformSetting { ElementName = "Postcode", PrefillContextRef = "RP", TargetElementName = "AsText", SourceCalculate = "STRING(.)" },
                new PrefillTransformSetting { ElementName = "Postcode", PrefillContextRef = "RP", TargetElementName = "AsNumber", SourceCalculate = "." },
                new PrefillTransformSetting { ElementName = "Holders", PrefillContextRef = "RP", TargetElementName = "Holders" },
                // Calculate reads the result: the holders written just before
                new PrefillTransformSetting { ElementName = "Gross", PrefillContextRef = "RP", TargetElementName = "Share", Calculate = ". / Holders" },
                // SourceCalculate reads the instance, by the instance's prefixes
                new PrefillTransformSetting { ElementName = "Gross", PrefillContextRef = "RP", TargetElementName = "Net", SourceCalculate = ". - pfr:Tax[@contextRef='RP.PayerSeqNum_2'] * 1.5" },
                new PrefillTransformSetting { ElementName = "Tax", PrefillContextRef = "RP.Payer", TargetXPath = "Summary", TargetElementName = "Tax" },
                new PrefillTransformSetting { ContextRef = "RP", TargetElementName = "TotalTax", Calculate = "sum(Summary/Tax)" },
                new PrefillTransformSetting { ContextRef = "RP", TargetElementName = "Label", Calculate = "\"Tax \" + STRING(Summary[1]/Tax)" },
                new PrefillTransformSetting { ContextRef = "RP", TargetElementName = "NotEvaluated", Calculate = "Holders / 0" });

            Assert.Equal("062-000", (string)result.Element("BSB"));
            Assert.Equal("0800", (string)result.Element("AsText"));
            Assert.Equal("800", (string)result.Element("AsNumber"));
            // Share is 250.50 / 2 holders = 125.25.
            Assert.Equal("125.25", (string)result.Element("Share"));
            // Net is 250.50 - 200 * 1.5 = -49.50.
            Assert.Equal("-49.50", (string)result.Element("Net"));
            // TotalTax sums both Summary/Tax values written by the RP.Payer setting: 100.25 + 200
            // = 300.25.
            Assert.Equal("300.25", (string)result.Element("TotalTax"));
            // Summary[1] is the first payer's section, and the quoted text joins the number as
            // text.
            Assert.Equal("Tax 100.25", (string)result.Element("Label"));
            // a formula that cannot be evaluated leaves its text with the values put in
            Assert.Equal("2 / 0", (string)result.Element("NotEvaluated"));
        }

        [Fact]
        public void ConditionsDecideWhetherAndWhereAValueGoes()
        {
            // Rfba is 0 for the first payer and 1500 for the second, and each benefit context has
            // a description and an amount.
            var record = Record(Fact("Rfba", "RP.PayerSeqNum_1", "0") + Fact("Rfba", "RP.PayerSeqNum_2", "1500")
                + Fact("Type", "RP.PayerSeqNum_1", "INB") + Fact("Type", "RP.PayerSeqNum_2", "FEI")
                + Fact("Desc", "RP.BenefitSeqNum_1", "Newstart Allowance") + Fact("Amount", "RP.BenefitSeqNum_1", "4000")
                + Fact("Desc", "RP.BenefitSeqNum_2", "Age Pension") + Fact("Amount", "RP.BenefitSeqNum_2", "9000")
                + Fact("Desc", "RP.BenefitSeqNum_3", "Unlisted Payment") + Fact("Amount", "RP.BenefitSeqNum_3", "5"));
            // byLabel makes a functional condition: GetLabelByDescription turns the same context's
            // Desc fact into a label. When that label equals Value, the amount goes to the
            // condition's TargetXPath.
            Func<string, string, ConditionItem> byLabel = (label, target) => new ConditionItem
            {
                AttributeCondition = "true", LabelByDescCondition = "true", FunctionalCondition = "true", FunctionName = "GetLabelByDescription",
                ElementName = "Desc", Condition = "Equal", Value = label, TargetXPath = target
            };
            // More keeps only values above 0, so only 1500 is written. Equal compares another fact
            // of the same context regardless of case (inb against INB), so it picks the first
            // payer's 0.
            var result = Transform(record,
                new PrefillTransformSetting
                {
                    ElementName = "Rfba", PrefillContextRef = "RP.Payer", TargetElementName = "Rfba",
                    ConditionItemList = new List<ConditionItem> { new ConditionItem { AttributeCondition = "true", ElementName = "Rfba", Condition = "More", Value = "0" } }
                },
                new PrefillTransformSetting
                {
                    ElementName = "Rfba", PrefillContextRef = "RP.Payer", TargetElementName = "Domestic",
                    ConditionItemList = new List<ConditionItem> { new ConditionItem { AttributeCondition = "true", ElementName = "Type", Condition = "Equal", Value = "inb" } }
                },
                new PrefillTransformSetting
                {
                    ElementName = "Amount", PrefillContextRef = "RP.Benefit", TargetXPath = "Payments/Allowance", TargetElementName = "Amount",
                    ConditionItemList = new List<ConditionItem> { byLabel("5", "Payments/Allowance"), byLabel("6", "Payments/Pension") }
                });

            Assert.Equal("1500", (string)result.Element("Rfba"));
            Assert.Equal("0", (string)result.Element("Domestic"));
            // Newstart Allowance's label sends 4000 to Payments/Allowance and Age Pension's sends
            // 9000 to Payments/Pension.
            Assert.Equal("4000", (string)result.Element("Payments").Element("Allowance").Element("Amount"));
            Assert.Equal("RP.BenefitSeqNum_1", (string)result.Element("Payments").Element("Allowance").Attribute("Context"));
            Assert.Equal("9000", (string)result.Element("Payments").Element("Pension").Element("Amount"));
            // The third benefit matches neither label and is left out.
            Assert.Equal(2, result.Element("Payments").Elements().Count());
        }

        [Fact]
        public void AContextReplacementOrARedirectHoldsForItsSettingAndElementOnly()
        {
            // Two payer contexts, each with a Gross and a Type fact.
            var record = Record(Fact("Gross", "RP.PayerSeqNum_1", "1000") + Fact("Gross", "RP.PayerSeqNum_2", "2000")
                + Fact("Type", "RP.PayerSeqNum_1", "X") + Fact("Type", "RP.PayerSeqNum_2", "Y"));
            // typeIs makes Or-joined conditions on the Type fact. A condition's
            // TargetAttributeName sends the value to that attribute, and null keeps it as the
            // element's value.
            Func<string, string, ConditionItem> typeIs = (type, attribute) => new ConditionItem
            {
                AttributeCondition = "true", BooleanOperatorType = "Or", ElementName = "Type", Condition = "Equal", Value = type, TargetAttributeName = attribute
            };
            var result = Transform(record,
                // the first setting writes the payers' total under the bare context RP
                new PrefillTransformSetting
                {
                    ElementName = "Gross", PrefillContextRef = "RP.Payer", TargetXPath = "Total", TargetElementName = "Gross",
                    ReplaceContextList = new List<ReplaceContextItem> { new ReplaceContextItem { Key = "PrefillContextRef", Value = "^RP", ReplacementType = "Regex" } }
                },
                // type X goes to an attribute, type Y to the element's value
                new PrefillTransformSetting
                {
                    ElementName = "Gross", PrefillContextRef = "RP.Payer", TargetXPath = "Summary", TargetElementName = "Gross",
                    ConditionItemList = new List<ConditionItem> { typeIs("X", "Special"), typeIs("Y", null) }
                });

            // The Regex replacement writes the part of the context that ^RP matches, here RP, as
            // the section's Context.
            Assert.Equal("RP", (string)result.Element("Total").Attribute("Context"));
            // an attribute target repeats the element in the section, a value target the section
            var summaries = result.Elements("Summary").ToList();
            Assert.Equal(2, summaries.Count);
            // The second setting still sees the payer contexts, so the replacement held only for
            // its own setting. With an attribute target the Context goes on the Gross element.
            Assert.Equal("RP.PayerSeqNum_1", (string)summaries[0].Element("Gross").Attribute("Context"));
            Assert.Equal("1000", (string)summaries[0].Element("Gross").Attribute("Special"));
            Assert.Equal("RP.PayerSeqNum_2", (string)summaries[1].Attribute("Context"));
            Assert.Equal("2000", (string)summaries[1].Element("Gross"));
            // The redirect to Special held for type X only.
            Assert.Null(summaries[1].Element("Gross").Attribute("Special"));
        }

        [Fact]
        public void FormulasSplitIntoValuesAndEvaluate()
        {
            // GetExpressionList splits a formula into items, each a prefix (an operator, a call's
            // name and bracket, or a separator) and a data part (a path, a number or a dot). A
            // hyphen inside a path stays part of the path.
            var items = CommonUtils.GetExpressionList("SUBSTRING(pfr:A[@contextRef='RP'], 0, 3) + STRING(.) - //pfr:B/x-y");
            Assert.Equal(new[] { "SUBSTRING(", ", ", ", ", ") + ", "STRING(", " - " }, items.Select(i => i.PrefixPart));
            Assert.Equal(new[] { "pfr:A[@contextRef='RP']", "0", "3", null, ".", "//pfr:B/x-y" }, items.Select(i => i.DataPart));
            // Joining the items' text rebuilds the formula exactly.
            Assert.Equal("SUBSTRING(pfr:A[@contextRef='RP'], 0, 3) + STRING(.) - //pfr:B/x-y", string.Concat(items));
            // dropping a call's prefix drops its closing bracket too
            items[4].PrefixPart = null;
            Assert.Equal(".", items[4].ToString());

            // Brackets and precedence hold: (1 + 2) * 5 / 2 = 7.5.
            Assert.Equal("7.5", CommonUtils.Evaluate("(1 + 2) * 5 / 2"));
            Assert.Equal("-3", CommonUtils.Evaluate("- 5 + 2"));
            // Quoted strings concatenate and a number joins them as text, while a doubled quote
            // stands for one quote.
            Assert.Equal("ab1", CommonUtils.Evaluate("'a' + 'b' + 1"));
            Assert.Equal("it's", CommonUtils.Evaluate("'it''s'"));
            // A trailing operator is dropped, and SUBSTRING of nothing gives an empty string.
            Assert.Equal("5", CommonUtils.Evaluate("5 - "));
            Assert.Equal("", CommonUtils.Evaluate("SUBSTRING(, 0, 3)"));
            // Function names are matched regardless of case, and SUBSTRING without a length runs
            // to the end: start 2 of abcd gives cd.
            Assert.Equal("cd", CommonUtils.Evaluate("substring('abcd', 2)"));
            // Bare words and two values with no operator throw FormatException, and 1 / 0 throws;
            // within a setting's Calculate such a formula is left as text.
            Assert.Throws<FormatException>(() => CommonUtils.Evaluate("Citizen"));
            Assert.Throws<FormatException>(() => CommonUtils.Evaluate("1 2"));
            Assert.Throws<DivideByZeroException>(() => CommonUtils.Evaluate("1 / 0"));
        }

        // An individual return's prefill, as the SBR2 stand-in sends it.
        private static readonly XElement EIRecord = Record(
            Fact("PersonNameDetails.FamilyName.Text", "RP", "Citizen") + Fact("PersonDemographicDetails.Birth.Date", "RP", "1980-05-17")
            + Fact("OrganisationNameDetails.OrganisationalName.Text", "RP.PayerSeqNum_1", "Acme Pty Ltd")
            + Fact("Period.Start.Date", "RP.PayerSeqNum_1", "2023-07-01")
            + Fact("IncomeTax.PayAsYouGoWithholding.TaxWithheld.Amount", "RP.PayerSeqNum_1", "12000")
            + Fact("Income.FringeBenefitsReportable.Amount", "RP.PayerSeqNum_1", "0")
            + Fact("FinancialInstitutionAccount.BankStateBranch.Number", "RP.InstitutionSqNum_1", "062000")
            + Fact("Income.Interest.AccountHolders.Count", "RP.InstitutionSqNum_1", "2")
            + Fact("Income.Interest.Gross.Amount", "RP.InstitutionSqNum_1", "250.50")
            + Fact("Income.DividendsFranked.Amount", "RP.CompanySeqNum_1", "700")
            + Fact("Income.GovernmentPayment.Description.Text", "RP.BenefitSeqNum_1", "Age Pension")
            + Fact("Income.GovernmentPayment.Amount", "RP.BenefitSeqNum_1", "9000"));

        [Fact]
        public void EmbeddedSettingsFillTheHostsIndividualReturnPrefill()
        {
            // The settings embedded for 2024 turn ISO dates into dd/MM/yyyy, leave out a fringe
            // benefit of 0, total the tax withheld and split interest by account holders: 250.50 /
            // 2 = 125.25.
            var result = XElement.Parse(PrefillTransform.TransformUsingEmbededSettings(EIRecord, 2024));

            Assert.Equal("Prefill", result.Name.LocalName);
            Assert.Equal("Citizen", (string)result.Element("Taxpayer").Element("FamilyName"));
            Assert.Equal("17/05/1980", (string)result.Element("Taxpayer").Element("DateOfBirth"));
            var summary = result.Element("PaymentSummary");
            Assert.Equal("RP.PayerSeqNum_1", (string)summary.Attribute("Context"));
            Assert.Equal("Acme Pty Ltd", (string)summary.Element("PayerName"));
            Assert.Equal("01/07/2023", (string)summary.Element("PeriodStart"));
            Assert.Null(summary.Element("ReportableFringeBenefits"));
            // With one payer the total is that payer's 12000.
            Assert.Equal("12000", (string)result.Element("TotalTaxWithheld"));
            Assert.Equal("062-000", (string)result.Element("Interest").Element("BSB"));
            Assert.Equal("125.25", (string)result.Element("Interest").Element("YourShare"));
            Assert.Equal("700", (string)result.Element("Dividends").Element("Dividend").Attribute("Franked"));
            Assert.Equal("9000", (string)result.Element("GovernmentPayments").Element("Pension").Element("Amount"));
            Assert.Equal("Age Pension", (string)result.Element("GovernmentPayments").Element("Pension").Element("Description"));
            // The TFN and the period start come from the record's RP context, and the income year
            // comes from the year argument.
            Assert.Equal("123456782", (string)result.Element("TFN"));
            Assert.Equal("2023-07-01", (string)result.Element("Period").Attribute("Start"));
            Assert.Equal("2024", (string)result.Element("IncomeYear"));

            // a year without its own settings takes the default ones, with the year put in
            Assert.Equal("2031", (string)XElement.Parse(PrefillTransform.TransformUsingEmbededSettings(EIRecord.ToString(), 2031)).Element("IncomeYear"));
        }

        [Fact]
        public void DirectXmlImportTransformsTheGivenRecord()
        {
            // DirectXMLImport skips the gateway. The record given comes back as ATOResponses and
            // its transform with the year's embedded settings as AssistantXMLResponses, with no
            // severity set.
            var response = new PrefillHelper().Prefill("DirectXMLImport", EIRecord.ToString(), "", 2024, "", "", "");

            Assert.Equal(EIRecord.ToString(), response.ATOResponses);
            Assert.Equal(PrefillTransform.TransformUsingEmbededSettings(EIRecord, 2024), response.AssistantXMLResponses);
            Assert.Null(response.MaximumSeverityCode);
        }
    }
}
