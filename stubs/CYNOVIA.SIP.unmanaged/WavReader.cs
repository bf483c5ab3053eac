// Stand-in for the native library CYNOVIA.SIP.unmanaged.dll: the WAV file reading of its players
// (mono 16-bit linear PCM, A-law or mu-law; other sample rates are resampled to 8 kHz).

using System;
using System.IO;
using System.Text;

namespace CYNOVIA.SIP.unmanaged
{
    /// <summary>
    /// Reads a whole mono WAV file into 8 kHz 16-bit linear samples.
    /// </summary>
    public static class WavReader
    {
        private const int WAVE_FORMAT_PCM = 1;
        private const int WAVE_FORMAT_ALAW = 6;
        private const int WAVE_FORMAT_MULAW = 7;

        /// <summary>
        /// Throws an exception whose message tells why the file cannot be played.
        /// </summary>
        public static short[] Read(string fileName)
        {
            using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (BinaryReader r = new BinaryReader(fs))
            {
                if (fs.Length < 12 || Encoding.ASCII.GetString(r.ReadBytes(4)) != "RIFF")
                {
                    throw new InvalidDataException(string.Format("'{0}' is not a RIFF file", fileName));
                }
                r.ReadInt32();
                if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "WAVE")
                {
                    throw new InvalidDataException(string.Format("'{0}' is not a WAVE file", fileName));
                }

                int format = -1, channels = 0, sampleRate = 0, bitsPerSample = 0;
                byte[] data = null;
                while (fs.Position + 8 <= fs.Length)
                {
                    string id = Encoding.ASCII.GetString(r.ReadBytes(4));
                    long size = (uint)r.ReadInt32();
                    long next = fs.Position + size + (size & 1);
                    if (id == "fmt ")
                    {
                        format = r.ReadInt16();
                        channels = r.ReadInt16();
                        sampleRate = r.ReadInt32();
                        r.ReadInt32();
                        r.ReadInt16();
                        bitsPerSample = r.ReadInt16();
                    }
                    else if (id == "data")
                    {
                        // A writer that could not seek back leaves the size unknown (0 or
                        // 0xFFFFFFFF): then the data runs to the end of the file.
                        if (size == 0 || fs.Position + size > fs.Length)
                        {
                            size = fs.Length - fs.Position;
                        }
                        data = r.ReadBytes((int)size);
                        break;
                    }
                    if (next > fs.Length)
                    {
                        break;
                    }
                    fs.Position = next;
                }

                if (format == -1 || data == null)
                {
                    throw new InvalidDataException(string.Format("'{0}' has no fmt or data chunk", fileName));
                }
                if (channels != 1)
                {
                    throw new InvalidDataException(string.Format("'{0}' has {1} channels, only mono is supported", fileName, channels));
                }

                short[] samples;
                if (format == WAVE_FORMAT_PCM && bitsPerSample == 16)
                {
                    samples = new short[data.Length / 2];
                    Buffer.BlockCopy(data, 0, samples, 0, samples.Length * 2);
                }
                else if ((format == WAVE_FORMAT_ALAW || format == WAVE_FORMAT_MULAW) && bitsPerSample == 8)
                {
                    samples = new short[data.Length];
                    G711.Decode(format == WAVE_FORMAT_ALAW ? 8 : 0, data, 0, data.Length, samples);
                }
                else
                {
                    throw new InvalidDataException(string.Format("'{0}' has an unsupported format (format tag {1}, {2} bits)", fileName, format, bitsPerSample));
                }

                if (sampleRate != 8000)
                {
                    samples = Resample(samples, sampleRate, 8000);
                }
                return samples;
            }
        }

        /// <summary>
        /// Linear interpolation resampler. Going down it first averages over the input samples
        /// that one output sample covers, so high frequencies are damped rather than folded.
        /// </summary>
        public static short[] Resample(short[] src, int srcRate, int dstRate)
        {
            if (src.Length == 0 || srcRate <= 0)
            {
                return src;
            }
            int n = (int)((long)src.Length * dstRate / srcRate);
            short[] dst = new short[n];
            double step = (double)srcRate / dstRate;
            for (int i = 0; i < n; i++)
            {
                double pos = i * step;
                if (step > 1.0)
                {
                    int from = (int)pos;
                    int to = Math.Min(src.Length, (int)(pos + step));
                    long sum = 0;
                    for (int k = from; k < to; k++)
                    {
                        sum += src[k];
                    }
                    dst[i] = (short)(to > from ? sum / (to - from) : src[from]);
                }
                else
                {
                    int k = (int)pos;
                    double frac = pos - k;
                    int s0 = src[k];
                    int s1 = k + 1 < src.Length ? src[k + 1] : s0;
                    dst[i] = (short)(s0 + (s1 - s0) * frac);
                }
            }
            return dst;
        }
    }
}
