// Stand-in for the tax office's IITR 2024 validator assembly (Ato.CD.Inbound.IITR2024Validator):
// the consumer that reads a report document into an IITR2024, as CSharpValidation calls it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Au.Gov.Sbr.Xbrl.Document;
using DataContracts;

namespace Ato.EN.IntegrationServices.CodeGenerationIITR
{
    public class IITR2024Consumer
    {
        /// <summary>
        /// Reads the facts outside tuples by their local name; the instance has already typed
        /// them (dates yyyy-MM-dd, amounts invariant decimals), so this stand-in reports no consume
        /// messages. isStandalone does not apply to this form.
        /// </summary>
        public IITR2024 Consume(SBRDocument document, bool isStandalone, out List<ProcessMessageDocument> errors)
        {
            errors = new List<ProcessMessageDocument>();
            var birthDate = GetValue(document, "PersonDemographicDetails.Birth.Date");
            var salary = GetValue(document, "Income.SalaryOrWages.Amount");
            var taxWithheld = GetValue(document, "IncomeTax.PayAsYouGoWithholding.TaxWithheld.Amount");
            return new IITR2024
            {
                IITR2 = GetValue(document, "Identifiers.TaxFileNumber.Identifier"),
                IITR5 = birthDate == null ? (DateTime?)null : DateTime.ParseExact(birthDate, "yyyy-MM-dd", CultureInfo.InvariantCulture),
                IITR7 = salary == null ? (decimal?)null : decimal.Parse(salary, CultureInfo.InvariantCulture),
                IITR8 = taxWithheld == null ? (decimal?)null : decimal.Parse(taxWithheld, CultureInfo.InvariantCulture)
            };
        }

        private static string GetValue(SBRDocument document, string localName)
        {
            return document.Elements.FirstOrDefault(e => !e.IsTuple && e.Name != null
                && e.Name.Substring(Math.Max(e.Name.LastIndexOf(':'), e.Name.LastIndexOf('}')) + 1) == localName)?.Value;
        }
    }
}
