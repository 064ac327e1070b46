using System;
using System.Collections.Generic;
using System.Xml.XPath;
using System.Runtime.InteropServices;

namespace SBRLodge_Service
{
    /// <summary>
    /// The fixed Guid gives COM clients a stable identity for this interface, so changing the Guid,
    /// or adding, removing or reordering members, changes what already-built COM callers bind to.
    /// </summary>
    [ComVisible(true)]
    [Guid("D3487E46-7B02-40CA-B687-38CF77E01E5F")]
    public interface IPrefillResponse /* it is to make .net interface visible for interop */
    {
        RequestFile RequestFile { get; set; }
        string ATOResponses { get; set; }
        string AssistantXMLResponses { get; set; }
        string MaximumSeverityCode { get; set; }
        string Message { get; set; }
    }

    [ComVisible(true)]
    [Guid("3A9E49A2-EC1E-4C6F-9617-E41BD88BFBC8")]
    public interface IRequestFile /* it is to make .net interface visible for interop */
    {
        int ID { get; set; }
        bool IsSelected { get; set; }
        string File { get; set; }
        string FileName { get; set; }
        string FormType { get; set; }
        string FormName { get; set; }
        string Status { get; set; }
        string Details { get; set; }
        string FormData { get; set; }
        string TAN { get; set; }
        string RequestType { get; set; }
        /// <summary>
        /// Year is nullable, so it can be left unset, while FinancialYear always holds an int
        /// value.
        /// </summary>
        Nullable<int> Year { get; set; }
        int FinancialYear { get; set; }
        string Version { get; set; }
        bool IsSubmit { get; set; }
        string BusinessName { get; set; }
        string FirstName { get; set; }
        string LastName { get; set; }
        string Period { get; set; }
        string DocumentId { get; set; }
        string LodgmentType { get; set; }
        SBRLibrary.ResponseModel Response { get; set; }
        bool IsError { get; set; }
        string Error { get; set; }
        Exception Exception { get; set; }

        List<string> ElsData { get; set; }
        /// <summary>
        /// Declaring ToString here lets COM callers reach it through this interface; any
        /// implementing class already satisfies it through the ToString it inherits from object.
        /// </summary>
        string ToString();
    }

    /// <summary>
    /// This interface also has its own fixed Guid, so the same binding rules hold for its three
    /// methods.
    /// </summary>
    [ComVisible(true)]
    [Guid("FB9E91C2-723C-4764-9C5B-BCF1E798BDD5")]
    public interface ISBRLodgeService
    {
        string ELSToXBRL(string elsData, bool preLodge, bool validateSchema);

        bool AddELSChanges(string elsData);

        /// <summary>
        /// Late-bound COM callers find methods by name, so renaming this method breaks them.
        /// </summary>
        void showLodgmentForm(string assistantHandle, string assemblyPath);
    }

};
