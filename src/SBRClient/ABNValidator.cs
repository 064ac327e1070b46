using System.IO;
using System.Linq;
using System.Xml.Linq;
using SBRLodge_Service;

namespace SBRClient
{
    public static class ABNValidator
    {
        /// <summary>
        /// Whether the ABN (the practice's ABN when empty) is the ABN of the credential with the
        /// configured alias in the AUSkey file. Without an AUSkey file there is nothing to check
        /// here; the credential check reports it.
        /// </summary>
        public static bool CheckAusKeyABN(string abn)
        {
            var utility = new LodgeServiceUtils(string.Empty, string.Empty);
            if (string.IsNullOrEmpty(abn))
                abn = utility.GetABN();
            var ausKeyFile = utility.GetAusKeyFile();
            if (string.IsNullOrEmpty(ausKeyFile) || !File.Exists(ausKeyFile))
                return true;

            var alias = utility.GetCertificateAlias(abn);
            var credential = XDocument.Load(ausKeyFile).Root.Elements("credential")
                .FirstOrDefault(c => (string)c.Attribute("alias") == alias);
            return credential != null && Normalise((string)credential.Attribute("abn")) == Normalise(abn);
        }

        private static string Normalise(string abn)
        {
            return (abn ?? string.Empty).Replace(" ", string.Empty);
        }
    }
}
