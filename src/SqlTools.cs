/*
 * Builds SQL literal text by hand for two dialects. When the type passed is OleDbConnection, it
 * produces hash-delimited dates and bare True/False; any other type gets quoted values and T-SQL
 * convert() forms. StringExtension adds string helpers: truncation, quote doubling for SQL
 * literals, JSON round-trips through DataContractJsonSerializer, and simple case and whitespace
 * edits.
 */
using Gartetix.GartetixX.Log;
using System;
using System.Data.OleDb;

namespace Gartetix.GartetixX.Tools
{
    public static class SqlTools
    {
        /// <summary>
        /// OleDb gets True or False unquoted; other types get 'True' or 'False' in quotes.
        /// </summary>
        public static string GenerateBoolStringForDb(bool aBool, Type type)
        {
            if (type == typeof(OleDbConnection))
            {
                return aBool.ToString();
            }
            else
            {
                return "'" + aBool.ToString() + "'";
            }
        }
        /// <summary>
        /// A null value becomes the bare keyword NULL. Other types use convert with style 112,
        /// whose date part is yyyyMMdd. Seconds are kept and fractions of a second dropped.
        /// </summary>
        public static string GenerateDateTimeStringForDb(DateTime? aDateTime, Type type)
        {
            if (aDateTime.HasValue)
            {
                if (type == typeof(OleDbConnection))
                    return "#" + aDateTime.Value.ToString("yyyy-MM-dd HH:mm:ss") + "#";
                else
                    return "convert(datetime, '" + aDateTime.Value.ToString("yyyyMMdd HH:mm:ss") + "', 112)";
            }
            else
            {
                return "NULL";
            }
        }
        /// <summary>
        /// Keeps only the time of day. The non-OleDb form pins it to the fixed date 18991230, and
        /// the OleDb form gives #HH:mm:ss# with no date.
        /// </summary>
        public static string GenerateDateTimeStringForDbJustForHours(DateTime? aDateTime, Type type)
        {
            if (aDateTime.HasValue)
            {
                if (type == typeof(OleDbConnection))
                    return "#" + aDateTime.Value.ToString("HH:mm:ss") + "#";
                else
                    return "convert(datetime, '18991230 " + aDateTime.Value.ToString("HH:mm:ss") + "', 112)";
            }
            else
            {
                return "NULL";
            }
        }
        /// <summary>
        /// Date only, time dropped: #yyyy-MM-dd# for OleDb, otherwise convert of yyyyMMdd.
        /// </summary>
        public static string GenerateDateTimeStringForDbJustForDate(DateTime? aDateTime, Type type)
        {
            if (aDateTime.HasValue)
            {
                if (type == typeof(OleDbConnection))
                    return "#" + aDateTime.Value.ToString("yyyy-MM-dd") + "#";
                else
                    return "convert(datetime, '" + aDateTime.Value.ToString("yyyyMMdd") + "', 112)";
            }
            else
            {
                return "NULL";
            }
        }
        /// <summary>
        /// The value is formatted with the current culture, then its decimal mark is forced to ','
        /// for OleDb and '.' otherwise, always inside quotes. Example: 1.5 gives '1,5' for OleDb
        /// and '1.5' for other types under either kind of culture.
        /// </summary>
        public static string GenerateFloat(double? aDouble, Type type)
        {
            if (aDouble.HasValue)
            {
                string tmpFloat = "";
                if (type == typeof(OleDbConnection))
                {
                    tmpFloat = aDouble.ToString();
                    return "'" + tmpFloat.Replace(".", ",") + "'";
                }
                else
                {
                    tmpFloat = aDouble.ToString();
                    return "'" + tmpFloat.Replace(",", ".") + "'";
                }
            }
            else
            {
                return "NULL";
            }
        }
        /// <summary>
        /// Same as the non-OleDb branch of GenerateFloat: quoted, with a '.' decimal mark.
        /// </summary>
        public static string GenerateFloatForExport(double? aDouble)
        {
            if (aDouble.HasValue)
            {
                string tmpFloat = aDouble.ToString();
                return "'" + tmpFloat.Replace(",", ".") + "'";
            }
            else
            {
                return "NULL";
            }
        }

        /// <summary>
        /// Builds one SET item with a leading space and, by default, a trailing ", ", so the last
        /// item needs addComma false. Example: ("Qty", 5) gives " Qty = 5, ", and ("Qty", null)
        /// gives " Qty = NULL, ".
        /// </summary>
        public static string BuildSqlSetIntStatement(string aFieldName, int? aIntegerValue, bool addComma = true)
        {
            if (aIntegerValue.HasValue == false)
                return " " + aFieldName + " = NULL" + (addComma ? ", " : string.Empty);
            return " " + aFieldName + " = " + aIntegerValue.ToString() + (addComma ? ", " : string.Empty);
        }

        /// <summary>
        /// Long counterpart of BuildSqlSetIntStatement, with the same output shape.
        /// </summary>
        public static string BuildSqlSetLongStatement(string aFieldName, long? aIntegerValue, bool addComma = true)
        {
            if (aIntegerValue.HasValue == false)
                return " " + aFieldName + " = NULL" + (addComma ? ", " : string.Empty);
            return " " + aFieldName + " = " + aIntegerValue.ToString() + (addComma ? ", " : string.Empty);
        }

        /// <summary>
        /// Null or whitespace-only input becomes "". Other input is cut to aTruncateLength when
        /// that is positive, without escaping.
        /// </summary>
        public static string ParameterString(string aString, int aTruncateLength = 0)
        {
            if (!string.IsNullOrWhiteSpace(aString))
            {
                if (aTruncateLength > 0)
                    return aString.Truncate(aTruncateLength);
                return aString;
            }
            return string.Empty;
        }
    }
    public static class StringExtension
    {

        /// <summary>
        /// Reverses char by char; aString must not be null.
        /// </summary>
        public static string Reverse(this string aString)
        {
            char[] charArray = aString.ToCharArray();
            Array.Reverse(charArray);
            return new string(charArray);
        }

        /// <summary>
        /// Lowercase chars become upper and every other char goes through ToLower, so "aB1" gives
        /// "Ab1".
        /// </summary>
        public static string ChangeCase(this string aString)
        {
            string result = "";

            for (int i = 0; i < aString.Length; i++)
            {
                if (Char.IsLower(aString[i]))
                {
                    result += Char.ToUpper(aString[i]);
                }
                else
                {
                    result += Char.ToLower(aString[i]);
                }
            }

            return result;
        }

        /// <summary>
        /// Null or empty input gives "". A negative aLength makes Substring throw whenever the
        /// string is not empty.
        /// </summary>
        public static string Truncate(this string aString, int aLength)
        {
            if (string.IsNullOrEmpty(aString))
                return "";

            if (aString.Length > aLength)
            {
                return aString.Substring(0, aLength);
            }
            else
            {
                return aString;
            }
        }

        /// <summary>
        /// Doubles single quotes so the text fits inside a '...' SQL literal, turning "it's" into
        /// "it''s". With aInDoubleQuotes, double quotes also get a backslash in front.
        /// </summary>
        public static string EscapeSql(this string aString, bool aInDoubleQuotes = false)
        {
            if (string.IsNullOrEmpty(aString))
            {
                return "";
            }
            string tmpResult = aString.Replace("'", "''");

            if (!aInDoubleQuotes)
            {
                return tmpResult;
            }
            return tmpResult.Replace("\"", "\\\"");
        }

        /// <summary>
        /// Truncation happens before escaping, so doubled quotes can push the result past aLength:
        /// "a'b" with 3 gives "a''b".
        /// </summary>
        public static string TruncateSql(this string aString, int aLength)
        {
            if (string.IsNullOrEmpty(aString))
                return "";

            if (aString.Length > aLength)
            {
                return (aString.Substring(0, aLength)).EscapeSql();
            }
            else
            {
                return aString.EscapeSql();
            }
        }

        public static string TruncateSqlRtfText(this string aString, int aLength)
        {
            if (string.IsNullOrEmpty(aString))
                return "";
            // Every run of whitespace, line breaks included, becomes one space before the text is
            // truncated and escaped as in TruncateSql.
            aString = System.Text.RegularExpressions.Regex.Replace(aString, @"\s+", " ");
            if (aString.Length > aLength)
            {
                return (aString.Substring(0, aLength)).EscapeSql();
            }
            else
            {
                return aString.EscapeSql();
            }
        }

        /// <summary>
        /// Appends only when the text does not already end with aAppendString, so "C:\dir" gains a
        /// backslash once. Null or empty input returns aAppendString itself.
        /// </summary>
        public static string Append(this string aString, string aAppendString)
        {
            if (string.IsNullOrEmpty(aString))
                return aAppendString;
            if (aString.EndsWith(aAppendString))
                return aString;
            return aString + aAppendString;
        }

        /// <summary>
        /// Returns aDefault for null or for text that int.TryParse rejects, overflow included.
        /// </summary>
        public static int ToInt32Def(this string aString, int aDefault)
        {
            int result = aDefault;
            if (int.TryParse(aString, out result))
            {
                return result;
            }
            return aDefault;
        }

        /// <summary>
        /// Serializes for the static type T rather than the runtime type, and decodes the written
        /// bytes as UTF-8.
        /// </summary>
        public static string ToJson<T>(this T obj)
        {
            using (var ms = new System.IO.MemoryStream())
            {
                try
                {
                    var serializer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(T));
                    serializer.WriteObject(ms, obj);
                    return System.Text.Encoding.UTF8.GetString(ms.ToArray());
                }
                finally
                {
                    ms.Close();
                    ms.Dispose();
                }
            }
        }

        /// <summary>
        /// Inverse of ToJson: input is encoded as UTF-8 and read back as T by the same serializer.
        /// </summary>
        public static T FromJson<T>(this string input)
        {
            var mem = new System.IO.MemoryStream();
            try
            {
                var serializer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(T));
                mem = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(input));
                return (T)serializer.ReadObject(mem);
            }
            finally
            {
                mem.Close();
                mem.Dispose();
            }
        }

        /// <summary>
        /// True when the string is neither null, empty nor only whitespace, so it can be called on
        /// null.
        /// </summary>
        public static bool IsNotEmptyOrWhiteSpace(this string aString)
        {
            return !string.IsNullOrWhiteSpace(aString);
        }

        /// <summary>
        /// Removes every whitespace character, so "My Root" becomes "MyRoot".
        /// </summary>
        public static string RemoveAllSpaces(this string aString)
        {
            return System.Text.RegularExpressions.Regex.Replace(aString, @"\s+", "");
        }

        /// <summary>
        /// comp sets the comparison, for example OrdinalIgnoreCase. An empty toCheck always
        /// matches, because IndexOf returns 0 for it.
        /// </summary>
        public static bool Contains(this string source, string toCheck, StringComparison comp)
        {
            return source.IndexOf(toCheck, comp) >= 0;
        }
    }
}
