// Stand-in for the tax office's IITR 2024 validator assembly (Ato.CD.Inbound.IITR2024Validator):
// the report its consumer fills, only with the facts the stand-in's rules read. Properties are
// named by the aliases of the IITR message structure table.

namespace Ato.EN.IntegrationServices.CodeGenerationIITR
{
    public class IITR2024
    {
        // Identifiers.TaxFileNumber.Identifier
        public string IITR2 { get; set; }

        // PersonDemographicDetails.Birth.Date
        public System.DateTime? IITR5 { get; set; }

        // Income.SalaryOrWages.Amount
        public decimal? IITR7 { get; set; }

        // IncomeTax.PayAsYouGoWithholding.TaxWithheld.Amount
        public decimal? IITR8 { get; set; }
    }
}
