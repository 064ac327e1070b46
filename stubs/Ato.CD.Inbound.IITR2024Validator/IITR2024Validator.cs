// Stand-in for the tax office's IITR 2024 validator assembly (Ato.CD.Inbound.IITR2024Validator):
// the validator CSharpValidation runs on the consumed report, with a few of the form's rules (a
// required identifier and its check digits, a date order, an amount bound). The message codes are
// this stand-in's own.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DataContracts;
using DocumentInterfaces;

namespace Ato.EN.IntegrationServices.CodeGenerationIITR
{
    public class IITR2024Validator
    {
        private readonly int _maxParameterNameLength;
        private readonly int _maxParameterValueLength;
        private readonly string _emptyParameterValue;

        // Parameter names and values are cut to the lengths given; a value that is not there is
        // written as emptyParameterValue.
        public IITR2024Validator(int maxParameterNameLength, int maxParameterValueLength, string emptyParameterValue)
        {
            _maxParameterNameLength = maxParameterNameLength;
            _maxParameterValueLength = maxParameterValueLength;
            _emptyParameterValue = emptyParameterValue;
        }

        public List<ProcessMessageDocument> ValidateReport(IITR2024 report)
        {
            var messages = new List<ProcessMessageDocument>();

            // The tax file number must be there, nine digits whose weighted sum is a multiple of 11.
            if (string.IsNullOrEmpty(report.IITR2))
            {
                messages.Add(Message("CMN.ATO.IITR.000001", "Tax file number must be present",
                    "The return must include the tax file number of the individual.",
                    "Identifiers.TaxFileNumber.Identifier", Parameter("IITR2", report.IITR2)));
            }
            else if (!IsValidTfn(report.IITR2))
            {
                messages.Add(Message("CMN.ATO.IITR.000002", "Tax file number has failed the algorithm check",
                    "The tax file number {IITR2} is not nine digits or its check digit is wrong.",
                    "Identifiers.TaxFileNumber.Identifier", Parameter("IITR2", report.IITR2)));
            }

            // Date of birth must be before the end of the income year (30 June 2024).
            if (report.IITR5.HasValue && report.IITR5.Value >= new DateTime(2024, 7, 1))
            {
                messages.Add(Message("CMN.ATO.IITR.000003", "Date of birth must be prior to the end of the income year",
                    "Date of birth {IITR5} is not before 1 July 2024.",
                    "PersonDemographicDetails.Birth.Date", Parameter("IITR5", report.IITR5.Value.ToString("yyyy-MM-dd"))));
            }

            // Tax withheld from salary or wages cannot be more than the salary or wages.
            if (report.IITR8.HasValue && report.IITR8.Value > report.IITR7.GetValueOrDefault())
            {
                messages.Add(Message("CMN.ATO.IITR.000004", "Tax withheld must not exceed salary or wages",
                    "Tax withheld {IITR8} is more than salary or wages {IITR7}.",
                    "IncomeTax.PayAsYouGoWithholding.TaxWithheld.Amount",
                    Parameter("IITR7", report.IITR7?.ToString(CultureInfo.InvariantCulture)), Parameter("IITR8", report.IITR8.Value.ToString(CultureInfo.InvariantCulture))));
            }
            return messages;
        }

        private static bool IsValidTfn(string tfn)
        {
            int[] weights = { 1, 4, 3, 7, 5, 8, 6, 9, 10 };
            return tfn.Length == 9 && tfn.All(char.IsDigit)
                && tfn.Select((digit, i) => (digit - '0') * weights[i]).Sum() % 11 == 0;
        }

        private ProcessMessageDocument Message(string code, string description, string longDescription, string elementName, params IParameters[] parameters)
        {
            return new ProcessMessageDocument
            {
                Code = code,
                Description = description,
                LongDescription = longDescription,
                Location = "/xbrli:xbrl/tns:" + elementName,
                Parameters = parameters.ToList()
            };
        }

        private IParameters Parameter(string name, string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                value = _emptyParameterValue;
            }
            return new ProcessMessageParameter(name.Length > _maxParameterNameLength ? name.Substring(0, _maxParameterNameLength) : name,
                value.Length > _maxParameterValueLength ? value.Substring(0, _maxParameterValueLength) : value);
        }
    }
}
