/*
 * Exercises the tools library's string, date, e-mail, color, data-table, object-dump, shuffle and
 * region helpers, with each fact feeding fixed inputs and asserting exact outputs. The facts share
 * no state and each builds its own data. The nested Person class serves both the JSON round trip
 * and the ObjectDumper depth checks. The Born check formats the date with the running culture, so
 * it holds under any locale.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Gartetix.GartetixX.Constants;
using Xunit;

namespace Gartetix.GartetixX.Tools.Tests
{
    public class TextTests
    {
        /// <summary>
        /// Person mixes scalars, a DateTime, a list, a self-reference and an indexer, so the dumper
        /// has every member kind to handle.
        /// </summary>
        public class Person
        {
            public string Name { get; set; }
            public int Age { get; set; }
            public DateTime Born { get; set; }
            public List<string> Tags { get; set; }
            public Person Partner { get; set; }
            /// <summary>
            /// The dump test asserts that no "Item=" appears, so the dumper must skip this indexer
            /// rather than read it.
            /// </summary>
            public char this[int aIndex] => Name[aIndex];
        }

        [Fact]
        public void StringExtension_HelpersAndJsonRoundTrip()
        {
            Assert.Equal("cba", "abc".Reverse());
            Assert.Equal("AbC1", "aBc1".ChangeCase());
            Assert.Equal("abc", "abcdef".Truncate(3));
            // A null input truncates to the empty string, not null.
            Assert.Equal("", ((string)null).Truncate(3));
            // With true, single quotes are doubled and double quotes get a backslash.
            Assert.Equal("O''Neil \\\"Jr\\\"", "O'Neil \"Jr\"".EscapeSql(true));
            // The expected "O''" is three characters: the two-character cut "O'" with its quote
            // then doubled.
            Assert.Equal("O''", "O'Neil".TruncateSql(2));
            // The space, CR, LF and following space collapse to one space, and so does the tab.
            Assert.Equal("a b c", "a \r\n b\tc".TruncateSqlRtfText(10));
            Assert.Equal("file.txt", "file".Append(".txt"));
            // Append adds the suffix only when the string does not already end with it.
            Assert.Equal("file.txt", "file.txt".Append(".txt"));
            Assert.Equal(12, "12".ToInt32Def(5));
            // Non-numeric text falls back to the given default.
            Assert.Equal(5, "zwölf".ToInt32Def(5));
            Assert.True("Hallo Welt".Contains("WELT", StringComparison.OrdinalIgnoreCase));

            string json = new Person { Name = "Anna", Age = 30 }.ToJson();
            // Expects compact JSON with no space after the colon.
            Assert.Contains("\"Name\":\"Anna\"", json);
            Person back = json.FromJson<Person>();
            Assert.Equal("Anna", back.Name);
            Assert.Equal(30, back.Age);
        }

        [Fact]
        public void TryParseDateTime_ParsesGermanFormatsAndFailsOnText()
        {
            // The enum members are cast because TryParseDateTime takes the format index as an int.
            int dateOnly = (int)GartetixConstant.DateTimeParseFomatsIndex.DateOnly, dateTimeSec = (int)GartetixConstant.DateTimeParseFomatsIndex.DateTimeSec;

            Assert.True(DateTimeTools.TryParseDateTime("04.03.2021", dateOnly, out DateTime result));
            Assert.Equal(new DateTime(2021, 3, 4), result);
            Assert.True(DateTimeTools.TryParseDateTime("04.03.2021 10:20:30", dateTimeSec, out result));
            Assert.Equal(new DateTime(2021, 3, 4, 10, 20, 30), result);
            // A date-only string still parses under the DateTimeSec index and gives midnight.
            Assert.True(DateTimeTools.TryParseDateTime("24.12.2021", dateTimeSec, out result));
            Assert.Equal(new DateTime(2021, 12, 24), result);
            Assert.False(DateTimeTools.TryParseDateTime("kein Datum", dateOnly, out result));

            // The date comes from the first argument and hours, minutes and seconds from the
            // second; the 23:00 and the 999 milliseconds are both dropped.
            Assert.Equal(new DateTime(2021, 3, 4, 10, 20, 30), DateTimeTools.MergeDateAndTime(new DateTime(2021, 3, 4, 23, 0, 0), new DateTime(1, 1, 1, 10, 20, 30, 999)));
            Assert.False(DateTimeTools.CheckIfKeyIsDateEditPopupKey(Keys.Escape));
            Assert.True(DateTimeTools.CheckIfKeyIsDateEditPopupKey(Keys.D1));
        }

        [Fact]
        public void CorrectAndValidateEmailAddress_CleansAndChecksAddresses()
        {
            // Surrounding spaces are trimmed and the address is lower-cased.
            Assert.Equal(new[] { "max.muster@firma.de" }, EmailHelper.CorrectAndValidateEmailAddress("  Max.Muster@Firma.de "));
            // Expects ö→oe, ü→ue and ß→ss.
            Assert.Equal(new[] { "joerg.mueller@strasse.de" }, EmailHelper.CorrectAndValidateEmailAddress("Jörg.Müller@Straße.de"));
            // With false, an entry without @ is accepted, and the space yields an underscore
            // variant first and then a dot variant.
            Assert.Equal(new[] { "anna_maria", "anna.maria" }, EmailHelper.CorrectAndValidateEmailAddress("Anna Maria", false));
            Assert.Null(EmailHelper.CorrectAndValidateEmailAddress("a@b@firma.de"));
            Assert.Null(EmailHelper.CorrectAndValidateEmailAddress("keine adresse"));
            Assert.Null(EmailHelper.CorrectAndValidateEmailAddress(" "));

            Assert.True(EmailHelper.QuickCheckEmailAddress("Max@Firma.de"));
            // QuickCheck accepts upper case but rejects spaces, non-ASCII letters and semicolons.
            Assert.False(EmailHelper.QuickCheckEmailAddress("max muster@firma.de"));
            Assert.False(EmailHelper.QuickCheckEmailAddress("müller@firma.de"));
            Assert.False(EmailHelper.QuickCheckEmailAddress(";@firma.de"));
            // A body must start with @ and be ASCII; it is then returned unchanged.
            Assert.Equal("@firma.de", EmailHelper.ValidateEmailBody("@firma.de"));
            Assert.Null(EmailHelper.ValidateEmailBody("firma.de"));
            Assert.Null(EmailHelper.ValidateEmailBody("@müller.de"));
        }

        [Fact]
        public void GetPossibleEmailAddressCombinations_CombinesNamesWithBody()
        {
            var suggestions = EmailHelper.GetPossibleEmailAddressCombinations("MM", "Max", "Müller", true, "@firma.de");

            // The expected order is first.last, last.first, first.initial, initial.last,
            // initial.initial, the short code in lower case, then last and first alone, with
            // Müller written as mueller.
            Assert.Equal(new[] { "max.mueller@firma.de", "mueller.max@firma.de", "max.m@firma.de", "m.mueller@firma.de", "m.m@firma.de", "mm@firma.de", "mueller@firma.de", "max@firma.de" }, suggestions);
            // "von Berg" yields "anna.v", so the initial comes from the first word of the last
            // name.
            Assert.Contains("anna.v@firma.de", EmailHelper.GetPossibleEmailAddressCombinations(null, "Anna", "von Berg", true, "@firma.de"));
            // A body without a leading @ yields no suggestions.
            Assert.Empty(EmailHelper.GetPossibleEmailAddressCombinations(null, "Max", "Muster", true, "firma.de"));
            // With false, no body is appended, and a null short code drops the "mm" entry, leaving
            // seven.
            Assert.Equal(new[] { "max.muster", "muster.max", "max.m", "m.muster", "m.m", "muster", "max" }, EmailHelper.GetPossibleEmailAddressCombinations(null, "Max", "Muster", true, "firma.de", false));
        }

        [Fact]
        public void ColorTools_ConvertsBetweenBgrRgbAndColor()
        {
            Color color = Color.FromArgb(0x12, 0x34, 0x56);

            // BGR puts blue in the high byte: 0x56<<16 | 0x34<<8 | 0x12 = 0x563412.
            Assert.Equal(0x563412, ColorTools.ColorToBgrInt(color));
            Assert.Equal(0x123456, ColorTools.ColorToRgbInt(color));
            // ToArgb is compared because Color equality also weighs name and known-color state.
            Assert.Equal(color.ToArgb(), ColorTools.BgrToColor(0x563412).ToArgb());
            Assert.Equal(color.ToArgb(), ColorTools.RgbToColor(0x123456).ToArgb());
        }

        [Fact]
        public void DataTools_RemovesDuplicateRowsAndClassifiesColumns()
        {
            var table = new DataTable();
            table.Columns.Add("City", typeof(string));
            table.Columns.Add("Rate", typeof(decimal));
            table.Columns.Add("Count", typeof(long));
            // Five rows: Wien twice and DBNull twice.
            foreach (object city in new object[] { "Wien", "Graz", "Wien", DBNull.Value, DBNull.Value })
                table.Rows.Add(city, 1m, 1L);

            DataTools.RemoveDuplicateRowsFromDataTable(table, "City");

            // The first occurrence of each value is kept in order, and repeated DBNull rows are
            // removed like repeated values.
            Assert.Equal(new object[] { "Wien", "Graz", DBNull.Value }, table.Rows.Cast<DataRow>().Select(r => r["City"]));
            Assert.True(table.Columns["Rate"].IsNumeric());
            Assert.False(table.Columns["Rate"].IsInteger());
            Assert.True(table.Columns["Count"].IsInteger());
            Assert.False(table.Columns["City"].IsNumeric());
            // A null column reports false instead of throwing.
            Assert.False(((DataColumn)null).IsInteger());
        }

        [Fact]
        public void ObjectDumper_WritesMembersDownToDepth()
        {
            var person = new Person { Name = "Anna", Age = 30, Born = new DateTime(1991, 5, 6), Tags = new List<string> { "a" }, Partner = new Person { Name = "Ben" } };
            var flat = new StringWriter();
            var deep = new StringWriter();

            ObjectDumper.Write(person, 0, flat);
            ObjectDumper.Write(person, 1, deep);

            string born = new DateTime(1991, 5, 6).ToShortDateString();
            Assert.StartsWith("Name=Anna", flat.ToString());
            Assert.Contains("Born=" + born, flat.ToString());
            Assert.Contains("Tags=...", flat.ToString());
            // At depth 0 a list prints as "..." and a nested object as "{ }", with none of its
            // members.
            Assert.Contains("Partner={ }", flat.ToString());
            Assert.DoesNotContain("Ben", flat.ToString());
            Assert.DoesNotContain("Item=", flat.ToString());
            // Depth 1 adds indented lines that expand Tags and Partner.
            Assert.Contains("  Tags: a", deep.ToString());
            Assert.Contains("  Partner: Name=Ben", deep.ToString());
        }

        [Fact]
        public void RandomTools_ShufflesInPlaceKeepingItems()
        {
            var items = Enumerable.Range(1, 20).ToList();
            // Each of the five lists is a fresh copy shuffled in place.
            var shuffles = Enumerable.Range(0, 5).Select(_ => { var copy = items.ToList(); copy.Shuffle(); return copy; }).ToList();

            // Sorting each shuffle must restore 1..20, so nothing is lost or duplicated.
            Assert.All(shuffles, s => Assert.Equal(items, s.OrderBy(i => i)));
            // All five shuffles keep the original order with odds of (1/20!)^5, where 20! ≈
            // 2.4e18.
            Assert.Contains(shuffles, s => !s.SequenceEqual(items));
            Assert.Same(RandomTools.Instance, RandomTools.Instance);
        }

        [Fact]
        public void RegionTools_CountriesAndIsoWeeks()
        {
            Assert.Equal("Schweiz", RegionTools.TwoCountrycodeToString("ch"));
            Assert.Equal("ch", RegionTools.StringToTwoCountrycode("SCHWEIZ"));
            Assert.Equal("Österreich", RegionTools.TwoCountrycodeToString("at"));
            // An unknown two-letter code gives null, but input that is not a code, such as
            // "Germany", comes back unchanged.
            Assert.Null(RegionTools.TwoCountrycodeToString("xx"));
            Assert.Equal("Germany", RegionTools.TwoCountrycodeToString("Germany"));
            // An unknown country name gives the empty string.
            Assert.Equal("", RegionTools.StringToTwoCountrycode("Italien"));

            var regions = RegionTools.GetCountriesByIso3166();
            Assert.Contains(regions, r => r.TwoLetterISORegionName == "CH");
            Assert.Equal(regions.Count, regions.Select(r => r.Name).Distinct().Count());

            // 31 Dec 2018 is a Monday, so it falls in week 1 of 2019; 3 Jan 2021 is a Sunday, so
            // it is still in week 53 of 2020.
            Assert.Equal(1, RegionTools.GetIso8601WeekOfYear(new DateTime(2018, 12, 31)));
            Assert.Equal(53, RegionTools.GetIso8601WeekOfYear(new DateTime(2021, 1, 3)));
            // A null date gives 0.
            Assert.Equal(0, RegionTools.GetIso8601WeekOfYear(null));
        }
    }
}
