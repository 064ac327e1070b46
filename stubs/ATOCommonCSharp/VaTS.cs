// Stand-in for the tax office's common validation library (ATOCommonCSharp): only the members this
// project and the validator assemblies use. CSharpValidation loads these two types by name
// ("VaTS.BusinessDocument, ATOCommonCSharp"), so the names must stay as they are.
using System.Collections.Generic;

namespace VaTS
{
    /// <summary>
    /// One consumed report of a lodgement, as cross-form validators see it: the main form with its
    /// schedules in ChildDocuments, or a schedule labelled by DocumentName.
    /// </summary>
    public class BusinessDocument
    {
        // the upper-case form type, e.g. "DIS"
        public string DocumentName { get; set; }

        // the report object the form's consumer produced
        public object ConsumedReport { get; set; }

        public IList<BusinessDocument> ChildDocuments { get; set; }
    }

    public class BusinessDocumentCollection : List<BusinessDocument>
    {
    }
}
