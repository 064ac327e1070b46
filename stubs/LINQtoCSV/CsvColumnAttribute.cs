// Stand-in for the public CSV library LINQtoCSV: only the members this project calls.
using System;

namespace LINQtoCSV
{
    /// <summary>
    /// Names the CSV column of a property; without it the property's own name is the column name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class CsvColumnAttribute : Attribute
    {
        public string Name { get; set; }
    }
}
