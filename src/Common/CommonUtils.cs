using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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

        /// <summary>
        /// Splits a prefill formula into its parts: each item is the text before a value
        /// (PrefixPart, e.g. "SUBSTRING(") and the value itself (DataPart: a quoted literal, "."
        /// or an XPath). Joining the items' ToString gives the formula back.
        /// </summary>
        public static List<ExpressionItem> GetExpressionList(string formula)
        {
            throw new NotImplementedException("issue 9");
        }

        /// <summary>
        /// Evaluates a formula built from GetExpressionList items and returns its value as text.
        /// </summary>
        public static string Evaluate(string formula)
        {
            throw new NotImplementedException("issue 9");
        }
    }
}
