/*
 * Turns a form type, sub-form type, request type and year into the service name and action for an
 * SBR lodgement. A singleton loads the service table once from the embedded services.csv resource.
 * ActionsByFormType rewrites the form code and year to the schema version they target and builds
 * the service name from them. It then looks the action up in that table, first by the Action
 * column and then by a mapped keyword inside ActionName. The returned ActionByType exposes the
 * result through ISbrService as Name and Action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BlueMoon.AUTax.SbrClient.Interfaces;
using Microsoft.VisualBasic.FileIO;
using SBR2Lodge;
using SBRLibrary;

namespace SBRLodge_Service
{
    /// <summary>
    /// One row of services.csv; only the columns read in GetServices are kept.
    /// </summary>
    public class Service
    {
        public string Status { get; set; }
        public string Action { get; set; }
        public string ActionUrl { get; set; }
        public string ActionName { get; set; }
    }

    public sealed class Sbr2LodgementActionByType
    {
        /// <summary>
        /// Creating Instance runs the private constructor that fills the static _services list;
        /// because ActionsByFormType reads that static field, the type is initialized and the table
        /// loaded before the first lookup.
        /// </summary>
        private static readonly Sbr2LodgementActionByType Instance = new Sbr2LodgementActionByType();
        private static List<Service> _services;

        private Sbr2LodgementActionByType()
        {
            _services = new List<Service>();
            GetServices();
        }
        private static void GetServices()
        {
            using (var parser = new TextFieldParser(Assembly.GetExecutingAssembly().GetManifestResourceStream("SBRLodge_Service.services.csv")))
            {
                parser.HasFieldsEnclosedInQuotes = true;
                parser.SetDelimiters(",");
                while (!parser.EndOfData)
                {
                    // Every row is added, a header row included, and each must have at least seven
                    // fields because columns 1, 2, 5 and 6 are read.
                    string[] fields = parser.ReadFields();
                    if (fields != null)
                    {
                        _services.Add(new Service { Status = fields[1], Action = fields[2], ActionUrl = fields[5], ActionName = fields[6] });
                    }
                }
            }
        }

        public static ActionByType ActionsByFormType(string formType, string subFormType, string requestType, string Year)
        {
            ActionByType actionType = new ActionByType();
            // Prior-year ELS requests skip the table and get a fixed action, service name and zip
            // content type.
            if(formType.Equals("ELS_PRIOR_YEAR"))
            {
                actionType.ActionName = "Lodge";
                actionType.ServiceName = "ELStagFormat";
                actionType.ContentType = "application/zip";
                return actionType;
            }
            // ITR is compared before lowering, so only the exact upper-case code becomes iitr.
            if (formType.Equals("ITR"))
            {
                formType = "iitr";
            }
            formType = formType.ToLower();
            actionType.ContentType = "text/plain";
            // Only the first matching branch of this chain runs, and int.Parse is reached only for
            // a matching form type, where a non-numeric Year throws FormatException. Since iee and
            // fter at 2017 map to 2012 here, the later fter and iee branches only see other years.
            if ((formType == "iee" || formType == "fter") && int.Parse(Year) == 2017)
            {
                Year = "2012";
            }
            else
                if ((formType == "odrpt" || formType == "grpt") && int.Parse(Year) >= 2017)
                {
                    Year = "2014";
                    // With requestType cleared, the first lookup matches only rows with an empty
                    // Action, and the fallback's Contains check then accepts any ActionName for
                    // the service.
                    requestType = "";
                }
                else
                    if (formType == "chtwthhld" && int.Parse(Year) >= 2017)
                    {
                        // A 2017 return maps to the 2013 version, 2018 and later to 2018, and the
                        // TT sub-form selects the TFN report instead of the annual report.
                        if(int.Parse(Year) <= 2017)
                        {
                            Year = "2013";
                        }
                        if (subFormType == "TT")
                        {
                            formType = "trusttfnreport";
                        }
                        else
                        {
                            formType = "trustannualreport";
                        }
                        if (int.Parse(Year) >= 2018)
                        {
                            Year = "2018";
                        }                        
                    }
                    else
                        if (formType == "DDAdd".ToLower())
                        {
                            formType = "dd";
                            requestType = "SUBMIT";
                        }
                        else
                            if (formType == "DDCancel".ToLower())
                            {
                                formType = "dd";
                                requestType = "CANCEL";
                            }
                            else
                                if (formType == "mrpts" && int.Parse(Year) >= 2017)
                                {
                                    Year = "2014";
                                }
                                else
                                    if (formType == "curnn" && int.Parse(Year) >= 2017)
                                    {
                                        Year = "2016";
                                    }
                                    else
                                        if (formType == "curel" && int.Parse(Year) >= 2017)
                                        {
                                            Year = "2018";
                                        }
                                        else
                                            if (formType == "cudtl" && int.Parse(Year) >= 2017)
                                            {
                                                Year = "2017";
                                            }
                                            else
                                                if (formType == "cuaddr" && int.Parse(Year) >= 2017)
                                                {
                                                    Year = "2016";
                                                }
                                                else
                                                    if (formType == "mat")
                                                    {
                                                        Year = "2014";
                                                    }
                                                    else
                                                        if (formType == "cgnft" && String.IsNullOrEmpty(Year))
                                                        {
                                                                // cgnft with no year defaults to 2018; forms not
                                                                // named anywhere in the chain keep Year unchanged.
                                                                Year = "2018";
                                                        }
                                                        else
                                                            if (formType == "fter" && int.Parse(Year) >= 2017)
                                                            {
                                                                Year = "2018";
                                                            }
                                                            else
                                                                if (formType == "iee" && int.Parse(Year) >= 2018)
                                                                {
                                                                    Year = "2018";
                                                                }
            // For form ITR and year 2020 the name ends in iitr/2020; the lookup compares it with
            // ActionUrl ignoring case and surrounding spaces.
            actionType.ServiceName = "http://sbr.gov.au/ato/" + formType + "/" + Year;
                // First pass: case-insensitive, trimmed match of requestType against the Action
                // column.
                var service = _services.FirstOrDefault(x => x.ActionUrl.Trim().ToUpper().Equals(actionType.ServiceName.ToUpper()) && x.Action.ToUpper().Trim().Equals(requestType.Trim().ToUpper()));
                if (service == null)
                {                    
                    // Second pass maps these request types (compared case-sensitively) to table
                    // keywords, e.g. Lodge to SUBMIT, then takes the first row whose ActionName
                    // contains the keyword; unmapped request types are searched as given.
                    if (requestType == "Prelodge")
                    {
                        requestType = "VALIDATE";
                    }
                    else if (requestType == "Lodge" || requestType == "Add")
                    {
                        requestType = "SUBMIT";
                    }
                    else if (requestType == "Prefill")
                    {
                        requestType = "GET";
                    }
                    service = _services.FirstOrDefault(x => x.ActionUrl.Trim().ToUpper().Equals(actionType.ServiceName.ToUpper()) && x.ActionName.ToUpper().Trim().Contains(requestType.ToUpper()));
                }
                //If service is not found in services.csv
                if(string.IsNullOrEmpty(service?.ActionName))
                {
                   // Neither pass found a row with a non-empty ActionName for this service name
                   // and request type.
                   throw new ActionMismatchException("Action for the claim not found.");
                }
                    actionType.ActionName = service.ActionName;
            return actionType;
        }
    }
    /// <summary>
    /// ContentType is text/plain except on the prior-year zip path, and the ISbrService members are
    /// read-only views of ServiceName and ActionName.
    /// </summary>
    public class ActionByType : ISbrService
    {
        public string ActionName { get; set; }
        public string ServiceName { get; set; }
        public string ContentType { get; set; }   

        #region ISbrService members
        public string Name
        {
            get { return this.ServiceName; }
        }

        public string Action
        {
            get { return this.ActionName; }
        }
        #endregion
    }

}
