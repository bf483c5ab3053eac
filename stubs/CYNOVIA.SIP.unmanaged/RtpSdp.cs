// Stand-in for the native library CYNOVIA.SIP.unmanaged.dll: what its RTP terms read from and
// write into SDP (RFC 4566) for one audio stream.

using System;
using System.Collections.Generic;
using System.Text;

namespace CYNOVIA.SIP.unmanaged
{
    /// <summary>
    /// The first audio stream of an SDP: address, port, payload types, telephone-event payload type
    /// and direction (as written by the side that sent the SDP).
    /// </summary>
    public class RtpSdp
    {
        public string Address;
        public int Port;
        public List<int> PayloadTypes = new List<int>();
        public int TelephoneEventPayloadType = -1;
        public MediaDirection Direction = MediaDirection.Both;

        /// <summary>
        /// Returns null when the SDP has no audio stream.
        /// </summary>
        public static RtpSdp Parse(string text)
        {
            RtpSdp sdp = null;
            string sessionAddress = null;
            MediaDirection sessionDirection = MediaDirection.Both;
            bool seenMedia = false;
            bool inAudio = false;
            foreach (string rawLine in text.Split('\n'))
            {
                string line = rawLine.Trim();
                if (line.Length < 2 || line[1] != '=')
                {
                    continue;
                }
                string value = line.Substring(2);
                char type = line[0];
                if (type == 'm')
                {
                    seenMedia = true;
                    inAudio = false;
                    string[] parts = value.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (sdp == null && parts.Length >= 3 && parts[0] == "audio")
                    {
                        sdp = new RtpSdp();
                        inAudio = true;
                        sdp.Direction = sessionDirection;
                        sdp.Port = int.Parse(parts[1].Split('/')[0]);
                        for (int i = 3; i < parts.Length; i++)
                        {
                            int pt;
                            if (int.TryParse(parts[i], out pt))
                            {
                                sdp.PayloadTypes.Add(pt);
                            }
                        }
                    }
                    continue;
                }
                if (seenMedia && !inAudio)
                {
                    continue;
                }
                if (type == 'c')
                {
                    string[] parts = value.Split(' ');
                    if (parts.Length >= 3)
                    {
                        string address = parts[2].Split('/')[0];
                        if (inAudio)
                        {
                            sdp.Address = address;
                        }
                        else
                        {
                            sessionAddress = address;
                        }
                    }
                }
                else if (type == 'a')
                {
                    MediaDirection? d = null;
                    switch (value)
                    {
                        case "sendrecv":
                            d = MediaDirection.Both;
                            break;
                        case "sendonly":
                            d = MediaDirection.SendOnly;
                            break;
                        case "recvonly":
                            d = MediaDirection.ReceiveOnly;
                            break;
                        case "inactive":
                            d = MediaDirection.None;
                            break;
                    }
                    if (d != null)
                    {
                        if (inAudio)
                        {
                            sdp.Direction = d.Value;
                        }
                        else
                        {
                            sessionDirection = d.Value;
                        }
                    }
                    else if (inAudio && value.StartsWith("rtpmap:"))
                    {
                        string[] parts = value.Substring("rtpmap:".Length).Split(new char[] { ' ' }, 2);
                        int pt;
                        if (parts.Length == 2 && int.TryParse(parts[0], out pt)
                            && parts[1].Trim().StartsWith("telephone-event/", StringComparison.OrdinalIgnoreCase))
                        {
                            sdp.TelephoneEventPayloadType = pt;
                        }
                    }
                }
            }
            if (sdp != null && sdp.Address == null)
            {
                sdp.Address = sessionAddress;
            }
            return sdp;
        }

        private static string EncodingName(int pt)
        {
            switch (pt)
            {
                case 0:
                    return "PCMU/8000";
                case 8:
                    return "PCMA/8000";
                default:
                    return "telephone-event/8000";
            }
        }

        /// <summary>
        /// SDP text of one audio stream (lines ended by CRLF).
        /// </summary>
        public static string Build(string sessionName, long sessionId, int version, string address, int port,
            IEnumerable<int> payloadTypes, int telephoneEventPayloadType, MediaDirection direction)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("v=0\r\n");
            sb.AppendFormat("o=- {0} {1} IN IP4 {2}\r\n", sessionId, version, address);
            sb.AppendFormat("s={0}\r\n", string.IsNullOrEmpty(sessionName) ? "-" : sessionName);
            sb.AppendFormat("c=IN IP4 {0}\r\n", address);
            sb.Append("t=0 0\r\n");
            List<int> pts = new List<int>(payloadTypes);
            if (telephoneEventPayloadType >= 0)
            {
                pts.Add(telephoneEventPayloadType);
            }
            sb.AppendFormat("m=audio {0} RTP/AVP {1}\r\n", port, string.Join(" ", pts.ConvertAll(pt => pt.ToString()).ToArray()));
            foreach (int pt in pts)
            {
                sb.AppendFormat("a=rtpmap:{0} {1}\r\n", pt, EncodingName(pt));
            }
            if (telephoneEventPayloadType >= 0)
            {
                sb.AppendFormat("a=fmtp:{0} 0-15\r\n", telephoneEventPayloadType);
            }
            sb.Append("a=ptime:20\r\n");
            sb.AppendFormat("a={0}\r\n", DirectionAttribute(direction));
            return sb.ToString();
        }

        public static string DirectionAttribute(MediaDirection direction)
        {
            switch (direction)
            {
                case MediaDirection.SendOnly:
                    return "sendonly";
                case MediaDirection.ReceiveOnly:
                    return "recvonly";
                case MediaDirection.None:
                    return "inactive";
                default:
                    return "sendrecv";
            }
        }

        /// <summary>
        /// The direction seen from the other end: sendonly there is recvonly here.
        /// </summary>
        public static MediaDirection Opposite(MediaDirection direction)
        {
            switch (direction)
            {
                case MediaDirection.SendOnly:
                    return MediaDirection.ReceiveOnly;
                case MediaDirection.ReceiveOnly:
                    return MediaDirection.SendOnly;
                default:
                    return direction;
            }
        }
    }
}
