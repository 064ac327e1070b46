using System;
using System.Runtime.InteropServices;

namespace SBRLodge_Service
{
    /// <summary>
    /// The COM class that gives IPrefillResponse; registration depends on its GUID staying
    /// fixed.
    /// </summary>
    [Guid("E0421289-6D4F-33D6-A98F-5F976626E47A")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class PrefillResponse : IPrefillResponse
    {
        public RequestFile RequestFile { get; set; }
        /// <summary>
        /// Holds the raw returned records, joined by newlines and wrapped in a Response element
        /// when there is more than one; stays null when the call failed or severity was not
        /// Information.
        /// </summary>
        public string ATOResponses { get; set; }
        public string AssistantXMLResponses { get; set; }
        public string MaximumSeverityCode { get; set; }
        public string Message { get; set; }
    }
}
