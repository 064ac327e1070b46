using System.Collections.Generic;
using System.IO;
using Common;
using Microsoft.Win32;
using Xunit;

// The tests share the host's registry options and temp folders, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SBRLodge_Service.Tests
{
    /// <summary>
    /// The host's part for the tests: its registry options, as examples/Host writes them.
    /// </summary>
    public static class TestHost
    {
        public static readonly string Folder = Path.GetDirectoryName(typeof(TestHost).Assembly.Location);
        public static readonly string KeyStore = Path.Combine(Folder, "keystore.xml");
        public const string Abn = "51824753556";

        public static void SetOptions(IDictionary<string, string> changes = null)
        {
            var options = new Dictionary<string, string>
            {
                { "DataDir", Path.Combine(Path.GetTempPath(), "SBRLodgeTestData") },
                { "MainDir", Path.Combine(Path.GetTempPath(), "SBRLodgeTestData") },
                { "AusKeyFile", KeyStore },
                { "CertificateAlias", "TESTAGENT01" },
                { "PassPhrase", "Password1" },
                { "ABN", Abn },
            };
            if (changes != null)
                foreach (var change in changes)
                    options[change.Key] = change.Value;
            using (var key = Registry.CurrentUser.CreateSubKey(CommonUtils.RegistryKeyPath))
                foreach (var option in options)
                    key.SetValue(option.Key, option.Value);
            // The host keeps its ELS replies (VALID_ reports) in DataDir\_ELS.
            Directory.CreateDirectory(Path.Combine(options["DataDir"], "_ELS"));
        }
    }
}
