/*
 * Maps payment descriptions to label codes through one static, case-insensitive lookup table built
 * the first time the class is used. GetLabelByDesc is the only way to read it, and it returns null
 * for any description the table lacks. Several descriptions share one label, so the map can't be
 * reversed to recover a description.
 */
using System;
using System.Collections.Generic;

namespace SBRLodge_Service
{
    static class PrefillConstants
    {
        /// <summary>
        /// Keyed by description text using ordinal case-insensitive comparison. It is written only
        /// by the static constructor and is private, so after initialization it is only read.
        /// </summary>
        private static Dictionary<string, string> DescriptionLabelDictionary;

        /// <summary>
        /// Runs once, before the first access to the class. Add throws on a key that is already
        /// present, and the comparer makes keys that differ only in letter case collide. A new
        /// entry that duplicates an existing description in any casing therefore makes this
        /// constructor throw, and every later use of the class then fails with
        /// TypeInitializationException.
        /// </summary>
        static PrefillConstants()
        {
            // OrdinalIgnoreCase applies no culture rules beyond case, so "age pension" finds the
            // "Age Pension" entry, while extra spaces or different punctuation do not match.
            DescriptionLabelDictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            DescriptionLabelDictionary.Add("Abstudy", "5");
            DescriptionLabelDictionary.Add("Age Pension", "6");
            DescriptionLabelDictionary.Add("Austudy", "5");
            // Labels are not only digits: values such as "24Y" and "IT3" are returned unchanged as
            // strings.
            DescriptionLabelDictionary.Add("BSWAT lump sum in arrears", "24Y");
            DescriptionLabelDictionary.Add("Bereavement Allowance", "6");
            // These are separate keys. The plain "Carer Payment" and its "- Taxable payment" form
            // both give "6", while the "- Exempt payment" form gives "IT3". A lookup must match
            // the whole description, not a prefix of it.
            DescriptionLabelDictionary.Add("Carer Payment - Taxable payment", "6");
            DescriptionLabelDictionary.Add("Carer Payment", "6");
            DescriptionLabelDictionary.Add("Carer Payment - Exempt payment", "IT3");
            DescriptionLabelDictionary.Add("CDEP Participant Supplement", "5");
            DescriptionLabelDictionary.Add("Dad and partner pay - Taxable payment", "1");
            DescriptionLabelDictionary.Add("Drought Relief Payment", "5");
            // As with the carer entries, the plain name and its taxable form share a label, and
            // only the exempt form differs.
            DescriptionLabelDictionary.Add("Disability Support Pension", "6");
            DescriptionLabelDictionary.Add("Disability Support Pension - Taxable payment", "6");
            DescriptionLabelDictionary.Add("Disability Support Pension - Exempt payment", "IT3");
            DescriptionLabelDictionary.Add("Exceptional Circumstances Relief Payment", "5");
            DescriptionLabelDictionary.Add("Newstart System Payment for Education Entry", "6");
            DescriptionLabelDictionary.Add("Pension System Payment for Education Entry Payment", "6");
            DescriptionLabelDictionary.Add("Parenting System Payment for Education Entry", "6");
            DescriptionLabelDictionary.Add("Farm Family Restart", "5");
            DescriptionLabelDictionary.Add("Farm Household Allowance", "5");
            DescriptionLabelDictionary.Add("Job Search Allowance", "5");
            DescriptionLabelDictionary.Add("Mature Age Allowance", "5");
            DescriptionLabelDictionary.Add("Mature Age Partner Allowance", "5");
            DescriptionLabelDictionary.Add("Newstart Mature Age Allowance", "5");
            DescriptionLabelDictionary.Add("Newstart Allowance", "5");
            DescriptionLabelDictionary.Add("PaTH Internship Incentive", "5");
            DescriptionLabelDictionary.Add("Newstart Mature Age Partner", "5");
            DescriptionLabelDictionary.Add("Newstart Partner Allowance", "5");
            DescriptionLabelDictionary.Add("Pension Partner Allowance", "5");
            DescriptionLabelDictionary.Add("Parental Leave Pay", "1");
            DescriptionLabelDictionary.Add("Parenting Payment Partnered", "5");
            DescriptionLabelDictionary.Add("Parenting Payment Single", "6");
            DescriptionLabelDictionary.Add("Sickness Partner Allowance", "5");
            DescriptionLabelDictionary.Add("Special Partner Allowance", "5");
            DescriptionLabelDictionary.Add("Partner Allowance (PA)", "5");
            DescriptionLabelDictionary.Add("Ceased Customer Partner", "5");
            DescriptionLabelDictionary.Add("Sickness Allowance", "5");
            DescriptionLabelDictionary.Add("Special Benefit", "5");
            DescriptionLabelDictionary.Add("Sole Parent Pension", "6");
            DescriptionLabelDictionary.Add("Widow Allowance", "5");
            DescriptionLabelDictionary.Add("Wife (AGE) - Taxable payment", "6");
            DescriptionLabelDictionary.Add("Wife (AGE) - Exempt payment", "IT3");
            DescriptionLabelDictionary.Add("Wife (DSP) - Taxable payment", "6");
            DescriptionLabelDictionary.Add("Wife (DSP) - Exempt payment", "IT3");
            DescriptionLabelDictionary.Add("Widow Class B", "6");
            DescriptionLabelDictionary.Add("Youth Allowance (YA)", "5");
            DescriptionLabelDictionary.Add("Youth Training Allowance", "5");
            DescriptionLabelDictionary.Add("Disaster Recovery Allowance", "5");
            // Event-specific descriptions are stored exactly as written, including their spelling,
            // so callers must pass this exact text, apart from case, to get a label.
            DescriptionLabelDictionary.Add("NSW Bushfires Oct 2013 NZ visa holder", "5");
            DescriptionLabelDictionary.Add("Cyclone Ita Apr 2014 NZ visa holder", "5");
            DescriptionLabelDictionary.Add("SA bushfires Jan 2015 NZ visa holder", "5");
            DescriptionLabelDictionary.Add("Qld Cyclone Marcia Feb 2015 NZ visa holder", "5");
            DescriptionLabelDictionary.Add("Cyclone Olywn Mar 2015 NZ visa holder", "5");
            DescriptionLabelDictionary.Add("NSW East Coast Storms and Flooding Apr 2015 NZ visa holder", "5");
            DescriptionLabelDictionary.Add("Income Recovery Subsidy", "24V");
            DescriptionLabelDictionary.Add("SA Pinery Bushfire Nov 2015", "24V");
            DescriptionLabelDictionary.Add("WA Waroona Bushfire Jan 2016", "24V");
            DescriptionLabelDictionary.Add("NSW East Coast Storms and Floods Jun 2016", "24V");
            DescriptionLabelDictionary.Add("TAS East Coast Storms and Floods Jun 2016", "24V");
            DescriptionLabelDictionary.Add("Cyclone Debbie Mar 2017 NZ visa holder", "5");
            DescriptionLabelDictionary.Add("New Enterprise Incentive", "5");
            // The Non Taxable and Taxable groups below hold distinct keys because the prefix is
            // part of the text. For example, "Non Taxable Age Pension" gives "IT3" while "Taxable
            // Age Pension" gives "6".
            DescriptionLabelDictionary.Add("Non Taxable Age Pension", "IT3");
            DescriptionLabelDictionary.Add("Non Taxable Pension Supplement Age Pension", "IT3");
            DescriptionLabelDictionary.Add("Non Taxable Centrelink Defence Force Income Support Allowance", "IT3");
            DescriptionLabelDictionary.Add("Non Taxable Disability Pension", "IT3");
            DescriptionLabelDictionary.Add("Non Taxable Income Support Supplement", "IT3");
            DescriptionLabelDictionary.Add("Non Taxable MRCA Disability Pension", "IT3");
            DescriptionLabelDictionary.Add("Non Taxable MRCA Wholly Dependent Partner", "IT3");
            DescriptionLabelDictionary.Add("Non Taxable Pension Supplement Service Pension", "IT3");
            DescriptionLabelDictionary.Add("Non Taxable Service Pension", "IT3");
            DescriptionLabelDictionary.Add("Non Taxable War Widows Pension", "IT3");
            DescriptionLabelDictionary.Add("Taxable Age Pension", "6");
            DescriptionLabelDictionary.Add("Taxable Pension Supplement Age Pension", "6");
            DescriptionLabelDictionary.Add("Taxable Centrelink Defence Force Income Support Allowance", "6");
            DescriptionLabelDictionary.Add("Taxable Carers Pension", "6");
            DescriptionLabelDictionary.Add("Taxable DVA Defence Force Income Support Allowance", "6");
            DescriptionLabelDictionary.Add("Taxable VCES Payment", "5");
            DescriptionLabelDictionary.Add("Taxable Education Entry Payment", "6");
            DescriptionLabelDictionary.Add("Taxable Income Support Supplement", "6");
            DescriptionLabelDictionary.Add("Taxable MRCA Education Allowance", "5");
            DescriptionLabelDictionary.Add("Taxable Adequate Means of Support Pension", "6");
            DescriptionLabelDictionary.Add("Taxable Pension Supplement Service Pension", "6");
            DescriptionLabelDictionary.Add("Taxable Service Pension", "6");
            DescriptionLabelDictionary.Add("Taxable Veteran Payment", "6");
        }
        /// <summary>
        /// Looks up the label for a description. For an unknown description, TryGetValue leaves
        /// label at its default, so the method returns null instead of throwing; a null description
        /// makes the dictionary throw ArgumentNullException. Example: "PARENTAL LEAVE PAY" returns
        /// "1", but "Parental Leave Pay " with a trailing space returns null.
        /// </summary>
        public static string GetLabelByDesc(string description)
        {
            string label;
            DescriptionLabelDictionary.TryGetValue(description, out label);
            return label;
        }
    }
}
