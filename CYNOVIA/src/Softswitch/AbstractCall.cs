using System;
using System.Collections.Generic;
using CYNOVIA.Softswitch.PointsAlgorithms;

namespace CYNOVIA.Softswitch
{
    /// <summary>
    /// One call leg (SIP or ISUP). The media operations run on the call's proxy point, which
    /// TermWithPoint gives once it exists: a player and the recorders sit on points of their own
    /// connected to it, the speech recognizer and the TTS player on the proxy point itself. The
    /// contexts the call is in are kept through the Context helpers.
    /// </summary>
    public abstract class AbstractCall
    {
        /// <summary>
        /// true for an outgoing call, false for an incoming one.
        /// </summary>
        public readonly bool outgoingOrIncoming;
        private readonly SoftswitchKernel ssk;
        private readonly List<Context> contexts = new List<Context>();
        protected IPlayer player;
        private IPlayer ttsPlayer;
        private Algorithms.RecordersOnSeparatePoint recorders;
        private IDisposable speechRecognizer;
        private Point.ReferenceHolder mediaReferenceHolder;

        protected AbstractCall(SoftswitchKernel ssk, bool outgoingOrIncoming)
        {
            this.ssk = ssk;
            this.outgoingOrIncoming = outgoingOrIncoming;
        }

        #region properties

        public SoftswitchKernel SSK
        {
            get { return ssk; }
        }

        public abstract int Id { get; }
        public abstract string Description { get; }
        public abstract ITermWithPoint TermWithPoint { get; }
        public abstract string IncomingCallRedirectedNumber { get; }
        public abstract string CallerId { get; }
        public abstract AbstractCallUri CalledId { get; }
        public abstract bool IsDisposed { get; }
        public abstract bool IsDisposedByRemoteSide { get; }
        public abstract bool CallIsAnswered { get; }
        public abstract SipCall SipCallInstance { get; }
        public abstract Point CallPoint { get; }
        public abstract List<DtmfEventHandler> DtmfEventHandlers { get; }

        /// <summary>
        /// The contexts the call is a member of.
        /// </summary>
        public IEnumerable<Context> Contexts
        {
            get { return contexts; }
        }

        /// <summary>
        /// Release causes of the call, for the CDR.
        /// </summary>
        public StatusCode SipReleaseCause { get; set; }
        public PstnReleaseCause PstnReleaseCause { get; set; }

        /// <summary>
        /// Holds the points of the player and the recorders; they are released with the call.
        /// </summary>
        private Point.ReferenceHolder MediaReferenceHolder
        {
            get
            {
                if (mediaReferenceHolder == null)
                {
                    mediaReferenceHolder = new Point.ReferenceHolder(string.Format("{0}.media", this));
                }
                return mediaReferenceHolder;
            }
        }

        #endregion

        #region abstract methods

        public abstract void EnqueueSendDtmf(string dtmf);
        public abstract IAsyncResult BeginActivate(AsyncCallback userCallback);
        public abstract void EndActivate(IAsyncResult ar);
        public abstract IAsyncResult BeginFaxOperation(string fileName, bool sendOrReceive, AsyncCallback userCallback);
        public abstract void EndFaxOperation(IAsyncResult ar);
        public abstract void ReleaseAndDispose();
        public abstract void ReleaseAndDispose(StatusCode sipStatusCode);

        #endregion

        #region events

        public event Action Disposed;
        public event Action DisposedByRemoteSide;
        public event Action CallAnswered;
        public event Action IncomingCallActivated;

        /// <summary>
        /// A handler that throws is logged; the event is still raised once.
        /// </summary>
        private void RaiseEvent(Action handler, string eventName)
        {
            if (handler == null)
            {
                return;
            }
            try
            {
                handler();
            }
            catch (Exception exc)
            {
                Logs.OnException(exc, this, string.Format("raising {0} event", eventName), true);
            }
        }

        protected void RaiseDisposedByRemoteSideEvent()
        {
            RaiseEvent(DisposedByRemoteSide, "DisposedByRemoteSide");
        }

        protected void RaiseCallAnsweredEvent()
        {
            RaiseEvent(CallAnswered, "CallAnswered");
        }

        protected void RaiseIncomingCallActivatedEvent()
        {
            RaiseEvent(IncomingCallActivated, "IncomingCallActivated");
        }

        #endregion

        #region life cycle

        public void AssertIsNotDisposed()
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException(ToString());
            }
        }

        /// <summary>
        /// Called once by the derived call when it is disposed: stops the media resources and
        /// releases their points, raises Disposed, and then takes the call out of its contexts, so
        /// the Disposed handlers still see the call among the context members.
        /// </summary>
        protected void DisposeAndRaiseDisposedEvent()
        {
            try
            {
                if (player != null)
                {
                    player.Dispose();
                    player = null;
                }
                if (ttsPlayer != null)
                {
                    ttsPlayer.Dispose();
                    ttsPlayer = null;
                }
                if (recorders != null)
                {
                    recorders.StopAllRecorders();
                    recorders = null;
                }
                if (speechRecognizer != null)
                {
                    speechRecognizer.Dispose();
                    speechRecognizer = null;
                }
                if (mediaReferenceHolder != null)
                {
                    mediaReferenceHolder.DisposeAndReleaseAll();
                }
            }
            catch (Exception exc)
            {
                Logs.OnException(exc, this, "releasing media resources of call", false);
            }

            RaiseEvent(Disposed, "Disposed");

            Context.BeginRemoveTermFromContextsOnDispose(TermWithPoint, contexts);
        }

        #endregion

        #region announcements

        /// <summary>
        /// Plays on a point of its own connected to the proxy point; an existing player is started
        /// again with the new description. stoppedHandler gets the end of the playback, or the
        /// error when it cannot start.
        /// </summary>
        public void BeginPlayAnnouncement(PlayerDescription description, OperationCompletedEventHandler stoppedHandler)
        {
            AssertIsNotDisposed();
            TermWithPoint.BeginGetPoint(delegate(IAsyncResult ar)
            {
                try
                {
                    Point point = TermWithPoint.EndGetPoint(ar);
                    // The call was disposed while waiting for its point.
                    if (point == null || IsDisposed)
                    {
                        return;
                    }
                    if (player != null)
                    {
                        IPlayer existingPlayer = player;
                        existingPlayer.BeginStart(description, delegate(IAsyncResult ar2)
                        {
                            try
                            {
                                existingPlayer.EndStart(ar2);
                                Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug, "started existing player for call");
                            }
                            catch (Exception exc)
                            {
                                OnAnnouncementFailed(exc, stoppedHandler);
                            }
                        }, stoppedHandler);
                    }
                    else
                    {
                        Algorithms.BeginCreatePlayerWithNewPoint(MediaReferenceHolder, ssk, point, description, ssk.pointsCreator, delegate(IAsyncResult ar2)
                        {
                            try
                            {
                                IPlayer newPlayer = Algorithms.EndCreatePlayerWithNewPoint(ar2);
                                if (IsDisposed)
                                {
                                    newPlayer.Dispose();
                                    return;
                                }
                                player = newPlayer;
                                Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug, "started new player for call");
                            }
                            catch (Exception exc)
                            {
                                OnAnnouncementFailed(exc, stoppedHandler);
                            }
                        }, stoppedHandler);
                    }
                }
                catch (Exception exc)
                {
                    OnAnnouncementFailed(exc, stoppedHandler);
                }
            });
        }

        private void OnAnnouncementFailed(Exception exc, OperationCompletedEventHandler stoppedHandler)
        {
            Context.OnAnnouncementFailed(this, exc, stoppedHandler);
        }

        /// <summary>
        /// Stops the player and the TTS player; the stopped handlers of the playbacks are told.
        /// </summary>
        public void BeginStopAnnouncement()
        {
            Context.StopPlayer(this, player);
            Context.StopPlayer(this, ttsPlayer);
        }

        /// <summary>
        /// Speaks the text with the voice (null for the default) on the proxy point. The operation
        /// completes when the speech ends.
        /// </summary>
        public IAsyncResult BeginTextToSpeech(string text, string voice, AsyncCallback userCallback)
        {
            Operation op = new Operation(userCallback, "{0}_tts", this);
            AssertIsNotDisposed();
            PlayerDescription description = new PlayerDescription { Descriptor = text, VoiceToken = voice };
            TermWithPoint.BeginGetPoint(delegate(IAsyncResult ar)
            {
                try
                {
                    Point point = TermWithPoint.EndGetPoint(ar);
                    if (point == null || IsDisposed)
                    {
                        throw new ObjectDisposedException(ToString());
                    }
                    if (!point.CanCreateTtsPlayer(description))
                    {
                        throw new Exception(string.Format("point {0} cannot create TTS player", point));
                    }
                    if (ttsPlayer != null)
                    {
                        ttsPlayer.Dispose();
                        ttsPlayer = null;
                    }
                    point.BeginCreateTtsPlayer(description, delegate(IAsyncResult ar2)
                    {
                        try
                        {
                            IPlayer newPlayer = point.EndCreateTtsPlayer(ar2);
                            if (IsDisposed)
                            {
                                newPlayer.Dispose();
                                return;
                            }
                            ttsPlayer = newPlayer;
                        }
                        catch (Exception exc)
                        {
                            op.DoCallbackWithException(exc);
                        }
                    }, delegate(Exception exc)
                    {
                        if (exc != null)
                        {
                            op.OnException(exc);
                        }
                        op.DoCallback();
                    }, null);
                }
                catch (Exception exc)
                {
                    op.DoCallbackWithException(exc);
                }
            });
            return op;
        }

        public void EndTextToSpeech(IAsyncResult ar)
        {
            Operation.End(ar);
        }

        #endregion

        #region recording

        /// <summary>
        /// Starts a recorder on the recorders' point connected to the proxy point (made by the first
        /// record). The operation gives the recorder: disposing it stops that recording.
        /// </summary>
        public IAsyncResult BeginStartRecord(RecorderDescription description, AsyncCallback userCallback)
        {
            Operation op = new Operation(userCallback, "{0}_record", this);
            AssertIsNotDisposed();
            TermWithPoint.BeginGetPoint(delegate(IAsyncResult ar)
            {
                try
                {
                    Point point = TermWithPoint.EndGetPoint(ar);
                    if (point == null || IsDisposed)
                    {
                        throw new ObjectDisposedException(ToString());
                    }
                    if (recorders != null)
                    {
                        Algorithms.RecordersOnSeparatePoint existingRecorders = recorders;
                        existingRecorders.BeginStartNewRecorder(description, delegate(IAsyncResult ar2)
                        {
                            try
                            {
                                existingRecorders.EndStartNewRecorder(ar2);
                                op.returnedValue = existingRecorders.recorders[existingRecorders.recorders.Count - 1];
                            }
                            catch (Exception exc)
                            {
                                op.OnException(exc);
                            }
                            op.DoCallback();
                        });
                    }
                    else
                    {
                        Algorithms.BeginCreateRecordersOnSeparatePoint(MediaReferenceHolder, ssk, point, description, ssk.pointsCreator, delegate(IAsyncResult ar2)
                        {
                            try
                            {
                                Algorithms.RecordersOnSeparatePoint newRecorders = Algorithms.EndCreateRecordersOnSeparatePoint(ar2);
                                op.returnedValue = newRecorders.recorders[0];
                                if (IsDisposed)
                                {
                                    newRecorders.StopAllRecorders();
                                }
                                else if (recorders == null)
                                {
                                    recorders = newRecorders;
                                }
                                else
                                {
                                    // Two first records ran at once: the later recorder is kept
                                    // with the others, so a stop stops it too.
                                    recorders.recorders.AddRange(newRecorders.recorders);
                                }
                            }
                            catch (Exception exc)
                            {
                                op.OnException(exc);
                            }
                            op.DoCallback();
                        });
                    }
                }
                catch (Exception exc)
                {
                    op.DoCallbackWithException(exc);
                }
            });
            return op;
        }

        public IDisposable EndStartRecord(IAsyncResult ar)
        {
            return (IDisposable)Operation.End(ar);
        }

        /// <summary>
        /// Stops every recording of the call.
        /// </summary>
        public void BeginStopRecord()
        {
            try
            {
                if (recorders != null)
                {
                    recorders.StopAllRecorders();
                    Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug, "stopped recorders of call");
                }
            }
            catch (Exception exc)
            {
                Logs.OnException(exc, this, "stopping record", true);
            }
        }

        #endregion

        #region speech recognition

        /// <summary>
        /// Starts recognizing the commands of the list on the proxy point; a recognizer that runs is
        /// replaced. The handler gets each recognized text.
        /// </summary>
        public IAsyncResult BeginCreateSR(string commandList, SpeechRecognitionEventHandler eventHandler, AsyncCallback userCallback)
        {
            Operation op = new Operation(userCallback, "{0}_sr", this);
            AssertIsNotDisposed();
            TermWithPoint.BeginGetPoint(delegate(IAsyncResult ar)
            {
                try
                {
                    Point point = TermWithPoint.EndGetPoint(ar);
                    if (point == null || IsDisposed)
                    {
                        throw new ObjectDisposedException(ToString());
                    }
                    if (!point.CanCreateSpeechRecognizer(commandList))
                    {
                        throw new Exception(string.Format("point {0} cannot create speech recognizer", point));
                    }
                    BeginDestroySR();
                    point.BeginCreateSpeechRecognizer(commandList, ToString(), eventHandler, delegate(IAsyncResult ar2)
                    {
                        try
                        {
                            IDisposable recognizer = point.EndCreateSpeechRecognizer(ar2);
                            if (IsDisposed)
                            {
                                recognizer.Dispose();
                            }
                            else
                            {
                                speechRecognizer = recognizer;
                            }
                        }
                        catch (Exception exc)
                        {
                            op.OnException(exc);
                        }
                        op.DoCallback();
                    });
                }
                catch (Exception exc)
                {
                    op.DoCallbackWithException(exc);
                }
            });
            return op;
        }

        public void EndCreateSR(IAsyncResult ar)
        {
            Operation.End(ar);
        }

        public void BeginDestroySR()
        {
            try
            {
                if (speechRecognizer != null)
                {
                    IDisposable recognizer = speechRecognizer;
                    speechRecognizer = null;
                    recognizer.Dispose();
                }
            }
            catch (Exception exc)
            {
                Logs.OnException(exc, this, "destroying speech recognizer", true);
            }
        }

        #endregion

        #region DTMF

        /// <summary>
        /// DTMF detection is not switchable: the digits of SIP INFO and RFC 2833 are always
        /// reported to the DTMF handlers.
        /// </summary>
        public void SwitchDtmfDetector(bool on)
        {
            Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug, "DTMF detector of call is always on (requested {0})", on ? "on" : "off");
        }

        #endregion

        #region contexts

        public void BeginAddToContext(Context context, MediaDirection direction)
        {
            Context.BeginAddTermToContext(ssk, TermWithPoint, context, direction, contexts);
        }

        /// <summary>
        /// disposeContextIfEmpty: the context is disposed when the call was its last member.
        /// </summary>
        public void BeginRemoveFromContext(Context context, bool disposeContextIfEmpty, OperationCompletedEventHandler callback)
        {
            Context.BeginRemoveTermFromContext(ssk, TermWithPoint, context, contexts, disposeContextIfEmpty, callback);
        }

        /// <summary>
        /// Leaves every other context of the call and joins this one.
        /// </summary>
        public void BeginMoveToContext(Context context, MediaDirection direction, bool disposeContextIfEmpty)
        {
            Context.BeginMoveTermToContext(ssk, TermWithPoint, context, direction, contexts, disposeContextIfEmpty);
        }

        #endregion
    }
}
