// Stand-in for the native library CYNOVIA.SIP.unmanaged.dll: the G.711 codec of its media engine
// (ITU-T G.711 A-law and mu-law, 8 kHz, one byte per sample).

namespace CYNOVIA.SIP.unmanaged
{
    /// <summary>
    /// G.711 A-law (PCMA) and mu-law (PCMU) encoding and decoding of 16-bit linear samples.
    /// Decoding uses tables built once; encoding is computed per sample.
    /// </summary>
    public static class G711
    {
        /// <summary>
        /// Converts between 16-bit linear samples and one-byte G.711 codes. The static constructor
        /// fills one 256-entry decode table per law from the per-sample decoders. Decode maps each
        /// source byte through a table into dst starting at index 0, and Encode computes each code
        /// and writes src.Length bytes starting at offset. Payload type 0 selects mu-law; every
        /// other value, not only 8, selects A-law.
        /// </summary>
        private static readonly short[] alawToLinear = new short[256];
        private static readonly short[] ulawToLinear = new short[256];

        static G711()
        {
            for (int i = 0; i < 256; i++)
            {
                alawToLinear[i] = DecodeALaw((byte)i);
                ulawToLinear[i] = DecodeULaw((byte)i);
            }
        }

        private static short DecodeALaw(byte a)
        {
            a ^= 0x55;
            int t = (a & 0x0F) << 4;
            int seg = (a & 0x70) >> 4;
            switch (seg)
            {
                case 0:
                    t += 8;
                    break;
                case 1:
                    t += 0x108;
                    break;
                default:
                    t += 0x108;
                    t <<= seg - 1;
                    break;
            }
            return (short)((a & 0x80) != 0 ? t : -t);
        }

        private static short DecodeULaw(byte u)
        {
            u = (byte)~u;
            int t = ((u & 0x0F) << 3) + 0x84;
            t <<= (u & 0x70) >> 4;
            return (short)((u & 0x80) != 0 ? (0x84 - t) : (t - 0x84));
        }

        public static byte LinearToALaw(short sample)
        {
            int pcm = sample >> 3;
            int mask;
            if (pcm >= 0)
            {
                mask = 0xD5;
            }
            else
            {
                mask = 0x55;
                pcm = -pcm - 1;
            }
            int seg = 0;
            int top = 0x1F;
            while (seg < 8 && pcm > top)
            {
                seg++;
                top = (top << 1) | 1;
            }
            if (seg >= 8)
            {
                return (byte)(0x7F ^ mask);
            }
            int aval = seg << 4;
            if (seg < 2)
            {
                aval |= (pcm >> 1) & 0x0F;
            }
            else
            {
                aval |= (pcm >> seg) & 0x0F;
            }
            return (byte)(aval ^ mask);
        }

        public static byte LinearToULaw(short sample)
        {
            const int bias = 0x84;
            const int clip = 8159;
            int pcm = sample >> 2;
            int mask;
            if (pcm < 0)
            {
                pcm = -pcm;
                mask = 0x7F;
            }
            else
            {
                mask = 0xFF;
            }
            if (pcm > clip)
            {
                pcm = clip;
            }
            pcm += bias >> 2;
            int seg = 0;
            int top = 0x3F;
            while (seg < 8 && pcm > top)
            {
                seg++;
                top = (top << 1) | 1;
            }
            if (seg >= 8)
            {
                return (byte)(0x7F ^ mask);
            }
            int uval = (seg << 4) | ((pcm >> (seg + 1)) & 0x0F);
            return (byte)(uval ^ mask);
        }

        /// <summary>
        /// Decodes a G.711 payload (payload type 8 = PCMA, 0 = PCMU) into linear samples.
        /// </summary>
        public static void Decode(int payloadType, byte[] src, int offset, int count, short[] dst)
        {
            short[] table = payloadType == 0 ? ulawToLinear : alawToLinear;
            for (int i = 0; i < count; i++)
            {
                dst[i] = table[src[offset + i]];
            }
        }

        /// <summary>
        /// Encodes linear samples into a G.711 payload (payload type 8 = PCMA, 0 = PCMU).
        /// </summary>
        public static void Encode(int payloadType, short[] src, byte[] dst, int offset)
        {
            for (int i = 0; i < src.Length; i++)
            {
                dst[offset + i] = payloadType == 0 ? LinearToULaw(src[i]) : LinearToALaw(src[i]);
            }
        }
    }
}
