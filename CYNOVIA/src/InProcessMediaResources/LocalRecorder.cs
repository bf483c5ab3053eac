using System;
using System.Diagnostics;
using System.IO;

namespace CYNOVIA.InProcessMediaResources
{
    /// <summary>
    /// A recorder term of the media gateway: records what the terms connected to it send into a WAV
    /// file (A-law). A file URI is recorded at its path; a mailto URI is recorded into a temporary
    /// file that is mailed (and deleted) when the recorder is disposed. The done handler gets the
    /// result once the file is complete (compressed by the compression command if one is given) or
    /// mailed.
    /// </summary>
    public class LocalRecorder : IDisposable
    {
        private readonly string name;
        private readonly Uri uri;
        private readonly string fileName;
        private readonly string compressionCmd;
        private readonly string compressionExtraArgs;
        private readonly OperationCompletedEventHandler done;
        private readonly LocalMediaTermDisposable localMediaTerm;
        private bool isDisposed;

        public LocalRecorder(string name, IMediaGateway mg, ISettings settings, Uri uri, string compressionCmd, string compressionExtraArgs, OperationCompletedEventHandler done)
        {
            this.name = name;
            this.uri = uri;
            this.compressionCmd = compressionCmd;
            this.compressionExtraArgs = compressionExtraArgs;
            this.done = done;

            if (uri.Scheme == "mailto")
            {
                fileName = Path.Combine(Path.GetTempPath(), string.Format("{0}_{1}.wav", name, Guid.NewGuid()));
            }
            else if (uri.IsFile)
            {
                fileName = uri.LocalPath;
            }
            else
            {
                throw new ArgumentException(string.Format("recording to '{0}' is not supported", uri), "uri");
            }

            Logs.WriteToLog(LogModule.ms, this, LogLevel.Debug, ">> LocalRecorder..ctor() uri = '{0}', file = '{1}'", uri, fileName);
            localMediaTerm = new LocalMediaTermDisposable(mg.CreateLocalRecorderWAVPCMA(name, settings, fileName));
        }

        public override string ToString()
        {
            return name;
        }

        public LocalMediaTermDisposable LocalMediaTerm
        {
            get { return localMediaTerm; }
        }

        public bool IsDisposed
        {
            get { return isDisposed; }
        }

        /// <summary>
        /// Ends the recording: the file is closed, then compressed or mailed in the background.
        /// </summary>
        public void Dispose()
        {
            if (isDisposed)
            {
                return;
            }
            isDisposed = true;
            Logs.WriteToLog(LogModule.ms, this, LogLevel.Debug, ">> LocalRecorder.Dispose()");
            if (!localMediaTerm.IsDisposed)
            {
                localMediaTerm.Dispose();
            }

            if (uri.Scheme == "mailto")
            {
                MailSender.GetSendDelegate().BeginInvoke(fileName, true, new MailSender.Parameters(uri, done), null, null);
            }
            else if (!string.IsNullOrEmpty(compressionCmd))
            {
                new Action<string>(Compress).BeginInvoke(fileName, null, null);
            }
            else if (done != null)
            {
                done(null);
            }
        }

        /// <summary>
        /// Runs the compression command with the extra arguments and the quoted file name.
        /// </summary>
        private void Compress(string wavFileName)
        {
            Exception result = null;
            try
            {
                string arguments = string.Format("{0} \"{1}\"", compressionExtraArgs, wavFileName).Trim();
                Logs.WriteToLog(LogModule.ms, this, LogLevel.Debug, "compressing recorded file: {0} {1}", compressionCmd, arguments);
                using (Process process = Process.Start(new ProcessStartInfo(compressionCmd, arguments) { UseShellExecute = false }))
                {
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                    {
                        throw new Exception(string.Format("compression command '{0}' exited with code {1}", compressionCmd, process.ExitCode));
                    }
                }
            }
            catch (Exception ex)
            {
                Logs.OnException(ex, this, "compressing recorded file", false);
                result = ex;
            }
            if (done != null)
            {
                done(result);
            }
        }
    }
}
