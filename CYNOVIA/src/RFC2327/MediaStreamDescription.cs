using System;
using System.Collections.Generic;
using System.Text;

namespace CYNOVIA.RFC2327
{
    /// <summary>
    /// One media description of an SDP: the "m=" line, its "c=" line and its "a=" lines.
    /// The direction attribute (sendrecv, sendonly, recvonly, inactive) is kept apart from
    /// <see cref="AttributeLines"/>, in <see cref="MediaDirectionAttributeLine"/>.
    /// </summary>
    public class MediaStreamDescription
    {
        private const string blackholeAddress = "0.0.0.0";
        private const int blackholePort = 9;
        private const int telephoneEventPayloadType = 101;

        private MediaType mediaType;
        /// <summary>
        /// Transport and formats as parsed ("RTP/AVP", "udptl t38"); null when the stream is built here,
        /// then they follow from the media type.
        /// </summary>
        private string protocol;
        private List<string> otherFormats = new List<string>();

        public int port;
        public List<PayloadType> payloadTypes = new List<PayloadType>();

        public ConnectionData ConnectionData { get; private set; }

        /// <summary>
        /// Whole lines, "a=rtpmap:8 PCMA/8000", without the direction attribute.
        /// </summary>
        public List<string> AttributeLines { get; private set; }

        /// <summary>
        /// The direction as the attribute states it (sendrecv when there is none).
        /// </summary>
        public MediaDirection MediaDirectionAttributeLine { get; set; }

        public MediaType MediaType
        {
            get { return mediaType; }
            set
            {
                // Another media takes the transport and formats of its own kind.
                if (value != mediaType)
                {
                    protocol = null;
                    otherFormats.Clear();
                }
                mediaType = value;
            }
        }

        /// <summary>
        /// The direction media really flows: none for a blackhole address (0.0.0.0) or a rejected
        /// stream (port 0), else the direction attribute. Setting it sets the attribute.
        /// </summary>
        public MediaDirection MediaDirection
        {
            get
            {
                if (port == 0 || ConnectionData.Address == blackholeAddress)
                {
                    return MediaDirection.None;
                }
                return MediaDirectionAttributeLine;
            }
            set { MediaDirectionAttributeLine = value; }
        }

        public bool IsInactive
        {
            get { return MediaDirection == MediaDirection.None; }
        }

        private MediaStreamDescription()
        {
            AttributeLines = new List<string>();
            ConnectionData = new ConnectionData(null);
            MediaDirectionAttributeLine = MediaDirection.Both;
        }

        /// <param name="rfc2833">also declares telephone-event (RFC 2833) as payload type 101</param>
        public MediaStreamDescription(MediaType mediaType, IEnumerable<PayloadType> payloadTypes, string address, int port, bool rfc2833)
            : this()
        {
            this.mediaType = mediaType;
            this.payloadTypes.AddRange(payloadTypes);
            this.ConnectionData.Address = address;
            this.port = port;
            if (rfc2833)
            {
                this.payloadTypes.Add((PayloadType)telephoneEventPayloadType);
                AttributeLines.Add(string.Format("a=rtpmap:{0} telephone-event/8000", telephoneEventPayloadType));
                AttributeLines.Add(string.Format("a=fmtp:{0} 0-15", telephoneEventPayloadType));
            }
        }

        /// <summary>
        /// A new inactive audio stream that sends nowhere (c=0.0.0.0, a=inactive), offering G.711.
        /// </summary>
        public static MediaStreamDescription BlackholeStream
        {
            get { return CreateBlackholeStream(PayloadType.Unknown, PayloadType.Unknown); }
        }

        /// <summary>
        /// Offers only the forced codec when there is one, else the desired codec first, then PCMA and PCMU.
        /// </summary>
        internal static MediaStreamDescription CreateBlackholeStream(PayloadType forcedCodec, PayloadType desiredCodec)
        {
            List<PayloadType> codecs = new List<PayloadType>();
            if (forcedCodec != PayloadType.Unknown)
            {
                codecs.Add(forcedCodec);
            }
            else
            {
                if (desiredCodec != PayloadType.Unknown)
                    codecs.Add(desiredCodec);
                if (!codecs.Contains(PayloadType.PCMA))
                    codecs.Add(PayloadType.PCMA);
                if (!codecs.Contains(PayloadType.PCMU))
                    codecs.Add(PayloadType.PCMU);
            }
            MediaStreamDescription stream = new MediaStreamDescription(MediaType.audio, codecs, blackholeAddress, blackholePort, true);
            stream.MediaDirectionAttributeLine = MediaDirection.None;
            return stream;
        }

        public MediaStreamDescription CreateCopy()
        {
            MediaStreamDescription copy = new MediaStreamDescription();
            copy.CopyFrom(this);
            return copy;
        }

        /// <summary>
        /// A copy of the first stream of the session description.
        /// </summary>
        public static MediaStreamDescription CreateCopyFrom(SessionDescription sd)
        {
            return sd.streams[0].CreateCopy();
        }

        /// <summary>
        /// Makes this stream equal to source (media, port, address, formats, attributes, direction).
        /// </summary>
        public void CopyFrom(MediaStreamDescription source)
        {
            mediaType = source.mediaType;
            protocol = source.protocol;
            otherFormats = new List<string>(source.otherFormats);
            port = source.port;
            payloadTypes = new List<PayloadType>(source.payloadTypes);
            ConnectionData = new ConnectionData(source.ConnectionData.Address);
            AttributeLines = new List<string>(source.AttributeLines);
            MediaDirectionAttributeLine = source.MediaDirectionAttributeLine;
        }

        public void CopyFromFirstStream(SessionDescription sd)
        {
            CopyFrom(sd.streams[0]);
        }

        /// <summary>
        /// Copies the first stream of the given media.
        /// </summary>
        public void CopyFromFirstStream(SessionDescription sd, MediaType mediaType)
        {
            MediaStreamDescription source = sd.GetMediaStream(mediaType);
            if (source == null)
                throw new ArgumentException(string.Format("SDP has no {0} stream", mediaType));
            CopyFrom(source);
        }

        /// <summary>
        /// An SDP with this stream (not a copy) as its only stream.
        /// </summary>
        public SessionDescription GetSessionDescription(string name)
        {
            return new SessionDescription(name, new List<MediaStreamDescription>(new MediaStreamDescription[] { this }));
        }

        /// <summary>
        /// "m=&lt;media&gt; &lt;port&gt; &lt;transport&gt; &lt;formats&gt;".
        /// </summary>
        public string MediaLine
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("m={0} {1} ", mediaType, port);
                if (protocol != null)
                    sb.Append(protocol);
                else
                    sb.Append(mediaType == MediaType.image ? "udptl" : "RTP/AVP");
                List<string> formats = new List<string>();
                if (mediaType != MediaType.image || protocol != null)
                    foreach (PayloadType pt in payloadTypes)
                        formats.Add(((int)pt).ToString());
                formats.AddRange(otherFormats);
                if (formats.Count == 0 && mediaType == MediaType.image)
                    formats.Add("t38");
                foreach (string format in formats)
                    sb.Append(' ').Append(format);
                return sb.ToString();
            }
        }

        private static string GetDirectionAttribute(MediaDirection direction)
        {
            switch (direction)
            {
                case MediaDirection.SendOnly:
                    return "a=sendonly";
                case MediaDirection.ReceiveOnly:
                    return "a=recvonly";
                case MediaDirection.None:
                    return "a=inactive";
                default:
                    return "a=sendrecv";
            }
        }

        /// <summary>
        /// The direction an "a=" line states, or null when the line is not a direction attribute.
        /// </summary>
        internal static MediaDirection? ParseDirectionAttribute(string line)
        {
            switch (line.Trim())
            {
                case "a=sendrecv":
                    return MediaDirection.Both;
                case "a=sendonly":
                    return MediaDirection.SendOnly;
                case "a=recvonly":
                    return MediaDirection.ReceiveOnly;
                case "a=inactive":
                    return MediaDirection.None;
            }
            return null;
        }

        internal void AppendText(StringBuilder sb)
        {
            sb.Append(MediaLine).Append("\r\n");
            sb.Append(ConnectionData).Append("\r\n");
            foreach (string line in AttributeLines)
                sb.Append(line).Append("\r\n");
            sb.Append(GetDirectionAttribute(MediaDirectionAttributeLine)).Append("\r\n");
        }

        /// <summary>
        /// Parses an "m=" line; the "c=" and "a=" lines that follow are given with AddLine.
        /// </summary>
        internal static MediaStreamDescription ParseMediaLine(string line, string sessionAddress, MediaDirection sessionDirection)
        {
            // m=<media> <port>[/<number of ports>] <proto> <fmt> ...
            string[] fields = line.Substring(2).Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (fields.Length < 3)
                throw new FormatException(string.Format("invalid SDP media line '{0}'", line));
            MediaStreamDescription stream = new MediaStreamDescription();
            stream.mediaType = (MediaType)Enum.Parse(typeof(MediaType), fields[0], true);
            stream.port = int.Parse(fields[1].Split('/')[0]);
            stream.protocol = fields[2];
            for (int i = 3; i < fields.Length; i++)
            {
                int pt;
                if (int.TryParse(fields[i], out pt))
                    stream.payloadTypes.Add((PayloadType)pt);
                else
                    stream.otherFormats.Add(fields[i]);
            }
            stream.ConnectionData.Address = sessionAddress;
            stream.MediaDirectionAttributeLine = sessionDirection;
            return stream;
        }

        internal void AddLine(string line)
        {
            if (line.StartsWith("c="))
            {
                ConnectionData.Address = SessionDescription.ParseConnectionAddress(line);
            }
            else if (line.StartsWith("a="))
            {
                MediaDirection? direction = ParseDirectionAttribute(line);
                if (direction != null)
                    MediaDirectionAttributeLine = direction.Value;
                else
                    AttributeLines.Add(line);
            }
            // i=, b= and k= lines are not kept.
        }

        public string GetText()
        {
            StringBuilder sb = new StringBuilder();
            AppendText(sb);
            return sb.ToString();
        }

        public override string ToString()
        {
            return GetText();
        }

        public override bool Equals(object obj)
        {
            MediaStreamDescription other = obj as MediaStreamDescription;
            return other != null && other.GetText() == GetText();
        }

        public override int GetHashCode()
        {
            return GetText().GetHashCode();
        }
    }
}
