/*
 * Turns lodgement data into one or more XBRL instance documents, one for the main form and one for
 * each schedule the data lists, using a single InstanceHelper built by the constructor.
 * CreateMappingFile populates the main form first, builds its instance unless the form type is
 * CGNFT, and then, if an instance was built or the form is CGNFT, builds every schedule.
 * Validation errors from all of these collect in sbrValidationErrors, which is cleared at the
 * start of each call. GetReportName picks the report name that is passed to InstanceHelper.
 */
using SBRLibrary;
using SBRMapping;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace SBRLodge_Service
{
    public class Mapping
    {
        /// <summary>
        /// The InstanceHelper is created once here with a fixed mode and reused by every
        /// CreateMappingFile and GetReportName call on this object.
        /// </summary>
        public Mapping(string taxonomyDir = "")
        {
            var mode = "ATO Property";

            InstanceHelper = new InstanceHelper(mode, taxonomyDir);
        }

        private InstanceHelper InstanceHelper = null;
        /// <summary>
        /// Cleared on each CreateMappingFile call once the main form is populated, then filled with
        /// the main form's errors and every schedule's errors, so it reflects only the latest call.
        /// </summary>
        public List<SBRLibrary.ValidationError> sbrValidationErrors = new List<SBRLibrary.ValidationError>();
        public List<SBRLibrary.RequestFileHelper> CreateMappingFile(string eData, RequestFile reqFile, ref string requestType, bool forcePeriodStartAndEnd, bool dontUseXWand, string taxonomyDir = "", bool saveToFile = false, IList<SBRLibrary.ExtendedSBRDocument> sbrDocs = null, string agentABN = "")
        {
            // Takes year and id from the request file and passes an empty assembly path to the
            // full overload.
            return CreateMappingFile(eData, reqFile.Year, reqFile.ID, ref requestType, "", forcePeriodStartAndEnd, dontUseXWand, taxonomyDir, saveToFile, sbrDocs, agentABN);
        }
        public List<SBRLibrary.RequestFileHelper> CreateMappingFile(string eData, int? year, int id, ref string requestType, string assemblyPath, bool forcePeriodStartAndEnd, bool dontUseXWand, string taxonomyDir = "", bool saveToFile = false, IList<SBRLibrary.ExtendedSBRDocument> sbrDocs = null, string agentABN = "")
        {
            var files = new List<SBRLibrary.RequestFileHelper>();

            var lsu = new LodgeServiceUtils(string.Empty, assemblyPath);
            if (string.IsNullOrEmpty(agentABN))
            {
                // it may have been passed into this method, or it may need to be determined
                agentABN = lsu.GetABN();
            }
            FormObject formObj;
            var mappingHelper = new MappingHelper();

            XDocument xDoc = null;

            // Index 0, an empty schedule code and -1 select the main form rather than a schedule;
            // requestType may be changed here, and the changed value is used in every file name
            // below.
            var iData = mappingHelper.MappingHelperService.PopulateRequest(0, string.Empty, eData, agentABN, ref requestType, string.Empty, -1, out formObj);

            this.sbrValidationErrors?.Clear();

            if (iData == null) return files;

            // These form types never use a report name: dontUseXWand makes GetReportName be
            // skipped and an empty report name be passed on, for the main form and all schedules.
            if (iData.FormType == "DDAdd" || iData.FormType == "DDCancel"
                || iData.FormType == "CUREL" || iData.FormType == "CUDTL" || iData.FormType == "CUADDR"
                )
            {
                dontUseXWand = true;
            }

            // Appended to id by string concatenation to make file names unique, e.g. id 12 and
            // ticks "638000" give "12638000".
            var now = DateTime.Now.Ticks.ToString();
            var filedir = System.IO.Path.Combine(lsu.GetValueFromAppSettingsOrReg("DataDir", false, ""), "_SBR\\instances");

            string subFormType = null;

            string reportName = null;
            string fileName = null;

            var instanceFilePath = string.Empty;

            // A CGNFT form gets no main instance; only its schedules are built, each marked
            // standalone further down.
            if (iData.FormType != "CGNFT")
            {
                reportName = dontUseXWand ? "" : GetReportName(requestType, iData.FormType, year);

                fileName = string.Format("ATO {0} {1} {2} Request Instance {3}.xml", iData.FormType, requestType, year, id + now);
                xDoc = this.InstanceHelper.CreateInstanceReturningData(reportName, fileName, iData, formObj, sbrValidationErrors, sbrDocs);
            }

            // For CGNFT xDoc is still null here, so only the schedule loop runs.
            if (xDoc != null || iData.FormType == "CGNFT")
            {
                if (xDoc != null)
                {
                    // When not saving, instanceFilePath stays empty and the helper carries only
                    // the in-memory XML.
                    if (saveToFile)
                    {
                        instanceFilePath = System.IO.Path.Combine(filedir, fileName);

                        if (!System.IO.Directory.Exists(filedir))
                        {
                            System.IO.Directory.CreateDirectory(filedir);
                        }

                        System.IO.File.WriteAllText(instanceFilePath, xDoc.ToString());
                    }

                    // For these two form types a sub form type is read from one field of the
                    // lodgement data and attached to the main helper and to every schedule helper
                    // below.
                    if (iData.FormType == "CHTWTHHLD")
                    {
                        var lodgeEls = mappingHelper.ReadElsData(eData);
                        subFormType = mappingHelper.MappingHelperService.GetValueFromElsList(lodgeEls, "JAZ");
                    }

                    if (iData.FormType == "MRPTS")
                    {
                        var lodgeEls = mappingHelper.ReadElsData(eData);
                        subFormType = mappingHelper.MappingHelperService.GetValueFromElsList(lodgeEls, "002");
                    }



                    files.Add(new RequestFileHelper { instanceFilePath = instanceFilePath, formType = iData.FormType, xml = xDoc, subFormType = subFormType });
                }

                // formObj still refers to the main form here; later PopulateRequest calls replace
                // it through the out parameter.
                iData.SubFormType = subFormType;

                formObj.SubFormType = subFormType;
                var scheduleList = mappingHelper.GetScheduleList(eData);

                // Keeps the first entry for each distinct schedule code, so each code is handled
                // once and all its entries are gathered again inside the loop.
                var uniqScheduleList = scheduleList.GroupBy(s => s.Item2).Select(s => s.First()).ToList();

                for (var i = 0; i < uniqScheduleList.Count; i++)
                {
                    // Entries with code ZZZ are skipped.
                    if (uniqScheduleList[i].Item2 != "ZZZ")
                    {
                        bool isException = false;
                        // The code is looked up with XXX removed; an empty result means the code
                        // is not a known schedule and is skipped.
                        var scheduleType = MappingHelperService.GetScheduleType(uniqScheduleList[i].Item2.Replace("XXX", string.Empty), ref isException, iData.FormType);

                        if (!string.IsNullOrEmpty(scheduleType))
                        {
                            var schedules = scheduleList.Where(x => x.Item2 == uniqScheduleList[i].Item2).ToList();

                            for (var x = 0; x < schedules.Count; x++)
                            {
                                // The instance index is x + 1 only when the code repeats, e.g.
                                // three entries give 1, 2 and 3, while a single entry gives -1.
                                var scheduleData = mappingHelper.MappingHelperService.PopulateRequest(schedules[x].Item1, schedules[x].Item2, eData, agentABN, ref requestType, scheduleType, schedules.Count > 1 ? x + 1 : -1, out formObj);

                                if (scheduleData != null)
                                {
                                    IList<ValidationError> scheduleErrors;
                                    // if it is a CGNFT, this is a standalone schedule
                                    // so it will be accepted by itself
                                    if (iData.FormType == "CGNFT")
                                    {
                                        formObj.IsStandaloneSchedule = true;
                                        formObj.ForcePeriodStartAndEnd = true;
                                    }

                                    // Schedules always look up their report name with "Request"
                                    // rather than the caller's requestType.
                                    reportName = dontUseXWand ? "" : GetReportName("Request", scheduleData.FormType, year);
                                    // Uses the schedule's own year and fresh ticks, so schedules
                                    // built in the same call get different names.
                                    fileName = string.Format("ATO {0} {1} {2} Request Instance {3}.xml", scheduleData.FormType, requestType, scheduleData.Year, id + DateTime.Now.Ticks.ToString());
                                    // Each schedule gets a fresh error list, whose contents are
                                    // then appended to sbrValidationErrors.
                                    scheduleErrors = new List<ValidationError>();
                                    xDoc = this.InstanceHelper.CreateInstanceReturningData(reportName, fileName, scheduleData, formObj, scheduleErrors, sbrDocs);

                                    foreach (var err in scheduleErrors)
                                    {
                                        this.sbrValidationErrors?.Add(err);
                                    }

                                    if (xDoc != null)
                                    {

                                        if (saveToFile)
                                        {

                                            instanceFilePath = System.IO.Path.Combine(filedir, fileName);

                                            if (!System.IO.Directory.Exists(filedir))
                                            {
                                                System.IO.Directory.CreateDirectory(filedir);
                                            }

                                            System.IO.File.WriteAllText(instanceFilePath, xDoc.ToString());
                                        }
                                        else
                                        {
                                            // Cleared so a schedule that is not saved does not
                                            // inherit the path of an earlier saved file.
                                            instanceFilePath = string.Empty;
                                        }

                                        if (!string.IsNullOrEmpty(xDoc.ToString()))
                                        {
                                            files.Add(new RequestFileHelper { instanceFilePath = instanceFilePath, formType = scheduleData.FormType, xml = xDoc, subFormType = subFormType });
                                        }
                                    }

                                    scheduleData.SubFormType = subFormType;
                                    formObj.SubFormType = subFormType;
                                }
                            }
                        }
                    }
                }

            }

            return files;
        }

        /// <summary>
        /// Tries the name "formType requestType year", e.g. "Property Request 2014"; if the
        /// properties file has no Report element with that reportName it returns the two-part
        /// "Property Request", and if loading or searching throws it returns the three-part name. A
        /// null year leaves a trailing space in the three-part form.
        /// </summary>
        public string GetReportName(string requestType, string formType, int? year)
        {
            // <Report name="ATO Property Request 2014" formType="Property" isPlainRequestReport="true" sendingPropertyAssert="true" xsdFilename="ATO_Property_2014_xbrl_xwand"> <!-- ATO_Property_2014_Request ATO_Property_2014_Request_Complete -->

            try
            {
                // The file path is built from the taxonomy path and the property file name held by
                // InstanceHelper; any failure to load lands in the catch below.
                var package = XDocument.Load(this.InstanceHelper.TaxonomyPath + "\\Properties\\" + this.InstanceHelper.REPORT_PROPERTY_FILE + ".xml");
                var config = package.Root;
                string reportName = string.Format("{0} {1} {2}", formType, requestType, year);

                var testreport = config.Elements().FirstOrDefault(e => e.Name == "Report" && e.Attribute("reportName").Value == reportName);

                if (testreport != null)
                {
                    return reportName;
                }

                return string.Format("{0} {1}", formType, requestType);
            }
            catch (Exception)
            {
                return string.Format("{0} {1} {2}", formType, requestType, year);
            }
        }
    }
}
