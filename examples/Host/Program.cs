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
                Console.Error.WriteLine("usage: Host.exe [NAME=VALUE ...] [--tempdir] lodge");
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
                default:
                    Console.Error.WriteLine("unknown command " + rest[0]);
                    return 2;
            }
        }

        // J1: the ELS in FILE as XBRL, with the errors found.
        private static int ElsToXbrl(string assemblyPath, string elsFile, bool validate)
        {
            Console.WriteLine(new SBRLodgeService(false, assemblyPath).ELSToXBRL(File.ReadAllText(elsFile), false, validate));
            return 0;
        }

        // J4: the report structure of a form for a request type and year.
        private static int Structure(string assemblyPath, string formType, string requestType, int year)
        {
            var structure = new SBRLodgeService(false, assemblyPath).GetSbrStructure(formType, requestType, year, false);
            Console.WriteLine(structure == null ? "no report " + formType + " " + requestType + " " + year : structure.ToString());
            return structure == null ? 1 : 0;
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
                var form = Application.OpenForms.OfType<SBRLodgmentForm>().FirstOrDefault();
                if (form != null)
                {
                    form.FormClosed += (s, e) => Application.ExitThread();
                    Application.Run();
                }
            }
            return 0;
        }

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

        // The host's lookup of a fact's ELS tag and label: the form's context structure table
        // names the fact's context (e.g. "RP"), and the message structure table's row for that
        // element in that context gives them.
        private static void GetElsDetails(SBRLibrary.ContextStructureList contexts, string formType, string contextRef, string elementName,
            bool standaloneSchedule, out string elsTag, out string formLabel)
        {
            var templates = new SBRMapping.MappingHelper().MappingHelperService;
            var context = contexts.FirstOrDefault(c => c.Label == contextRef);
            var contextTable = new SBRLibrary.ContextStructureList();
            var contextXml = templates.GetMappingTemplateFromResourceFile(formType.ToUpper() + "_Context_Structure_Table");
            if (!string.IsNullOrEmpty(contextXml))
                contextTable.PopulateContextFromString(contextXml, formType);
            var label = contextTable.FirstOrDefault(c => context != null && c.IsContextMatched(context, c.IgnoreMatchingValue))?.Label ?? "";
            label = string.Concat(label.Split('(', ')', '.'));
            var rowsXml = templates.GetMappingTemplateFromResourceFile(formType.ToUpper() + "_Message_Structure_Table");
            var rows = string.IsNullOrEmpty(rowsXml) ? new MessageStructureList()
                : (MessageStructureList)CommonUtils.GetObjectFromXml(typeof(MessageStructureList), rowsXml);
            var row = rows.Where(r => r.ElementName == elementName)
                .OrderBy(r => r.Context == label || r.ContextWithoutPeriodType == label ? 0 : 1).FirstOrDefault();
            elsTag = row?.ELSTag ?? "";
            formLabel = row?.Label ?? "";
        }
    }
}
