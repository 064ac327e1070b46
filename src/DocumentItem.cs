/*
 * Holds one lodgment document row as strings and derives display text from it: a month-range
 * period from the start and end dates, a readable status from the process status code, and a
 * report label whose prefix is chosen from the report name.
 */
using System;

namespace SBRLodge_Service
{
    public class DocumentItem
    {
        public string Identifier { get; set; }
        public string ReportName { get; set; }
        public string ReportType { get; set; }
        public string PaymentDueDate { get; set; }
        public string Revision { get; set; }
        public string ProcessStatus { get; set; }
        public string LodgmentDueDate { get; set; }
        public string ABN { get; set; }
        public string StartDate { get; set; }
        public string EndDate { get; set; }
        /// <summary>
        /// Both dates are parsed with the current culture. A start in July and an end in September
        /// give "Jul - Sep" plus the end date's year, so the start year is dropped. Any parse
        /// failure, including a null date, yields "Invalid Date" instead of throwing.
        /// </summary>
        public string Period 
        {
            get
            {
                try
                {
                    DateTime st = DateTime.Parse(StartDate);
                    DateTime ed = DateTime.Parse(EndDate);

                    return st.ToString("MMM") + " - " + ed.ToString("MMM yyyy");
                }
                catch
                {
                    return "Invalid Date";
                }
            }
        }
        public string FormType { get; set; }

        public string StatusStr
        {
            get
            {
                // The match is case-sensitive. Any other code, including null or a lower-case
                // variant, falls through to the default text.
                switch (ProcessStatus)
                {
                    case "DSP":
                        return "New";
                    case "GEN":
                        return "Pending DGST Amount";
                    case "RCVD":
                        return "Lodged";
                    case "EXCL":
                        return "Excluded";
                    case "FIN":
                        return "Processed";
                    case "CANC":
                        return "Cancelled";
                    case "DISC":
                        return "Discontinued";
                    default:
                        return "Unkonwn";
                }
            }
        }

        public string ReportNameStr
        {
            get
            {   
                // The five names are compared ignoring case, so "annual gst return" with
                // ReportType "Q" gives "BAS-Q". Every other name, including null, gets the IAS
                // prefix.
                if(String.Compare(ReportName, "Business Activity Statement", true) == 0 || String.Compare(ReportName, "Annual GST return", true) == 0 || 
                    String.Compare(ReportName, "Quarterly GST Instalment Notice", true) == 0 || 
                    String.Compare(ReportName, "Quarterly GST & PAYG Instalment Notice", true) == 0 || 
                    String.Compare(ReportName, "Annual GST information report", true) == 0)
                {
                    return "BAS-" + ReportType ;
                }
                else
                {
                    return "IAS-" + ReportType;
                }
            }
        }
    }
}
