/*
 * Declares an internal class with only a default constructor.
 */
using Au.Gov.Sbr.Xbrl.Document;

namespace SBRLodge_Service
{
    #region "ExtendedInstantDocument"
    class ExtendedInstantDocument
    {
        public ExtendedInstantDocument()
            : base()
        {
        }
    }
    #endregion
}
