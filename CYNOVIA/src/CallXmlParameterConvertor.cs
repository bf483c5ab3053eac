using System;
using System.Collections.Generic;
using System.Globalization;

namespace CYNOVIA
{
    /// <summary>
    /// Values of CallXML attributes.
    /// </summary>
    public static class CallXmlParameterConvertor
    {
        /// <summary>
        /// The headers attribute: "Name: value" pairs separated by '|' ("X-Account: 42|X-Tag: a;b").
        /// Returns null for null.
        /// </summary>
        public static Dictionary<string, string> ToHeaders(string str)
        {
            if (str == null)
                return null;

            var headers = new Dictionary<string, string>();
            foreach (string item in str.Split('|'))
            {
                if (item.Trim().Length == 0)
                    continue;
                int i = item.IndexOf(':');
                if (i <= 0)
                    throw new CallXmlException(string.Format("invalid header '{0}' (expected 'Name: value')", item));
                headers[item.Substring(0, i).Trim()] = item.Substring(i + 1).Trim();
            }
            return headers;
        }

        /// <summary>
        /// A number with '.' as the decimal point; null for null or empty.
        /// </summary>
        public static double? ToDouble(string str)
        {
            if (string.IsNullOrEmpty(str))
                return null;
            double value;
            if (!double.TryParse(str.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                throw new CallXmlException(string.Format("invalid number '{0}'", str));
            return value;
        }
    }
}
