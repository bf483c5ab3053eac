using System;
using System.Globalization;

namespace CYNOVIA
{
    /// <summary>
    /// Dates and times as written in CDR files and read from CallXML: date "yyyy-MM-dd" (in CallXML
    /// also "MM-dd" for every year), time and duration "HH:mm:ss".
    /// </summary>
    public static class TimeConversionProcedures
    {
        const string dateFormat = "yyyy-MM-dd";

        public static string DateToString(DateTime date)
        {
            return date.ToString(dateFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Hours are not limited to a day: a duration of 25 hours is "25:00:00".
        /// </summary>
        public static string TimespanToString(TimeSpan ts)
        {
            return string.Format("{0:D2}:{1:D2}:{2:D2}", (int)ts.TotalHours, ts.Minutes, ts.Seconds);
        }

        public static bool TryParseString(string str, out DateTime date)
        {
            return DateTime.TryParseExact(str, dateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
        }

        /// <summary>
        /// "yyyy-MM-dd" or "MM-dd" (year null).
        /// </summary>
        public static bool TryParseString(string str, out int? year, out int month, out int day)
        {
            year = null;
            month = 0;
            day = 0;
            if (str == null)
                return false;

            string[] parts = str.Trim().Split('-');
            int y;
            if (parts.Length == 3 && int.TryParse(parts[0], out y) && int.TryParse(parts[1], out month) && int.TryParse(parts[2], out day))
                year = y;
            else if (!(parts.Length == 2 && int.TryParse(parts[0], out month) && int.TryParse(parts[1], out day)))
                return false;

            return month >= 1 && month <= 12 && day >= 1 && day <= 31;
        }
    }
}
