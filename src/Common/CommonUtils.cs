using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using Microsoft.Win32;

namespace Common
{
    public static class CommonUtils
    {
        /// <summary>
        /// The host's options (DataDir, MainDir, AusKeyFile, CertificateAlias, PassPhrase, ABN)
        /// are values under this key of the current user.
        /// </summary>
        public const string RegistryKeyPath = @"Software\SBRLodge_Service\Assistant";

        /// <summary>
        /// The financial year ends on 30 June and is named by the year it ends in: 1 July 2023 to
        /// 30 June 2024 is 2024.
        /// </summary>
        public static int CurrentFinancialYear()
        {
            var today = DateTime.Today;
            return today.Month >= 7 ? today.Year + 1 : today.Year;
        }

        /// <summary>
        /// Null when the key or the value is missing.
        /// </summary>
        public static string GetRegistryKeyValue(string name)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath))
            {
                return key?.GetValue(name)?.ToString();
            }
        }

        /// <summary>
        /// Splits text at every separator, keeping empty parts. With splitAt (0 the first
        /// occurrence, 1 the second...) it splits only at that occurrence, into two parts, so
        /// "A = B = C" split at 0 gives "A " and " B = C". Null for null or empty text.
        /// </summary>
        public static List<string> GetStringPartList(string text, string separator, int splitAt = -1)
        {
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }
            if (splitAt < 0)
            {
                return text.Split(new[] { separator }, StringSplitOptions.None).ToList();
            }

            int pos = -separator.Length;
            for (int i = 0; i <= splitAt; i++)
            {
                pos = text.IndexOf(separator, pos + separator.Length, StringComparison.Ordinal);
                if (pos < 0)
                {
                    return new List<string> { text };
                }
            }
            return new List<string> { text.Substring(0, pos), text.Substring(pos + separator.Length) };
        }

        /// <summary>
        /// The index-th part of text split at separator: 0 the first, 1 the second, -1 the last,
        /// -2 the one before. Without a separator in text, 0 and -1 give the whole text. Null for
        /// null text or an index past the parts.
        /// </summary>
        public static string GetStringPart(this string text, string separator, int index)
        {
            if (text == null)
            {
                return null;
            }
            var parts = text.Split(new[] { separator }, StringSplitOptions.None);
            if (index < 0)
            {
                index += parts.Length;
            }
            return index >= 0 && index < parts.Length ? parts[index] : null;
        }

        /// <summary>
        /// The parts of text from the from-th on, joined again with separator:
        /// ("/a/b/c", "/", 2) gives "b/c". Empty when there are no such parts.
        /// </summary>
        public static string GetStringParts(string text, string separator, int from)
        {
            if (text == null)
            {
                return null;
            }
            var parts = text.Split(new[] { separator }, StringSplitOptions.None);
            return string.Join(separator, parts.Skip(from));
        }

        /// <summary>
        /// The sequence number a context id ends with ("CTX12" gives 12); 0 when it ends in no
        /// digits.
        /// </summary>
        public static int GetContextSeq(string contextId)
        {
            if (string.IsNullOrEmpty(contextId))
            {
                return 0;
            }
            int start = contextId.Length;
            while (start > 0 && char.IsDigit(contextId[start - 1]))
            {
                start--;
            }
            int seq;
            return int.TryParse(contextId.Substring(start), out seq) ? seq : 0;
        }

        public static object GetObjectFromXml(Type type, string xml)
        {
            var serializer = new XmlSerializer(type);
            using (var reader = new StringReader(xml))
            {
                return serializer.Deserialize(reader);
            }
        }

        // The evaluator's own functions; any other "name(" starts an XPath such as sum(...).
        private static readonly string[] ExpressionFunctions = { "SUBSTRING(", "STRING(" };

        /// <summary>
        /// Splits a prefill formula into its parts: each item is the text before a value
        /// (PrefixPart: operators, commas, brackets, or one of the functions "SUBSTRING(" and
        /// "STRING(", which always starts an item of its own) and the value itself (DataPart: a
        /// quoted literal, "." or an XPath; null for an item of text only). A value ends at a
        /// space, a comma or a ")" outside its own brackets and quotes, so operators stand between
        /// spaces ("a + b") while "/", "-" and "*" inside a path stay part of it. A ")" right after
        /// a value whose prefix ends with "(" is that item's SuffixPart. Joining the items'
        /// ToString gives the formula back: "SUBSTRING(., 0, 3) + '-'" gives
        /// {"SUBSTRING(", "."}, {", ", "0"}, {", ", "3"}, {") + ", "'-'"}.
        /// </summary>
        public static List<ExpressionItem> GetExpressionList(string formula)
        {
            var items = new List<ExpressionItem>();
            var prefix = new StringBuilder();
            int i = 0;
            while (i < formula.Length)
            {
                char c = formula[i];
                string function = ExpressionFunctions.FirstOrDefault(f => string.Compare(formula, i, f, 0, f.Length, StringComparison.OrdinalIgnoreCase) == 0);
                if (function != null)
                {
                    if (prefix.Length > 0)
                    {
                        items.Add(new ExpressionItem { PrefixPart = prefix.ToString() });
                        prefix.Clear();
                    }
                    prefix.Append(formula, i, function.Length);
                    i += function.Length;
                }
                else if (char.IsWhiteSpace(c) || c == '(' || c == ')' || c == ',' || c == '+'
                    || ("-*/".IndexOf(c) >= 0 && (i + 1 == formula.Length || char.IsWhiteSpace(formula[i + 1]))))
                {
                    prefix.Append(c);
                    i++;
                }
                else
                {
                    int end = GetExpressionDataEnd(formula, i);
                    var item = new ExpressionItem
                    {
                        PrefixPart = prefix.Length > 0 ? prefix.ToString() : null,
                        DataPart = formula.Substring(i, end - i)
                    };
                    prefix.Clear();
                    i = end;
                    if (i < formula.Length && formula[i] == ')' && item.PrefixPart != null && item.PrefixPart.TrimEnd().EndsWith("("))
                    {
                        item.SuffixPart = ")";
                        i++;
                    }
                    items.Add(item);
                }
            }
            if (prefix.Length > 0)
            {
                items.Add(new ExpressionItem { PrefixPart = prefix.ToString() });
            }
            return items;
        }

        // Where the value starting at start ends: after its closing quote for a literal, else at
        // the first space, comma or unopened ")" outside brackets and quotes.
        private static int GetExpressionDataEnd(string formula, int start)
        {
            int i = start;
            if (formula[i] == '\'' || formula[i] == '"')
            {
                int close = formula.IndexOf(formula[i], i + 1);
                return close < 0 ? formula.Length : close + 1;
            }
            int depth = 0;
            char quote = '\0';
            for (; i < formula.Length; i++)
            {
                char c = formula[i];
                if (quote != '\0')
                {
                    if (c == quote)
                    {
                        quote = '\0';
                    }
                }
                else if (c == '\'' || c == '"')
                {
                    quote = c;
                }
                else if (c == '(' || c == '[')
                {
                    depth++;
                }
                else if (c == ')' || c == ']')
                {
                    if (depth == 0)
                    {
                        break;
                    }
                    depth--;
                }
                else if (depth == 0 && (c == ',' || char.IsWhiteSpace(c)))
                {
                    break;
                }
            }
            return i;
        }

        /// <summary>
        /// Evaluates a formula built from GetExpressionList items and returns its value as text.
        /// Values are numbers (decimal, written with the invariant culture) or texts in single
        /// quotes ('' inside one is a quote); + adds two numbers and joins anything else as text,
        /// - * / take numbers (a text that reads as a number counts as one, an empty one as 0);
        /// brackets group; a missing value ("5 - ", "SUBSTRING(, 0, 3)") is empty text.
        /// Functions: STRING(x) the value as text, SUBSTRING(text, start[, length]) with start
        /// from 0, cut to the text so a short text gives what there is. Throws FormatException on
        /// anything else and DivideByZeroException.
        /// </summary>
        public static string Evaluate(string formula)
        {
            int pos = 0;
            object value = EvaluateSum(formula, ref pos);
            SkipSpaces(formula, ref pos);
            if (pos < formula.Length)
            {
                throw new FormatException("Unexpected '" + formula[pos] + "' at " + pos + " in " + formula);
            }
            return ExpressionText(value);
        }

        private static object EvaluateSum(string formula, ref int pos)
        {
            object value = EvaluateProduct(formula, ref pos);
            while (SkipSpaces(formula, ref pos) && (formula[pos] == '+' || formula[pos] == '-'))
            {
                char op = formula[pos++];
                object right = EvaluateProduct(formula, ref pos);
                if (op == '-')
                {
                    value = ExpressionNumber(value) - ExpressionNumber(right);
                }
                else if (value is decimal && right is decimal)
                {
                    value = (decimal)value + (decimal)right;
                }
                else
                {
                    value = ExpressionText(value) + ExpressionText(right);
                }
            }
            return value;
        }

        private static object EvaluateProduct(string formula, ref int pos)
        {
            object value = EvaluateValue(formula, ref pos);
            while (SkipSpaces(formula, ref pos) && (formula[pos] == '*' || formula[pos] == '/'))
            {
                char op = formula[pos++];
                decimal right = ExpressionNumber(EvaluateValue(formula, ref pos));
                value = op == '*' ? ExpressionNumber(value) * right : ExpressionNumber(value) / right;
            }
            return value;
        }

        private static object EvaluateValue(string formula, ref int pos)
        {
            if (!SkipSpaces(formula, ref pos))
            {
                return "";
            }
            char c = formula[pos];
            if (c == '-' || c == '+')
            {
                pos++;
                object operand = EvaluateValue(formula, ref pos);
                return c == '-' ? -ExpressionNumber(operand) : operand;
            }
            if (c == '(')
            {
                pos++;
                object value = EvaluateSum(formula, ref pos);
                ExpectChar(formula, ref pos, ')');
                return value;
            }
            if (c == '\'')
            {
                var text = new StringBuilder();
                while (true)
                {
                    int close = formula.IndexOf('\'', pos + 1);
                    if (close < 0)
                    {
                        throw new FormatException("Unclosed text in " + formula);
                    }
                    text.Append(formula, pos + 1, close - pos - 1);
                    pos = close + 1;
                    if (pos >= formula.Length || formula[pos] != '\'')
                    {
                        return text.ToString();
                    }
                    text.Append('\'');
                }
            }
            int start = pos;
            if (char.IsDigit(c) || c == '.')
            {
                while (pos < formula.Length && (char.IsDigit(formula[pos]) || formula[pos] == '.'))
                {
                    pos++;
                }
                return decimal.Parse(formula.Substring(start, pos - start), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
            }
            if (char.IsLetter(c))
            {
                while (pos < formula.Length && char.IsLetter(formula[pos]))
                {
                    pos++;
                }
                string name = formula.Substring(start, pos - start).ToUpperInvariant();
                ExpectChar(formula, ref pos, '(');
                var args = new List<object>();
                if (!(SkipSpaces(formula, ref pos) && formula[pos] == ')'))
                {
                    args.Add(EvaluateSum(formula, ref pos));
                    while (SkipSpaces(formula, ref pos) && formula[pos] == ',')
                    {
                        pos++;
                        args.Add(EvaluateSum(formula, ref pos));
                    }
                }
                ExpectChar(formula, ref pos, ')');
                return CallExpressionFunction(name, args);
            }
            // no value here: an operator, a comma, a ")" or the end follows
            return "";
        }

        private static object CallExpressionFunction(string name, List<object> args)
        {
            if (name == "STRING" && args.Count <= 1)
            {
                return args.Count == 0 ? "" : ExpressionText(args[0]);
            }
            if (name == "SUBSTRING" && (args.Count == 2 || args.Count == 3))
            {
                string text = ExpressionText(args[0]);
                int start = Math.Min(Math.Max((int)ExpressionNumber(args[1]), 0), text.Length);
                int length = args.Count == 3 ? Math.Max((int)ExpressionNumber(args[2]), 0) : text.Length;
                return text.Substring(start, Math.Min(length, text.Length - start));
            }
            throw new FormatException("Unknown function " + name + " with " + args.Count + " arguments");
        }

        private static void ExpectChar(string formula, ref int pos, char expected)
        {
            if (!SkipSpaces(formula, ref pos) || formula[pos] != expected)
            {
                throw new FormatException("'" + expected + "' expected at " + pos + " in " + formula);
            }
            pos++;
        }

        // Moves past spaces; false at the end of the formula.
        private static bool SkipSpaces(string formula, ref int pos)
        {
            while (pos < formula.Length && char.IsWhiteSpace(formula[pos]))
            {
                pos++;
            }
            return pos < formula.Length;
        }

        private static decimal ExpressionNumber(object value)
        {
            if (value is decimal)
            {
                return (decimal)value;
            }
            string text = ((string)value).Trim();
            return text.Length == 0 ? 0 : decimal.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private static string ExpressionText(object value)
        {
            return value is decimal ? ((decimal)value).ToString(CultureInfo.InvariantCulture) : (string)value;
        }
    }
}
