/*
 * Parses text whose date part follows the given pattern and is followed by a hyphen and a time.
 * The hour may have one or two digits, so "25/03/07-9:05:00" matches with "yy/MM/dd".
 */
using System;

namespace TortaTia
{
    public class DateTimeParser
    {
        public static DateTime Parse(string formatStr, string dateTimeStr)
        {
            string[] formatArray = new string[] { formatStr + "-HH:mm:ss", formatStr + "-H:mm:ss" };
            System.Globalization.CultureInfo dtinfo = new System.Globalization.CultureInfo("ja-JP", false);
            // Two-digit years then fall in 2000 to 2099, so "25" is read as 2025.
            dtinfo.Calendar.TwoDigitYearMax = 2099;
            return System.DateTime.ParseExact(dateTimeStr, formatArray, dtinfo.DateTimeFormat,
                System.Globalization.DateTimeStyles.AllowWhiteSpaces);

        }
    }
}
