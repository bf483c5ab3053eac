// Stand-in for the native library CYNOVIA.SIP.unmanaged.dll: the speech recognizer term of its
// media engine (IMediaGateway.CreateLocalSpeechRecognizer). The recognition engine is not rebuilt.

namespace CYNOVIA.SIP.unmanaged
{
    /// <summary>
    /// Takes the sound of the terms connected to it and recognizes nothing: its
    /// ISpeechRecognitionEventHandler is never called.
    /// </summary>
    public class SpeechRecognizerTerm : MediaTerm
    {
        internal SpeechRecognizerTerm(MediaEngine engine, string name)
            : base(engine, name)
        {
        }
    }
}
