using System;
using System.Collections.Generic;

namespace CYNOVIA.InProcessMediaResources
{
    /// <summary>
    /// A player term of the media gateway: plays the descriptor (a sound file or a comma separated
    /// list of them) repeatCount times into the terms it is connected with. The end of playback and
    /// a failure to open the descriptor are reported to the stopped handler; Dispose stops it
    /// silently.
    /// </summary>
    public class LocalPlayer : IPlayerEventHandler, IDisposable
    {
        private readonly string descriptor;
        private readonly int repeatCount;
        private readonly string name;
        private readonly IMediaGateway mg;
        private readonly ISettings settings;

        private LocalMediaTermDisposable term;
        private OperationCompletedEventHandler stoppedHandler;
        private bool isDisposed;

        public LocalPlayer(string descriptor, int repeatCount, string name, IMediaGateway mg, ISettings settings)
        {
            this.descriptor = descriptor;
            this.repeatCount = repeatCount;
            this.name = name;
            this.mg = mg;
            this.settings = settings;
        }

        public override string ToString()
        {
            return name;
        }

        /// <summary>
        /// Creates the player term; started gets it so that it can be connected with the terms to
        /// play into.
        /// </summary>
        public void Play(PayloadType payloadType, Action<LocalMediaTermDisposable> started, OperationCompletedEventHandler stopped)
        {
            if (isDisposed) throw new ObjectDisposedException(name);
            if (term != null) throw new InvalidOperationException(string.Format("player {0} is already playing", this));

            Logs.WriteToLog(LogModule.ms, this, LogLevel.Debug, ">> LocalPlayer.Play() descriptor = '{0}', repeatCount = {1}", descriptor, repeatCount);
            stoppedHandler = stopped;
            term = new LocalMediaTermDisposable(mg.CreateLocalPlayer(name, settings, descriptor, repeatCount, payloadType, this));
            if (started != null)
            {
                started(term);
            }
        }

        public void Dispose()
        {
            if (isDisposed)
            {
                return;
            }
            Logs.WriteToLog(LogModule.ms, this, LogLevel.Debug, ">> LocalPlayer.Dispose()");
            isDisposed = true;
            stoppedHandler = null;
            DestroyTerm();
        }

        private void DestroyTerm()
        {
            if (term != null && !term.IsDisposed)
            {
                term.Dispose();
            }
        }

        /// <summary>
        /// The events come from the media gateway; they are handled on the processor queue.
        /// </summary>
        private void OnStopped(Exception exc)
        {
            StaticObjects.Processor.Enqueue(delegate
            {
                try
                {
                    if (isDisposed)
                    {
                        return;
                    }
                    Logs.WriteToLog(LogModule.ms, this, LogLevel.Debug, "player stopped{0}", exc == null ? "" : ": " + exc.Message);
                    OperationCompletedEventHandler stopped = stoppedHandler;
                    isDisposed = true;
                    stoppedHandler = null;
                    DestroyTerm();
                    if (stopped != null)
                    {
                        stopped(exc);
                    }
                }
                catch (Exception ex)
                {
                    Logs.OnException(ex, this, "processing end of playback", true);
                }
            });
        }

        #region IPlayerEventHandler Members

        void IPlayerEventHandler.OnEndOfFile()
        {
            OnStopped(null);
        }

        void IPlayerEventHandler.OnFailedToOpenFile(string errorMessage)
        {
            OnStopped(new Exception(string.Format("player {0} failed to open '{1}': {2}", this, descriptor, errorMessage)));
        }

        void IPlayerEventHandler.OnTtsNotificationEvent(string ttsNotificationEventXml)
        {
        }

        #endregion
    }
}
