using System;

namespace CYNOVIA
{
    /// <summary>
    /// Codec names of settings and CallXML attributes: a PayloadType name (PCMA, PCMU, G729, G723, any
    /// case) or its payload number.
    /// </summary>
    public static class PayloadTypeConverter
    {
        /// <summary>
        /// null or empty: Unknown (no codec chosen).
        /// </summary>
        public static PayloadType StringToPayloadType(string str)
        {
            if (string.IsNullOrEmpty(str))
                return PayloadType.Unknown;

            PayloadType pt;
            if (Enum.TryParse(str.Trim(), true, out pt) && Enum.IsDefined(typeof(PayloadType), pt))
                return pt;

            throw new ArgumentException(string.Format("unknown codec '{0}'", str));
        }
    }
}
