// Stand-in for the public CSV library LINQtoCSV: only the members this project calls.
using System;

namespace LINQtoCSV
{
    /// <summary>
    /// Names the CSV column of a property or field; without it the member's own name is the
    /// column name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
    public class CsvColumnAttribute : Attribute
    {
        public CsvColumnAttribute()
        {
            Name = "";
            FieldIndex = Int32.MaxValue;
            CanBeNull = true;
        }

        public string Name { get; set; }

        // Position of the column when UseFieldIndexForReadingData is set: members are taken in
        // FieldIndex order.
        public int FieldIndex { get; set; }

        // When false, an empty value in this column is an error.
        public bool CanBeNull { get; set; }
    }
}
