/*
 * Checks the codes `CheckCredentials` returns as single registry options are broken, and the text
 * `GetErrorFromCredentialsCode` gives for them. It also checks how the ABN validator treats ABNs
 * under different certificate aliases. Each step rewrites the options, and the defaults are
 * restored at the end for the tests that follow.
 */
using System.Collections.Generic;
using Xunit;

namespace SBRLodge_Service.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void CredentialCodesNameWhatIsMissing()
        {
            // The helper is built before any options are set, and its results still change after
            // each `SetOptions`, so it reads the options when it is called.
            var helper = new BASPrefillHelper("", TestHost.Folder, false, null);
            TestHost.SetOptions();
            Assert.Equal(0, helper.CheckCredentials());

            TestHost.SetOptions(new Dictionary<string, string> { { "AusKeyFile", "" } });
            // An empty key file path gives -1, and the -1 message names the registry as the place
            // it looked.
            Assert.Equal(-1, helper.CheckCredentials());
            Assert.Equal("Cannot find Auskey path in registry", helper.GetErrorFromCredentialsCode(-1));

            TestHost.SetOptions(new Dictionary<string, string> { { "AusKeyFile", "/nowhere/keystore.xml" } });
            // A path that does not exist gives -2, and the message quotes that path.
            Assert.Equal(-2, helper.CheckCredentials());
            Assert.Equal("Cannot find /nowhere/keystore.xml", helper.GetErrorFromCredentialsCode(-2));

            TestHost.SetOptions(new Dictionary<string, string> { { "ABN", "" } });
            // An empty ABN gives -3, even though the key file is valid.
            Assert.Equal(-3, helper.CheckCredentials());
            // Restores the defaults so later tests do not see an empty ABN.
            TestHost.SetOptions();
        }

        [Fact]
        public void AbnMustBeTheAusKeyCredentials()
        {
            TestHost.SetOptions();
            // With the default alias, both an empty ABN and the default ABN written with spaces
            // are accepted, while a different ABN is rejected.
            Assert.True(SBRClient.ABNValidator.CheckAusKeyABN(""));
            Assert.True(SBRClient.ABNValidator.CheckAusKeyABN("51 824 753 556"));
            Assert.False(SBRClient.ABNValidator.CheckAusKeyABN("11111111111"));

            TestHost.SetOptions(new Dictionary<string, string> { { "CertificateAlias", "OTHER" } });
            // Under another alias even the empty ABN is rejected.
            Assert.False(SBRClient.ABNValidator.CheckAusKeyABN(""));
            TestHost.SetOptions();
        }
    }
}
