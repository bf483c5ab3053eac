/*
 * Mixes media inside this process for one softswitch point. Each peer point outside the process
 * gets one RTP term, and players, TTS players, recorders and speech recognizers add their own
 * terms. After each change to streams, connections or terms, UpdateMediaConnections works out, for
 * every point reachable through two-sided in-process links, which source terms must feed which
 * destination terms, and sends only the difference to the media gateway. Gateway callbacks for
 * digits, TTS events and recognitions are queued onto StaticObjects.Processor before they touch
 * point state. The fax part runs a T.38 session with a SIP call peer and then restores the call's
 * audio session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using CYNOVIA.InProcessMediaResources;
using CYNOVIA.RFC2327;

namespace CYNOVIA.Softswitch
{
    /// <summary>
    /// Media point in this process, made of local terms of the media gateway: one RTP term per
    /// connected SIP call point or media server point, and the players, recorders and speech
    /// recognizers created on it. In-process points connected with each other exchange media
    /// directly between their terms, so the terms of connected in-process points are mixed: every
    /// term that sends media (RTP, optional local term) gets what all the other terms of the group
    /// produce, as the directions of the connections allow. It is the proxy point of a SIP call when
    /// no media server is used, and the central point of a context.
    /// </summary>
    public class InprocessPoint : Point
    {
        /// <summary>
        /// Gives access to the media gateway and fax server through sipModule, and raises the
        /// one-second timer this point listens to until Dispose.
        /// </summary>
        private readonly SoftswitchKernel ssk;
        private readonly ISettings settings;
        /// <summary>
        /// Both codec choices are passed unchanged to every RTP term this point creates, whether on
        /// a remote offer or on a local offer.
        /// </summary>
        private readonly PayloadType forcedCodec;
        private readonly PayloadType desiredCodec;
        /// <summary>
        /// A term of this process that is not owned by the point (the audio device); it both
        /// produces and consumes media.
        /// </summary>
        private readonly LocalMediaTermDisposable optionalLocalTerm;
        /// <summary>
        /// Set inside Dispose before the terms are released. GetTerms, LinkedPoints, the timer
        /// handler and the queued gateway callbacks read it and treat the point as gone.
        /// </summary>
        private bool isDisposed;
        /// <summary>
        /// Only grows, so each RTP term of the point gets a distinct name, including a replacement
        /// stream for the same peer.
        /// </summary>
        private int streamsCounter;
        /// <summary>
        /// Read only when a stream is added with debug media on, so a value set later does not
        /// rename recordings that already exist.
        /// </summary>
        private string calledIdOfSipCall;
        private Action<DateTime, string> signalDetectedHandler;

        /// <summary>
        /// Holds at most one stream per peer point, because AddStream disposes the older one first.
        /// A key is present from stream creation on, even before the peer's connection is recorded
        /// in connectedPoints.
        /// </summary>
        private readonly Dictionary<Point, Stream> streams = new Dictionary<Point, Stream>();
        /// <summary>
        /// Terms of running players. OnPlayerStarted adds them, and OnPlayerStopped or Dispose
        /// removes them.
        /// </summary>
        private readonly List<LocalMediaTermDisposable> playerTerms = new List<LocalMediaTermDisposable>();
        private readonly List<LocalRecorder> recorders = new List<LocalRecorder>();
        private readonly List<LocalMediaTermDisposable> recognizerTerms = new List<LocalMediaTermDisposable>();
        /// <summary>
        /// Connections made by this point into its own terms: (source term, destination term).
        /// </summary>
        private readonly List<KeyValuePair<LocalMediaTermDisposable, LocalMediaTermDisposable>> termConnections = new List<KeyValuePair<LocalMediaTermDisposable, LocalMediaTermDisposable>>();

        public InprocessPoint(string name, ReferenceHolder initialReferenceHolder, SoftswitchKernel ssk, ISettings settings,
            PayloadType forcedCodec, PayloadType desiredCodec, LocalMediaTermDisposable optionalLocalTerm)
            : base(name, initialReferenceHolder)
        {
            this.ssk = ssk;
            this.settings = settings;
            this.forcedCodec = forcedCodec;
            this.desiredCodec = desiredCodec;
            this.optionalLocalTerm = optionalLocalTerm;
            // Removed again in Dispose; until then the kernel's timer event keeps a reference to
            // this point.
            this.ssk.TimerOn1s += ssk_TimerOn1s;
            Logs.WriteToLog(LogModule.points, this, LogLevel.Debug, ">> InprocessPoint..ctor()");
            // At this point there are no streams or linked points, so the local term is its own
            // only source. A term is never connected to itself, so this first update records no
            // connection yet.
            if (optionalLocalTerm != null)
            {
                UpdateMediaConnections(this);
            }
        }

        private IMediaGateway MG
        {
            // Looked up through the kernel on each use rather than stored in the point.
            get { return ssk.sipModule.MG; }
        }

        /// <summary>
        /// The user part of the called URI of the SIP call this point is the proxy of; it names the
        /// debug recordings.
        /// </summary>
        public string CalledIdOfSipCall
        {
            set { calledIdOfSipCall = value; }
        }

        /// <summary>
        /// Keeps the handler of detected signals (time, signal name). The media gateway reports no
        /// signals, so it is not called.
        /// </summary>
        public void EnableSignalDetector(Action<DateTime, string> handler)
        {
            signalDetectedHandler = handler;
        }

        /// <summary>
        /// Called at the start of operations that create or change media, so that once the point is
        /// disposed they fail with ObjectDisposedException carrying the point name.
        /// </summary>
        private void AssertIsNotDisposed()
        {
            if (isDisposed)
                throw new ObjectDisposedException(name);
        }

        #region life cycle

        protected override void OnRelease()
        {
            // Dispose returns at once if isDisposed is already set, so repeated releases do
            // nothing.
            Dispose();
        }

        private void Dispose()
        {
            if (isDisposed)
                return;
            Logs.WriteToLog(LogModule.points, this, LogLevel.Debug, ">> InprocessPoint.Dispose()");
            try
            {
                // isDisposed is set before the final UpdateMediaConnections. That makes GetTerms
                // return an empty list and hides this point from its peers' LinkedPoints, so this
                // point drops all of its connections and its peers drop the ones fed by its terms.
                ssk.TimerOn1s -= ssk_TimerOn1s;
                isDisposed = true;
                // Each list is cleared after its terms are disposed. Handles and player callbacks
                // that run later then find nothing to remove, so they do no second dispose or
                // update.
                foreach (LocalRecorder recorder in recorders)
                    recorder.Dispose();
                recorders.Clear();
                foreach (LocalMediaTermDisposable term in recognizerTerms)
                    if (!term.IsDisposed)
                        term.Dispose();
                recognizerTerms.Clear();
                foreach (LocalMediaTermDisposable term in playerTerms)
                    if (!term.IsDisposed)
                        term.Dispose();
                playerTerms.Clear();
                // Each Stream.Dispose releases the RTP term together with its debug recorders.
                foreach (Stream stream in streams.Values)
                    stream.Dispose();
                streams.Clear();
                // Drops any running fax session and ends a pending fax operation with
                // ObjectDisposedException.
                DisposeFax();
                // the optional local term is not owned by the point: only the connections made into
                // it are removed
                UpdateMediaConnections(this);
            }
            catch (Exception ex)
            {
                // An exception skips the remaining steps but is only logged, so releasing the
                // point never throws to the caller.
                Logs.OnException(ex, this, "disposing", true);
            }
        }

        public override bool IsOperable
        {
            // Turns false as soon as Dispose starts, not when it finishes.
            get { return !isDisposed; }
        }

        #endregion

        #region streams

        /// <summary>
        /// One RTP term toward a peer point that is not in this process.
        /// </summary>
        private class Stream
        {
            public readonly string name;
            public readonly Point peerPoint;
            public readonly LocalRTPTermDisposable rtp;
            /// <summary>
            /// Kept with the stream so that OnRemoteSdpOfConnectedPointUpdated can change the SDP
            /// the handler compares first RTP packets with.
            /// </summary>
            public readonly RFC2833EventHandler eventHandler;
            /// <summary>
            /// Terms recording the stream, one for RX and one for TX. They stay null unless debug
            /// media is on and their creation succeeded.
            /// </summary>
            public ILocalMediaTerm debugRecorderRX;
            public ILocalMediaTerm debugRecorderTX;
            /// <summary>
            /// Full paths exposed through RxDebugRecorderFileName and TxDebugRecorderFileName. They
            /// are assigned before the recorders are created, so they remain set even if recorder
            /// creation then throws.
            /// </summary>
            public string debugRecorderRXFileName;
            public string debugRecorderTXFileName;

            public Stream(string name, Point peerPoint, ILocalRTPTerm rtpTerm, RFC2833EventHandler eventHandler)
            {
                this.name = name;
                this.peerPoint = peerPoint;
                this.rtp = new LocalRTPTermDisposable(rtpTerm);
                this.eventHandler = eventHandler;
            }

            public override string ToString()
            {
                return name;
            }

            /// <summary>
            /// Files go under DebugMediaPath (default c:\debug_media), in a folder named
            /// year_month_day and then a two-digit hour subfolder. At 09:05:07, with calledId 100
            /// and stream name p.rtp.0, the RX file is 09_05_07_100_p.rtp.0_RX.wav in folder 09.
            /// Failures are logged and the stream keeps working without recorders.
            /// </summary>
            public void CreateDebugRecorders(IMediaGateway mg, ISettings settings, string calledId)
            {
                StaticObjects.ReportMainThreadIsAlive();
                try
                {
                    DateTime now = DateTime.Now;
                    string debugMediaPath = StaticObjects.GetSettingsStringValue(SettingsNames.DebugMediaPath, @"c:\debug_media");
                    string dir = Path.Combine(debugMediaPath, string.Format("{0}_{1:D2}_{2:D2}", now.Year, now.Month, now.Day));
                    dir = Path.Combine(dir, string.Format("{0:D2}", now.Hour));
                    string streamName = calledId == null ? name : string.Format("{0}_{1}", calledId, name);
                    debugRecorderRXFileName = Path.Combine(dir, string.Format("{0:D2}_{1:D2}_{2:D2}_{3}_RX.wav", now.Hour, now.Minute, now.Second, streamName));
                    debugRecorderTXFileName = Path.Combine(dir, string.Format("{0:D2}_{1:D2}_{2:D2}_{3}_TX.wav", now.Hour, now.Minute, now.Second, streamName));

                    debugRecorderRX = mg.CreateLocalRecorderWAVPCMA(string.Format("{0}_debug_recorder_RX", name), settings, debugRecorderRXFileName);
                    rtp.Term.CreateConnection(debugRecorderRX, true);
                    debugRecorderTX = mg.CreateLocalRecorderWAVPCMA(string.Format("{0}_debug_recorder_TX", name), settings, debugRecorderTXFileName);
                    rtp.Term.CreateConnection(debugRecorderTX, false);
                }
                catch (Exception exc)
                {
                    Logs.OnException(exc, this, "creating debug recorders", true);
                }
                StaticObjects.ReportMainThreadIsAlive();
            }

            /// <summary>
            /// Safe to call more than once: the RTP term is disposed only if it is not disposed
            /// yet, and each recorder is set to null once released. Recorders are destroyed first,
            /// and if they are COM objects their runtime callable wrappers are released right away.
            /// </summary>
            public void Dispose()
            {
                if (!rtp.IsDisposed)
                    rtp.Dispose();
                if (debugRecorderRX != null)
                {
                    debugRecorderRX.Destroy();
                    if (Marshal.IsComObject(debugRecorderRX))
                        Marshal.ReleaseComObject(debugRecorderRX);
                    debugRecorderRX = null;
                }
                if (debugRecorderTX != null)
                {
                    debugRecorderTX.Destroy();
                    if (Marshal.IsComObject(debugRecorderTX))
                        Marshal.ReleaseComObject(debugRecorderTX);
                    debugRecorderTX = null;
                }
            }
        }

        /// <summary>
        /// Events of one RTP term: RFC 2833 digits are raised by the point; the first RTP packet
        /// from another address than the remote SDP gives makes the term send to that address.
        /// </summary>
        public class RFC2833EventHandler : IRFC2833EventHandler
        {
            private readonly InprocessPoint point;
            /// <summary>
            /// The SDP that first RTP packets are compared with. It is public so that the code
            /// creating the term and OnRemoteSdpOfConnectedPointUpdated can set it.
            /// </summary>
            public SessionDescription remoteSdp;
            /// <summary>
            /// Assigned only after the term exists; while it is null, OnReceivedFirstRtpPacket does
            /// nothing.
            /// </summary>
            public ILocalRTPTerm stream;

            public RFC2833EventHandler(InprocessPoint point)
            {
                this.point = point;
            }

            void IRFC2833EventHandler.OnReceivedDigit(string digit)
            {
                // The digit is handled on the processor queue. Whether the point is disposed is
                // checked when the queued work runs, not when the digit arrives.
                StaticObjects.Processor.Enqueue(delegate
                {
                    try
                    {
                        if (point.isDisposed)
                            return;
                        Logs.WriteToLog(LogModule.points, point, LogLevel.Debug, "received RFC 2833 digit '{0}'", digit);
                        point.RaiseReceivedRfc2833Dtmf(digit);
                    }
                    catch (Exception e)
                    {
                        Logs.OnException(e, point, "processing RFC2833 digit", true);
                    }
                });
            }

            /// <summary>
            /// Runs on the calling thread, unlike the digit handler. Only the first audio stream
            /// with a non-zero port is considered: if its address and port already match the packet
            /// source, nothing changes. Otherwise they are replaced, and the new SDP is stored and
            /// applied with direction Both. For example, with SDP port 4000 and packets arriving
            /// from port 4002 at the same address, the term then sends to port 4002.
            /// </summary>
            void IRFC2833EventHandler.OnReceivedFirstRtpPacket(string remoteIpAddress, int remotePort)
            {
                try
                {
                    Logs.WriteToLog(LogModule.points, point, LogLevel.Debug, "received first RTP packet from {0}:{1}", remoteIpAddress, remotePort);
                    if (point.isDisposed || remoteSdp == null || stream == null)
                        return;
                    // The edits go into a new SessionDescription built from remoteSdp, which
                    // replaces remoteSdp only when an address or port actually changes.
                    SessionDescription sdp = new SessionDescription(remoteSdp);
                    foreach (MediaStreamDescription m in sdp.streams)
                    {
                        if (m.MediaType == MediaType.audio && m.port != 0)
                        {
                            if (m.ConnectionData.Address == remoteIpAddress && m.port == remotePort)
                                return;
                            Logs.WriteToLog(LogModule.points, point, LogLevel.Info, "RTP comes from {0}:{1} instead of {2}:{3}: sending there",
                                remoteIpAddress, remotePort, m.ConnectionData.Address, m.port);
                            m.ConnectionData.Address = remoteIpAddress;
                            m.port = remotePort;
                            remoteSdp = sdp;
                            stream.SetRemoteSDP(sdp, MediaDirection.Both, 0, 0);
                            return;
                        }
                    }
                }
                catch (Exception e)
                {
                    // Errors are logged here and not thrown back into the gateway's callback.
                    Logs.OnException(e, point, "processing first RTP packet", false);
                }
            }
        }

        public bool ContainsStreamAssociatedWithPeerPoint(Point peerPoint)
        {
            // True from stream creation, even before the peer's connection completes, until
            // RemoveStream or Dispose.
            return streams.ContainsKey(peerPoint);
        }

        /// <summary>
        /// Creates the RTP term of the peer point on the peer's SDP offer; the SDP of the term
        /// (GetMediaSessionDescription) is the answer.
        /// </summary>
        public ILocalRTPTerm CreateStreamOnRemoteOffer(SessionDescription offer, Point peerPoint)
        {
            AssertIsNotDisposed();
            Logs.WriteToLog(LogModule.points, this, LogLevel.Debug, ">> InprocessPoint.CreateStreamOnRemoteOffer(peerPoint = {0}) offer = \r\n{1}", peerPoint, offer);
            RFC2833EventHandler eventHandler = new RFC2833EventHandler(this);
            // remoteSdp is set before the term exists, so the first-packet check has the offer.
            // The handler's stream reference is filled in right after creation.
            eventHandler.remoteSdp = offer;
            string streamName = NewStreamName();
            ILocalRTPTerm rtpTerm = MG.CreateLocalRTPTermOnRemoteSDPOffer(streamName, settings, eventHandler, offer,
                MediaDirection.Both, 0, 0, forcedCodec, desiredCodec);
            eventHandler.stream = rtpTerm;
            // AddStream replaces any stream for the same peer and rewires the terms before
            // SetRemoteSDP applies the offer to the new term.
            AddStream(new Stream(streamName, peerPoint, rtpTerm, eventHandler));
            rtpTerm.SetRemoteSDP(offer, MediaDirection.Both, 0, 0);
            return rtpTerm;
        }

        /// <summary>
        /// Creates the RTP term of the peer point on a local offer (GetMediaSessionDescription); the
        /// caller gives the answer to it with SetRemoteSDP.
        /// </summary>
        public ILocalRTPTerm BeginCreateStreamOnLocalOffer(Point peerPoint, RFC2833EventHandler eventHandler)
        {
            AssertIsNotDisposed();
            Logs.WriteToLog(LogModule.points, this, LogLevel.Debug, ">> InprocessPoint.BeginCreateStreamOnLocalOffer(peerPoint = {0})", peerPoint);
            // The caller supplies the handler, and its remoteSdp is not set here. Until someone
            // sets it, rerouting on the first RTP packet stays off.
            string streamName = NewStreamName();
            ILocalRTPTerm rtpTerm = MG.CreateLocalRTPTermOnLocalSDPOffer(streamName, settings, eventHandler,
                MediaDirection.Both, 0, 0, forcedCodec, desiredCodec);
            eventHandler.stream = rtpTerm;
            AddStream(new Stream(streamName, peerPoint, rtpTerm, eventHandler));
            return rtpTerm;
        }

        /// <summary>
        /// A re-INVITE of the peer changed its media: the RTP term sends to the new address.
        /// </summary>
        public void OnRemoteSdpOfConnectedPointUpdated(SessionDescription offer, Point peerPoint)
        {
            Stream stream;
            // On a disposed point the streams dictionary is empty, so the call only logs the
            // warning.
            if (!streams.TryGetValue(peerPoint, out stream))
            {
                Logs.WriteToLog(LogModule.points, this, LogLevel.Warning, "no stream of peer point {0} to update", peerPoint);
                return;
            }
            // The handler's SDP is replaced too, so any later first-packet check compares against
            // the new address.
            stream.eventHandler.remoteSdp = offer;
            stream.rtp.RTPTerm.SetRemoteSDP(offer, MediaDirection.Both, 0, 0);
        }

        private string NewStreamName()
        {
            // With point name p1 this gives p1.rtp.0, then p1.rtp.1, and so on.
            return string.Format("{0}.rtp.{1}", name, streamsCounter++);
        }

        private void AddStream(Stream stream)
        {
            Stream oldStream;
            // Dictionary.Add would throw on a second stream for the same peer, so the old stream
            // is removed and disposed first. The final UpdateMediaConnections drops the entries of
            // its disposed term from termConnections and wires in the new RTP term.
            if (streams.TryGetValue(stream.peerPoint, out oldStream))
            {
                Logs.WriteToLog(LogModule.points, this, LogLevel.Debug, "replacing stream {0} of peer point {1}", oldStream, stream.peerPoint);
                streams.Remove(stream.peerPoint);
                oldStream.Dispose();
            }
            streams.Add(stream.peerPoint, stream);
            // A non-zero DebugMedia setting creates the stream's debug recorders, named with
            // calledIdOfSipCall when it is set.
            if (StaticObjects.GetSettingsIntValue(SettingsNames.DebugMedia, 0) != 0)
                stream.CreateDebugRecorders(MG, settings, calledIdOfSipCall);
            UpdateMediaConnections(this);
        }

        /// <summary>
        /// Does not rewire terms itself; BeginDestroyConnection and the failed-connection path in
        /// BeginCreateOrModifyConnection call UpdateMediaConnections after it.
        /// </summary>
        private void RemoveStream(Point peerPoint)
        {
            Stream stream;
            if (streams.TryGetValue(peerPoint, out stream))
            {
                Logs.WriteToLog(LogModule.points, this, LogLevel.Debug, "destroying stream {0} of peer point {1}", stream, peerPoint);
                streams.Remove(peerPoint);
                stream.Dispose();
            }
        }

        private Stream FirstStream
        {
            // Returns the stream the dictionary enumerates first, or null when there is none.
            // Dictionary does not guarantee that order, so when there are several streams, which
            // one the statistics and debug file names come from is unspecified.
            get
            {
                foreach (Stream stream in streams.Values)
                    return stream;
                return null;
            }
        }

        public override RTPTermMediaStatistics RtpStatistics
        {
            get
            {
                Stream stream = FirstStream;
                // Null when the point has no stream or the first stream's term is already
                // disposed.
                if (stream == null || stream.rtp.IsDisposed)
                    return null;
                return stream.rtp.MediaStatistics;
            }
        }

        public override string RxDebugRecorderFileName
        {
            get
            {
                Stream stream = FirstStream;
                return stream == null ? null : stream.debugRecorderRXFileName;
            }
        }

        public override string TxDebugRecorderFileName
        {
            get
            {
                Stream stream = FirstStream;
                return stream == null ? null : stream.debugRecorderTXFileName;
            }
        }

        /// <summary>
        /// Media received by a stream that has been idle for more than a minute is reported every
        /// second.
        /// </summary>
        private void ssk_TimerOn1s(object sender, EventArgs e)
        {
            if (isDisposed)
                return;
            // The loop walks a copy of the streams, so changes to the dictionary during it do not
            // break the enumeration. A stream is skipped when its term is disposed, when its peer
            // is not in connectedPoints, or when the term's direction lacks the ReceiveOnly bit.
            foreach (Stream stream in new List<Stream>(streams.Values))
            {
                try
                {
                    if (stream.rtp.IsDisposed || !connectedPoints.ContainsKey(stream.peerPoint))
                        continue;
                    if ((stream.rtp.RTPTerm.Direction & MediaDirection.ReceiveOnly) == 0)
                        continue;
                    int idleTimeMs = stream.rtp.RTPTerm.IdleTime;
                    // The event repeats on every tick while the idle time stays above
                    // idleMediaMinTime. For example, with a 60 s threshold and 61000 ms idle time,
                    // the event reports 61 s.
                    if (idleTimeMs > (int)idleMediaMinTime.TotalMilliseconds)
                        RaiseIdleMediaEvent(stream.peerPoint, TimeSpan.FromMilliseconds(idleTimeMs));
                }
                catch (Exception ex)
                {
                    // A failure for one stream is logged, and the remaining streams are still
                    // checked.
                    Logs.OnException(ex, this, "checking idle media", false);
                }
            }
        }

        #endregion

        #region connections

        public override IMediaProcessorLocation MediaProcessorLocation
        {
            // Every in-process point returns the same location object.
            get { return InprocessMediaProcessorLocation.theInstance; }
        }

        public override bool CanConnectWithMultiplePoints
        {
            get { return true; }
        }

        public override bool DoesSomethingBesidesProxy
        {
            // Streams alone do not count: the result is true only while the local term, a player,
            // a recorder or a recognizer exists.
            get { return optionalLocalTerm != null || playerTerms.Count != 0 || recorders.Count != 0 || recognizerTerms.Count != 0; }
        }

        public override bool CanCreateConnection(Type peerPointType, MediaDirection mediaDirection)
        {
            // Compares exact runtime types, so a subclass of the three accepted types gets false;
            // mediaDirection is not used.
            return !isDisposed && (peerPointType == typeof(InprocessPoint) || peerPointType == typeof(SipCallPoint) || peerPointType == typeof(RemoteMediaServerPoint));
        }

        /// <summary>
        /// An in-process peer is linked at once. A SIP call point or a media server point makes the
        /// SDP exchange itself and creates the stream of this point through CreateStreamOnRemoteOffer
        /// or BeginCreateStreamOnLocalOffer. For a connected peer only the direction changes.
        /// </summary>
        public override void BeginCreateOrModifyConnection(Point peerPoint, MediaDirection mediaDirection, AsyncCallback userCallback)
        {
            Logs.WriteToLog(LogModule.points, this, LogLevel.Info, ">> InprocessPoint.BeginCreateOrModifyConnection(peerPoint = {0}, mediaDirection = {1})", peerPoint, mediaDirection);
            // The argument checks run before the disposal check, so a null or self peer is
            // reported as an argument error even on a disposed point.
            if (peerPoint == null)
                throw new ArgumentNullException("peerPoint");
            if (peerPoint == this)
                throw new ArgumentException(string.Format("point {0} cannot be connected with itself", this), "peerPoint");
            AssertIsNotDisposed();

            Operation op = new Operation(userCallback, "conn_{0}_{1}", this, peerPoint);
            // For an existing connection only the direction changes, and the operation completes
            // before this method returns.
            if (connectedPoints.ContainsKey(peerPoint))
            {
                ModifyConnectionDirection(peerPoint, mediaDirection);
                op.DoCallback();
                return;
            }
            if (peerPoint is InprocessPoint)
            {
                // The link is recorded on this side only. Media flows between the two points once
                // the peer has recorded this point as well, because LinkedPoints needs both sides.
                OnConnectedPoint(new PointConnectionInfo(peerPoint, mediaDirection));
                UpdateMediaConnections(this);
                op.DoCallback();
                return;
            }
            if (peerPoint is SipCallPoint || peerPoint is RemoteMediaServerPoint)
            {
                // The direction is flipped because the peer states it from its own side. The
                // peer's exchange creates this point's stream along the way.
                peerPoint.BeginCreateOrModifyConnection(this, MediaDirectionProcedures.GetOppositeDirection(mediaDirection), delegate(IAsyncResult ar)
                {
                    try
                    {
                        peerPoint.EndCreateOrModifyConnection(ar);
                    }
                    catch (Exception ex)
                    {
                        // The failure is stored on op; the cleanup below still runs before the
                        // callback.
                        op.OnException(ex);
                    }
                    // a stream made for a connection that failed is not kept
                    if (!connectedPoints.ContainsKey(peerPoint) && !isDisposed)
                    {
                        RemoveStream(peerPoint);
                        UpdateMediaConnections(this);
                    }
                    op.DoCallback();
                });
                return;
            }
            throw new ArgumentException(@"unknown type of peer point", @"peerPoint");
        }

        public override void EndCreateOrModifyConnection(IAsyncResult ar)
        {
            Operation.End(ar);
        }

        private void ModifyConnectionDirection(Point peerPoint, MediaDirection mediaDirection)
        {
            Logs.WriteToLog(LogModule.points, this, LogLevel.Debug, "modifying direction of connection with {0} to {1}", peerPoint, mediaDirection);
            // Keeps both sides consistent: this side stores mediaDirection, and the peer's record
            // of this point gets the opposite direction. The external peer's RTP term is switched
            // too, and the rewiring then adds or drops source terms that depend on the ReceiveOnly
            // bit.
            connectedPoints[peerPoint].direction = mediaDirection;
            PointConnectionInfo backInfo;
            if (peerPoint.connectedPoints.TryGetValue(this, out backInfo))
                backInfo.direction = MediaDirectionProcedures.GetOppositeDirection(mediaDirection);
            Stream stream;
            if (streams.TryGetValue(peerPoint, out stream) && !stream.rtp.IsDisposed)
                stream.rtp.RTPTerm.Direction = mediaDirection;
            UpdateMediaConnections(this);
        }

        public override IAsyncResult BeginDestroyConnection(Point peerPoint, AsyncCallback userCallback)
        {
            Logs.WriteToLog(LogModule.points, this, LogLevel.Info, ">> InprocessPoint.BeginDestroyConnection(peerPoint = {0})", peerPoint);
            // Also accepted when only a stream exists, so a stream whose connection never
            // completed can still be cleaned up. The operation completes before this method
            // returns.
            if (!connectedPoints.ContainsKey(peerPoint) && !streams.ContainsKey(peerPoint))
                throw new ArgumentException(string.Format("point {0} has no media connection with peer point {1}", this, peerPoint), "peerPoint");
            Operation op = new Operation(userCallback);
            RemoveStream(peerPoint);
            OnDisconnectedPoint(peerPoint);
            // The in-process peer is passed in explicitly. Once disconnected it is no longer
            // reached through LinkedPoints, but it must still drop the connections fed by this
            // point's terms.
            UpdateMediaConnections(this, peerPoint as InprocessPoint);
            op.DoCallback();
            return op;
        }

        public override void EndDestroyConnection(IAsyncResult ar)
        {
            Operation.End(ar);
        }

        #endregion

        #region mixing

        /// <summary>
        /// Each role decides whether a term feeds others, receives, or both. RTP and the local term
        /// do both, players only feed, and recorders and recognizers only receive.
        /// </summary>
        private enum TermRole
        {
            Rtp,
            LocalTerm,
            Player,
            Recorder,
            Recognizer
        }

        private struct PointTerm
        {
            public LocalMediaTermDisposable term;
            public TermRole role;

            public bool IsSource
            {
                get { return role == TermRole.Rtp || role == TermRole.LocalTerm || role == TermRole.Player; }
            }

            public bool IsDestination
            {
                get { return role == TermRole.Rtp || role == TermRole.LocalTerm || role == TermRole.Recorder || role == TermRole.Recognizer; }
            }

            /// <summary>
            /// The recognizer listens to the remote parties only, not to players.
            /// </summary>
            public bool Accepts(PointTerm source)
            {
                if (role == TermRole.Recognizer)
                    return source.role == TermRole.Rtp || source.role == TermRole.LocalTerm;
                // Every other destination accepts any source, so recorders also capture players.
                return true;
            }
        }

        /// <summary>
        /// Builds the list of this point's live terms with their roles. The list is empty once the
        /// point is disposed, and disposed terms are left out so no connection is made to them. A
        /// recorder counts only while both the recorder and its term are alive.
        /// </summary>
        private List<PointTerm> GetTerms()
        {
            List<PointTerm> terms = new List<PointTerm>();
            if (isDisposed)
                return terms;
            foreach (Stream stream in streams.Values)
                if (!stream.rtp.IsDisposed)
                    terms.Add(new PointTerm { term = stream.rtp, role = TermRole.Rtp });
            if (optionalLocalTerm != null && !optionalLocalTerm.IsDisposed)
                terms.Add(new PointTerm { term = optionalLocalTerm, role = TermRole.LocalTerm });
            foreach (LocalMediaTermDisposable term in playerTerms)
                if (!term.IsDisposed)
                    terms.Add(new PointTerm { term = term, role = TermRole.Player });
            foreach (LocalRecorder recorder in recorders)
                if (!recorder.IsDisposed && !recorder.LocalMediaTerm.IsDisposed)
                    terms.Add(new PointTerm { term = recorder.LocalMediaTerm, role = TermRole.Recorder });
            foreach (LocalMediaTermDisposable term in recognizerTerms)
                if (!term.IsDisposed)
                    terms.Add(new PointTerm { term = term, role = TermRole.Recognizer });
            return terms;
        }

        /// <summary>
        /// The in-process points this point is linked with (both sides hold the link).
        /// </summary>
        private IEnumerable<InprocessPoint> LinkedPoints
        {
            get
            {
                foreach (PointConnectionInfo info in connectedPoints.Values)
                {
                    InprocessPoint peer = info.peerPoint as InprocessPoint;
                    // The peer's own record of this point is checked as well, so a link held by
                    // one side only carries no media.
                    if (peer != null && !peer.isDisposed && peer.connectedPoints.ContainsKey(this))
                        yield return peer;
                }
            }
        }

        /// <summary>
        /// The in-process points whose media reaches this point (this point included).
        /// </summary>
        private List<InprocessPoint> GetSourcePoints()
        {
            List<InprocessPoint> result = new List<InprocessPoint> { this };
            // Breadth-first walk: the list grows while it is scanned, and a peer is added when the
            // record held by the point being scanned has the ReceiveOnly bit. Reach is transitive:
            // if A receives from B and B receives from C, C's source terms feed A's destinations
            // directly. The Contains check stops cycles.
            for (int i = 0; i < result.Count; i++)
            {
                InprocessPoint p = result[i];
                foreach (InprocessPoint peer in p.LinkedPoints)
                    if (!result.Contains(peer) && (p.connectedPoints[peer].direction & MediaDirection.ReceiveOnly) != 0)
                        result.Add(peer);
            }
            return result;
        }

        /// <summary>
        /// Sets the connections between the terms of the groups of linked in-process points the
        /// given points belong to.
        /// </summary>
        private static void UpdateMediaConnections(params InprocessPoint[] points)
        {
            // Null entries are skipped, so callers can pass the result of peerPoint as
            // InprocessPoint directly.
            List<InprocessPoint> group = new List<InprocessPoint>();
            foreach (InprocessPoint point in points)
                if (point != null && !group.Contains(point))
                    group.Add(point);
            // The group grows to every point reachable through links in either direction, so each
            // member recomputes the sources that may depend on the changed point.
            for (int i = 0; i < group.Count; i++)
                foreach (InprocessPoint peer in group[i].LinkedPoints)
                    if (!group.Contains(peer))
                        group.Add(peer);

            foreach (InprocessPoint point in group)
            {
                try
                {
                    point.UpdateOwnTermConnections();
                }
                catch (Exception ex)
                {
                    // A failure for one point is logged, and the other points are still updated.
                    Logs.OnException(ex, point, "updating connections of terms", true);
                }
            }
        }

        /// <summary>
        /// Connects every source term whose media reaches this point to every destination term of
        /// this point (a term never to itself), and removes the connections that are no longer
        /// needed.
        /// </summary>
        private void UpdateOwnTermConnections()
        {
            List<KeyValuePair<LocalMediaTermDisposable, LocalMediaTermDisposable>> needed = new List<KeyValuePair<LocalMediaTermDisposable, LocalMediaTermDisposable>>();
            List<PointTerm> ownTerms = GetTerms();
            List<PointTerm> sourceTerms = new List<PointTerm>();
            foreach (InprocessPoint p in GetSourcePoints())
                foreach (PointTerm t in p.GetTerms())
                    if (t.IsSource)
                        sourceTerms.Add(t);
            // Each point owns only the connections into its own destination terms. Example: A has
            // RTP term R1 and player P and is linked both ways with B, which has RTP term R2. A
            // needs P→R1 and R2→R1, and B needs R1→R2 and P→R2. Both calls then hear each other
            // and the player, and neither hears itself.
            foreach (PointTerm destination in ownTerms)
                if (destination.IsDestination)
                    foreach (PointTerm source in sourceTerms)
                        if (source.term != destination.term && destination.Accepts(source))
                            needed.Add(new KeyValuePair<LocalMediaTermDisposable, LocalMediaTermDisposable>(source.term, destination.term));

            string ident = string.Format("{0}.UpdateOwnTermConnections", this);
            IMediaGateway mg = MG;
            // All changes happen while the gateway media is locked under ident; the finally block
            // unlocks it even if a change throws.
            mg.LockMedia(ident);
            try
            {
                // Stale connections are removed before new ones are made, walking a copy because
                // entries are removed. A connection with a disposed term is only dropped from the
                // list, not destroyed through the gateway.
                foreach (KeyValuePair<LocalMediaTermDisposable, LocalMediaTermDisposable> c in new List<KeyValuePair<LocalMediaTermDisposable, LocalMediaTermDisposable>>(termConnections))
                {
                    if (needed.Contains(c))
                        continue;
                    termConnections.Remove(c);
                    if (!c.Key.IsDisposed && !c.Value.IsDisposed)
                    {
                        c.Key.Term.DestroyConnection(c.Value.Term, true);
                        Logs.WriteToLog(LogModule.points, this, LogLevel.Debug, "destroyed connection from {0} to {1}", c.Key.Term.Name, c.Value.Term.Name);
                    }
                }
                foreach (KeyValuePair<LocalMediaTermDisposable, LocalMediaTermDisposable> c in needed)
                {
                    if (termConnections.Contains(c))
                        continue;
                    // A connection is recorded only after CreateConnection returns, so one that
                    // throws is tried again on the next update.
                    c.Key.Term.CreateConnection(c.Value.Term, true);
                    termConnections.Add(c);
                    Logs.WriteToLog(LogModule.points, this, LogLevel.Debug, "created connection from {0} to {1}", c.Key.Term.Name, c.Value.Term.Name);
                }
            }
            finally
            {
                mg.UnlockMedia(ident);
            }
        }

        #endregion

        #region players

        public override bool CanCreatePlayer(PlayerDescription description)
        {
            // The description is not checked; only disposal refuses a player.
            return !isDisposed;
        }

        public override bool CanCreateTtsPlayer(PlayerDescription description)
        {
            return !isDisposed;
        }

        /// <summary>
        /// The player plays into every term the media of this point reaches.
        /// </summary>
        public override IAsyncResult BeginCreatePlayer(PlayerDescription description, AsyncCallback userCallback, OperationCompletedEventHandler stoppedHandler)
        {
            AssertIsNotDisposed();
            // The returned op completes from Player.BeginStart's callback, with the Player as its
            // result or with the start's exception. The player's term joins playerTerms only when
            // the LocalPlayer reports it.
            Player player = new Player(this);
            Operation op = new Operation(userCallback);
            player.BeginStart(description, delegate(IAsyncResult ar)
            {
                try
                {
                    player.EndStart(ar);
                    op.returnedValue = player;
                }
                catch (Exception ex)
                {
                    op.OnException(ex);
                }
                op.DoCallback();
            }, stoppedHandler);
            return op;
        }

        public override IPlayer EndCreatePlayer(IAsyncResult ar)
        {
            return (IPlayer)Operation.End(ar);
        }

        /// <summary>
        /// Speaks description.Descriptor with the voice description.VoiceToken.
        /// </summary>
        public override IAsyncResult BeginCreateTtsPlayer(PlayerDescription description, AsyncCallback userCallback, OperationCompletedEventHandler stoppedHandler, Action<string> ttsNotificationsEventHandler)
        {
            AssertIsNotDisposed();
            // Same flow as BeginCreatePlayer, but with a TtsPlayer, which creates and adds its
            // term during BeginStart.
            TtsPlayer player = new TtsPlayer(this, ttsNotificationsEventHandler);
            Operation op = new Operation(userCallback);
            player.BeginStart(description, delegate(IAsyncResult ar)
            {
                try
                {
                    player.EndStart(ar);
                    op.returnedValue = player;
                }
                catch (Exception ex)
                {
                    op.OnException(ex);
                }
                op.DoCallback();
            }, stoppedHandler);
            return op;
        }

        public override IPlayer EndCreateTtsPlayer(IAsyncResult ar)
        {
            return (IPlayer)Operation.End(ar);
        }

        private void OnPlayerStarted(LocalMediaTermDisposable term)
        {
            // A term reported after the point was disposed is disposed at once instead of being
            // added, because Dispose has already emptied the lists.
            if (isDisposed)
            {
                term.Dispose();
                return;
            }
            playerTerms.Add(term);
            UpdateMediaConnections(this);
        }

        private void OnPlayerStopped(LocalMediaTermDisposable term)
        {
            // Ignores null and any term no longer in the list, because Dispose or an earlier stop
            // already handled it. Each term is therefore disposed and unwired only once.
            if (term == null || !playerTerms.Remove(term))
                return;
            if (!term.IsDisposed)
                term.Dispose();
            UpdateMediaConnections(this);
        }

        /// <summary>
        /// A player of sound files (a LocalPlayer). Stopping it does not call the stopped handler.
        /// </summary>
        private class Player : IPlayer
        {
            private readonly InprocessPoint point;
            /// <summary>
            /// The current LocalPlayer. It is set to null before disposal, so its end notification
            /// no longer matches.
            /// </summary>
            private LocalPlayer localPlayer;
            /// <summary>
            /// Term reported by the LocalPlayer when playback starts; null before that and after a
            /// stop.
            /// </summary>
            private LocalMediaTermDisposable term;

            public Player(InprocessPoint point)
            {
                this.point = point;
            }

            public IAsyncResult BeginStart(PlayerDescription description, AsyncCallback userCallback, OperationCompletedEventHandler stoppedHandler)
            {
                point.AssertIsNotDisposed();
                // Any earlier playback of this object is stopped first. The operation completes at
                // once, while the PCMA playback starts later through the LocalPlayer's started
                // callback.
                Stop();
                Operation op = new Operation(userCallback);
                LocalPlayer newPlayer = new LocalPlayer(description.Descriptor, description.RepeatCount, point.name + ".player", point.MG, point.settings);
                localPlayer = newPlayer;
                newPlayer.Play(PayloadType.PCMA,
                    delegate(LocalMediaTermDisposable t)
                    {
                        term = t;
                        point.OnPlayerStarted(t);
                    },
                    delegate(Exception exc)
                    {
                        // Only the end of the current LocalPlayer clears the state and removes its
                        // term. An older player that was already replaced or stopped only reports
                        // to stoppedHandler.
                        if (localPlayer == newPlayer)
                        {
                            point.OnPlayerStopped(term);
                            term = null;
                            localPlayer = null;
                        }
                        if (stoppedHandler != null)
                            stoppedHandler(exc);
                    });
                op.DoCallback();
                return op;
            }

            public void EndStart(IAsyncResult ar)
            {
                Operation.End(ar);
            }

            public IAsyncResult BeginStop(AsyncCallback userCallback)
            {
                Stop();
                Operation op = new Operation(userCallback);
                op.DoCallback();
                return op;
            }

            public void EndStop(IAsyncResult ar)
            {
                Operation.End(ar);
            }

            private void Stop()
            {
                if (localPlayer != null)
                {
                    // localPlayer is set to null before Dispose, so an end callback raised for
                    // this player fails the identity check in BeginStart.
                    LocalPlayer p = localPlayer;
                    localPlayer = null;
                    p.Dispose();
                    point.OnPlayerStopped(term);
                    term = null;
                }
            }

            public void Dispose()
            {
                Stop();
            }
        }

        /// <summary>
        /// A text to speech player term. Stopping it does not call the stopped handler.
        /// </summary>
        private class TtsPlayer : IPlayer, IPlayerEventHandler
        {
            private readonly InprocessPoint point;
            private readonly Action<string> ttsNotificationsEventHandler;
            private LocalMediaTermDisposable term;
            /// <summary>
            /// Cleared by Stop, so an end that arrives after a requested stop is not reported.
            /// </summary>
            private OperationCompletedEventHandler stoppedHandler;

            public TtsPlayer(InprocessPoint point, Action<string> ttsNotificationsEventHandler)
            {
                this.point = point;
                this.ttsNotificationsEventHandler = ttsNotificationsEventHandler;
            }

            public override string ToString()
            {
                // Also used as the name of the TTS term in the gateway.
                return point.name + ".tts";
            }

            public IAsyncResult BeginStart(PlayerDescription description, AsyncCallback userCallback, OperationCompletedEventHandler stoppedHandler)
            {
                point.AssertIsNotDisposed();
                Stop();
                Operation op = new Operation(userCallback);
                Logs.WriteToLog(LogModule.points, this, LogLevel.Debug, ">> TtsPlayer.BeginStart() text = '{0}', voice = '{1}'", description.Descriptor, description.VoiceToken);
                this.stoppedHandler = stoppedHandler;
                // Unlike Player, the TTS term is created right here, so it joins the point before
                // the operation completes. This object receives the term's gateway events.
                term = new LocalMediaTermDisposable(point.MG.CreateLocalTtsPlayer(ToString(), point.settings, description.Descriptor, description.VoiceToken, PayloadType.PCMA, this));
                point.OnPlayerStarted(term);
                op.DoCallback();
                return op;
            }

            public void EndStart(IAsyncResult ar)
            {
                Operation.End(ar);
            }

            public IAsyncResult BeginStop(AsyncCallback userCallback)
            {
                Stop();
                Operation op = new Operation(userCallback);
                op.DoCallback();
                return op;
            }

            public void EndStop(IAsyncResult ar)
            {
                Operation.End(ar);
            }

            private void Stop()
            {
                // The handler is cleared first. The term is then given to OnPlayerStopped, which
                // disposes it and rewires the point.
                stoppedHandler = null;
                if (term != null)
                {
                    LocalMediaTermDisposable t = term;
                    term = null;
                    point.OnPlayerStopped(t);
                }
            }

            public void Dispose()
            {
                Stop();
            }

            private void OnStopped(Exception exc)
            {
                // Queued to the processor. The handler is read before Stop clears it. If term is
                // already null, playback was already stopped and nothing is reported.
                StaticObjects.Processor.Enqueue(delegate
                {
                    try
                    {
                        OperationCompletedEventHandler stopped = stoppedHandler;
                        if (term == null)
                            return;
                        Stop();
                        if (stopped != null)
                            stopped(exc);
                    }
                    catch (Exception ex)
                    {
                        Logs.OnException(ex, this, "processing end of text to speech", true);
                    }
                });
            }

            void IPlayerEventHandler.OnEndOfFile()
            {
                OnStopped(null);
            }

            void IPlayerEventHandler.OnFailedToOpenFile(string errorMessage)
            {
                // A failure to open becomes an exception passed to the stopped handler.
                OnStopped(new Exception(string.Format("text to speech failed: {0}", errorMessage)));
            }

            void IPlayerEventHandler.OnTtsNotificationEvent(string ttsNotificationEventXml)
            {
                StaticObjects.Processor.Enqueue(delegate
                {
                    try
                    {
                        // Notifications are forwarded only while a term is playing.
                        if (term != null && ttsNotificationsEventHandler != null)
                            ttsNotificationsEventHandler(ttsNotificationEventXml);
                    }
                    catch (Exception ex)
                    {
                        Logs.OnException(ex, this, "processing text to speech notification", false);
                    }
                });
            }
        }

        #endregion

        #region recorders

        public override bool CanCreateRecorder(RecorderDescription description)
        {
            // The description is not checked; only disposal refuses a recorder.
            return !isDisposed;
        }

        /// <summary>
        /// The recorder records the media that reaches this point. Disposing the returned object
        /// ends the recording; description.cb then gets its result.
        /// </summary>
        public override IAsyncResult BeginCreateRecorder(RecorderDescription description, AsyncCallback userCallback)
        {
            AssertIsNotDisposed();
            Operation op = new Operation(userCallback);
            LocalRecorder recorder = new LocalRecorder(name + ".recorder", MG, settings, description.uri,
                description.CompressionCmd, description.CompressionExtraArgs, description.cb);
            // The recorder is listed before the rewiring, so it at once receives every source
            // whose media reaches this point.
            recorders.Add(recorder);
            Logs.WriteToLog(LogModule.points, this, LogLevel.Debug, "point created recorder {0} ({1})", recorder, description);
            UpdateMediaConnections(this);
            // The operation completes at once with a TermHandle. Its first Dispose removes the
            // recorder, disposes it and rewires the point. After the point itself is disposed the
            // recorder is no longer listed, so the handle does nothing.
            op.DoCallback(new TermHandle(this, delegate
            {
                if (recorders.Remove(recorder))
                {
                    recorder.Dispose();
                    UpdateMediaConnections(this);
                }
            }));
            return op;
        }

        public override IDisposable EndCreateRecorder(IAsyncResult ar)
        {
            return (IDisposable)Operation.End(ar);
        }

        /// <summary>
        /// Disposes a recorder or a recognizer of the point once.
        /// </summary>
        private class TermHandle : IDisposable
        {
            private readonly InprocessPoint point;
            private Action dispose;

            public TermHandle(InprocessPoint point, Action dispose)
            {
                this.point = point;
                this.dispose = dispose;
            }

            /// <summary>
            /// The delegate is cleared before it runs, so repeated or nested Dispose calls do
            /// nothing. Its exceptions are logged instead of thrown.
            /// </summary>
            public void Dispose()
            {
                if (dispose == null)
                    return;
                Action d = dispose;
                dispose = null;
                try
                {
                    d();
                }
                catch (Exception ex)
                {
                    Logs.OnException(ex, point, "disposing media term", false);
                }
            }
        }

        #endregion

        #region speech recognizer

        public override bool CanCreateSpeechRecognizer(string commandListName)
        {
            return !isDisposed;
        }

        /// <summary>
        /// The recognizer listens to the media of the remote parties that reaches this point.
        /// </summary>
        public override IAsyncResult BeginCreateSpeechRecognizer(string commandListName, string sourceDescriptor, SpeechRecognitionEventHandler eventHandler, AsyncCallback userCallback)
        {
            AssertIsNotDisposed();
            Operation op = new Operation(userCallback);
            RecognitionEventHandler recognitionEventHandler = new RecognitionEventHandler(this, eventHandler);
            LocalMediaTermDisposable term = new LocalMediaTermDisposable(
                MG.CreateLocalSpeechRecognizer(name + ".recognizer", settings, commandListName, sourceDescriptor, recognitionEventHandler));
            // The recognizer term is wired by the rewiring, which gives it only RTP and local-term
            // sources.
            recognizerTerms.Add(term);
            UpdateMediaConnections(this);
            // Disposing the handle first detaches the event handler, so recognitions still queued
            // on the processor are dropped. It then removes and disposes the term.
            op.DoCallback(new TermHandle(this, delegate
            {
                recognitionEventHandler.eventHandler = null;
                if (recognizerTerms.Remove(term))
                {
                    if (!term.IsDisposed)
                        term.Dispose();
                    UpdateMediaConnections(this);
                }
            }));
            return op;
        }

        public override IDisposable EndCreateSpeechRecognizer(IAsyncResult ar)
        {
            return (IDisposable)Operation.End(ar);
        }

        private class RecognitionEventHandler : ISpeechRecognitionEventHandler
        {
            private readonly InprocessPoint point;
            /// <summary>
            /// Public so the TermHandle can detach it before the term is disposed.
            /// </summary>
            public SpeechRecognitionEventHandler eventHandler;

            public RecognitionEventHandler(InprocessPoint point, SpeechRecognitionEventHandler eventHandler)
            {
                this.point = point;
                this.eventHandler = eventHandler;
            }

            void ISpeechRecognitionEventHandler.OnSpeechCommandRecognized(string text)
            {
                StaticObjects.Processor.Enqueue(delegate
                {
                    try
                    {
                        Logs.WriteToLog(LogModule.points, point, LogLevel.Debug, "point recognized text '{0}'", text);
                        // Checked when the queued work runs, so results arriving after the handle
                        // or the point was disposed are dropped.
                        if (eventHandler != null && !point.isDisposed)
                            eventHandler(text);
                    }
                    catch (Exception e)
                    {
                        Logs.OnException(e, point, "processing recognized command", true);
                    }
                });
            }
        }

        #endregion

        #region DTMF, voice processor, fax

        /// <summary>
        /// Sends the digit as an RFC 2833 event on every stream that can.
        /// </summary>
        public override void BeginSendRfc2833Dtmf(string digit)
        {
            AssertIsNotDisposed();
            // Completes at once despite its name. When no stream can send the digit, the method
            // only logs a warning and does not throw.
            bool sent = false;
            foreach (Stream stream in streams.Values)
                if (!stream.rtp.IsDisposed && stream.rtp.RTPTerm.CanSendDTMFWithRFC2833)
                {
                    stream.rtp.RTPTerm.SendRFC2833Digit(digit);
                    sent = true;
                }
            if (!sent)
                Logs.WriteToLog(LogModule.points, this, LogLevel.Warning, "cannot send RFC 2833 digit '{0}': no stream can send it", digit);
        }

        public override bool CanCreateVoiceProcessor()
        {
            return !isDisposed;
        }

        public override void BeginCreateVoiceProcessorForPeerPoint(Point peerPoint, bool rxOrTxStream, double expandRatio, string callDescriptor)
        {
            AssertIsNotDisposed();
            Stream stream;
            // Requires a stream of that peer and throws ArgumentException otherwise; the arguments
            // go unchanged to its RTP term.
            if (!streams.TryGetValue(peerPoint, out stream))
                throw new ArgumentException(string.Format("point {0} has no stream of peer point {1}", this, peerPoint), "peerPoint");
            stream.rtp.RTPTerm.CreateVoiceProcessor(rxOrTxStream, expandRatio, callDescriptor);
        }

        public override void BeginDestroyVoiceProcessorForPeerPoint(Point peerPoint)
        {
            Stream stream;
            // Does nothing when there is no stream or its term is disposed. There is no disposal
            // check, so it can run on a disposed point.
            if (streams.TryGetValue(peerPoint, out stream) && !stream.rtp.IsDisposed)
                stream.rtp.RTPTerm.DestroyVoiceProcessor();
        }

        /// <summary>
        /// The fax operation of the call, from BeginFaxOperation until its session ends.
        /// </summary>
        private Operation faxOperation;
        /// <summary>
        /// File to send or receive, and its direction (true means send). Both are kept from
        /// BeginFaxOperation for StartFaxSession.
        /// </summary>
        private string faxFileName;
        private bool faxSendOrReceive;
        /// <summary>
        /// A T.38 offer of the peer that waits for the fax operation of the call.
        /// </summary>
        private Operation faxOfferOperation;
        /// <summary>
        /// The running fax server session. StartFaxSession sets it; the session's end or DisposeFax
        /// clears it. BeginFaxSessionOnRemoteSdpOffer completes at once only while it is null.
        /// </summary>
        private IDisposable faxSession;

        private FaxServerWrapperNew FaxServer
        {
            // Looked up through the kernel on each use, like MG.
            get { return ssk.sipModule.FaxServer; }
        }

        public override bool CanCreateFaxOperation()
        {
            return !isDisposed;
        }

        /// <summary>
        /// One fax operation at a time. A T.38 offer of the peer that came first is answered now
        /// (BeginFaxSessionOnRemoteSdpOffer). Otherwise the sending side offers the local T.38 SDP of
        /// the fax server to the call and starts the session on its answer, and the receiving side
        /// waits for the T.38 offer of the peer. The end of the session completes the operation;
        /// after a fax it sent, the call gets its audio SDP again.
        /// </summary>
        public override void BeginFaxOperation(Operation operation, Point peerPoint, string faxFileName, bool sendOrReceive)
        {
            AssertIsNotDisposed();
            if (!(peerPoint is SipCallPoint))
                throw new ArgumentException("invalid peerPoint");
            // Checked after the peer type and before any state changes, so a refused call leaves
            // the running operation untouched.
            if (faxOperation != null)
                throw new InvalidOperationException("another fax operation is in progress");
            faxOperation = operation;
            this.faxFileName = faxFileName;
            faxSendOrReceive = sendOrReceive;
            // A peer offer that arrived earlier is released now. Its owner then calls
            // EndFaxSessionOnRemoteSdpOffer, which starts the session with this operation's file
            // and direction.
            if (faxOfferOperation != null)
            {
                Operation offerOperation = faxOfferOperation;
                faxOfferOperation = null;
                offerOperation.DoCallback();
                return;
            }
            if (!sendOrReceive)
            {
                operation.WriteMessageToLog(LogModule.fax, "waiting for T.38 offer of {0}", peerPoint);
                return;
            }
            SipCallPoint callPoint = (SipCallPoint)peerPoint;
            // The call's local audio SDP is kept before the T.38 re-INVITE so it can be restored
            // after the fax.
            SessionDescription audioSdp = callPoint.localSessionDescription;
            FaxServer.BeginGetLocalSdpOfferOrAnswer(string.Format("{0}.fax", name), delegate(IAsyncResult ar)
            {
                try
                {
                    FaxServerWrapperNew.T38OfferOrAnswer localSdp = FaxServer.EndGetLocalSdpOfferOrAnswer(ar);
                    operation.WriteMessageToLog(LogModule.fax, "sending T.38 offer to {0}", callPoint);
                    callPoint.BeginModifySession(localSdp, delegate(IAsyncResult ar2)
                    {
                        try
                        {
                            SessionDescription answer = callPoint.EndModifySession(ar2);
                            // If the fax server cannot process the answer, the operation ends with
                            // FaxFailureException.
                            if (!FaxServerWrapperNew.CanProcessSDPOffer(answer))
                                throw new FaxFailureException(string.Format("{0} did not accept T.38", callPoint));
                            StartFaxSession(localSdp, answer, delegate(Exception exc)
                            {
                                // Whatever the fax result, the audio session is restored first,
                                // and the operation then ends with that result.
                                RestoreAudioSessionAfterFax(callPoint, audioSdp, exc);
                            });
                        }
                        catch (Exception ex)
                        {
                            // Errors on the sending path end the operation through
                            // OnFaxOperationEnded, which also frees the slot for a new one.
                            OnFaxOperationEnded(ex);
                        }
                    });
                }
                catch (Exception ex)
                {
                    OnFaxOperationEnded(ex);
                }
            });
        }

        /// <summary>
        /// A T.38 re-INVITE of the peer: completes when the call has a fax operation (at once if it
        /// waits for the offer); EndFaxSessionOnRemoteSdpOffer then starts the session.
        /// </summary>
        public void BeginFaxSessionOnRemoteSdpOffer(AsyncCallback userCallback)
        {
            AssertIsNotDisposed();
            Operation op = new Operation(userCallback, "{0}_fax_offer", this);
            // A fax operation with no running session is ready for the offer. Otherwise the offer
            // waits in faxOfferOperation, replacing any offer already waiting there, until
            // BeginFaxOperation releases it.
            if (faxOperation != null && faxSession == null)
            {
                op.DoCallback();
                return;
            }
            op.WriteMessageToLog(LogModule.fax, "T.38 offer waits for a fax operation");
            faxOfferOperation = op;
        }

        /// <summary>
        /// Starts the session of the fax operation on the offer; the local T.38 SDP of the fax
        /// server is the answer. onFaxEnded is called when the session ends.
        /// </summary>
        public ISessionDescription EndFaxSessionOnRemoteSdpOffer(SessionDescription offer, IAsyncResult ar, Action onFaxEnded)
        {
            // Operation.End runs first, so the result of the offer operation is taken before any
            // fax work. The local T.38 SDP is then fetched by calling End right after Begin with
            // no callback. Whether the session ends normally or starting it fails, onFaxEnded runs
            // before the fax operation completes, and a start failure is also rethrown.
            Operation.End(ar);
            try
            {
                FaxServerWrapperNew.T38OfferOrAnswer localSdp = FaxServer.EndGetLocalSdpOfferOrAnswer(FaxServer.BeginGetLocalSdpOfferOrAnswer(string.Format("{0}.fax", name), null));
                StartFaxSession(localSdp, offer, delegate(Exception exc)
                {
                    onFaxEnded();
                    OnFaxOperationEnded(exc);
                });
                return localSdp;
            }
            catch (Exception ex)
            {
                onFaxEnded();
                OnFaxOperationEnded(ex);
                throw;
            }
        }

        /// <summary>
        /// onFaxEnded gets null, or the failure of the session.
        /// </summary>
        private void StartFaxSession(FaxServerWrapperNew.T38OfferOrAnswer localSdp, SessionDescription remoteSdp, Action<Exception> onFaxEnded)
        {
            Logs.WriteToLog(LogModule.fax, this, LogLevel.Info, "starting {0} fax session. fileName = '{1}'", faxSendOrReceive ? "send" : "receive", faxFileName);
            // faxSession is cleared inside the completion before onFaxEnded runs, so the handler
            // sees no running session. A failed session becomes a FaxFailureException carrying the
            // server's status text.
            faxSession = FaxServer.BeginFaxSession(localSdp, faxSendOrReceive, faxFileName, remoteSdp, delegate(bool succeeded, string statusText)
            {
                Logs.WriteToLog(LogModule.fax, this, LogLevel.Info, "fax session finished. {0}", statusText);
                faxSession = null;
                onFaxEnded(succeeded ? null : new FaxFailureException(string.Format("fax operation failed on point {0}. {1}", this, statusText)));
            });
        }

        private void OnFaxOperationEnded(Exception exc)
        {
            // faxOperation is cleared before the operation completes, so its callback can start a
            // new fax operation, and a second call finds nothing to complete.
            Operation op = faxOperation;
            faxOperation = null;
            if (op == null)
                return;
            if (exc != null)
                op.DoCallbackWithException(exc);
            else
                op.DoCallback();
        }

        /// <summary>
        /// The operation ends (with exc) once the call has its audio SDP again.
        /// </summary>
        private void RestoreAudioSessionAfterFax(SipCallPoint callPoint, SessionDescription audioSdp, Exception exc)
        {
            // With nothing to restore, the operation ends at once with the fax result.
            if (isDisposed || callPoint.IsDisposed || audioSdp == null)
            {
                OnFaxOperationEnded(exc);
                return;
            }
            Logs.WriteToLog(LogModule.fax, this, LogLevel.Debug, "restoring audio session of {0} after fax", callPoint);
            // The call's answer goes through OnRemoteSdpOfConnectedPointUpdated, so the RTP stream
            // sends to the address it now gives. A failed restore is only logged, and the
            // operation still ends with the fax result.
            callPoint.BeginModifySession(audioSdp, delegate(IAsyncResult ar)
            {
                try
                {
                    OnRemoteSdpOfConnectedPointUpdated(callPoint.EndModifySession(ar), callPoint);
                }
                catch (Exception ex)
                {
                    Logs.OnException(ex, this, "restoring audio session after fax", false);
                }
                OnFaxOperationEnded(exc);
            });
        }

        /// <summary>
        /// On disposing: the session is destroyed and a waiting fax operation ends with
        /// ObjectDisposedException.
        /// </summary>
        private void DisposeFax()
        {
            faxOfferOperation = null;
            if (faxSession != null)
            {
                faxSession.Dispose();
                faxSession = null;
            }
            // When no operation is pending, OnFaxOperationEnded returns without doing anything.
            OnFaxOperationEnded(new ObjectDisposedException(name));
        }

        #endregion
    }
}
