/*
 * Turns a CallXML time string into a TimeSpan by testing the trimmed, lower-cased text for a
 * colon, then for the suffixes ms, s, m and h, then for a bare number; text matching no form
 * throws CallXmlException.
 */
using System;
using System.Globalization;

namespace CYNOVIA
{
    /// <summary>
    /// Time values of CallXML attributes (maxtime, maxsilence, wait value): a number with a unit
    /// "500ms", "10s", "2m", "1h"; a number without a unit is seconds; "hh:mm:ss" is also read.
    /// </summary>
    public static class TimeSpanConvertor
    {
        public static TimeSpan TimeSpanFromStr(string str)
        {
            if (str == null)
                throw new CallXmlException("time value is not specified");

            string s = str.Trim().ToLowerInvariant();
            double value;

            // Text with a colon is only tried as a TimeSpan, so a failed parse such as "1:30s"
            // throws without any unit being tried.
            if (s.Contains(":"))
            {
                TimeSpan ts;
                if (TimeSpan.TryParse(s, CultureInfo.InvariantCulture, out ts))
                    return ts;
            }
            else if (s.EndsWith("ms"))
            {
                // This branch is tested before the "s" branch because "500ms" also ends in "s",
                // and cutting one letter would leave "500m", which would fail to parse.
                if (TryParseNumber(s.Substring(0, s.Length - 2), out value))
                    return TimeSpan.FromMilliseconds(value);
            }
            else if (s.EndsWith("s"))
            {
                if (TryParseNumber(s.Substring(0, s.Length - 1), out value))
                    return TimeSpan.FromSeconds(value);
            }
            else if (s.EndsWith("m"))
            {
                if (TryParseNumber(s.Substring(0, s.Length - 1), out value))
                    return TimeSpan.FromMinutes(value);
            }
            else if (s.EndsWith("h"))
            {
                if (TryParseNumber(s.Substring(0, s.Length - 1), out value))
                    return TimeSpan.FromHours(value);
            }
            else if (TryParseNumber(s, out value))
            {
                return TimeSpan.FromSeconds(value);
            }

            throw new CallXmlException(string.Format("invalid time value '{0}'", str));
        }

        static bool TryParseNumber(string s, out double value)
        {
            // A negative number counts as unparsable, so "-5s" throws; Float allows fractions, so
            // "1.5m" gives 90 seconds.
            return double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value) && value >= 0;
        }
    }
}
