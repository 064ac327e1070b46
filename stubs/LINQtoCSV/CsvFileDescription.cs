// Stand-in for the public CSV library LINQtoCSV: only the members this project calls.

namespace LINQtoCSV
{
    public class CsvFileDescription
    {
        public CsvFileDescription()
        {
            SeparatorChar = ',';
            FirstLineHasColumnNames = true;
        }

        public char SeparatorChar { get; set; }

        public bool FirstLineHasColumnNames { get; set; }

        // Match columns by position (FieldIndex order) rather than by header name.
        public bool UseFieldIndexForReadingData { get; set; }

        // Header columns that match no member are skipped instead of being an error.
        public bool IgnoreUnknownColumns { get; set; }

        // A separator at the end of a line does not start one more, empty, field.
        public bool IgnoreTrailingSeparatorChar { get; set; }
    }
}
