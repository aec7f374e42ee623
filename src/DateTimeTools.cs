/*
 * Date and time helpers for WinForms date editors: joining a date with a time of day, deciding
 * which keys open a date-edit popup, and parsing text with a format taken from the
 * GartetixConstant table, with a culture-based parse as fallback.
 */
using System;
using System.Windows.Forms;
using System.Globalization;
using Gartetix.GartetixX.Constants;


namespace Gartetix.GartetixX.Tools
{
    public static class DateTimeTools
    {
        public static DateTime MergeDateAndTime(DateTime aDate, DateTime aTime)
        {
            // Milliseconds and both Kinds are dropped. A time of 14:30:45.500 yields 14:30:45 on
            // aDate's day, with Kind Unspecified.
            return new DateTime(aDate.Date.Year, aDate.Date.Month, aDate.Date.Day, 
                                aTime.Hour, aTime.Minute, aTime.Second);
        }

        public static bool CheckIfKeyIsDateEditPopupKey(Keys aKeys)
        {
            var lDateEditPopup = false;
            // Exact key values are matched, so a key combined with a modifier, such as Shift plus
            // Up, is not among the cases and returns true.
            switch (aKeys)
            {
                case Keys.Up:
                case Keys.Down:
                case Keys.Left:
                case Keys.Right:
                case Keys.Return:
                case Keys.Tab:
                case Keys.Escape:
                    break;
                default:
                    lDateEditPopup = true;
                    break;
            }

            return lDateEditPopup;
        }

        public static bool TryParseDateTime(string aDateString, int aFormat, out DateTime aResult)
        {
            var lSuccess = true;

            // Text with no space is taken to carry no time part, so the seconds format is swapped
            // for the date-only one.
            if (!aDateString.Contains(" ") && aFormat == (int)GartetixConstant.DateTimeParseFomatsIndex.DateTimeSec)
            {
                aFormat = (int)GartetixConstant.DateTimeParseFomatsIndex.DateOnly;
            }
            if (!DateTime.TryParseExact(aDateString, GartetixConstant.DateTimeParseFomats[aFormat], 
                                        CultureInfo.InvariantCulture, DateTimeStyles.None, out aResult))
            {
                // The fallback uses the current culture and whatever layouts it accepts. On
                // failure aResult is DateTime.MinValue.
                if (!DateTime.TryParse(aDateString, out aResult))
                {
                    lSuccess = false;
                }
            }
            if (lSuccess && aFormat == (int)GartetixConstant.DateTimeParseFomatsIndex.DateOnly)
            {
                // Truncates to midnight even when the fallback parse read a time.
                aResult = aResult.Date;
            }

            return lSuccess;
        }
    }
}
