// Stand-in for the tax office's XBRL library (Au.Gov.Sbr.Xbrl): this project only names the
// namespace (SBRLodgeService.cs imports it) and calls none of its members, so it holds no public
// types; this internal class only makes the namespace exist.

namespace Au.Gov.Sbr.Xbrl.Infrastructure
{
    internal static class NamespaceMarker
    {
    }
}
