// Stand-in for the other SBR client (BlueMoon.AUTax.SbrClient): only what Sbr2LodgementHelper
// compiles against. It is reached only by the branch that `useIbmClient = true` switches off, so it
// is never run: constructors take their arguments, and sending throws NotSupportedException.
using System.Security;
using BlueMoon.AUTax.SbrClient.Interfaces;

namespace BlueMoon.AUTax.SbrClient.Config
{
    // the tax office's test gateway
    public class EndpointsEvte3 : ISbrEnvironment
    {
    }

    // the tax office's production gateway
    public class EndpointsProd1 : ISbrEnvironment
    {
    }

    public class SbrProduct
    {
        public SbrProduct(string name, string productId, string vendor, string version)
        {
        }
    }

    public class SbrApplication
    {
        public SbrApplication(ISbrEnvironment environment, SbrProduct product)
        {
        }
    }

    // the AUSkey credential a request is signed with
    public class SbrIdentity
    {
        public SbrIdentity(SbrApplication application, string alias, SecureString password, string keystoreLocation)
        {
        }
    }
}
