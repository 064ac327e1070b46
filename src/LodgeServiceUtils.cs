using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Common;

namespace SBRLodge_Service
{
    /// <summary>
    /// Settings and host messages. The library's settings are the appSettings of
    /// SBRLodge_Service.dll.config in assemblyPath; the host's options (DataDir, MainDir,
    /// AusKeyFile, CertificateAlias, PassPhrase, ABN) are registry values under
    /// HKCU\Software\SBRLodge_Service\Assistant (CommonUtils.GetRegistryKeyValue). The host is told
    /// of results by posting WM_USER+20 to AssistantHandle.
    /// </summary>
    public class LodgeServiceUtils
    {
        public const string ConfigFileName = "SBRLodge_Service.dll.config";
        public const int WM_USER = 0x0400;
        public const int WM_ASSISTANT = WM_USER + 20;

        private readonly string AssistantHandle;
        private readonly string AssemblyPath;

        [DllImport("user32.dll")]
        public static extern int FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll")]
        public static extern bool PostMessage(int hWnd, int msg, int wParam, int lParam);

        public LodgeServiceUtils(string assistantHandle, string assemblyPath)
        {
            AssistantHandle = assistantHandle;
            AssemblyPath = string.IsNullOrEmpty(assemblyPath)
                ? Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)
                : assemblyPath;
        }

        /// <summary>
        /// appSettings IsTestGateway: "true" sends to the test gateway.
        /// </summary>
        public bool IsTestGateway
        {
            get
            {
                bool isTest;
                return bool.TryParse(GetValueFromAppSettings("IsTestGateway", "false"), out isTest) && isTest;
            }
        }

        public string GetAusKeyFile()
        {
            return CommonUtils.GetRegistryKeyValue("AusKeyFile") ?? "";
        }

        /// <summary>
        /// The alias kept for that ABN (value CertificateAlias_{abn}) when there is one, else
        /// CertificateAlias.
        /// </summary>
        public string GetCertificateAlias(string abn)
        {
            string alias = null;
            if (!string.IsNullOrEmpty(abn))
            {
                alias = CommonUtils.GetRegistryKeyValue("CertificateAlias_" + abn);
            }
            return alias ?? CommonUtils.GetRegistryKeyValue("CertificateAlias") ?? "";
        }

        public string GetPassword()
        {
            return CommonUtils.GetRegistryKeyValue("PassPhrase") ?? "";
        }

        /// <summary>
        /// The practice's ABN.
        /// </summary>
        public string GetABN()
        {
            return CommonUtils.GetRegistryKeyValue("ABN") ?? "";
        }

        /// <summary>
        /// The SBR2 profile for a message type: appSettings LodgementProfile{type}
        /// (LodgementProfileSingleSync, ...), or LodgementProfileBatchBulkPull for the pull that
        /// follows a batch. The type's name when the setting is missing.
        /// </summary>
        public string GetLodgementProfileName(Sbr2LodgementHelper.PackageMessageType messageType, bool batchBulkPull)
        {
            if (batchBulkPull)
            {
                return GetValueFromAppSettings("LodgementProfileBatchBulkPull", "BatchBulkAsyncPull");
            }
            return GetValueFromAppSettings("LodgementProfile" + messageType, messageType.ToString());
        }

        /// <summary>
        /// The appSettings value of key in SBRLodge_Service.dll.config in AssemblyPath; dflt when
        /// the file or the key is missing.
        /// </summary>
        public string GetValueFromAppSettings(string key, string dflt)
        {
            var configFile = Path.Combine(AssemblyPath, ConfigFileName);
            if (!File.Exists(configFile))
            {
                return dflt;
            }
            var setting = XDocument.Load(configFile).Root
                .Elements("appSettings").Elements("add")
                .LastOrDefault(e => (string)e.Attribute("key") == key);
            return setting?.Attribute("value")?.Value ?? dflt;
        }

        /// <summary>
        /// The appSettings value of key, else the host's registry value of that name, else dflt;
        /// registryFirst asks the registry first.
        /// </summary>
        public string GetValueFromAppSettingsOrReg(string key, bool registryFirst, string dflt)
        {
            string value;
            if (registryFirst)
            {
                value = CommonUtils.GetRegistryKeyValue(key);
                if (string.IsNullOrEmpty(value))
                {
                    value = GetValueFromAppSettings(key, null);
                }
            }
            else
            {
                value = GetValueFromAppSettings(key, null);
                if (string.IsNullOrEmpty(value))
                {
                    value = CommonUtils.GetRegistryKeyValue(key);
                }
            }
            return string.IsNullOrEmpty(value) ? dflt : value;
        }

        /// <summary>
        /// Posts WM_USER+20 with wParam and lParam to the host window; nothing is sent without a
        /// handle.
        /// </summary>
        public void SendMessageToAssistant(int wParam, int lParam)
        {
            int handle;
            if (!int.TryParse(AssistantHandle, out handle) || handle == 0)
            {
                Logger.Log.Warn("SendMessageToAssistant: no assistant handle, message (" + wParam + ", " + lParam + ") not sent.");
                return;
            }
            PostMessage(handle, WM_ASSISTANT, wParam, lParam);
        }
    }
}
