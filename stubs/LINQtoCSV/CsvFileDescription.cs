// Stand-in for the public CSV library LINQtoCSV: only the members this project calls.

namespace LINQtoCSV
{
    public class CsvFileDescription
    {
        public char SeparatorChar { get; set; }

        // The callers always set it: the first line names the columns.
        public bool FirstLineHasColumnNames { get; set; }

        // The callers set it to false: columns are matched by header name.
        public bool UseFieldIndexForReadingData { get; set; }

        // Header columns that match no member are skipped instead of being an error.
        public bool IgnoreUnknownColumns { get; set; }

        // A separator at the end of a line does not start one more, empty, field.
        public bool IgnoreTrailingSeparatorChar { get; set; }
    }
}
