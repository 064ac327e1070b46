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
    /// separators, line breaks and doubled quotes. Columns are matched to the public properties and
    /// fields of T by the CsvColumn name (the member name when there is none). An empty value leaves
    /// the member at its default; other values are converted to the member's type with the
    /// invariant culture.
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
            public MemberInfo Member;
            public string Name;
            public int FieldIndex;
            public bool CanBeNull;

            public Type Type
            {
                get { return Member is PropertyInfo ? ((PropertyInfo)Member).PropertyType : ((FieldInfo)Member).FieldType; }
            }

            public void SetValue(object obj, object value)
            {
                if (Member is PropertyInfo)
                    ((PropertyInfo)Member).SetValue(obj, value, null);
                else
                    ((FieldInfo)Member).SetValue(obj, value);
            }
        }

        private static IEnumerable<T> ReadData<T>(TextReader reader, CsvFileDescription fileDescription) where T : class, new()
        {
            List<Column> members = GetColumns(typeof(T));
            List<List<Column>> columns = null;
            bool byName = fileDescription.FirstLineHasColumnNames && !fileDescription.UseFieldIndexForReadingData;
            int lineNumber = 0;
            List<string> row;
            while ((row = ReadRow(reader, fileDescription, ref lineNumber)) != null)
            {
                // a blank line holds no record
                if (row.Count == 1 && row[0].Length == 0)
                    continue;

                if (columns == null)
                {
                    if (byName)
                    {
                        columns = new List<List<Column>>();
                        foreach (string header in row)
                        {
                            string name = header.Trim().TrimStart('\uFEFF');
                            List<Column> matched = members.Where(m => m.Name == name).ToList();
                            if (matched.Count == 0 && !fileDescription.IgnoreUnknownColumns)
                                throw new FormatException("Line " + lineNumber + ": column \"" + name + "\" matches no property or field of " + typeof(T).Name + ".");
                            columns.Add(matched);
                        }
                        continue;
                    }

                    columns = members.OrderBy(m => m.FieldIndex).Select(m => new List<Column> { m }).ToList();
                    if (fileDescription.FirstLineHasColumnNames)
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
                    foreach (Column column in columns[i])
                    {
                        if (value.Length == 0)
                        {
                            if (!column.CanBeNull)
                                throw new FormatException("Line " + lineNumber + ": column \"" + column.Name + "\" must have a value.");
                            continue;
                        }
                        column.SetValue(item, ConvertValue(value, column, lineNumber));
                    }
                }
                yield return item;
            }
        }

        private static List<Column> GetColumns(Type type)
        {
            List<Column> columns = new List<Column>();
            foreach (MemberInfo member in type.GetMembers(BindingFlags.Public | BindingFlags.Instance))
            {
                PropertyInfo property = member as PropertyInfo;
                FieldInfo field = member as FieldInfo;
                if (property != null && (property.GetSetMethod() == null || property.GetIndexParameters().Length > 0))
                    continue;
                if (field != null && field.IsInitOnly)
                    continue;
                if (property == null && field == null)
                    continue;

                CsvColumnAttribute attribute = (CsvColumnAttribute)Attribute.GetCustomAttribute(member, typeof(CsvColumnAttribute));
                columns.Add(new Column
                {
                    Member = member,
                    Name = attribute != null && !string.IsNullOrEmpty(attribute.Name) ? attribute.Name : member.Name,
                    FieldIndex = attribute != null ? attribute.FieldIndex : Int32.MaxValue,
                    CanBeNull = attribute == null || attribute.CanBeNull
                });
            }
            return columns;
        }

        private static object ConvertValue(string value, Column column, int lineNumber)
        {
            Type type = column.Type;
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
