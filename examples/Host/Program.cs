using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Common;
using Microsoft.Win32;
using SBRLodge_Service;

namespace Host
{
    /// <summary>
    /// The host's part: writes the Assistant's registry options, then calls one job of SBRLodge_Service.
    /// Host.exe [NAME=VALUE ...] [--tempdir] COMMAND ARGS...
    /// </summary>
    public static class Program
    {
        private static readonly string[] OptionNames = { "DataDir", "MainDir", "AusKeyFile", "CertificateAlias", "PassPhrase", "ABN" };

        [STAThread]
        public static int Main(string[] args)
        {
            var rest = new List<string>();
            var options = OptionNames.ToDictionary(n => n, n => ConfigurationManager.AppSettings[n] ?? "");
            bool createTempDir = false;
            foreach (var arg in args)
            {
                var name = arg.Split('=')[0];
                if (arg.Contains("=") && options.ContainsKey(name))
                    options[name] = arg.Substring(name.Length + 1);
                else if (arg == "--tempdir")
                    createTempDir = true;
                else
                    rest.Add(arg);
            }
            if (rest.Count == 0)
            {
                Console.Error.WriteLine("usage: Host.exe [NAME=VALUE ...] [--tempdir] COMMAND ARGS... (commands: see README.md)");
                return 2;
            }

            var hostDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // A relative AUSkey file is beside Host.exe.
            if (!string.IsNullOrEmpty(options["AusKeyFile"]) && !Path.IsPathRooted(options["AusKeyFile"]))
                options["AusKeyFile"] = Path.Combine(hostDir, options["AusKeyFile"]);
            using (var key = Registry.CurrentUser.CreateSubKey(CommonUtils.RegistryKeyPath))
            {
                foreach (var option in options)
                    key.SetValue(option.Key, option.Value);
            }
            if (createTempDir)
                Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "AssistantTempDir"));
            // The host's ELS folder, where the library leaves its VALID_ response reports.
            if (!string.IsNullOrEmpty(options["DataDir"]))
                Directory.CreateDirectory(Path.Combine(options["DataDir"], "_ELS"));

            var assemblyPath = Path.GetDirectoryName(typeof(SBRLodgeService).Assembly.Location);
            switch (rest[0])
            {
                case "lodge":
                    return Lodge(assemblyPath);
                case "els2xbrl":
                    return ElsToXbrl(assemblyPath, rest[1], rest.Contains("--validate"));
                case "structure":
                    return Structure(assemblyPath, rest[1], rest[2], int.Parse(rest[3]));
                case "addchange":
                    return AddChange(assemblyPath, rest[1]);
                case "trackchanges":
                    return TrackChanges(assemblyPath, rest.Count > 1 ? int.Parse(rest[1]) : ChangeTracking.MessageQueueCheckInterval);
                case "odrpt":
                    return Odrpt(assemblyPath, rest[1], int.Parse(rest[2]), rest[3], rest[4]);
                case "mat":
                    return Mat(assemblyPath, rest[1], int.Parse(rest[2]), rest[3], rest[4], rest[5], rest[6], rest[7]);
                case "mrpts":
                    return Mrpts(assemblyPath, rest[1], int.Parse(rest[2]), rest[3], rest[4], rest[5]);
                case "dd":
                    return DirectDebit(assemblyPath, rest[1], rest[2], int.Parse(rest[3]), rest[4], double.Parse(rest[5], System.Globalization.CultureInfo.InvariantCulture));
                case "prefill":
                    return Prefill(assemblyPath, rest.Skip(1).ToArray());
                case "grpt":
                    return Grpt(assemblyPath, rest.Skip(1).ToArray());
                default:
                    Console.Error.WriteLine("unknown command " + rest[0]);
                    return 2;
            }
        }

        // The ELS in FILE as XBRL, with the errors found.
        private static int ElsToXbrl(string assemblyPath, string elsFile, bool validate)
        {
            Console.WriteLine(new SBRLodgeService(false, assemblyPath).ELSToXBRL(File.ReadAllText(elsFile), false, validate));
            return 0;
        }

        // The report structure of a form for a request type and year.
        private static int Structure(string assemblyPath, string formType, string requestType, int year)
        {
            var structure = new SBRLodgeService(false, assemblyPath).GetSbrStructure(formType, requestType, year, false);
            Console.WriteLine(structure == null ? "no report " + formType + " " + requestType + " " + year : structure.ToString());
            return structure == null ? 1 : 0;
        }

        // The on-demand report list of TAN's whole practice for YEAR at PERIODDATE (ddMMyyyy).
        private static int Odrpt(string assemblyPath, string tan, int year, string periodDate, string reportType)
        {
            var response = new ODRPTHelper("", assemblyPath, false, null).List(tan, year, periodDate, reportType, true, "", "", "");
            Console.WriteLine("MaximumSeverityCode: " + response.MaximumSeverityCode);
            Console.WriteLine("Message: " + response.Message);
            Console.WriteLine("ReportIdentifier: " + response.ReportIdentifier);
            Console.WriteLine("MessageList: " + response.MessageList);
            return response.MaximumSeverityCode == "Information" ? 0 : 1;
        }

        // Submits TAN's trust account for the period (ddMMyyyy).
        private static int Mat(string assemblyPath, string tan, int year, string start, string end, string bsb, string accountNumber, string accountName)
        {
            var response = new MATHelper("", assemblyPath, false, null).Submit(tan, year, start, end, "", false, bsb, accountNumber, accountName);
            Console.WriteLine("MaximumSeverityCode: " + response.MaximumSeverityCode);
            Console.WriteLine("Message: " + response.Message);
            Console.WriteLine("ReceiptNumber: " + response.ReceiptNumber);
            Console.WriteLine("XmlResponse: " + response.XmlResponse);
            Console.WriteLine("MessageList: " + response.MessageList);
            return response.MaximumSeverityCode == "Information" ? 0 : 1;
        }

        // Adds TAN's report subscription of REPORTTYPE for the period (ddMMyyyy).
        private static int Mrpts(string assemblyPath, string tan, int year, string start, string end, string reportType)
        {
            var response = new MRPTSHelper("", assemblyPath, false, null).Add(tan, year, start, end, "", reportType, false);
            Console.WriteLine("MaximumSeverityCode: " + response.MaximumSeverityCode);
            Console.WriteLine("Message: " + response.Message);
            Console.WriteLine("XmlResponse: " + response.XmlResponse);
            Console.WriteLine("MessageList: " + response.MessageList);
            return response.MaximumSeverityCode == "Information" ? 0 : 1;
        }

        // Adds a direct debit of AMOUNT for client CODE (TFN) of TAN for YEAR, paid from a
        // fixed test account on the day after the financial year ends.
        private static int DirectDebit(string assemblyPath, string clientCode, string tan, int year, string tfn, double amount)
        {
            var response = new DDHelper("", assemblyPath, false, null).Add(clientCode, tan, year, "0107" + (year - 1), "3006" + year,
                "IND", "", tfn, "", "Citizen", "Jane", "01011980", "0107" + year, "062000", "12345678", "J Citizen", amount,
                "", "Agent Contact", "02", "99998888", DateTime.Today.ToString("ddMMyyyy"), "Y", false);
            Console.WriteLine("MaximumSeverityCode: " + response.MaximumSeverityCode);
            Console.WriteLine("Message: " + response.Message);
            Console.WriteLine("PaymentReferenceNumber: " + response.PaymentReferenceNumber);
            Console.WriteLine("MessageList: " + response.MessageList);
            return response.MaximumSeverityCode == "Information" ? 0 : 1;
        }

        // prefill FORMTYPE TAN AGENTABN YEAR START END [TFN] (dates ddMMyyyy), or
        // prefill DirectXMLImport FILE YEAR (FILE: one saved record, an xbrli:xbrl); prints both strings.
        private static int Prefill(string assemblyPath, string[] a)
        {
            var helper = new PrefillHelper("", assemblyPath, false, null);
            var response = a[0] == "DirectXMLImport"
                ? helper.Prefill(a[0], File.ReadAllText(a[1]), "", int.Parse(a[2]), "", "", "")
                : helper.Prefill(a[0], a[1], a[2], int.Parse(a[3]), a[4], a[5], a.Length > 6 ? a[6] : "");
            Console.WriteLine("MaximumSeverityCode: " + response.MaximumSeverityCode);
            Console.WriteLine("Message: " + response.Message);
            Console.WriteLine("ATOResponses:");
            Console.WriteLine(response.ATOResponses);
            Console.WriteLine("AssistantXMLResponses:");
            Console.WriteLine(response.AssistantXMLResponses);
            return response.ATOResponses == null ? 1 : 0;
        }

        // grpt TAN YEAR START END TYPE [IDENTIFIER] (dates ddMMyyyy; an identifier replaces the
        // type), or grpt DirectXMLImport TAN FILE (FILE: a saved XmlResponse, its documents
        // converted again); prints XmlResponse and ELSResponse.
        private static int Grpt(string assemblyPath, string[] a)
        {
            var helper = new GRPTHelper("", assemblyPath, false, null);
            var response = a[0] == "DirectXMLImport"
                ? helper.Get(a[1], 0, "", "", a[0], "", string.Concat(System.Xml.Linq.XElement.Load(a[2]).Elements()), false)
                : helper.Get(a[0], int.Parse(a[1]), a[2], a[3], a[4], a.Length > 5 ? a[5] : "", "", false);
            Console.WriteLine("MaximumSeverityCode: " + response.MaximumSeverityCode);
            Console.WriteLine("Message: " + response.Message);
            Console.WriteLine("XmlResponse:");
            Console.WriteLine(response.XmlResponse);
            Console.WriteLine("ELSResponse:");
            Console.WriteLine(response.ELSResponse);
            return response.ELSResponse == null ? 1 : 0;
        }

        private static int Lodge(string assemblyPath)
        {
            Application.EnableVisualStyles();
            // A window of the host's own, whose handle the library is told of.
            using (var hostWindow = new Form { Text = "ASSISTANT", ShowInTaskbar = false })
            {
                var handle = hostWindow.Handle.ToInt32().ToString();
                Console.WriteLine("host window handle " + handle);
                new SBRLodgeService(false, assemblyPath).showLodgmentForm(handle, assemblyPath);
                // The window may have closed while it opened (a prefill ends the application);
                // Mono keeps it in OpenForms, disposed.
                var form = Application.OpenForms.OfType<SBRLodgmentForm>().FirstOrDefault(f => !f.IsDisposed);
                if (form != null)
                {
                    form.FormClosed += (s, e) => Application.ExitThread();
                    Application.Run();
                }
            }
            return 0;
        }

        // The ELS in FILE onto the change queue.
        private static int AddChange(string assemblyPath, string elsFile)
        {
            bool queued = new SBRLodgeService(false, assemblyPath).AddELSChanges(File.ReadAllText(elsFile));
            Console.WriteLine((queued ? "queued " : "not queued ") + elsFile);
            return queued ? 0 : 1;
        }

        // Takes the queued changes one by one (each compared with the one before) until none
        // comes within waitMs, then prints the history.
        private static int TrackChanges(string assemblyPath, int waitMs)
        {
            var service = new SBRLodgeService(false, assemblyPath);
            while (service.TrackChanges(GetElsDetails, waitMs, false))
            {
            }
            Console.WriteLine(service.ChangeTracking.ChangeHistory.Count + " history entries");
            foreach (var change in service.ChangeTracking.ChangeHistory)
            {
                Console.WriteLine("{0:s}: {1} new, {2} deleted, {3} changed", change.LogTime, change.NewCount, change.DeletedCount, change.ChangesCount);
                foreach (var item in change.NewList)
                    Console.WriteLine("  new      {0} {1} ({2} {3} {4})", item.ELSTagB, item.FormLabelB, item.FormTypeB, item.ContextReferenceB, item.LocalName);
                foreach (var item in change.DeletedList)
                    Console.WriteLine("  deleted  {0} {1} ({2} {3} {4})", item.ELSTagA, item.FormLabelA, item.FormTypeA, item.ContextReferenceA, item.LocalName);
                foreach (var item in change.ChangesList)
                    Console.WriteLine("  changed  {0} {1} ({2} {3} {4})", item.ELSTagB, item.FormLabelB, item.FormTypeB, item.ContextReferenceB, item.LocalName);
            }
            return 0;
        }

        // The host's lookup of a fact's ELS tag and form label, from the library's mapping
        // template of the form (of the latest year that has one): the item of that element in that
        // context (its id less the sequence number) gives the tag; the form's name in FormTypes,
        // with the sequence number from the second schedule on, the label.
        private static void GetElsDetails(SBRLibrary.ContextStructureList contexts, string formType, string contextRef, string elementName,
            bool standaloneSchedule, out string elsTag, out string formLabel)
        {
            var templates = new SBRMapping.MappingHelper().MappingHelperService;
            string mapping = null;
            for (int year = CommonUtils.CurrentFinancialYear(); mapping == null && year > 2000; year--)
            {
                templates.sTemplateYear = year.ToString();
                mapping = templates.GetMappingTemplateFromResourceFile(formType.ToUpper());
            }
            string context = contextRef.TrimEnd("0123456789".ToCharArray());
            var item = mapping == null ? null : System.Xml.Linq.XElement.Parse(mapping).Descendants("Item")
                .FirstOrDefault(i => ((string)i.Attribute("name")).Split(':').Last() == elementName && (string)i.Attribute("context") == context);
            elsTag = (string)item?.Attribute("els") ?? "";
            var form = System.Xml.Linq.XElement.Parse(templates.GetMappingTemplateFromResourceFile(SBRMapping.FormTypes.TableName)).Elements("FormType")
                .FirstOrDefault(f => string.Equals((string)f.Attribute("type"), formType, StringComparison.OrdinalIgnoreCase));
            int seq = CommonUtils.GetContextSeq(contextRef);
            formLabel = ((string)form?.Attribute("name") ?? formType) + (seq > 1 ? " " + seq : "");
        }
    }
}
