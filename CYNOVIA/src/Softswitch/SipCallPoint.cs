/*
 * Acts as the media endpoint of one SIP call in a graph of connected points, and carries out SDP
 * offer/answer between that call and a peer point: an in-process media point, a remote media
 * server point or another SipCallPoint. Outgoing session changes go through a serial queue. Each
 * change sends an offer to the remote SDP agent and keeps the queue's stop handler in the
 * operation's tag. EndModifySession runs that handler to let the next change start, and caches any
 * audio answer for callers waiting on the remote SDP. Incoming offers arrive through
 * ISDPAgent.Offer: initial offers are stored for BeginCreateOrModifyConnection to answer, and
 * later offers go to TryProcessSdpOffer, which proxies or terminates T.38 fax, restores audio, or
 * answers with the current local SDP.
 */
using System;
using System.Collections.Generic;
using CYNOVIA.RFC2327;
using System.Runtime.InteropServices;

namespace CYNOVIA.Softswitch
{
	/// <summary>
	/// Joins at most one peer point at a time: CanConnectWithMultiplePoints is false, and
	/// CanCreateConnection requires that no point is connected yet.
	/// </summary>
	public class SipCallPoint : Point, ISDPAgent, IDisposable
	{
		/// <summary>
		/// Agent that receives the offers sent by BeginModifySession; Dispose releases it if it is
		/// a COM object and then drops it.
		/// </summary>
		public ISDPAgent remoteSdpAgent = null;
        /// <summary>
        /// Callers waiting for the remote audio SDP; EndGetRemoteSessionDescriptionOperations
        /// completes them and removes them.
        /// </summary>
        private List<Operation> getRemoteSessionDescriptionOperations = new List<Operation>();
		private bool isDisposed = false;
		public readonly SipCall call;
		/// <summary>
		/// A received offer and its offerer that have not been answered yet. ISDPAgent.Offer or the
		/// T.38 restore path stores them; the answering branches of BeginCreateOrModifyConnection
		/// consume both and clear them.
		/// </summary>
		public SessionDescription sdpOfferToCreateConnection = null;
		public ISDPOfferer sdpOffererToCreateConnection = null;
		/// <summary>
		/// Stream created when this side makes the first offer;
		/// OnFirstSessionModificationOperationEnded gives it the remote SDP and then clears it, so
		/// that happens once.
		/// </summary>
		public ILocalRTPTerm localOfferStream = null;
		private InprocessPoint.RFC2833EventHandler localOfferStreamEH;
		public SessionModificationOperation sessionModificationOperation = null;
		/// <summary>
		/// Set only from an SDP whose first stream is audio, so a T.38 image answer never replaces
		/// it.
		/// </summary>
		private SessionDescription remoteSessionDescription_Audio;
        /// <summary>
        /// Incremented for each modification and used only in operation names, so the third one is
        /// logged as "session modification #3 of ...".
        /// </summary>
        private int sessionModificationsCounter = 0;
        /// <summary>
        /// Runs one session modification at a time; the next one starts only after the stop handler
        /// of the previous one has been called.
        /// </summary>
        private readonly SerialOperationsQueue sessionModificationsQueue;
        public SessionDescription localSessionDescription = null;
        /// <summary>
        /// The modification whose answer is still pending; Dispose tells it that the point went
        /// away.
        /// </summary>
        private SessionModificationOperation currentSessionModificationOperation = null;
        /// <summary>
        /// Non-null while a UDP proxy carries T.38 between the two call legs; ProxyingT38 reports
        /// this state.
        /// </summary>
        private IUdpProxy currentT38Proxy = null;
        /// <summary>
        /// True from the start of a fax session on a received T.38 offer until that session's end
        /// callback runs.
        /// </summary>
        private bool doingFaxOnSdpOffer = false;

        public bool DoingFaxOnSdpOffer
        {
            get { return doingFaxOnSdpOffer; }
        }
        public bool ProxyingT38 { get { return currentT38Proxy != null; } }
        /// <summary>
        /// Status code sent with the answer to the initial offer. It is read from settings and
        /// defaults to SessionProgress. AnswerToInitialOfferWithEarlyMedia may override it, and the
        /// T.38 restore path sets it to OK.
        /// </summary>
        public StatusCode statusCodeForSdpAnswerToCreateConnection = (StatusCode)StaticObjects.GetSettingsIntValue(SettingsNames.InitialResponseStatusCode, (int)StatusCode.SessionProgress);

		/// <summary>
		/// The base point takes its name from the call. The first modification operation is kept
		/// only in the public field, not as the pending modification that Dispose notifies.
		/// </summary>
		public SipCallPoint(SipCall call, ISDPAgent remoteSdpAgent, ReferenceHolder initialReferenceHolder, SessionModificationOperation firstSessionModificationOperation)
			: base(call.name, initialReferenceHolder)
		{
			this.remoteSdpAgent = remoteSdpAgent;
			if (call == null)
				throw new ArgumentNullException("call");
			this.call = call;
            this.sessionModificationsQueue = new SerialOperationsQueue(this);
			this.sessionModificationOperation = firstSessionModificationOperation;
		}

		/// <summary>
		/// Releases the remote agent, destroys any T.38 proxy, marks the point disposed, notifies
		/// the pending modification and cancels queued ones. Exceptions are logged and not
		/// rethrown.
		/// </summary>
		public void Dispose()
		{
			try
			{
                if (remoteSdpAgent != null)
                {
                    if (remoteSdpAgent != null && Marshal.IsComObject(remoteSdpAgent)) Marshal.ReleaseComObject(remoteSdpAgent); remoteSdpAgent = null;
                }
                if (currentT38Proxy != null)
                {
                    currentT38Proxy.Destroy();
                    if (currentT38Proxy != null && Marshal.IsComObject(currentT38Proxy)) Marshal.ReleaseComObject(currentT38Proxy);
                    currentT38Proxy = null;
                }
			    // Set before notifying and cancelling, so any queued modification that still runs
			    // sees the disposed flag and completes without sending an offer.
			    isDisposed = true;
                if (currentSessionModificationOperation != null)
                {
                    currentSessionModificationOperation.OnPointDisposed(name);
                    currentSessionModificationOperation = null;
                }
                sessionModificationsQueue.CancelAll();
			}
			catch (Exception ex)
			{
				Logs.OnException(ex, this, "disposing", true);
			}
		}

        
		public bool IsDisposed
		{
			get
			{
				return isDisposed;
			}
		}

		/// <summary>
		/// Applies the remote audio SDP to the stream created for this side's first offer and then
		/// drops that stream, so a second call does nothing. The call is ignored after disposal.
		/// </summary>
		public void OnFirstSessionModificationOperationEnded()
		{
			if (isDisposed)
				return;
			if (localOfferStream != null)
			{
        		// The RFC 2833 handler is given the same remote SDP as the stream it serves.
        		localOfferStreamEH.remoteSdp = remoteSessionDescription_Audio;
				localOfferStream.SetRemoteSDP(remoteSessionDescription_Audio, MediaDirection.Both, 0, 0);
				localOfferStream = null;
			}
		}

		/// <summary>
		/// Requires a known remote audio SDP. It iterates over a copy because removing from the
		/// list while enumerating it would throw, and each waiter receives the SDP through
		/// DoCallback.
		/// </summary>
		private void EndGetRemoteSessionDescriptionOperations()
		{
			if (remoteSessionDescription_Audio == null)
				throw new InvalidOperationException();
			foreach (Operation o in (new List<Operation>(getRemoteSessionDescriptionOperations)))
			{
				getRemoteSessionDescriptionOperations.Remove(o);
                o.DoCallback(remoteSessionDescription_Audio);
			}
		}

		/// <summary>
		/// Throws instead of returning null when the remote SDP is not known yet;
		/// BeginGetRemoteSessionDescription_Audio waits for it instead.
		/// </summary>
		public SessionDescription RemoteSessionDescription_Audio
		{
			get
			{
				if (remoteSessionDescription_Audio == null)
					throw new InvalidOperationException(string.Format("{0} remote SDP is unknown", this));
				return remoteSessionDescription_Audio;
			}
		}

		/// <summary>
		/// If the remote audio SDP is already known, the operation is completed at once with it.
		/// Otherwise it is queued until EndModifySession caches an audio answer or
		/// AnswerToInitialOfferWithEarlyMedia completes the waiters.
		/// </summary>
		public IAsyncResult BeginGetRemoteSessionDescription_Audio(AsyncCallback userCallback)
		{
			if (remoteSessionDescription_Audio == null)
			{
				Operation o = new Operation(userCallback);
				getRemoteSessionDescriptionOperations.Add(o);
				return o;
			}
			else
			{
				Operation o = new Operation(userCallback);
				o.DoCallback(remoteSessionDescription_Audio);
				return o;
			}
		}

		/// <summary>
		/// Returns the SessionDescription that was passed to the operation's DoCallback.
		/// </summary>
		public SessionDescription EndGetRemoteSessionDescription_Audio(IAsyncResult ar)
		{
            return (SessionDescription)Operation.End(ar);
		}

		/// <summary>
		/// Queues an outgoing offer and returns its operation at once. The caller must call
		/// EndModifySession from the callback, because that call releases the queue for the next
		/// modification.
		/// </summary>
		public IAsyncResult BeginModifySession(SessionDescription sdpOffer, AsyncCallback userCallback)
		{
			if (sdpOffer == null)
				throw new ArgumentNullException("sdpOffer");
			if (isDisposed)
				throw new ObjectDisposedException(ToString());
            SessionModificationOperation newOp = new SessionModificationOperation(userCallback, string.Format(@"session modification #{0} of {1}", ++sessionModificationsCounter, this));
            // Runs when every earlier modification has released the queue. If the point was
            // disposed in the meantime, the callback runs and the queue is released without any
            // offer being sent.
            sessionModificationsQueue.BeginOperation(delegate(SerialOperationsQueue.OperationStopedEventHandler operationStopEventHandler)
            {
                if (isDisposed)
                {
                    newOp.WriteMessageToLog(LogModule.ms_i, @"cannot modify session: point is disposed");
                    userCallback(newOp);
                    operationStopEventHandler();
                    return;
                }
                // Kept so that EndModifySession can release the queue on both success and failure.
                newOp.tag = operationStopEventHandler;
                // When a forced local address is configured, it overwrites the connection address
                // of every stream in the given offer object before the offer is sent.
                string forcedAddress = call.GetStringSettingsValue(SettingsNames.ForcedLocalAddress);
                if (forcedAddress != null)
                    foreach (MediaStreamDescription m in sdpOffer.streams)
                        m.ConnectionData.Address = forcedAddress;
                Logs.WriteToLog(LogModule.ms_i, newOp, LogLevel.Trace, "modifying media session with offer = \r\n{0}", sdpOffer.GetText());
                // The operation itself is passed as the offerer; the remote side's answer
                // completes it and triggers the user's callback.
                remoteSdpAgent.Offer(sdpOffer, newOp);
                currentSessionModificationOperation = newOp;
                this.localSessionDescription = sdpOffer;
            }, delegate()
            {
            }, @"modifying session");
			return newOp;
		}

		/// <summary>
		/// Accepts only operations created by this class. It rethrows a failed modification after
		/// releasing the queue. On success it returns the answer and caches it as the remote audio
		/// SDP only when its first stream is audio, then wakes the callers waiting for that SDP.
		/// </summary>
		public SessionDescription EndModifySession(IAsyncResult ar)
		{
			if ((ar as SessionModificationOperation) == null)
				throw new ArgumentException(@"");
			SessionModificationOperation op = (SessionModificationOperation)ar;
			try
			{
				Operation.End(ar);
			}
			catch
			{
				// a failed modification releases the serial queue too
				if (op.tag != null)
					((SerialOperationsQueue.OperationStopedEventHandler)op.tag)();
				throw;
			}
			currentSessionModificationOperation = null;
			SessionDescription result = op.EndModifySession();
			if (result != null && result.StreamsCount >= 1 && result.streams[0].MediaType == MediaType.audio)
			{
                remoteSessionDescription_Audio = result;
				EndGetRemoteSessionDescriptionOperations();
			}
            // The queue is released last, after the remote SDP and the waiters have been updated,
            // so the next modification starts from the new state.
            SerialOperationsQueue.OperationStopedEventHandler operationStopEventHandler = (SerialOperationsQueue.OperationStopedEventHandler)op.tag;
            if (operationStopEventHandler != null)
                operationStopEventHandler();
			return result;
		}

		public override IMediaProcessorLocation MediaProcessorLocation
		{
			get
			{
				return call.MediaProcessorLocation;
			}
		}

		public override bool DoesSomethingBesidesProxy
		{
			get
			{
				return true;
			}
		}

		public override bool CanConnectWithMultiplePoints
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// Only these three peer types are accepted, and only while no point is connected.
		/// </summary>
		public override bool CanCreateConnection(Type peerPointType, MediaDirection mediaDirection)
		{
			return (peerPointType == typeof(InprocessPoint) || peerPointType == typeof(RemoteMediaServerPoint) || peerPointType == typeof(SipCallPoint)) && connectedPoints.Count == 0;
		}

		/// <summary>
		/// Connects this call leg to a peer point and reports completion through userCallback. A
		/// peer that is already connected completes at once. For an InprocessPoint the route
		/// depends on the call's role and on which side holds the offer.
		/// </summary>
		public override void BeginCreateOrModifyConnection(Point peerPoint, MediaDirection mediaDirection, AsyncCallback userCallback)
		{
            Logs.WriteToLog(LogModule.points, this, LogLevel.Info, ">> CallPoint.BeginCreateOrModifyConnection(peerPoint = {0}, mediaDirection = {1})", peerPoint, mediaDirection);
            #region general actions
            if (peerPoint == null)
				throw new ArgumentNullException("peerPoint");
			if (connectedPoints.ContainsKey(peerPoint))
			{
				new Operation(userCallback).DoCallback();
				return;
			}
			if (peerPoint == this)
				throw new ArgumentException(string.Format("point {0} cannot be connected with itself", this), "peerPoint");
			Logs.WriteToLog(LogModule.points, this, LogLevel.Trace, "connecting peer point {0} to this point {1}", peerPoint, this);
			#endregion
			if (peerPoint is InprocessPoint)
			{
				InprocessPoint ip = peerPoint as InprocessPoint;
                // UAS with a stored initial offer: the in-process point builds a stream that
                // answers it, and the answer goes back with
                // statusCodeForSdpAnswerToCreateConnection.
                if (call.role == TransactionRole.UAS && sdpOfferToCreateConnection != null && sdpOffererToCreateConnection != null)
                {
                    try
                    {
                        ILocalRTPTerm stream = ip.CreateStreamOnRemoteOffer(sdpOfferToCreateConnection, this);
                        ISessionDescription sdpAnswer = stream.GetMediaSessionDescription();
                        SessionDescription sdpAnswerSd = SessionDescription.Parse(sdpAnswer);
                        // The COM description is released right after it has been parsed into a
                        // managed SessionDescription.
                        if (sdpAnswer != null && Marshal.IsComObject(sdpAnswer)) Marshal.ReleaseComObject(sdpAnswer);
                        // When DeclareAllCodecsInSdpAnswer is non-zero, any of PCMA, PCMU, G729
                        // and G723 missing from the first stream is appended in that order. For
                        // example, an answer listing only PCMU becomes PCMU, PCMA, G729, G723.
                        if (StaticObjects.GetSettingsIntValue(SettingsNames.DeclareAllCodecsInSdpAnswer, 0) != 0)
                        {
                            List<PayloadType> ptl = sdpAnswerSd.streams[0].payloadTypes;
                            if (!ptl.Contains(PayloadType.PCMA))
                                ptl.Add(PayloadType.PCMA);
                            if (!ptl.Contains(PayloadType.PCMU))
                                ptl.Add(PayloadType.PCMU);
                            if (!ptl.Contains(PayloadType.G729))
                                ptl.Add(PayloadType.G729);
                            if (!ptl.Contains(PayloadType.G723))
                                ptl.Add(PayloadType.G723);
                        }
                        sdpOffererToCreateConnection.Answer(this, sdpAnswerSd, statusCodeForSdpAnswerToCreateConnection, null);
                        localSessionDescription = SessionDescription.Parse(sdpAnswerSd);
                        OnConnectedPoint(new PointConnectionInfo(peerPoint, mediaDirection));
                        new Operation(userCallback).DoCallback();
                    }
                    finally
                    {
                        sdpOfferToCreateConnection = null;
                        if (sdpOffererToCreateConnection != null && Marshal.IsComObject(sdpOffererToCreateConnection)) Marshal.ReleaseComObject(sdpOffererToCreateConnection);
                        sdpOffererToCreateConnection = null;
                    }
                }
                else if (call.role == TransactionRole.UAC && call.dontSendSdpInInitialInvite == true && sdpOfferToCreateConnection != null)
                {
                    try
                    {
                        ILocalRTPTerm stream = ip.CreateStreamOnRemoteOffer(sdpOfferToCreateConnection, this);
                        ISessionDescription sdpAnswer = stream.GetMediaSessionDescription();
                        SessionDescription sdpAnswerSd = SessionDescription.Parse(sdpAnswer);
                        if (sdpAnswer != null && Marshal.IsComObject(sdpAnswer)) Marshal.ReleaseComObject(sdpAnswer);
                        if (StaticObjects.GetSettingsIntValue(SettingsNames.DeclareAllCodecsInSdpAnswer, 0) != 0)
                        {
                            List<PayloadType> ptl = sdpAnswerSd.streams[0].payloadTypes;
                            if (!ptl.Contains(PayloadType.PCMA))
                                ptl.Add(PayloadType.PCMA);
                            if (!ptl.Contains(PayloadType.PCMU))
                                ptl.Add(PayloadType.PCMU);
                            if (!ptl.Contains(PayloadType.G729))
                                ptl.Add(PayloadType.G729);
                            if (!ptl.Contains(PayloadType.G723))
                               ptl.Add(PayloadType.G723);
                        }
                        sdpOffererToCreateConnection.Answer(this, sdpAnswerSd, statusCodeForSdpAnswerToCreateConnection, null);
                        localSessionDescription = SessionDescription.Parse(sdpAnswerSd);
                        OnConnectedPoint(new PointConnectionInfo(peerPoint, mediaDirection));
                        new Operation(userCallback).DoCallback();
                    }
                    finally
                    {
                        sdpOfferToCreateConnection = null;
                        if (sdpOffererToCreateConnection != null && Marshal.IsComObject(sdpOffererToCreateConnection)) Marshal.ReleaseComObject(sdpOffererToCreateConnection);
                        sdpOffererToCreateConnection = null;
                    }
                }
                else if (call.role == TransactionRole.UAC && call.InviteSessionState == SessionState.Null)
                {
                    localOfferStreamEH = new InprocessPoint.RFC2833EventHandler(ip);
                    localOfferStream = ip.BeginCreateStreamOnLocalOffer(this, localOfferStreamEH);
                    localOfferStreamEH.stream = localOfferStream;
                    OnConnectedPoint(new PointConnectionInfo(peerPoint, mediaDirection));
                    new Operation(userCallback).DoCallback();
                }
                else if (call.role == TransactionRole.UAS && call.receivedInviteWithoutSdp == true)
                {
                    localOfferStreamEH = new InprocessPoint.RFC2833EventHandler(ip);
                    localOfferStream = ip.BeginCreateStreamOnLocalOffer(this, localOfferStreamEH);
                    localOfferStreamEH.stream = localOfferStream;
                    AsyncCallback answerCallback = new AsyncCallback(delegate(IAsyncResult ar)
                    {
                        SessionModificationOperation op = (SessionModificationOperation)ar;
                        SessionDescription sdpAnswer = op.EndModifySession();
                        localOfferStream.SetRemoteSDP(sdpAnswer, MediaDirection.Both, 0, 0);
                        OnConnectedPoint(new PointConnectionInfo(peerPoint, mediaDirection));
                        new Operation(userCallback).DoCallback();
                    });
                    SessionModificationOperation newOp = new SessionModificationOperation(answerCallback, string.Format(@"(200 OK offer) session modification #{0} of {1}", ++sessionModificationsCounter, this));
                    ISessionDescription offerSd = localOfferStream.GetMediaSessionDescription();
                    SessionDescription offer = SessionDescription.Parse(offerSd);
                    // The offer is recorded as the local SDP before it is sent, so a re-INVITE
                    // that arrives meanwhile is answered with it.
                    this.localSessionDescription = offer;
                    if (offerSd != null && Marshal.IsComObject(offerSd)) Marshal.ReleaseComObject(offerSd);
                    call.remoteSdpAgent.Offer(offer, newOp);
                }
                else
                {
                    InprocessPoint.RFC2833EventHandler rfc2833EventHandler = new InprocessPoint.RFC2833EventHandler(ip);
                    rfc2833EventHandler.remoteSdp = RemoteSessionDescription_Audio;
                    ILocalRTPTerm proxyStream = ip.BeginCreateStreamOnLocalOffer(this, rfc2833EventHandler);
                    proxyStream.Direction = MediaDirectionProcedures.GetOppositeDirection(mediaDirection);
                    ISessionDescription offerSd = proxyStream.GetMediaSessionDescription();
                    SessionDescription offer;
                    try
                    {
                        offer = SessionDescription.Parse(offerSd);
                    }
                    finally
                    {
                        if (offerSd != null && Marshal.IsComObject(offerSd)) Marshal.ReleaseComObject(offerSd);
                    }
                    Operation op = new Operation(userCallback);
                    // After the answer, the stream gets the remote audio SDP cached by
                    // EndModifySession. A failure is recorded on op, but userCallback still runs,
                    // so EndCreateOrModifyConnection rethrows it.
                    BeginModifySession(offer, delegate(IAsyncResult ar1)
                    {
                        try
                        {
                            EndModifySession(ar1);
                            proxyStream.SetRemoteSDP(RemoteSessionDescription_Audio, MediaDirection.Both, 0, 0);
                            OnConnectedPoint(new PointConnectionInfo(peerPoint, mediaDirection));
                        }
                        catch (Exception ex)
                        {
                            op.OnException(ex);
                        }
                        op.DoCallback();
                    }
                    );
                }
				return;
			}
			// The remote media server point makes the connection from its side with the opposite
			// direction; this point does not call OnConnectedPoint itself here.
			if (peerPoint is RemoteMediaServerPoint)
			{
                Operation op = new Operation(userCallback);
                peerPoint.BeginCreateOrModifyConnection(this, MediaDirectionProcedures.GetOppositeDirection(mediaDirection), delegate(IAsyncResult ar)
                {
                    try
                    {
                        peerPoint.EndCreateOrModifyConnection(ar);
                    }
                    catch (Exception e)
                    {
                        op.OnException(e);
                    }
                    op.DoCallback();
                });
				return;
			}

            // Bridges two call legs in three steps: wait for the peer's remote audio SDP, offer it
            // to this leg's remote side, then offer this leg's answer to the peer's remote side.
            // The connection is recorded only after the last answer arrives.
            if (peerPoint is SipCallPoint)
            {
                SipCallPoint peerCallPoint = peerPoint as SipCallPoint;
                Operation op = new Operation(userCallback);
                peerCallPoint.BeginGetRemoteSessionDescription_Audio(delegate(IAsyncResult ar1)
                {
                    SessionDescription sd = peerCallPoint.EndGetRemoteSessionDescription_Audio(ar1);
                    try
                    {
                        BeginModifySession(sd, delegate(IAsyncResult ar2)
                        {
                            try
                            {
                                SessionDescription sdpAnswer = EndModifySession(ar2);
                                peerCallPoint.BeginModifySession(sdpAnswer, delegate(IAsyncResult ar3)
                                {
                                    try
                                    {
                                        peerCallPoint.EndModifySession(ar3);
                                        OnConnectedPoint(new PointConnectionInfo(peerCallPoint, mediaDirection));
                                    }
                                    catch (Exception e)
                                    {
                                        op.OnException(e);
                                    }
                                    op.DoCallback();
                                });
                            }
                            catch (Exception ex)
                            {
                                // Errors from this leg's modification or from starting the peer's
                                // modification complete op with the exception.
                                op.DoCallbackWithException(ex);;
                            }
                        });
                    }
                    catch (Exception ex)
                    {
                        op.DoCallbackWithException(ex); ;
                    }
                });
                return;
            }
            // Any other peer type is rejected.
            throw new ArgumentException(@"unknown type of peer point", @"peerPoint");
		}

		public override void EndCreateOrModifyConnection(IAsyncResult ar)
		{
            Operation.End(ar);
		}

		/// <summary>
		/// A disposed point may always drop its connection. Otherwise the INVITE session must be
		/// Confirmed or Connecting, and EnableReinviteUAC (default 1) must be non-zero.
		/// </summary>
		public override bool CanDestroyConnection(Point peerPoint)
		{
			if (isDisposed)
				return true;
			if (call.InviteSessionState != SessionState.Confirmed && call.InviteSessionState != SessionState.Connecting)
			{
				Logs.WriteToLog(LogModule.points, this, LogLevel.Info, "call cannot destroy connection with {0}: invite session is not confirmed", peerPoint);
				return false;
			}
			if (call.Settings.GetInt32SettingsValue(SettingsNames.EnableReinviteUAC, 1) == 0)
			{
				Logs.WriteToLog(LogModule.points, this, LogLevel.Info, "call cannot destroy connection with {0}: re-invite is disabled", peerPoint);
				return false;
			}
			return true;
		}

		/// <summary>
		/// The unknown-peer check comes before the disposed check, so even a disposed point throws
		/// for a peer it is not connected to. For the supported types this only removes the peer
		/// from connectedPoints, with no SDP exchange, and completes at once.
		/// </summary>
		public override IAsyncResult BeginDestroyConnection(Point peerPoint, AsyncCallback userCallback)
		{
			if (!connectedPoints.ContainsKey(peerPoint))
				throw new ArgumentException(string.Format("point {0} has no media connection with peer point {1}", this, peerPoint), "peerPoint");
			if (isDisposed)
			{
				Operation op = new Operation(userCallback);
				op.DoCallback();
				return op;
			}
			if (peerPoint is SipCallPoint || peerPoint is InprocessPoint || peerPoint is RemoteMediaServerPoint)
			{
				OnDisconnectedPoint(peerPoint);
				Operation op = new Operation(userCallback);
				op.DoCallback();
				return op;
			}
            throw new ArgumentException(@"unknown type of peer point", @"peerPoint");
		}

		public override void EndDestroyConnection(IAsyncResult ar)
		{
		}

        /// <summary>
        /// Set once the initial offer has been handed to proxy point creation; from then on every
        /// offer is treated as a re-INVITE in TryProcessSdpOffer.
        /// </summary>
        private bool initialOfferWasProcessed = false;
        public bool InitialOfferWasProcessed { get { return initialOfferWasProcessed; } }

		/// <summary>
		/// Receives offers from the SIP side and routes them by whether the initial offer has been
		/// processed and by the call's role. Any exception is logged and answered with
		/// ServerInternalError.
		/// </summary>
		void ISDPAgent.Offer(ISessionDescription offer, ISDPOfferer offerer)
		{
            try
            {
            StaticObjects.ReportMainThreadIsAlive();
            // UAC whose INVITE had no SDP: the first offer is stored and proxy point creation
            // starts at once, which leads to the UAC branch of BeginCreateOrModifyConnection that
            // answers it.
            if (call.dontSendSdpInInitialInvite == true && !initialOfferWasProcessed)
            {
                StaticObjects.ReportMainThreadIsAlive();
                // The stored offer and the cached remote SDP come from two separate Parse calls.
                this.sdpOfferToCreateConnection = SessionDescription.Parse(offer);
                this.sdpOffererToCreateConnection = offerer;
                SessionDescription sdOffer = SessionDescription.Parse(offer);
                if (sdOffer.StreamsCount >= 1 && sdOffer.streams[0].MediaType == MediaType.audio)
                {
                    remoteSessionDescription_Audio = sdOffer;
                }
                if (offer != null && Marshal.IsComObject(offer)) Marshal.ReleaseComObject(offer);
                call.BeginCreateAndConnectProxyPoint(null);
                initialOfferWasProcessed = true;
            }
            else if (call.role == TransactionRole.UAS && !initialOfferWasProcessed)
            {
                // The offer has arrived, so the call no longer counts as having received an INVITE
                // without SDP.
                call.receivedInviteWithoutSdp = false;
                StaticObjects.ReportMainThreadIsAlive();
                this.sdpOfferToCreateConnection = SessionDescription.Parse(offer);
                this.sdpOffererToCreateConnection = offerer;
                StaticObjects.ReportMainThreadIsAlive();
                SessionDescription sdOffer = SessionDescription.Parse(offer);
                if (sdOffer.StreamsCount >= 1 && sdOffer.streams[0].MediaType == MediaType.audio)
                {
                    remoteSessionDescription_Audio = sdOffer;
                }
                StaticObjects.ReportMainThreadIsAlive();
                if (offer != null && Marshal.IsComObject(offer)) Marshal.ReleaseComObject(offer);
                StaticObjects.ReportMainThreadIsAlive();
            }
            else
            {
                // Every offer after the initial one is handled as a re-INVITE.
                StaticObjects.ReportMainThreadIsAlive();
                TryProcessSdpOffer(offer, offerer);
                StaticObjects.ReportMainThreadIsAlive();
            }
            }
            catch (Exception ex)
            {
                Logs.OnException(ex, this, "processing SDP offer", true);
                StaticObjects.ReportMainThreadIsAlive();
                offerer.Answer(this, null, StatusCode.ServerInternalError, null);
                StaticObjects.ReportMainThreadIsAlive();
            }
            StaticObjects.ReportMainThreadIsAlive();
		}

        /// <summary>
        /// Allowed once; a second call throws InvalidOperationException. It optionally overrides
        /// the status code used for the stored offer's answer, starts proxy point creation with
        /// successfullCallback, and marks the initial offer processed.
        /// </summary>
        public void AnswerToInitialOfferWithEarlyMedia(StatusCode? customStatusCodeForSdpAnswer, Action successfullCallback)
        {
            if (initialOfferWasProcessed)
                throw new InvalidOperationException();
            if (customStatusCodeForSdpAnswer != null)
                statusCodeForSdpAnswerToCreateConnection = (StatusCode)customStatusCodeForSdpAnswer;
            StaticObjects.ReportMainThreadIsAlive();
            call.BeginCreateAndConnectProxyPoint(successfullCallback);
            initialOfferWasProcessed = true;
            StaticObjects.ReportMainThreadIsAlive();
            // receivedInviteWithoutSdp is nullable. When it is null or false, the waiters are
            // completed, which throws InvalidOperationException if the initial offer's first
            // stream was not audio, because no remote audio SDP was cached then.
            if (call.receivedInviteWithoutSdp == null || call.receivedInviteWithoutSdp == false)
                EndGetRemoteSessionDescriptionOperations();
        }
	    

		void ISDPAgent.CancelLastOffer()
		{
			throw new Exception("The method or operation is not implemented.");
		}

        /// <summary>
        /// Handles a re-INVITE offer from this leg (endpoint1) in one of four ways: proxy a T.38
        /// offer to the connected call, run a local fax session, tear down T.38 and restore audio,
        /// or answer 200 OK with the unchanged local SDP.
        /// </summary>
        private void TryProcessSdpOffer(ISessionDescription offer, ISDPOfferer endpoint1Offerer)
        {
            call.OnReInviteReceived();
            #region general actions

            SessionDescription offerFromEndpoint1 = SessionDescription.Parse(offer);
            SipCall connectedCall = call.ConnectedCall;
            #endregion
            #region detecting T.38

            // T.38 offer from this leg while a connected call exists and no proxy is active: a UDP
            // proxy is placed between the two legs, and the offer is forwarded to the other leg
            // with the proxy's second address and port.
            if (offerFromEndpoint1.StreamsCount == 1 && offerFromEndpoint1.streams[0].MediaType == MediaType.image && connectedCall != null && currentT38Proxy == null)   // re-invite with T.38 from endpoint1
            {
                #region proxying re-invite with T.38

                Logs.WriteToLog(LogModule.fax, this, LogLevel.Trace, "proxying T.38 re-invite: received from endpoint1:\r\n{0}", offerFromEndpoint1.ToString());

                MediaStreamDescription media = offerFromEndpoint1.streams[0];
                // Side 1 of the proxy targets endpoint1's offered address and port. Side 2 is
                // begun toward the first host name of the connected call's media processor and is
                // finished once endpoint2 answers.
                currentT38Proxy = call.SSK.sipModule.MG.CreateUdpProxy(call.name + @".udpproxy");
                string localAddress1;
                int localPort1;
                currentT38Proxy.Connect1(media.ConnectionData.Address, media.port, out localAddress1, out localPort1);
                string localAddress2;
                int localPort2;
                currentT38Proxy.BeginConnect2(connectedCall.MediaProcessorLocation.HostNames[0], out localAddress2, out localPort2);
                // For example, if the proxy returns 6002 as localPort2, endpoint2 receives
                // endpoint1's offer with port 6002 and address localAddress2 in place of
                // endpoint1's own.
                SessionDescription localSdp = new SessionDescription(offerFromEndpoint1);
                localSdp.streams[0].port = localPort2;
                localSdp.streams[0].ConnectionData.Address = localAddress2;
                Logs.WriteToLog(LogModule.fax, this, LogLevel.Trace, "proxying T.38 re-invite: sending to endpoint2:\r\n{0}", localSdp.ToString());
                SipCallPoint endpoint2 = connectedCall.SipCallPoint;
                endpoint2.BeginModifySession(localSdp, delegate(IAsyncResult ar0)
                {
                    try
                    {
                        SessionDescription sdpFromEndpoint2 = endpoint2.EndModifySession(ar0);
                        Logs.WriteToLog(LogModule.fax, this, LogLevel.Trace, "proxying T.38 re-invite: modified endpoint2 media session (received SDP answer)");
                        // If the proxy was cleared while endpoint2 was answering, nothing more is
                        // done in this callback, and endpoint1's offerer is only released.
                        if (currentT38Proxy != null)
                        {
                            // A T.38 answer must carry exactly one stream.
                            if (sdpFromEndpoint2.StreamsCount != 1)
                                throw new Exception("invalid T.38 SDP answer: streams count != 1");
                            MediaStreamDescription streamD = sdpFromEndpoint2.streams[0];
                            currentT38Proxy.EndConnect2(streamD.ConnectionData.Address, streamD.port);
                            SessionDescription sdp = new SessionDescription(sdpFromEndpoint2);
                            sdp.streams[0].port = localPort1;
                            sdp.streams[0].ConnectionData.Address = localAddress1;
                            // The answer to endpoint1 takes endpoint2's answer with the proxy's
                            // first address and port substituted.
                            endpoint1Offerer.Answer(this, sdp, StatusCode.OK, null);
                            // Both proxy points then drop their connections to SipCallPoints in
                            // both directions. Keys are copied because destroying connections
                            // changes connectedPoints.
                            connectedCall.BeginGetPoint(delegate(IAsyncResult ar)
                            {
                                Point proxyPoint = connectedCall.EndGetPoint(ar);
                                foreach (Point p in new List<Point>(proxyPoint.connectedPoints.Keys))
                                    if (p is SipCallPoint)
                                    {
                                        proxyPoint.BeginDestroyConnection(p, delegate(IAsyncResult ar2)
                                        {
                                            proxyPoint.EndDestroyConnection(ar2);
                                        });
                                        p.BeginDestroyConnection(proxyPoint, delegate(IAsyncResult ar2)
                                        {
                                            proxyPoint.EndDestroyConnection(ar2);
                                        });
                                    }
                            });
                            call.BeginGetPoint(delegate(IAsyncResult ar)
                            {
                                Point proxyPoint = connectedCall.EndGetPoint(ar);
                                foreach (Point p in new List<Point>(proxyPoint.connectedPoints.Keys))
                                    if (p is SipCallPoint)
                                    {
                                        proxyPoint.BeginDestroyConnection(p, delegate(IAsyncResult ar2)
                                        {
                                            proxyPoint.EndDestroyConnection(ar2);
                                        });
                                        p.BeginDestroyConnection(proxyPoint, delegate(IAsyncResult ar2)
                                        {
                                            proxyPoint.EndDestroyConnection(ar2);
                                        });
                                    }
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        // Defaults to NotAcceptableHere. When the inner exception is an
                        // SdpOfferFailedException, its status and text are sent instead, and the
                        // proxy is destroyed.
                        StatusCode statusCode = StatusCode.NotAcceptableHere;
                        string statusText = null;
                        ex = Logs.GetInnerException(ex);
                        if (ex is SdpOfferFailedException)
                        {
                            statusCode = (ex as SdpOfferFailedException).status;
                            statusText = (ex as SdpOfferFailedException).statusText; 
                        }
                        endpoint1Offerer.Answer(this, null, statusCode, statusText);
                        currentT38Proxy.Destroy();
                        if (currentT38Proxy != null && Marshal.IsComObject(currentT38Proxy)) Marshal.ReleaseComObject(currentT38Proxy);
                        currentT38Proxy = null;
                        Logs.OnException(ex, this, "T.38 proxy endpoint2 session modification", false);
                    }
                    // Runs after success and after failure.
                    if (endpoint1Offerer != null && Marshal.IsComObject(endpoint1Offerer)) Marshal.ReleaseComObject(endpoint1Offerer);
                });
                #endregion
            }
            else if (offerFromEndpoint1.StreamsCount == 1 && offerFromEndpoint1.streams[0].MediaType == MediaType.image && this.connectedPoints.Count == 1) // re-invite with T.38 from endpoint2
            {
                #region do T.38 fax session

                Logs.WriteToLog(LogModule.fax, this, LogLevel.Trace, "starting fax session on T.38 re-invite. SDP offer:\r\n{0}", offerFromEndpoint1.ToString());
                Point ip = null;
                foreach (Point p in this.connectedPoints.Keys)
                    ip = p;
                if (ip is InprocessPoint)
                {
                    ((InprocessPoint)ip).BeginFaxSessionOnRemoteSdpOffer(delegate(IAsyncResult ar)
                    {
                        ISessionDescription sdpAnswer = ((InprocessPoint)ip).EndFaxSessionOnRemoteSdpOffer(offerFromEndpoint1, ar, delegate()
                        {
                            doingFaxOnSdpOffer = false;
                        });
                        endpoint1Offerer.Answer(this, sdpAnswer, StatusCode.OK, null);
                    });
                    // Set after the fax session has been started; the end callback passed to
                    // EndFaxSessionOnRemoteSdpOffer clears it.
                    doingFaxOnSdpOffer = true;
                }
                #endregion
            }
            else if (currentT38Proxy != null || (call.ConnectedCall != null && call.ConnectedCall.SipCallPoint.currentT38Proxy != null))     // re-invite from endpoint1 replacing (or deleting) an active T.38 SDP session
            {
                #region replacing/deleting T.38 session, restoring initial audio session

                Logs.WriteToLog(LogModule.fax, this, LogLevel.Trace, "restoring audio session after T.38");
                if (currentT38Proxy != null)
                {
                    currentT38Proxy.Destroy();
                    if (currentT38Proxy != null && Marshal.IsComObject(currentT38Proxy)) Marshal.ReleaseComObject(currentT38Proxy);
                    currentT38Proxy = null;
                }
                if (call.ConnectedCall != null && call.ConnectedCall.SipCallPoint.currentT38Proxy != null)
                {
                    call.ConnectedCall.SipCallPoint.currentT38Proxy.Destroy();
                    if (call.ConnectedCall.SipCallPoint.currentT38Proxy != null && Marshal.IsComObject(call.ConnectedCall.SipCallPoint.currentT38Proxy)) Marshal.ReleaseComObject(call.ConnectedCall.SipCallPoint.currentT38Proxy);
                    call.ConnectedCall.SipCallPoint.currentT38Proxy = null;
                }
                // The offer is stored for the answering branches of BeginCreateOrModifyConnection,
                // this time answered with OK instead of the initial status code.
                sdpOfferToCreateConnection = SessionDescription.Parse(offer);
                sdpOffererToCreateConnection = endpoint1Offerer;
                statusCodeForSdpAnswerToCreateConnection = StatusCode.OK;
                call.BeginGetPoint(delegate(IAsyncResult ar)
                {
                    Point proxyPoint = call.EndGetPoint(ar);
                    Logs.WriteToLog(LogModule.fax, this, LogLevel.Trace, "restoring audio session after T.38: connecting proxy point {0}", proxyPoint);
                    proxyPoint.BeginCreateOrModifyConnection(this, MediaDirection.Both, delegate(IAsyncResult ar2)
                    {
                        proxyPoint.EndCreateOrModifyConnection(ar2);
                    });
                });

                // The other leg is reconnected through its own proxy point and call point.
                if (connectedCall != null)
                {
                    Logs.WriteToLog(LogModule.fax, this, LogLevel.Trace, "restoring audio session after T.38: making offer to connected call {0}", connectedCall);
                    Point callPoint = connectedCall.CallPoint;
                    connectedCall.BeginGetPoint(delegate(IAsyncResult ar)
                    {
                        Point proxyPoint = connectedCall.EndGetPoint(ar);
                        proxyPoint.BeginCreateOrModifyConnection(callPoint, MediaDirection.Both, delegate(IAsyncResult ar2)
                        {
                            proxyPoint.EndCreateOrModifyConnection(ar2);
                        });
                    });
                }

                #endregion
            }
            else    // not proxying T.38
            #region normal processing
            {
                // Each connected InprocessPoint receives the new remote SDP, and the offer is
                // answered with the current local SDP, so the local media description stays as it
                // was.
                foreach (Point ip in this.connectedPoints.Keys)     // updating inprocess points. must be only 1 connected inprocess point
                    if (ip is InprocessPoint)
                    {
                        Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug, "updating RTP stream of inprocess point {0} on remote SDP offer of {1}", ip, this);
                        ((InprocessPoint)ip).OnRemoteSdpOfConnectedPointUpdated(offerFromEndpoint1, this);
                    }
                endpoint1Offerer.Answer(this, localSessionDescription, StatusCode.OK, null);
                Logs.WriteToLog(LogModule.ms_i, this, LogLevel.Debug, "call ignored re-invite answering 200 OK");
                if (endpoint1Offerer != null && Marshal.IsComObject(endpoint1Offerer)) Marshal.ReleaseComObject(endpoint1Offerer);
            }
            #endregion
            #endregion
            // Reached after every branch; the T.38 branches keep using the managed copy parsed at
            // the start.
            if (offer != null && Marshal.IsComObject(offer)) Marshal.ReleaseComObject(offer);
        }
    }
}
