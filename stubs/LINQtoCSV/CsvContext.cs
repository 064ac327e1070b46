// Stand-in for the public CSV library LINQtoCSV: only the members this project calls.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace LINQtoCSV
{
    /// <summary>
    /// Reads CSV text into objects of T. Rows are read lazily, while the result is enumerated, so
    /// errors in the data surface during enumeration. Fields may be quoted; a quoted field may hold
    /// separators, line breaks and doubled quotes. The first line names the columns; they are
    /// matched to the public properties of T by the CsvColumn name (the property name when there is
    /// none). An empty value leaves the property at its default; other values are converted to the
    /// property's type with the invariant culture.
    /// </summary>
    public class CsvContext
    {
        public IEnumerable<T> Read<T>(string fileName, CsvFileDescription fileDescription) where T : class, new()
        {
            using (StreamReader reader = new StreamReader(fileName))
            {
                foreach (T item in ReadData<T>(reader, fileDescription))
                {
                    yield return item;
                }
            }
        }

        public IEnumerable<T> Read<T>(StreamReader stream, CsvFileDescription fileDescription) where T : class, new()
        {
            return ReadData<T>(stream, fileDescription);
        }

        private class Column
        {
            public PropertyInfo Property;
            public string Name;
        }

        private static IEnumerable<T> ReadData<T>(TextReader reader, CsvFileDescription fileDescription) where T : class, new()
        {
            List<Column> members = GetColumns(typeof(T));
            List<List<Column>> columns = null;
            int lineNumber = 0;
            List<string> row;
            while ((row = ReadRow(reader, fileDescription, ref lineNumber)) != null)
            {
                // a blank line holds no record
                if (row.Count == 1 && row[0].Length == 0)
                    continue;

                if (columns == null)
                {
                    columns = new List<List<Column>>();
                    foreach (string header in row)
                    {
                        string name = header.Trim().TrimStart('\uFEFF');
                        List<Column> matched = members.Where(m => m.Name == name).ToList();
                        if (matched.Count == 0 && !fileDescription.IgnoreUnknownColumns)
                            throw new FormatException("Line " + lineNumber + ": column \"" + name + "\" matches no property of " + typeof(T).Name + ".");
                        columns.Add(matched);
                    }
                    continue;
                }

                T item = new T();
                for (int i = 0; i < row.Count; i++)
                {
                    string value = row[i];
                    if (i >= columns.Count)
                    {
                        if (fileDescription.IgnoreUnknownColumns)
                            break;
                        throw new FormatException("Line " + lineNumber + ": field " + (i + 1) + " has no column for it in " + typeof(T).Name + ".");
                    }
                    if (value.Length == 0)
                        continue;
                    foreach (Column column in columns[i])
                        column.Property.SetValue(item, ConvertValue(value, column, lineNumber), null);
                }
                yield return item;
            }
        }

        private static List<Column> GetColumns(Type type)
        {
            List<Column> columns = new List<Column>();
            foreach (PropertyInfo property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (property.GetSetMethod() == null || property.GetIndexParameters().Length > 0)
                    continue;

                CsvColumnAttribute attribute = (CsvColumnAttribute)Attribute.GetCustomAttribute(property, typeof(CsvColumnAttribute));
                columns.Add(new Column
                {
                    Property = property,
                    Name = attribute != null && !string.IsNullOrEmpty(attribute.Name) ? attribute.Name : property.Name
                });
            }
            return columns;
        }

        private static object ConvertValue(string value, Column column, int lineNumber)
        {
            Type type = column.Property.PropertyType;
            if (type == typeof(string) || type == typeof(object))
                return value;
            try
            {
                return TypeDescriptor.GetConverter(type).ConvertFromString(null, CultureInfo.InvariantCulture, value);
            }
            catch (Exception e)
            {
                throw new FormatException("Line " + lineNumber + ": value \"" + value + "\" of column \"" + column.Name + "\" cannot be converted to " + type.Name + ": " + e.Message, e);
            }
        }

        /// <summary>
        /// Reads one record; null at the end of the text. lineNumber counts physical lines, so after
        /// the call it is the line the record ends on.
        /// </summary>
        private static List<string> ReadRow(TextReader reader, CsvFileDescription fileDescription, ref int lineNumber)
        {
            int c = reader.Read();
            if (c == -1)
                return null;
            lineNumber++;

            List<string> fields = new List<string>();
            StringBuilder field = new StringBuilder();
            bool inQuotes = false;
            bool quoted = false;
            while (c != -1)
            {
                char ch = (char)c;
                if (inQuotes)
                {
                    if (ch == '"')
                    {
                        if (reader.Peek() == '"')
                        {
                            reader.Read();
                            field.Append('"');
                        }
                        else
                        {
                            inQuotes = false;
                        }
                    }
                    else
                    {
                        if (ch == '\n')
                            lineNumber++;
                        field.Append(ch);
                    }
                }
                else if (ch == '"' && field.Length == 0 && !quoted)
                {
                    inQuotes = true;
                    quoted = true;
                }
                else if (ch == fileDescription.SeparatorChar)
                {
                    fields.Add(field.ToString());
                    field.Clear();
                    quoted = false;
                }
                else if (ch == '\r' || ch == '\n')
                {
                    if (ch == '\r' && reader.Peek() == '\n')
                        reader.Read();
                    break;
                }
                else
                {
                    field.Append(ch);
                }
                c = reader.Read();
            }
            fields.Add(field.ToString());

            if (fileDescription.IgnoreTrailingSeparatorChar && fields.Count > 1 && field.Length == 0 && !quoted)
                fields.RemoveAt(fields.Count - 1);
            return fields;
        }
    }
}
