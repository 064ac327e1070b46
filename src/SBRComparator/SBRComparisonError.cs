using System.Collections.Generic;

namespace SBRComparator
{
    public enum ComparisonErrorType
    {
        // An element is on one side only.
        SbrElement,
        // An element is on both sides with different values.
        SbrValue
    }

    // Where a difference is, on side A and on side B.
    public class SbrComparisonValues
    {
        public string FormTypeA { get; set; }
        public string FormTypeB { get; set; }
        public string ContextReferenceA { get; set; }
        public string ContextReferenceB { get; set; }
        public string LocalName { get; set; }
    }

    public class SBRComparisonError
    {
        public SbrComparisonValues SbrValues { get; set; } = new SbrComparisonValues();
        public ComparisonErrorType ComparisonErrorType { get; set; }
        // For an SbrElement difference: true when the element is missing on side A.
        public bool MissingInA { get; set; }
    }

    public class SbrComparisonErrorList : List<SBRComparisonError>
    {
    }

    /// <summary>
    /// One difference flattened to one level, with the ELS tags and form labels of both sides.
    /// </summary>
    public class SBRComparisonErrorFlatFormat
    {
        public ComparisonErrorType ComparisonErrorType { get; set; }
        public bool MissingInA { get; set; }
        public string FormTypeA { get; set; }
        public string FormTypeB { get; set; }
        public string ContextReferenceA { get; set; }
        public string ContextReferenceB { get; set; }
        public string LocalName { get; set; }
        public string ELSTagA { get; set; }
        public string ELSTagB { get; set; }
        public string FormLabelA { get; set; }
        public string FormLabelB { get; set; }

        public SBRComparisonErrorFlatFormat(SBRComparisonError error)
        {
            ComparisonErrorType = error.ComparisonErrorType;
            MissingInA = error.MissingInA;
            FormTypeA = error.SbrValues.FormTypeA;
            FormTypeB = error.SbrValues.FormTypeB;
            ContextReferenceA = error.SbrValues.ContextReferenceA;
            ContextReferenceB = error.SbrValues.ContextReferenceB;
            LocalName = error.SbrValues.LocalName;
        }
    }
}
