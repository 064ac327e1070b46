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
                default:
                    Console.Error.WriteLine("unknown command " + rest[0]);
                    return 2;
            }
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
    }
}
