// Stand-in for the other SBR client (BlueMoon.AUTax.SbrClient): only what Sbr2LodgementHelper
// compiles against; never run (see Config.cs).

namespace BlueMoon.AUTax.SbrClient.Interfaces
{
    // a gateway the client talks to
    public interface ISbrEnvironment
    {
    }

    // the service and action a request is for
    public interface ISbrService
    {
    }
}
