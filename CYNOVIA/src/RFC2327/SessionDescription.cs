using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace CYNOVIA.RFC2327
{
    /// <summary>
    /// An SDP (RFC 4566, formerly RFC 2327): parsed from text and printed back to text. Each media stream
    /// is printed with its own "c=" line and direction attribute.
    /// </summary>
    public class SessionDescription : ISessionDescription
    {
        public readonly List<MediaStreamDescription> streams;

        /// <summary>
        /// The session name, the "s=" line.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// The "o=" line after "o=": username, session id, version, network type, address type, address.
        /// </summary>
        private string origin;
        private readonly List<string> sessionAttributeLines = new List<string>();

        public SessionDescription(string name)
            : this(name, new List<MediaStreamDescription>())
        {
        }

        /// <summary>
        /// The list is used as it is, not copied.
        /// </summary>
        public SessionDescription(string name, List<MediaStreamDescription> streams)
        {
            this.Name = name;
            this.streams = streams;
            long id = (long)(DateTime.UtcNow - new DateTime(1900, 1, 1)).TotalSeconds;
            this.origin = string.Format("- {0} {0} IN IP4 {1}", id, LocalIpAddress);
        }

        /// <summary>
        /// A deep copy: changing the streams of the copy leaves the source as it is.
        /// </summary>
        public SessionDescription(SessionDescription source)
        {
            this.Name = source.Name;
            this.origin = source.origin;
            this.sessionAttributeLines.AddRange(source.sessionAttributeLines);
            this.streams = new List<MediaStreamDescription>();
            foreach (MediaStreamDescription stream in source.streams)
                this.streams.Add(stream.CreateCopy());
        }

        public int StreamsCount
        {
            get { return streams.Count; }
        }

        /// <summary>
        /// The first stream of the media, or null.
        /// </summary>
        public MediaStreamDescription GetMediaStream(MediaType mediaType)
        {
            foreach (MediaStreamDescription stream in streams)
                if (stream.MediaType == mediaType)
                    return stream;
            return null;
        }

        private static string localIpAddress;

        /// <summary>
        /// The IPv4 address of the first network interface that is not loopback (127.0.0.1 if there is none).
        /// </summary>
        public static string LocalIpAddress
        {
            get
            {
                if (localIpAddress == null)
                    localIpAddress = FindLocalIpAddress();
                return localIpAddress;
            }
        }

        private static string FindLocalIpAddress()
        {
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback || ni.OperationalStatus == OperationalStatus.Down)
                    continue;
                foreach (UnicastIPAddressInformation address in ni.GetIPProperties().UnicastAddresses)
                    if (address.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address.Address))
                        return address.Address.ToString();
            }
            return IPAddress.Loopback.ToString();
        }

        /// <summary>
        /// One inactive audio stream that sends nowhere (see <see cref="MediaStreamDescription.BlackholeStream"/>).
        /// </summary>
        public static SessionDescription CreateBlackholeSDP(string name)
        {
            return CreateBlackholeSDP(name, PayloadType.Unknown, PayloadType.Unknown);
        }

        /// <summary>
        /// The stream offers only the forced codec if there is one, else the desired codec first, then PCMA and PCMU.
        /// </summary>
        public static SessionDescription CreateBlackholeSDP(string name, PayloadType forcedCodec, PayloadType desiredCodec)
        {
            SessionDescription sd = new SessionDescription(name);
            sd.streams.Add(MediaStreamDescription.CreateBlackholeStream(forcedCodec, desiredCodec));
            return sd;
        }

        public static SessionDescription Parse(ISessionDescription sd)
        {
            return Parse(sd.GetText());
        }

        public static SessionDescription Parse(string text)
        {
            if (text == null)
                throw new ArgumentNullException("text");
            SessionDescription sd = new SessionDescription((string)null);
            string sessionAddress = null;
            MediaDirection sessionDirection = MediaDirection.Both;
            MediaStreamDescription stream = null;
            foreach (string rawLine in text.Split('\n'))
            {
                string line = rawLine.Trim();
                if (line.Length < 2 || line[1] != '=')
                    continue;
                if (line.StartsWith("m="))
                {
                    stream = MediaStreamDescription.ParseMediaLine(line, sessionAddress, sessionDirection);
                    sd.streams.Add(stream);
                }
                else if (stream != null)
                {
                    stream.AddLine(line);
                }
                else if (line.StartsWith("o="))
                {
                    sd.origin = line.Substring(2);
                }
                else if (line.StartsWith("s="))
                {
                    sd.Name = line.Substring(2);
                }
                else if (line.StartsWith("c="))
                {
                    sessionAddress = ParseConnectionAddress(line);
                }
                else if (line.StartsWith("a="))
                {
                    // A session direction is the default of the streams; other attributes stay at session level.
                    MediaDirection? direction = MediaStreamDescription.ParseDirectionAttribute(line);
                    if (direction != null)
                        sessionDirection = direction.Value;
                    else
                        sd.sessionAttributeLines.Add(line);
                }
                // v=, t= and the other session lines are printed anew.
            }
            return sd;
        }

        /// <summary>
        /// The address of "c=IN IP4 &lt;address&gt;".
        /// </summary>
        internal static string ParseConnectionAddress(string line)
        {
            string[] fields = line.Substring(2).Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (fields.Length < 3)
                throw new FormatException(string.Format("invalid SDP connection line '{0}'", line));
            return fields[2];
        }

        public string GetText()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("v=0\r\n");
            sb.Append("o=").Append(origin).Append("\r\n");
            sb.Append("s=").Append(string.IsNullOrEmpty(Name) ? "-" : Name).Append("\r\n");
            sb.Append("t=0 0\r\n");
            foreach (string line in sessionAttributeLines)
                sb.Append(line).Append("\r\n");
            foreach (MediaStreamDescription stream in streams)
                stream.AppendText(sb);
            return sb.ToString();
        }

        public override string ToString()
        {
            return GetText();
        }
    }
}
