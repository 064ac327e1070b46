/*
 * Translates short form and return type codes into display names and into the codes of the other
 * lodgment format. Display names come from a lookup table built on first use. Return-type matching
 * applies a few flag-driven overrides first and then falls back to a fixed table.
 */
using System;
using System.Collections.Generic;

namespace SBRLodge_Service
{
    public static class FormNames
    {
        /// <summary>
        /// Stays null until the first getNameByType call builds and fills it; later calls reuse the
        /// same instance.
        /// </summary>
        private static Dictionary<string, string> FormsDictionary;

        /// <summary>
        /// Every key must stay unique because Dictionary.Add throws on a duplicate. Descriptions
        /// may repeat under different codes, such as "GA" and "BA". The default comparer is used,
        /// so codes are case-sensitive.
        /// </summary>
        private static void PopulateFormNames()
        {
            FormsDictionary.Add("EI", "Individual Return");
            FormsDictionary.Add("EP", "Partnership Return");
            FormsDictionary.Add("ET", "Trust return");
            FormsDictionary.Add("EC", "Company return");
            FormsDictionary.Add("EF", "Fund return");
            FormsDictionary.Add("MS", "SMSF return");
            FormsDictionary.Add("AI", "Amendment of individual return");
            FormsDictionary.Add("AN", "Amendment of non-individual return (help)");
            FormsDictionary.Add("AR", "Amend return or activity statement");
            FormsDictionary.Add("CD", "Update of client details");
            FormsDictionary.Add("CB", "Update for activity statement");
            FormsDictionary.Add("CR", "30% child care rebate");
            FormsDictionary.Add("CU", "Client update");
            FormsDictionary.Add("RE", "CUREL-Update Relationship");
            FormsDictionary.Add("RN", "CURNN-Update Return Not Necessary");
            FormsDictionary.Add("AD", "CUADDR-Update Address Details");
            FormsDictionary.Add("DT", "CUDTL-Update Client Details");
            FormsDictionary.Add("DI", "Energy grants credit scheme");
            FormsDictionary.Add("DJ", "Product stewardship oil scheme");
            FormsDictionary.Add("DK", "Fuel sales grants scheme");
            FormsDictionary.Add("FX", "Baby bonus claim");
            FormsDictionary.Add("GA", "Business activity statement");
            FormsDictionary.Add("GB", "Instalment activity statement");
            FormsDictionary.Add("GI", "Annual instalment activity statement");
            FormsDictionary.Add("GR", "Annual GST return");
            FormsDictionary.Add("EM", "Electronic fund transfer");
            FormsDictionary.Add("ER", "Application for private ruling");
            FormsDictionary.Add("EB", "Fringe benefit tax");
            FormsDictionary.Add("ES", "Super surcharge - Member data");
            FormsDictionary.Add("EX", "Notification of income tax consolidated group");
            FormsDictionary.Add("EY", "Excess concessional contributions");
            FormsDictionary.Add("MC", "Member contribution statement");
            FormsDictionary.Add("SP", "Super surcharge - Provider data");
            FormsDictionary.Add("SR", "Super surcharge - Assessment variation");
            FormsDictionary.Add("TR", "Registration for tax system");
            FormsDictionary.Add("TD", "TFN withholding report");
            FormsDictionary.Add("XX", "Family trust election");
            FormsDictionary.Add("YY", "Interposed entity election");
            FormsDictionary.Add("RR", "Report request");
            FormsDictionary.Add("CP", "Update of correspondence preferences");
            FormsDictionary.Add("BA", "Business activity statement");
            FormsDictionary.Add("IA", "Installment activity statement");
            FormsDictionary.Add("ODRPT", "On Demand List Request");
            FormsDictionary.Add("GRPT", "Get Report Request");
            FormsDictionary.Add("DA", "Direct Debit - Add Request");
            FormsDictionary.Add("DD", "Direct Debit - Cancel Request");
            FormsDictionary.Add("MAT", "Manage Tax Agent Trust Request");
        }

        public static string getNameByType(string type, string requestType)
        {
            // The null check makes PopulateFormNames run only once, so repeated calls never re-add
            // the same keys.
            if (FormsDictionary == null)
            {
                FormsDictionary = new Dictionary<string, string>();
                PopulateFormNames();
            }

            string name;
            // Unknown codes, such as lower-case "ei", return "Other" rather than throwing. A null
            // type throws from TryGetValue.
            if (!FormsDictionary.TryGetValue(type, out name))
            {
                name = "Other";
            }

            return name;
        }

        public static string GetMatchingELSReturnType(bool isMainFormIITR, string sbrFormType, bool standaloneSchedule, string requestType)
        {
            // This table is built fresh on every call. Several types map to an empty string. An
            // upper-cased type that is not among these keys throws KeyNotFoundException at the
            // final lookup.
            Dictionary<string, string> elsReturnTypes = new Dictionary<string, string>() { { "CGLS", "BX" }, { "CGNFT", "BN" }, { "CGTS", "BW" }, { "CHTWTHHLD", "TD" }, { "CHTWTHHLDBEN", "G" }, { "CTR", "EC" }, { "DIS", "BT" }, { "FITR", "EF" }, { "FTER", "X" }, { "IDS", "I" }, { "IEE", "Y" }, { "LS", "BP" }, { "PSS", "PS" }, { "PTR", "EP" }, { "RDTIS", "BY" }, { "RS", "BR" }, { "RNTLPRPTY", "B" }, { "SMSFAR", "MS" }, { "TRT", "ET" }, { "TRTAMI", "" }, { "TRTAMIS", "" }, { "FBT", "EB" }, { "DIDS", "BJ" }, { "IITR", "EI" }, { "PIITR", "" }, { "WRE", "W" }, { "NRFI", "FI" }, { "AS", "BA" }, { "DDCTNS", "DE" }, { "CUREL", "RE"  }, { "CURNN"  , "RN" }, 
            { "CUADDR", "AD"  }, { "CUDTL" ,"DT" }, { "DDADD", "DA"  }, { "DDCANCEL", "DD" } };

            // The overrides are checked before the table so the flags can replace its value. "rs"
            // with isMainFormIITR gives "B"; otherwise it reaches the table and gives "BR". "IEE",
            // "FTER" and "CGNFT" give "YY", "XX" and "EX" only for a standalone schedule, and
            // otherwise "Y", "X" and "BN". A null sbrFormType throws NullReferenceException on
            // ToUpper.
            if (sbrFormType.ToUpper() == "RS" && isMainFormIITR)
            {
                return "B";
            }
            else if (sbrFormType.ToUpper() == "IEE" && standaloneSchedule)
            {
                return "YY";
            }

            else if (sbrFormType.ToUpper() == "FTER" && standaloneSchedule)
               {
                return "XX";
            }

            else if (sbrFormType.ToUpper() == "CGNFT" && standaloneSchedule)
            {
                return "EX";
            }
            else if (sbrFormType.ToUpper() == "CROSSFORM" )
            {
                // CROSSFORM has no table entry, so it has to return here to avoid the lookup
                // exception.
                return string.Empty;
            }

            return elsReturnTypes[sbrFormType.ToUpper()];
        }
    }
}
