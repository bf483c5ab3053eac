// Stand-in for the native library CYNOVIA.SIP.unmanaged.dll: the WAV recorder term of its media
// engine (IMediaGateway.CreateLocalRecorderWAVPCMA).

namespace CYNOVIA.SIP.unmanaged
{
    /// <summary>
    /// Writes the mix of the terms connected to it into an A-law WAV file, one 20 ms frame per tick
    /// (silence while nothing is connected); Destroy closes the file.
    /// </summary>
    public class RecorderTerm : MediaTerm
    {
        private const int FrameSamples = 160;

        private readonly WavWriter writer;
        private readonly string fileName;
        private bool writeFailed = false;

        internal RecorderTerm(MediaEngine engine, string name, string fileName)
            : base(engine, name)
        {
            this.fileName = fileName;
            this.writer = new WavWriter(fileName);
        }

        internal override void Consume(short[] frame)
        {
            if (writeFailed)
            {
                return;
            }
            try
            {
                writer.Write(frame ?? new short[FrameSamples]);
            }
            catch (System.Exception exc)
            {
                writeFailed = true;
                engine.WriteToLog(LogLevel.Error, Name, string.Format("cannot write file '{0}': {1}", fileName, exc.Message));
            }
        }

        protected override void OnDestroy()
        {
            try
            {
                writer.Close();
            }
            catch (System.Exception exc)
            {
                engine.WriteToLog(LogLevel.Error, Name, string.Format("cannot close file '{0}': {1}", fileName, exc.Message));
            }
        }
    }
}
