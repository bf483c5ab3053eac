// Stand-in for the native library CYNOVIA.SIP.unmanaged.dll: the digest authentication of its SIP
// stack (RFC 2617 with MD5, qop "auth" or none), as client and as registrar.

using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace CYNOVIA.SIP.unmanaged
{
    internal static class Digest
    {
        private static readonly string secret = Guid.NewGuid().ToString("N");
        private static readonly TimeSpan nonceLifeTime = new TimeSpan(0, 5, 0);

        public static string MD5Hex(string s)
        {
            using (MD5 md5 = MD5.Create())
            {
                StringBuilder sb = new StringBuilder();
                foreach (byte b in md5.ComputeHash(Encoding.UTF8.GetBytes(s)))
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// The parameters of a "Digest a=b, c="d"" header value, names in lower case.
        /// </summary>
        public static Dictionary<string, string> ParseParameters(string headerValue)
        {
            Dictionary<string, string> p = new Dictionary<string, string>();
            string s = headerValue.Trim();
            if (s.StartsWith("Digest", StringComparison.OrdinalIgnoreCase))
            {
                s = s.Substring(6);
            }
            int i = 0;
            while (i < s.Length)
            {
                int eq = s.IndexOf('=', i);
                if (eq < 0)
                {
                    break;
                }
                string name = s.Substring(i, eq - i).Trim(' ', ',').ToLowerInvariant();
                string value;
                i = eq + 1;
                while (i < s.Length && s[i] == ' ')
                {
                    i++;
                }
                if (i < s.Length && s[i] == '"')
                {
                    int end = s.IndexOf('"', i + 1);
                    if (end < 0)
                    {
                        end = s.Length;
                    }
                    value = s.Substring(i + 1, end - i - 1);
                    i = end + 1;
                }
                else
                {
                    int end = s.IndexOf(',', i);
                    if (end < 0)
                    {
                        end = s.Length;
                    }
                    value = s.Substring(i, end - i).Trim();
                    i = end;
                }
                p[name] = value;
                while (i < s.Length && (s[i] == ',' || s[i] == ' '))
                {
                    i++;
                }
            }
            return p;
        }

        /// <summary>
        /// The Authorization (or Proxy-Authorization) value answering the challenge of a 401/407.
        /// </summary>
        public static string CreateAuthorization(string challenge, string method, string uri, string user, string password)
        {
            Dictionary<string, string> c = ParseParameters(challenge);
            string realm = Get(c, "realm") ?? "";
            string nonce = Get(c, "nonce") ?? "";
            string qop = Get(c, "qop");
            string opaque = Get(c, "opaque");
            string ha1 = MD5Hex(user + ":" + realm + ":" + password);
            string ha2 = MD5Hex(method + ":" + uri);
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("Digest username=\"{0}\", realm=\"{1}\", nonce=\"{2}\", uri=\"{3}\", algorithm=MD5", user, realm, nonce, uri);
            if (qop != null && Array.Exists(qop.Split(','), q => q.Trim() == "auth"))
            {
                string cnonce = Guid.NewGuid().ToString("N").Substring(0, 16);
                string nc = "00000001";
                sb.AppendFormat(", response=\"{0}\", qop=auth, nc={1}, cnonce=\"{2}\"",
                    MD5Hex(ha1 + ":" + nonce + ":" + nc + ":" + cnonce + ":auth:" + ha2), nc, cnonce);
            }
            else
            {
                sb.AppendFormat(", response=\"{0}\"", MD5Hex(ha1 + ":" + nonce + ":" + ha2));
            }
            if (opaque != null)
            {
                sb.AppendFormat(", opaque=\"{0}\"", opaque);
            }
            return sb.ToString();
        }

        /// <summary>
        /// The WWW-Authenticate value of a 401 of the registrar. The nonce carries its time and a
        /// hash of it, so the registrar keeps no state of the nonces it gave.
        /// </summary>
        public static string CreateChallenge(string realm)
        {
            string time = DateTime.UtcNow.Ticks.ToString("x");
            return string.Format("Digest realm=\"{0}\", nonce=\"{1}{2}\", algorithm=MD5, qop=\"auth\"", realm, time, MD5Hex(time + ":" + secret).Substring(0, 16));
        }

        /// <summary>
        /// Checks an Authorization of a request against the password: the nonce must be one given
        /// by CreateChallenge in the last five minutes, and the response must match.
        /// </summary>
        public static bool Verify(string authorization, string method, string password)
        {
            Dictionary<string, string> a = ParseParameters(authorization);
            string nonce = Get(a, "nonce") ?? "";
            if (nonce.Length <= 16)
            {
                return false;
            }
            string time = nonce.Substring(0, nonce.Length - 16);
            long ticks;
            if (MD5Hex(time + ":" + secret).Substring(0, 16) != nonce.Substring(nonce.Length - 16)
                || !long.TryParse(time, System.Globalization.NumberStyles.HexNumber, null, out ticks)
                || DateTime.UtcNow - new DateTime(ticks, DateTimeKind.Utc) > nonceLifeTime)
            {
                return false;
            }
            string ha1 = MD5Hex(Get(a, "username") + ":" + Get(a, "realm") + ":" + password);
            string ha2 = MD5Hex(method + ":" + Get(a, "uri"));
            string qop = Get(a, "qop");
            string expected = qop == null
                ? MD5Hex(ha1 + ":" + nonce + ":" + ha2)
                : MD5Hex(ha1 + ":" + nonce + ":" + Get(a, "nc") + ":" + Get(a, "cnonce") + ":" + qop + ":" + ha2);
            return expected == Get(a, "response");
        }

        public static string Get(Dictionary<string, string> p, string name)
        {
            string value;
            return p.TryGetValue(name, out value) ? value : null;
        }
    }
}
