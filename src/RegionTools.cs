/*
 * Maps between two-letter codes and German country names for at, de and ch. It also lists distinct
 * regions from the specific cultures, sorted by English name, and computes ISO 8601 week numbers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Gartetix.GartetixX.Tools
{
    public class RegionTools
    {
        private static readonly Dictionary<string, string> CountryNames = new Dictionary<string, string>
        {
            { "at", "Österreich" },
            { "de", "Deutschland" },
            { "ch", "Schweiz" }
        };

        /// <summary>
        /// Inputs of two or fewer characters are looked up case-sensitively, so "DE" gives null.
        /// Longer input comes back unchanged, and null or empty input gives "".
        /// </summary>
        public static string TwoCountrycodeToString(string a2DigitCountryCode)
        {
            var tmpCountryCode = "";
            if (!string.IsNullOrEmpty(a2DigitCountryCode))
            {
                if (a2DigitCountryCode.Length <= 2)
                {
                    CountryNames.TryGetValue(a2DigitCountryCode, out tmpCountryCode);
                }
                else
                {
                    tmpCountryCode = a2DigitCountryCode;
                }
            }
            return tmpCountryCode;
        }

        /// <summary>
        /// Matches the German name without regard to case, so "schweiz" gives "ch"; no match gives
        /// "". aString must not be null.
        /// </summary>
        public static string StringToTwoCountrycode(string aString)
        {
            var tmpTwoDigitCode = "";
            var tmpCi = aString.ToLower();
            foreach (var country in CountryNames)
            {
                if (country.Value.ToLower() == tmpCi)
                {
                    tmpTwoDigitCode = country.Key;
                    break;
                }
            }
            return tmpTwoDigitCode;
        }

        public static List<RegionInfo> GetCountriesByIso3166()
        {
            var list = new List<RegionInfo>();
            foreach (var culture in CultureInfo.GetCultures(CultureTypes.SpecificCultures))
            {
                // By name, as cultures without an LCID of their own share the placeholder 4096,
                // which RegionInfo rejects.
                var region = new RegionInfo(culture.Name);
                // Several cultures can map to the same region, so only the first with each Name is
                // kept.
                if (list.Where(p => p.Name == region.Name).Count() == 0)
                    list.Add(region);
            }
            return list.OrderBy(p => p.EnglishName).ToList();
        }

        /// <summary>
        /// Null gives 0, which is never a real week number.
        /// </summary>
        public static int GetIso8601WeekOfYear(DateTime? aTime)
        {
            if (!aTime.HasValue)
                return 0;
            DateTime time = new DateTime(aTime.Value.Ticks);
            DayOfWeek day = CultureInfo.InvariantCulture.Calendar.GetDayOfWeek(time);
            // Monday to Wednesday are shifted to Thursday to Saturday of the same week. The
            // Thursday decides the ISO year, so GetWeekOfYear then gives the ISO week even where
            // it would otherwise differ near a year boundary.
            if (day >= DayOfWeek.Monday && day <= DayOfWeek.Wednesday)
            {
                time = time.AddDays(3);
            }
            return CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(
                time, CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
        }
    }
}
