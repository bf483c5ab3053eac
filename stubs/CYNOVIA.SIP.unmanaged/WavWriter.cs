// Stand-in for the native library CYNOVIA.SIP.unmanaged.dll: the WAV file writing of its
// recorders (8 kHz mono A-law, as CreateLocalRecorderWAVPCMA names it).

using System.IO;

namespace CYNOVIA.SIP.unmanaged
{
    /// <summary>
    /// Writes an 8 kHz mono A-law WAV file; the RIFF, fact and data sizes are written on Close.
    /// </summary>
    public class WavWriter
    {
        private FileStream fs;
        private BinaryWriter w;
        private int dataLength;

        public WavWriter(string fileName)
        {
            string dir = Path.GetDirectoryName(fileName);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            fs = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.Read);
            w = new BinaryWriter(fs);
            WriteHeader();
        }

        private void WriteHeader()
        {
            w.Write(new char[] { 'R', 'I', 'F', 'F' });
            w.Write(4 + 26 + 12 + 8 + dataLength + (dataLength & 1));
            w.Write(new char[] { 'W', 'A', 'V', 'E' });
            w.Write(new char[] { 'f', 'm', 't', ' ' });
            w.Write(18);
            w.Write((short)6);      // WAVE_FORMAT_ALAW
            w.Write((short)1);      // mono
            w.Write(8000);          // samples per second
            w.Write(8000);          // bytes per second
            w.Write((short)1);      // block align
            w.Write((short)8);      // bits per sample
            w.Write((short)0);      // cbSize
            w.Write(new char[] { 'f', 'a', 'c', 't' });
            w.Write(4);
            w.Write(dataLength);
            w.Write(new char[] { 'd', 'a', 't', 'a' });
            w.Write(dataLength);
        }

        public void Write(short[] samples)
        {
            byte[] b = new byte[samples.Length];
            G711.Encode(8, samples, b, 0);
            w.Write(b);
            dataLength += b.Length;
        }

        public void Close()
        {
            if (fs == null)
            {
                return;
            }
            if ((dataLength & 1) != 0)
            {
                w.Write((byte)0);
            }
            fs.Position = 0;
            WriteHeader();
            w.Flush();
            fs.Dispose();
            fs = null;
        }
    }
}
