// Stand-in for the tax office's common validation library (ATOCommonCSharp): only the members this
// project and the validator assemblies use.

namespace DocumentInterfaces
{
    // a named value of a ProcessMessageDocument
    public interface IParameters
    {
        string getIdentifier();

        string getText();
    }
}
