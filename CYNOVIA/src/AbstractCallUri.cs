/*
 * Holds a call address as scheme, user, host, optional port and a name-to-value parameter map, and
 * converts it to and from text. ParseUri strips angle brackets, then the scheme, URI headers, the
 * user part and finally the semicolon parameters; ToString writes the parts back, escaping the
 * parameter values that ParseUri unescapes. Route, transport and credentials are entries of the
 * parameter map, read through GetParameter and written either by SetParameter or by the credential
 * constructor. Both writers work on a fresh copy of the map. Equality compares scheme, user,
 * effective port, host without regard to case, and every parameter.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace CYNOVIA
{
    /// <summary>
    /// Address of a call in SIP URI form: scheme:user@host:port;name=value. The route, the
    /// transport and the credentials ride as URI parameters. It is a value: the setters and the
    /// derived URIs never change the parameters of another copy.
    /// </summary>
    public struct AbstractCallUri
    {
        const string routeParameter = "route";
        const string transportParameter = "transport";
        const string authUserParameter = "authuser";
        const string authPasswordParameter = "authpassword";
        /// <summary>
        /// Used by Port, so Equals sees "sip:100@h" and "sip:100@h:5060" as the same address.
        /// </summary>
        const int defaultSipPort = 5060;

        public AbstractCallUriScheme scheme;
        string user;
        string host;
        int port; // 0 when the URI gives no port
        /// <summary>
        /// Null in a default(AbstractCallUri), because no constructor runs for it; this is why
        /// every reader checks for null.
        /// </summary>
        Dictionary<string, string> parameters;

        public AbstractCallUri(AbstractCallUriScheme scheme, string user)
            : this(scheme, user, null, 0, new Dictionary<string, string>())
        {
        }

        public AbstractCallUri(AbstractCallUriScheme scheme, string user, string host, int port, Dictionary<string, string> parameters)
        {
            this.scheme = scheme;
            this.user = user;
            this.host = host;
            this.port = port;
            // The given dictionary is stored as it is, not copied, so the caller should not reuse
            // it for another URI.
            this.parameters = parameters ?? new Dictionary<string, string>();
        }

        /// <summary>
        /// The same server or gateway with another user, for example the called number.
        /// </summary>
        public AbstractCallUri(AbstractCallUri baseUri, string user)
            : this(baseUri.scheme, user, baseUri.host, baseUri.port, baseUri.CopyParameters())
        {
        }

        /// <summary>
        /// The same URI with the credentials to authenticate with; null leaves a credential out.
        /// </summary>
        public AbstractCallUri(AbstractCallUri uri, string authUser, string authPassword)
            : this(uri.scheme, uri.user, uri.host, uri.port, uri.CopyParameters())
        {
            // The old credentials are removed first, so passing null drops a credential instead of
            // keeping the old one; this works on the copy, so the source URI keeps its own.
            parameters.Remove(authUserParameter);
            parameters.Remove(authPasswordParameter);
            if (authUser != null)
            {
                parameters[authUserParameter] = authUser;
            }
            if (authPassword != null)
            {
                parameters[authPasswordParameter] = authPassword;
            }
        }

        #region properties

        public string User
        {
            get { return user; }
            set { user = value; }
        }

        public string Host
        {
            get { return host; }
        }

        /// <summary>
        /// The port of the URI, 5060 when it gives none.
        /// </summary>
        public int Port
        {
            // A parsed "sip:100@host" keeps port 0, so ToString still omits the port while this
            // returns 5060.
            get { return port != 0 ? port : defaultSipPort; }
        }

        public Dictionary<string, string> Parameters
        {
            get
            {
                // The returned map is the one this value holds, not a copy, so changes made
                // through it reach every copy that shares it, unlike Route or Transport.
                if (parameters == null)
                {
                    parameters = new Dictionary<string, string>();
                }
                return parameters;
            }
        }

        public string Route
        {
            get { return GetParameter(routeParameter); }
            set { SetParameter(routeParameter, value); }
        }

        public string Transport
        {
            get { return GetParameter(transportParameter); }
            set { SetParameter(transportParameter, value); }
        }

        public string AuthUser
        {
            get { return GetParameter(authUserParameter); }
        }

        public string AuthPassword
        {
            get { return GetParameter(authPasswordParameter); }
        }

        /// <summary>
        /// The number the call is addressed to: the user part.
        /// </summary>
        public string CalledNumber
        {
            get { return user; }
        }

        /// <summary>
        /// The URI as the value of a From or To header, without parameters, for example
        /// "&lt;sip:100@host:5062&gt;".
        /// </summary>
        public string FromToHeaderValue
        {
            // ToString(false) leaves out route, transport and credentials, so none of them appear
            // in a header.
            get { return string.Format("<{0}>", ToString(false)); }
        }

        #endregion

        #region methods

        /// <summary>
        /// Returns a copy without the credentials; this URI keeps them.
        /// </summary>
        public AbstractCallUri RemoveAuthParams()
        {
            // Passing null for both arguments removes both credential parameters.
            return new AbstractCallUri(this, null, null);
        }

        /// <summary>
        /// Parses "scheme:user@host:port;name=value;flag". A header value with a display name and
        /// angle brackets is taken by the part inside the brackets. Without a known scheme the URI
        /// is a SIP one. Without '@' the text is the host of a SIP URI and the user (number) of the
        /// other schemes.
        /// </summary>
        public static AbstractCallUri ParseUri(string uri)
        {
            if (uri == null)
            {
                throw new ArgumentNullException("uri");
            }
            string s = uri.Trim();
            // Only the text inside the first pair of brackets is kept, so for "Bob
            // <sip:100@h>;tag=1" the tag after '>' is dropped and "sip:100@h" is parsed.
            int lt = s.IndexOf('<');
            if (lt != -1)
            {
                int gt = s.IndexOf('>', lt + 1);
                if (gt == -1)
                {
                    throw new FormatException(string.Format("invalid URI '{0}'", uri));
                }
                s = s.Substring(lt + 1, gt - lt - 1).Trim();
            }

            AbstractCallUriScheme scheme = AbstractCallUriScheme.sip;
            int colon = s.IndexOf(':');
            if (colon > 0)
            {
                string schemeName = s.Substring(0, colon).ToLowerInvariant();
                // The secure scheme is read as sip, so it is not preserved by ToString.
                if (schemeName == "sips")
                {
                    schemeName = "sip";
                }
                // Scheme names are matched against the lowercased text, so only enum members with
                // lowercase names can match.
                foreach (AbstractCallUriScheme value in Enum.GetValues(typeof(AbstractCallUriScheme)))
                {
                    if (value.ToString() == schemeName)
                    {
                        scheme = value;
                        s = s.Substring(colon + 1);
                        break;
                    }
                }
            }

            // URI headers ("?name=value") are not kept.
            int question = s.IndexOf('?');
            if (question != -1)
            {
                s = s.Substring(0, question);
            }

            string user = null;
            // The last '@' is used, so the user part keeps any earlier '@'; this split happens
            // before parameters are parsed, so only the host side is split on ';'.
            int at = s.LastIndexOf('@');
            if (at != -1)
            {
                user = s.Substring(0, at);
                s = s.Substring(at + 1);
            }

            var parameters = new Dictionary<string, string>();
            string[] parts = s.Split(';');
            // Index 0 is host and port; a name without '=' is stored with a null value, names are
            // lowercased, and a repeated name keeps its last value.
            for (int i = 1; i < parts.Length; i++)
            {
                if (parts[i].Length == 0)
                {
                    continue;
                }
                int eq = parts[i].IndexOf('=');
                if (eq == -1)
                {
                    parameters[parts[i].Trim().ToLowerInvariant()] = null;
                }
                else
                {
                    parameters[parts[i].Substring(0, eq).Trim().ToLowerInvariant()] = Uri.UnescapeDataString(parts[i].Substring(eq + 1).Trim());
                }
            }

            string hostPort = parts[0].Trim();
            string host = hostPort;
            int port = 0;
            // For a bracketed IPv6 host the port colon is searched after ']', so "[::1]:5070"
            // gives host "[::1]" and port 5070; without ']' Math.Max turns -1 into 0 and the
            // search starts at the beginning.
            int portColon = hostPort.StartsWith("[") ? hostPort.IndexOf(':', Math.Max(hostPort.IndexOf(']'), 0)) : hostPort.IndexOf(':');
            if (portColon != -1)
            {
                host = hostPort.Substring(0, portColon);
                // A port that is not a number makes int.Parse throw a FormatException.
                port = int.Parse(hostPort.Substring(portColon + 1));
            }

            // For a non-SIP scheme without '@' the text is the number, so the host becomes the
            // user and the host is set to null.
            if (user == null && scheme != AbstractCallUriScheme.sip)
            {
                user = host;
                host = null;
            }
            // "sip:100@" yields an empty host, which is made null so that ToString writes no '@'.
            if (host == string.Empty)
            {
                host = null;
            }
            return new AbstractCallUri(scheme, user, host, port, parameters);
        }

        public override string ToString()
        {
            return ToString(true);
        }

        string ToString(bool withParameters)
        {
            var sb = new StringBuilder();
            sb.Append(scheme.ToString());
            sb.Append(':');
            // The '@' is written only when both user and host exist, the same rule ParseUri uses
            // to split them.
            if (user != null)
            {
                sb.Append(user);
                if (host != null)
                {
                    sb.Append('@');
                }
            }
            if (host != null)
            {
                sb.Append(host);
                if (port != 0)
                {
                    sb.Append(':');
                    sb.Append(port);
                }
            }
            if (withParameters && parameters != null)
            {
                foreach (KeyValuePair<string, string> pair in parameters)
                {
                    sb.Append(';');
                    sb.Append(pair.Key);
                    if (pair.Value != null)
                    {
                        sb.Append('=');
                        // Values are escaped to match the unescaping in ParseUri; parameters with
                        // a null value are written as a bare name.
                        sb.Append(Uri.EscapeDataString(pair.Value));
                    }
                }
            }
            return sb.ToString();
        }

        public override bool Equals(object obj)
        {
            if (!(obj is AbstractCallUri))
            {
                return false;
            }
            var other = (AbstractCallUri)obj;
            // The user is compared with case, the host without case, and the ports through Port,
            // so an omitted port equals 5060.
            if (scheme != other.scheme || user != other.user || Port != other.Port
                || string.Compare(host, other.host, StringComparison.OrdinalIgnoreCase) != 0)
            {
                return false;
            }
            // A null map counts as empty, so a default value and one with an empty dictionary
            // compare equal when their addresses match.
            int count = parameters == null ? 0 : parameters.Count;
            int otherCount = other.parameters == null ? 0 : other.parameters.Count;
            if (count != otherCount)
            {
                return false;
            }
            if (count != 0)
            {
                foreach (KeyValuePair<string, string> pair in parameters)
                {
                    string value;
                    if (!other.parameters.TryGetValue(pair.Key, out value) || value != pair.Value)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        public override int GetHashCode()
        {
            // Parameters are left out, so URIs that differ only in parameters share a hash code
            // while still comparing unequal.
            return scheme.GetHashCode() ^ (user == null ? 0 : user.GetHashCode())
                ^ (host == null ? 0 : host.ToLowerInvariant().GetHashCode()) ^ Port;
        }

        string GetParameter(string name)
        {
            string value;
            if (parameters != null && parameters.TryGetValue(name, out value))
            {
                return value;
            }
            return null;
        }

        /// <summary>
        /// Sets the parameter in a new dictionary, so copies of this URI keep theirs; null removes
        /// it.
        /// </summary>
        void SetParameter(string name, string value)
        {
            parameters = CopyParameters();
            if (value == null)
            {
                parameters.Remove(name);
            }
            else
            {
                parameters[name] = value;
            }
        }

        Dictionary<string, string> CopyParameters()
        {
            // The copy holds the same string entries, which cannot change, so later edits to
            // either dictionary do not affect the other.
            return parameters == null ? new Dictionary<string, string>() : new Dictionary<string, string>(parameters);
        }

        #endregion
    }
}
