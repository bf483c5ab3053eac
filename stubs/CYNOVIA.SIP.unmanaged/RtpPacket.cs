// Stand-in for the native library CYNOVIA.SIP.unmanaged.dll: the RTP packet format of its media
// engine (RFC 3550 fixed header, no header extension is written; CSRC and extension are skipped
// on reading).

using System;

namespace CYNOVIA.SIP.unmanaged
{
    /// <summary>
    /// One RTP packet: the fixed header fields and the payload.
    /// </summary>
    public class RtpPacket
    {
        public bool Marker;
        public int PayloadType;
        public ushort SequenceNumber;
        public uint Timestamp;
        public uint Ssrc;
        public byte[] Payload;

        public byte[] ToBytes()
        {
            byte[] b = new byte[12 + Payload.Length];
            b[0] = 0x80;
            b[1] = (byte)((Marker ? 0x80 : 0) | (PayloadType & 0x7F));
            b[2] = (byte)(SequenceNumber >> 8);
            b[3] = (byte)SequenceNumber;
            b[4] = (byte)(Timestamp >> 24);
            b[5] = (byte)(Timestamp >> 16);
            b[6] = (byte)(Timestamp >> 8);
            b[7] = (byte)Timestamp;
            b[8] = (byte)(Ssrc >> 24);
            b[9] = (byte)(Ssrc >> 16);
            b[10] = (byte)(Ssrc >> 8);
            b[11] = (byte)Ssrc;
            Buffer.BlockCopy(Payload, 0, b, 12, Payload.Length);
            return b;
        }

        /// <summary>
        /// Returns null when the datagram is not an RTP version 2 packet.
        /// </summary>
        public static RtpPacket Parse(byte[] b, int length)
        {
            if (length < 12 || (b[0] >> 6) != 2)
            {
                return null;
            }
            int headerLength = 12 + 4 * (b[0] & 0x0F);
            if ((b[0] & 0x10) != 0)
            {
                if (length < headerLength + 4)
                {
                    return null;
                }
                headerLength += 4 + 4 * ((b[headerLength + 2] << 8) | b[headerLength + 3]);
            }
            int payloadLength = length - headerLength;
            if ((b[0] & 0x20) != 0 && payloadLength > 0)
            {
                payloadLength -= b[length - 1];
            }
            if (payloadLength < 0)
            {
                return null;
            }
            RtpPacket p = new RtpPacket();
            p.Marker = (b[1] & 0x80) != 0;
            p.PayloadType = b[1] & 0x7F;
            p.SequenceNumber = (ushort)((b[2] << 8) | b[3]);
            p.Timestamp = (uint)((b[4] << 24) | (b[5] << 16) | (b[6] << 8) | b[7]);
            p.Ssrc = (uint)((b[8] << 24) | (b[9] << 16) | (b[10] << 8) | b[11]);
            p.Payload = new byte[payloadLength];
            Buffer.BlockCopy(b, headerLength, p.Payload, 0, payloadLength);
            return p;
        }
    }
}
