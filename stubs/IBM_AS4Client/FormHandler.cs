// Stand-in for the FormHandler namespace of the AS4 client's package: SBRLodgement.cs has
// `using FormHandler;` but uses none of its types. A namespace with no types does not reach the
// assembly's metadata, so the using would not compile; one internal, unused class keeps it there.

namespace FormHandler
{
    internal static class NamespaceHolder
    {
    }
}
