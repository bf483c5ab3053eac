using System.Text;

namespace CYNOVIA
{
    /// <summary>
    /// Replaces references "&lt;prefix&gt;name&lt;suffix&gt;" in a string (e.g. "$session.name;").
    /// </summary>
    public static class SubstitutionProcedures
    {
        /// <summary>
        /// Returns the value for the name found between the prefix and the suffix.
        /// </summary>
        public delegate string SubstitutionDelegate(string name);

        /// <summary>
        /// Every reference is replaced by the value of substitute for its name; a prefix without a
        /// suffix after it is left as it is. Replaced values are not scanned again.
        /// </summary>
        public static string Substitute(string str, string prefix, string suffix, SubstitutionDelegate substitute)
        {
            if (str == null)
                return null;

            StringBuilder sb = null;
            int pos = 0;
            while (pos < str.Length)
            {
                int start = str.IndexOf(prefix, pos, System.StringComparison.Ordinal);
                if (start == -1)
                    break;
                int end = str.IndexOf(suffix, start + prefix.Length, System.StringComparison.Ordinal);
                if (end == -1)
                    break;

                if (sb == null)
                    sb = new StringBuilder();
                sb.Append(str, pos, start - pos);
                sb.Append(substitute(str.Substring(start + prefix.Length, end - start - prefix.Length)));
                pos = end + suffix.Length;
            }

            if (sb == null)
                return str;
            sb.Append(str, pos, str.Length - pos);
            return sb.ToString();
        }
    }
}
