// Stand-in for the native library CYNOVIA.SIP.unmanaged.dll: the SIP message of its SIP stack
// (RFC 3261 section 7: request or response, headers in their order, body; compact header names are
// expanded on parsing).

using System;
using System.Collections.Generic;
using System.Text;

namespace CYNOVIA.SIP.unmanaged
{
    /// <summary>
    /// One SIP request or response. Header values are kept as received; a header given several
    /// times, or with several comma separated values, is read as a list by GetHeaderValues.
    /// </summary>
    internal class SipMessage
    {
        public string Method;
        public string RequestUri;
        public int StatusCode;
        public string ReasonPhrase;
        public readonly List<KeyValuePair<string, string>> Headers = new List<KeyValuePair<string, string>>();
        public string Body = "";

        private static readonly Dictionary<string, string> compactNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "i", "Call-ID" }, { "f", "From" }, { "t", "To" }, { "v", "Via" }, { "m", "Contact" },
            { "l", "Content-Length" }, { "c", "Content-Type" }, { "k", "Supported" }, { "s", "Subject" },
            { "e", "Content-Encoding" }, { "o", "Event" }, { "r", "Refer-To" }, { "b", "Referred-By" },
            { "x", "Session-Expires" }, { "u", "Allow-Events" }
        };

        public bool IsRequest
        {
            get { return Method != null; }
        }

        public static SipMessage CreateRequest(string method, string requestUri)
        {
            return new SipMessage { Method = method, RequestUri = requestUri };
        }

        /// <summary>
        /// A response to the request: its Via, From, To, Call-ID and CSeq; toTag is added to To when
        /// To has no tag yet.
        /// </summary>
        public static SipMessage CreateResponse(SipMessage request, int statusCode, string reasonPhrase, string toTag)
        {
            SipMessage response = new SipMessage { StatusCode = statusCode, ReasonPhrase = reasonPhrase ?? GetReasonPhrase(statusCode) };
            foreach (KeyValuePair<string, string> h in request.Headers)
            {
                if (h.Key == "Via" || h.Key == "From" || h.Key == "Call-ID" || h.Key == "CSeq" || (h.Key == "Record-Route" && statusCode > 100 && statusCode < 300))
                {
                    response.AddHeader(h.Key, h.Value);
                }
                else if (h.Key == "To")
                {
                    string to = h.Value;
                    if (toTag != null && statusCode > 100 && GetParameter(to, "tag") == null)
                    {
                        to += ";tag=" + toTag;
                    }
                    response.AddHeader("To", to);
                }
            }
            return response;
        }

        /// <summary>
        /// Parses a datagram; throws FormatException when it is not a SIP message.
        /// </summary>
        public static SipMessage Parse(byte[] data, int length)
        {
            int headerEnd = -1;
            int bodyStart = length;
            for (int i = 0; i + 1 < length; i++)
            {
                if (data[i] == '\n' && data[i + 1] == '\n')
                {
                    headerEnd = i;
                    bodyStart = i + 2;
                    break;
                }
                if (i + 3 < length && data[i] == '\r' && data[i + 1] == '\n' && data[i + 2] == '\r' && data[i + 3] == '\n')
                {
                    headerEnd = i;
                    bodyStart = i + 4;
                    break;
                }
            }
            if (headerEnd == -1)
            {
                headerEnd = length;
            }
            SipMessage m = ParseHeaderPart(Encoding.UTF8.GetString(data, 0, headerEnd));
            int bodyLength = length - bodyStart;
            string contentLength = m.GetHeader("Content-Length");
            int declared;
            if (contentLength != null && int.TryParse(contentLength.Trim(), out declared) && declared < bodyLength)
            {
                bodyLength = declared;
            }
            m.Body = bodyLength > 0 ? Encoding.UTF8.GetString(data, bodyStart, bodyLength) : "";
            return m;
        }

        /// <summary>
        /// Parses a message written as text (as the scripts give it): every line is trimmed, the first
        /// empty line ends the headers, and line ends become CRLF.
        /// </summary>
        public static SipMessage ParseText(string text)
        {
            string[] lines = text.Trim().Replace("\r\n", "\n").Split('\n');
            StringBuilder head = new StringBuilder();
            StringBuilder body = new StringBuilder();
            bool inBody = false;
            foreach (string rawLine in lines)
            {
                string line = rawLine.Trim();
                if (!inBody && line.Length == 0)
                {
                    inBody = true;
                    continue;
                }
                (inBody ? body : head).Append(line).Append("\r\n");
            }
            SipMessage m = ParseHeaderPart(head.ToString());
            m.Body = body.ToString();
            return m;
        }

        private static SipMessage ParseHeaderPart(string text)
        {
            List<string> lines = new List<string>();
            foreach (string rawLine in text.Replace("\r\n", "\n").Split('\n'))
            {
                string line = rawLine.TrimEnd('\r');
                if (lines.Count > 0 && line.Length > 0 && (line[0] == ' ' || line[0] == '\t'))
                {
                    // A folded header line continues the previous one.
                    lines[lines.Count - 1] += " " + line.Trim();
                }
                else if (line.Length > 0 || lines.Count == 0)
                {
                    lines.Add(line);
                }
            }
            if (lines.Count == 0 || lines[0].Length == 0)
            {
                throw new FormatException("empty SIP message");
            }

            SipMessage m = new SipMessage();
            string[] first = lines[0].Split(new char[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            if (first[0].StartsWith("SIP/", StringComparison.OrdinalIgnoreCase))
            {
                if (first.Length < 2 || !int.TryParse(first[1], out m.StatusCode))
                {
                    throw new FormatException(string.Format("invalid status line '{0}'", lines[0]));
                }
                m.ReasonPhrase = first.Length > 2 ? first[2] : "";
            }
            else
            {
                if (first.Length < 2)
                {
                    throw new FormatException(string.Format("invalid request line '{0}'", lines[0]));
                }
                m.Method = first[0].ToUpperInvariant();
                m.RequestUri = first[1];
            }

            for (int i = 1; i < lines.Count; i++)
            {
                int colon = lines[i].IndexOf(':');
                if (colon <= 0)
                {
                    throw new FormatException(string.Format("invalid header line '{0}'", lines[i]));
                }
                m.AddHeader(lines[i].Substring(0, colon).Trim(), lines[i].Substring(colon + 1).Trim());
            }
            return m;
        }

        /// <summary>
        /// Adds a header; a compact or differently cased name of a known header is written in its
        /// full form.
        /// </summary>
        public void AddHeader(string name, string value)
        {
            string fullName;
            if (compactNames.TryGetValue(name, out fullName))
            {
                name = fullName;
            }
            else
            {
                foreach (string known in compactNames.Values)
                {
                    if (string.Equals(known, name, StringComparison.OrdinalIgnoreCase))
                    {
                        name = known;
                    }
                }
                if (string.Equals(name, "CSeq", StringComparison.OrdinalIgnoreCase))
                {
                    name = "CSeq";
                }
            }
            Headers.Add(new KeyValuePair<string, string>(name, value));
        }

            /// <summary>
        /// Replaces the first header of the name in its place (the others of the name are removed),
        /// or adds it.
        /// </summary>
        public void SetHeader(string name, string value)
        {
            int index = Headers.FindIndex(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase));
            RemoveHeader(name);
            if (index >= 0)
            {
                Headers.Insert(Math.Min(index, Headers.Count), new KeyValuePair<string, string>(name, value));
            }
            else
            {
                AddHeader(name, value);
            }
        }

        public SipMessage Clone()
        {
            SipMessage m = new SipMessage { Method = Method, RequestUri = RequestUri, StatusCode = StatusCode, ReasonPhrase = ReasonPhrase, Body = Body };
            m.Headers.AddRange(Headers);
            return m;
        }

        public void RemoveHeader(string name)
        {
            Headers.RemoveAll(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The first value of the header, or null.
        /// </summary>
        public string GetHeader(string name)
        {
            foreach (KeyValuePair<string, string> h in Headers)
            {
                if (string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase))
                {
                    return h.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// Every value of the header in order, comma separated values split.
        /// </summary>
        public List<string> GetHeaderValues(string name)
        {
            List<string> values = new List<string>();
            foreach (KeyValuePair<string, string> h in Headers)
            {
                if (string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase))
                {
                    values.AddRange(SplitList(h.Value));
                }
            }
            return values;
        }

        /// <summary>
        /// Splits a header value at the commas that are outside quotes and angle brackets.
        /// </summary>
        public static List<string> SplitList(string value)
        {
            List<string> items = new List<string>();
            bool quoted = false;
            bool bracketed = false;
            int start = 0;
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c == '"')
                {
                    quoted = !quoted;
                }
                else if (!quoted && c == '<')
                {
                    bracketed = true;
                }
                else if (!quoted && c == '>')
                {
                    bracketed = false;
                }
                else if (!quoted && !bracketed && c == ',')
                {
                    items.Add(value.Substring(start, i - start).Trim());
                    start = i + 1;
                }
            }
            items.Add(value.Substring(start).Trim());
            items.RemoveAll(s => s.Length == 0);
            return items;
        }

        public string CallId
        {
            get { return GetHeader("Call-ID"); }
        }

        public int CSeqNumber
        {
            get
            {
                string cseq = GetHeader("CSeq");
                int n = 0;
                if (cseq != null)
                {
                    int.TryParse(cseq.Trim().Split(' ')[0], out n);
                }
                return n;
            }
        }

        public string CSeqMethod
        {
            get
            {
                string cseq = GetHeader("CSeq");
                string[] parts = cseq == null ? new string[0] : cseq.Trim().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                return parts.Length > 1 ? parts[1].ToUpperInvariant() : null;
            }
        }

        public string FromTag
        {
            get { return GetParameter(GetHeader("From"), "tag"); }
        }

        public string ToTag
        {
            get { return GetParameter(GetHeader("To"), "tag"); }
        }

        /// <summary>
        /// The branch of the top Via, or null.
        /// </summary>
        public string ViaBranch
        {
            get
            {
                List<string> vias = GetHeaderValues("Via");
                return vias.Count == 0 ? null : GetParameter(vias[0], "branch");
            }
        }

        /// <summary>
        /// The method of a request, the CSeq method of a response.
        /// </summary>
        public string MethodOrCSeqMethod
        {
            get { return IsRequest ? Method : CSeqMethod; }
        }

        public bool HasSdp
        {
            get
            {
                string type = GetHeader("Content-Type");
                return Body.Trim().Length > 0 && (type == null || type.IndexOf("application/sdp", StringComparison.OrdinalIgnoreCase) >= 0);
            }
        }

        public string FirstLine
        {
            get
            {
                return IsRequest ? string.Format("{0} {1} SIP/2.0", Method, RequestUri) : string.Format("SIP/2.0 {0} {1}", StatusCode, ReasonPhrase);
            }
        }

        /// <summary>
        /// The text of the message; Content-Length is written from the body.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(FirstLine).Append("\r\n");
            foreach (KeyValuePair<string, string> h in Headers)
            {
                if (!string.Equals(h.Key, "Content-Length", StringComparison.OrdinalIgnoreCase))
                {
                    sb.Append(h.Key).Append(": ").Append(h.Value).Append("\r\n");
                }
            }
            sb.Append("Content-Length: ").Append(Encoding.UTF8.GetByteCount(Body)).Append("\r\n\r\n");
            sb.Append(Body);
            return sb.ToString();
        }

        /// <summary>
        /// The value of a ;name=value parameter of a header value (after the URI of a name-addr),
        /// without quotes; "" for a parameter without value; null when absent.
        /// </summary>
        public static string GetParameter(string headerValue, string name)
        {
            if (headerValue == null)
            {
                return null;
            }
            int gt = headerValue.LastIndexOf('>');
            string parameters = gt >= 0 ? headerValue.Substring(gt + 1) : headerValue;
            foreach (string part in parameters.Split(';'))
            {
                string p = part.Trim();
                int eq = p.IndexOf('=');
                string pname = eq >= 0 ? p.Substring(0, eq).Trim() : p;
                if (string.Equals(pname, name, StringComparison.OrdinalIgnoreCase))
                {
                    return eq >= 0 ? p.Substring(eq + 1).Trim().Trim('"') : "";
                }
            }
            return null;
        }

        /// <summary>
        /// The URI of a name-addr ("Name" &lt;sip:a@b&gt;;tag=x gives sip:a@b) or of an addr-spec
        /// without its header parameters.
        /// </summary>
        public static string GetUri(string headerValue)
        {
            if (headerValue == null)
            {
                return null;
            }
            int lt = headerValue.IndexOf('<');
            if (lt >= 0)
            {
                int gt = headerValue.IndexOf('>', lt);
                return gt > lt ? headerValue.Substring(lt + 1, gt - lt - 1).Trim() : headerValue.Substring(lt + 1).Trim();
            }
            int semicolon = headerValue.IndexOf(';');
            return (semicolon >= 0 ? headerValue.Substring(0, semicolon) : headerValue).Trim();
        }

        /// <summary>
        /// The user part of a SIP URI, or null.
        /// </summary>
        public static string GetUser(string uri)
        {
            if (uri == null)
            {
                return null;
            }
            int colon = uri.IndexOf(':');
            int at = uri.IndexOf('@');
            return at > colon ? uri.Substring(colon + 1, at - colon - 1).Split(';')[0].Split(':')[0] : null;
        }

        /// <summary>
        /// Host and port of a SIP URI (sip:user@host:port;params); port 5060 when the URI gives none.
        /// </summary>
        public static void GetHostPort(string uri, out string host, out int port)
        {
            string s = uri.Trim();
            if (s.StartsWith("sip:", StringComparison.OrdinalIgnoreCase) || s.StartsWith("sips:", StringComparison.OrdinalIgnoreCase))
            {
                s = s.Substring(s.IndexOf(':') + 1);
            }
            int at = s.IndexOf('@');
            if (at >= 0)
            {
                s = s.Substring(at + 1);
            }
            int end = s.IndexOfAny(new char[] { ';', '?', '>' });
            if (end >= 0)
            {
                s = s.Substring(0, end);
            }
            port = 5060;
            int portColon = s.LastIndexOf(':');
            if (portColon >= 0)
            {
                int.TryParse(s.Substring(portColon + 1), out port);
                s = s.Substring(0, portColon);
            }
            host = s.Trim('[', ']');
        }

        public static string GetReasonPhrase(int statusCode)
        {
            switch (statusCode)
            {
                case 100: return "Trying";
                case 180: return "Ringing";
                case 181: return "Call Is Being Forwarded";
                case 182: return "Queued";
                case 183: return "Session Progress";
                case 200: return "OK";
                case 202: return "Accepted";
                case 301: return "Moved Permanently";
                case 302: return "Moved Temporarily";
                case 400: return "Bad Request";
                case 401: return "Unauthorized";
                case 403: return "Forbidden";
                case 404: return "Not Found";
                case 405: return "Method Not Allowed";
                case 407: return "Proxy Authentication Required";
                case 408: return "Request Timeout";
                case 410: return "Gone";
                case 415: return "Unsupported Media Type";
                case 480: return "Temporarily Unavailable";
                case 481: return "Call/Transaction Does Not Exist";
                case 486: return "Busy Here";
                case 487: return "Request Terminated";
                case 488: return "Not Acceptable Here";
                case 491: return "Request Pending";
                case 500: return "Server Internal Error";
                case 501: return "Not Implemented";
                case 502: return "Bad Gateway";
                case 503: return "Service Unavailable";
                case 504: return "Server Time-out";
                case 600: return "Busy Everywhere";
                case 603: return "Decline";
                case 604: return "Does Not Exist Anywhere";
                case 606: return "Not Acceptable";
                default: return statusCode < 200 ? "Session Progress" : statusCode < 300 ? "OK" : "Error";
            }
        }
    }
}
