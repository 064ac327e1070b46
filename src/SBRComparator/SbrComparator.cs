using System;

namespace SBRComparator
{
    /// <summary>
    /// Compares two sets of SBR payloads, side A and side B, and lists their differences.
    /// </summary>
    public class SbrComparator
    {
        public SbrComparisonErrorList ErrorList { get; private set; }

        public void LoadStringData(string documentA, string documentB)
        {
            throw new NotImplementedException("issue 6");
        }

        public void CompareDocuments()
        {
            throw new NotImplementedException("issue 6");
        }
    }
}
