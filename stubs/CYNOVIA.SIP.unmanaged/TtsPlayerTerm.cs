// Stand-in for the native library CYNOVIA.SIP.unmanaged.dll: the text-to-speech player term of its
// media engine (IMediaGateway.CreateLocalTtsPlayer), rendered by espeak-ng.

using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace CYNOVIA.SIP.unmanaged
{
    /// <summary>
    /// A player whose sound is its text spoken by espeak-ng (Debian package espeak-ng): the text is
    /// rendered on a pool thread into a temporary WAV file, resampled to 8 kHz and played once.
    /// Text with markup is read as SSML. A voice unknown to espeak-ng falls back to its default
    /// voice. No TTS notification events are raised.
    /// </summary>
    public class TtsPlayerTerm : PlayerTerm
    {
        private const string EspeakCommand = "espeak-ng";

        internal TtsPlayerTerm(MediaEngine engine, string name, string text, string voiceToken, IPlayerEventHandler eventHandler)
            : base(engine, name, 1, eventHandler)
        {
            ThreadPool.QueueUserWorkItem(delegate(object state)
            {
                short[] sound = null;
                string error = null;
                try
                {
                    sound = Render(text, voiceToken);
                }
                catch (Exception exc)
                {
                    error = exc.Message;
                }
                lock (engine.sync)
                {
                    if (sound != null)
                    {
                        SetSound(sound);
                    }
                    else
                    {
                        Fail(error);
                    }
                }
            });
        }

        private static short[] Render(string text, string voiceToken)
        {
            string fileName = Path.Combine(Path.GetTempPath(), string.Format("tts_{0}.wav", Guid.NewGuid().ToString("N")));
            try
            {
                string error;
                if (!string.IsNullOrEmpty(voiceToken) && RunEspeak(text, voiceToken, fileName, out error))
                {
                    return WavReader.Read(fileName);
                }
                if (!RunEspeak(text, null, fileName, out error))
                {
                    throw new Exception(string.Format("{0} failed: {1}", EspeakCommand, error));
                }
                return WavReader.Read(fileName);
            }
            finally
            {
                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                }
            }
        }

        private static bool RunEspeak(string text, string voice, string fileName, out string error)
        {
            StringBuilder args = new StringBuilder();
            args.AppendFormat("-b 1 -w \"{0}\"", fileName);
            if (voice != null)
            {
                args.AppendFormat(" -v \"{0}\"", voice.Replace("\"", ""));
            }
            if (text.Contains("<"))
            {
                args.Append(" -m");
            }
            ProcessStartInfo psi = new ProcessStartInfo(EspeakCommand, args.ToString());
            psi.UseShellExecute = false;
            psi.RedirectStandardInput = true;
            psi.RedirectStandardError = true;
            psi.RedirectStandardOutput = true;
            psi.CreateNoWindow = true;
            using (Process p = Process.Start(psi))
            {
                // The text goes through standard input, as UTF-8 (-b 1).
                using (StreamWriter w = new StreamWriter(p.StandardInput.BaseStream, new UTF8Encoding(false)))
                {
                    w.Write(text);
                }
                p.StandardOutput.ReadToEnd();
                error = p.StandardError.ReadToEnd().Trim();
                p.WaitForExit();
                return p.ExitCode == 0 && File.Exists(fileName);
            }
        }
    }
}
