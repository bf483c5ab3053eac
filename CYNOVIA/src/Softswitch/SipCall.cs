using Algorithms = CYNOVIA.Softswitch.PointsAlgorithms.Algorithms;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Web;
namespace CYNOVIA.Softswitch
{
    /// <summary>
    /// A call leg kept in the kernel's terms table under its id. The class is its own settings
    /// source and user agent manager for the SIP stack, and it is the term that hands its proxy
    /// point to contexts through BeginGetPoint.
    /// </summary>
    public class SipCall : AbstractCall, ISettings, IDisposable, ISIPUserAgentManager, ITermWithPoint
    {
        #region SipCall constructors

        /// <summary>
        /// Key of this call in SSK.terms, taken from the kernel's NewOutgoingTermId or
        /// NewIncomingTermId depending on direction. Equals and GetHashCode compare nothing else.
        /// </summary>
        public readonly int id;
        /// <summary>
        /// Short label built in the constructor. It names the reference holder, the per-call
        /// settings, the proxy points ("{name}.proxy" and "{name}.new_proxy"), the fax and
        /// get-point operations, and it is what ToString and ObjectName return.
        /// </summary>
        public readonly string name;
        private readonly string description;
        /// <summary>
        /// For outgoing calls this is the caller name after the '%' trimming; for incoming calls it
        /// is the user part of the From URI after the configured prefix is removed.
        /// </summary>
        private readonly string callerId;
        /// <summary>
        /// For outgoing calls this is the target URI after the registrar lookup, credential lookup,
        /// direction digits and route clearing; for incoming calls it is the parsed To URI whose
        /// route was set to null.
        /// </summary>
        private readonly AbstractCallUri calledId;
        /// <summary>
        /// Called number taken from the Diversion header of an incoming INVITE. It stays null when
        /// the header is missing and for every outgoing call.
        /// </summary>
        private readonly string incomingCallRedirectedNumber;
        /// <summary>
        /// Passed only for outgoing calls, so it is null for incoming ones. OnStateChanged calls it
        /// with null when the session is confirmed, and queues a call with a
        /// SessionInitiationFailedException when the session disconnects before being confirmed.
        /// </summary>
        private readonly Action<Exception> creationOperationCallback;
        /// <summary>
        /// Both codec values are handed unchanged to the points creator each time a proxy point is
        /// created or moved. Incoming calls pass PayloadType.Unknown for both.
        /// </summary>
        private readonly PayloadType forcedCodec;
        private readonly PayloadType desiredCodec;

        /// <summary>
        /// The only constructor is private, so calls come into being only through
        /// BeginCreateOutgoingCall and CreateCallOnInviteUAS, each inside a lock on ssk.terms. The
        /// base class receives whether the role is UAC.
        /// </summary>
        private SipCall(SoftswitchKernel SSK, int id, TransactionRole role, Action<Exception> creationOperationCallback, string description, string callerId, AbstractCallUri calledId, string incomingCallRedirectedNumber, PayloadType forcedCodec, PayloadType desiredCodec)
            : base(SSK, role == TransactionRole.UAC)
        {
            // Local time, not UTC, unlike the DTMF pacing clock below.
            DateCreated = DateTime.Now;
            // The name carries the direction and the number without the marker bit. Bit 32768 set
            // means outgoing, for example id 32773 gives "o5" and id 7 gives "i7".
            name = string.Format("{0}{1}", ((id & 32768) != 0) ? "o" : "i", id & ~32768);
            this.id = id;
            this.callerId = callerId;
            this.calledId = calledId;
            this.incomingCallRedirectedNumber = incomingCallRedirectedNumber;
            this.role = role;
            this.description = description;
            // Every point created for this call is registered in this holder under the call's
            // name. Dispose releases all of them at once, and a proxy that was moved away is
            // released through it one by one.
            referenceHolder = new Point.ReferenceHolder(name);
            this.creationOperationCallback = creationOperationCallback;
            this.forcedCodec = forcedCodec;
            this.desiredCodec = desiredCodec;
            // A zero or missing setting turns moving the proxy point off entirely. Null is what
            // the 10 ms handler checks.
            timeTillMoveProxyPoint = StaticObjects.GetSettingsIntValue(SettingsNames.MoveCallProxyPointToContextMediaServerPeriodMs, 0);
            if (timeTillMoveProxyPoint == 0)
            {
                timeTillMoveProxyPoint = null;
            }
            // settings is still null at this point, so the refresh interval comes from the global
            // setting; SendInitialInvite calls InitializeTimers again after the per-host settings
            // exist.
            InitializeTimers();
        }

        /// <summary>
        /// Nullable on purpose: only the value true selects the branch in BeginActivate that
        /// creates the proxy point and answers 200 at once. CreateCallOnInviteUAS always sets it to
        /// true, and outgoing calls leave it null.
        /// </summary>
        public bool? receivedInviteWithoutSdp;
        public readonly TransactionRole role;
        /// <summary>
        /// Set from the SIP stack's out parameter for outgoing calls and from the callId argument
        /// for incoming ones; null until then.
        /// </summary>
        public string SipCallId { get; private set; }
        /// <summary>
        /// For incoming calls this holds a managed copy of the INVITE headers, made before the COM
        /// headers object is released.
        /// </summary>
        public MessageHeaders IncomingCallRequestHeaders { get; set; }
        public string IncomingCallRequestContact { get; set; }
        /// <summary>
        /// Raised on the processor queue for SIP INFO bodies in which neither DTMF pattern finds a
        /// digit.
        /// </summary>
        public event Action<string> SipInfoReceived;
        /// <summary>
        /// Public and only ever set to true, from the callback of the initial session modification
        /// built in CreateOutgoingCallOnProcessor.
        /// </summary>
        public bool initialSdpOfferWasAnsweredForOutgoingCall;
        /// <summary>
        /// Per-call settings keyed by the call name and remote host. Null until the host is known;
        /// GetInt32SettingsValue falls back to global values while it is null, but the 1 s timer
        /// and the idle-media handler read it directly.
        /// </summary>
        private CallSettings settings;
        /// <summary>
        /// Digits and pause characters waiting to be sent. EnqueueSendDtmf fills it, and each
        /// SendDtmf call takes at most one item, so a string like "123" takes at least three paced
        /// calls.
        /// </summary>
        readonly Queue<char> dtmfQueue = new Queue<char>();
        /// <summary>
        /// Compared with DateTime.UtcNow in SendDtmf. Starting at MinValue lets the very first
        /// digit go out without waiting.
        /// </summary>
        DateTime lastSentDtmf = DateTime.MinValue;
        /// <summary>
        /// End of the current pause in UTC, or null when no pause was ever requested. It is never
        /// cleared; once the time has passed, the comparison simply lets digits through.
        /// </summary>
        DateTime? timeToWaitUntilDequeueDtmf = null;
        /// <summary>
        /// This is static, so the DTMF interval setting is read once per process and later changes
        /// don't apply.
        /// </summary>
        static readonly TimeSpan minimalDtmfWaitTime = new TimeSpan(0, 0, 0, 0, StaticObjects.GetSettingsIntValue(SettingsNames.DtmfSendingIntervalMs, 200));
        /// <summary>
        /// Exposed through DtmfEventHandlers, so other code adds handlers to this list directly;
        /// OnReceivedDtmf runs them in list order.
        /// </summary>
        private readonly List<DtmfEventHandler> dtmfEventHandlers = new List<DtmfEventHandler>();
        /// <summary>
        /// Seconds this call has existed, counted by SSK_TimerOn1s whether or not the call was
        /// answered.
        /// </summary>
        TimeSpan lifeTime = TimeSpan.Zero;
        /// <summary>
        /// Time since the last successful session refresh. It only grows while the call is answered
        /// and has a user agent, and InitializeTimers seeds it with a random offset.
        /// </summary>
        TimeSpan timeSinceRefresh = TimeSpan.Zero;
        /// <summary>
        /// Last state reported by the SIP stack through OnStateChanged. BeginActivate accepts only
        /// Null, Incoming and Early.
        /// </summary>
        private SessionState inviteSessionState;

        #endregion

        /// <summary>
        /// Null until CreateOutgoingCallOnProcessor stores the flag passed to
        /// BeginCreateOutgoingCall; incoming calls leave it null.
        /// </summary>
        public bool? dontSendSdpInInitialInvite = null;
        #region public static SipCall CreateCall
        /// <summary>
        /// Returns the new call as soon as it is registered; the SIP work happens later on the
        /// processor queue and its outcome reaches callback. Exceptions thrown here, before
        /// anything is queued, come from the resource check, a missing or non-numeric route when
        /// direction digits are configured, and the call limit.
        /// </summary>
        public static SipCall BeginCreateOutgoingCall(SoftswitchKernel ssk, string fromUser, AbstractCallUri calledId, AbstractCallUri? toHeaderValue, PayloadType forcedCodec, PayloadType desiredCodec, Dictionary<string, string> extraHeaders, int? maxNumberOfCalls, bool dontSendSdpInInitialInvite, string transport, Action<Exception> callback)
        {
            Logs.WriteToLog(LogModule.ssk, null, LogLevel.Info, ">> Call.BeginCreateOutgoingCall(fromUser = '{0}', calledId = '{1}', toHeaderValue = '{2}')",
                fromUser, calledId, toHeaderValue);

            // This throws before any lookup or object creation, so a rejected request leaves
            // nothing to clean up.
            ssk.sipModule.AssertSufficientResourcesToCreateCall();

            if (fromUser != null)
            {

                // Only the text after the first '%' is kept, for example "abc%100" becomes "100".
                // Names without '%' stay as they are.
                int pos = fromUser.IndexOf('%');
                if (pos != -1)
                {
                    fromUser = fromUser.Substring(pos + 1);
                }
            }

            // The route value "localregistrar" asks for the contact that the user in calledId
            // registered with this server's registrar, which then becomes the target.
            if (calledId.Route == "localregistrar")
            {
                calledId = ssk.sipModule.registerServer.GetUserContact(calledId.User);
            }
            // Registered credentials for this caller may replace the target URI, so later code
            // reads credentials from the result.
            calledId = ssk.sipModule.RegisterClients.TryGetCredentialsForCall(calledId, fromUser);

            // A value of 0 (the default) skips the direction prefix entirely, and then a null
            // route is accepted.
            int numberOfDigits = StaticObjects.GetSettingsIntValue(SettingsNames.NumberOfDigitsForDirectionInSipHeader, 0);
            if (numberOfDigits != 0)
            {
                if (calledId.Route == null)
                {
                    throw new Exception("route is required");
                }
                // The numeric route is zero-padded and put in front of the user, for example 3
                // digits, route "7" and user "5551" give "0075551". A non-numeric route makes
                // int.Parse throw.
                calledId.User = string.Format("{0:D" + numberOfDigits.ToString() + "}", int.Parse(calledId.Route)) + calledId.User;
            }

            // Route and transport are cleared so they are not carried into the SIP URIs built
            // later.
            calledId.Route = null;
            calledId.Transport = null;

            // The limit check and the insert into terms share one lock, so two concurrent
            // creations can't both pass the limit.
            lock (ssk.terms)
            {
                // The limit counts existing calls before this one is added. For example with
                // maxNumberOfCalls 10 and ten calls present, the eleventh request throws; a limit
                // of 0 rejects every call, and null means no limit.
                if (maxNumberOfCalls != null && ssk.Calls.Count >= maxNumberOfCalls.Value)
                {
                    throw new ApplicationException("cannot make call: max. number of calls limit reached");
                }

                // The description string logs the target without its authentication parameters, so
                // the credentials found above stay out of the description.
                SipCall call = new SipCall(ssk, ssk.NewOutgoingTermId, TransactionRole.UAC, callback,
                                           string.Format(
                                               "outgoing SIP call from user {0} to {1} created at {2}",
                                               fromUser, calledId.RemoveAuthParams(), DateTime.Now),
                                           fromUser, calledId,
                                           null, forcedCodec, desiredCodec);

                // The SIP work runs later on the processor queue, so the call is returned and
                // registered first.
                StaticObjects.Processor.Enqueue(delegate

                {
                    // The queued work may run after the call has been disposed, and then it does
                    // nothing.
                    if (call.IsDisposed)
                    {
                        return;
                    }
                    // A user agent here means the call was already set up. Creation runs only
                    // once.
                    if (call.sipUA != null)
                    {
                        throw new InvalidOperationException();
                    }

                    // The same fromUser, calledId and header values captured here are used when
                    // the queued delegate runs; calledId has already been rewritten above by then.
                    call.CreateOutgoingCallOnProcessor(fromUser, calledId, toHeaderValue, extraHeaders, dontSendSdpInInitialInvite, transport);
                });

                // The call is added while the lock is still held, so the limit check above and
                // this insert are one step for other creators.
                ssk.terms.Add(call.id, call);
                // LogTerms is called after every change to terms, here and in Dispose, the failure
                // path and incoming creation.
                ssk.LogTerms();
                return call;
            }
        }

        /// <summary>
        /// Runs on the processor queue. It records the target and caller, builds the per-host
        /// objects, and then either creates the proxy point and sends the INVITE with an SDP offer
        /// from its callback, or sends the INVITE without an offer straight away.
        /// </summary>
        private void CreateOutgoingCallOnProcessor(string fromUser, AbstractCallUri targetUri, AbstractCallUri? toHeaderValue, Dictionary<string, string> extraHeaders, bool dontSendSdpInInitialInvite, string transport)
        {
            // The ReportMainThreadIsAlive calls along this path hand back nothing the call uses;
            // the call logic lies in the statements between them.
            StaticObjects.ReportMainThreadIsAlive();
            // called and caller are set only on this outgoing path, so incoming calls leave both
            // null.
            called = targetUri;
            caller = fromUser;
            try
            {

                // The media processor location and the per-call settings both come from the target
                // host. From here on, GetInt32SettingsValue reads the host's settings instead of
                // the global ones.
                sipUaMediaProcessorLocation = new SipUaMediaProcessorLocation(targetUri.Host);
                settings = new CallSettings(name, targetUri.Host);
                // The call point starts without a remote SDP agent; CreateInviteSessionUAC fills
                // callPoint.remoteSdpAgent through its out parameter later.
                callPoint = new SipCallPoint(this, null, referenceHolder, null);

                this.dontSendSdpInInitialInvite = dontSendSdpInInitialInvite;

                // With SDP in the first INVITE, the proxy point must be created and connected
                // before the offer exists. The INVITE is sent from that completion callback.
                if (!dontSendSdpInInitialInvite)
                {
                    StaticObjects.ReportMainThreadIsAlive();
                    // Runs only after the proxy point has been created and connected to the call
                    // point, which is what makes an SDP offer available on the call point.
                    Action operationSuccessfullyCompletedCallback = delegate
                    {
                       

                        StaticObjects.ReportMainThreadIsAlive();
                        ISessionDescription sdpOffer;
                        // The offer comes from the local stream when there is one, and otherwise
                        // from the point's pending connection offer. Neither being present is an
                        // error.
                        if (callPoint.localOfferStream != null)
                        {
                            sdpOffer = callPoint.localOfferStream.GetMediaSessionDescription();
                        }
                        else
                        {
                            sdpOffer = callPoint.sdpOfferToCreateConnection;
                        }

                        


                        StaticObjects.ReportMainThreadIsAlive();
                        if (sdpOffer == null)
                        {
                            throw new Exception();
                        }
                        // The parsed offer becomes the call's local description, which
                        // SendReinvite copies and the session timer resends on each refresh.
                        callPoint.localSessionDescription = RFC2327.SessionDescription.Parse(sdpOffer);
                        StaticObjects.ReportMainThreadIsAlive();
                       
                        // The operation is stored on the call point before the INVITE exists,
                        // because SendInitialInvite passes callPoint.sessionModificationOperation
                        // to the SIP stack, whose answer then completes it and runs this delegate.
                        callPoint.sessionModificationOperation = new SessionModificationOperation(delegate(IAsyncResult ar2)
                        {
                            StaticObjects.ReportMainThreadIsAlive();
                            callPoint.EndModifySession(ar2);

                            // This is set only after the remote answer to the initial offer is
                            // processed.
                            initialSdpOfferWasAnsweredForOutgoingCall = true;
                        StaticObjects.ReportMainThreadIsAlive();
                            // OnFirstSessionModificationOperationEnded runs after the flag above
                            // is set, so code it triggers already sees the initial offer as
                            // answered.
                            callPoint.OnFirstSessionModificationOperationEnded();

                            StaticObjects.ReportMainThreadIsAlive();
                        }, string.Format("initial session modification of {0}", this));
                        StaticObjects.ReportMainThreadIsAlive();
                        // SendInitialInvite takes over the offer and releases it if it is a COM
                        // object, so sdpOffer must not be used after this line.
                        SendInitialInvite(extraHeaders, sdpOffer, fromUser, targetUri, toHeaderValue, transport);
                        StaticObjects.ReportMainThreadIsAlive();
                    };

                    // If creating or connecting the proxy point fails, OnProxyPointFailed sees no
                    // user agent yet and treats it as a failed outgoing creation.
                    BeginCreateAndConnectProxyPoint(operationSuccessfullyCompletedCallback);
                }
                else
                {
                    // No offer is sent and no proxy point is created here; the INVITE goes out
                    // with a null SDP and the media side is left to the answer handling.
                    SendInitialInvite(extraHeaders, null, fromUser, targetUri, toHeaderValue, transport);
                }
            }
            catch(Exception ex)
            {
                // The call is removed and disposed before the exception is thrown again to the
                // processor.
                OnExceptionWhileCreatingOutgoingCall(ex);
                throw ex;
            }
            StaticObjects.ReportMainThreadIsAlive();
        }

        /// <summary>
        /// Catches every exception itself: a failure to create the user agent is logged, the call
        /// is disposed and removed, and nothing is thrown back to the processor.
        /// </summary>
        private void SendInitialInvite(Dictionary<string, string> extraHeaders, ISessionDescription initialOffer, string fromUser, AbstractCallUri targetUri, AbstractCallUri? toHeaderValue, string transport)

        {
            try
            {
                try
                {
                    // An explicit To value takes precedence. Otherwise the header comes from the
                    // target URI.
                    string toHeader = toHeaderValue != null ? toHeaderValue.ToString() : targetUri.FromToHeaderValue;
                    string authUser;
                    // When the target has credentials, the From URI is built from the auth user
                    // and the target host, for example user 100 and host h give "sip:100@h".
                    // Without credentials, From is left null and the caller name is used only as
                    // the auth user.
                    if (targetUri.AuthUser != null)
                    {
                        // An empty or null caller name falls back to the credentials' auth user.
                        // For example fromUser "" with AuthUser "u1" and host "h" gives authUser
                        // "u1" and From "sip:u1@h".
                        authUser = string.IsNullOrEmpty(fromUser) ? targetUri.AuthUser : fromUser;
                        fromUser = string.Format("sip:{0}@{1}", authUser, targetUri.Host);
                    }
                    else
                    {
                        authUser = fromUser;
                        fromUser = null;
                    }


                    // The User-Agent header carries the assembly version. Extra headers from the
                    // caller are added after it, in dictionary order.
                    MessageHeaders commonHeaders = new MessageHeaders("User-Agent", string.Format("SeldaLix.SIP v.{0}", StaticObjects.AssemblyVersion));
                    if (extraHeaders != null)
                    {
                        foreach (KeyValuePair<string, string> pair in extraHeaders)
                        {
                            commonHeaders.AddHeader(pair.Key, pair.Value);
                        }
                    }

                    // The same header object that goes to the SIP stack is kept on the call in the
                    // public headers field.
                    headers = commonHeaders;
                    StaticObjects.ReportMainThreadIsAlive();

                    
                    {
                    
                        {
                            string sipCallId;
                            // The Request-URI is the target with its authentication parameters
                            // removed; the host, auth user and password are passed to the stack as
                            // separate arguments instead.
                            var calledIdSipUri = targetUri.RemoveAuthParams().ToString();

                            // The user agent fills in the remote SDP agent and the SIP Call-ID
                            // through out parameters.
                            sipUA = SSK.sipModule.MG.CreateInviteSessionUAC(name, this, this, callPoint, initialOffer, callPoint.sessionModificationOperation, fromUser, authUser, toHeader, calledIdSipUri, targetUri.Host, targetUri.AuthUser, targetUri.AuthPassword, null, commonHeaders, transport, out callPoint.remoteSdpAgent, out sipCallId);
                            StaticObjects.ReportMainThreadIsAlive();
                            // SipCallId is only known once the stack has created the INVITE
                            // session.
                            SipCallId = sipCallId;

                            SSK.sipModule.outgoingCallsCounter.OnEventOccured();
                            StaticObjects.ReportMainThreadIsAlive();
                            // Listeners hear about an outgoing call only after its user agent
                            // exists, so SipCallCreated is never raised for a call that failed to
                            // send its INVITE.
                            SSK.RaiseSipCallCreated(this);


                            StaticObjects.ReportMainThreadIsAlive();
                            Logs.WriteToLog(LogModule.ssk, "outgoing calls", LogLevel.Trace, SSK.sipModule.outgoingCallsCounter.Report);
                            InitializeTimers();
                            // The timer handlers are attached only once the user agent exists, so
                            // an outgoing call that fails before this point never ticks and never
                            // sends queued DTMF.
                            SSK.TimerOn10ms += new EventHandler(SSK_TimerOn10ms);
                            SSK.TimerOn1s += new EventHandler(SSK_TimerOn1s);
                        }
                    }
                }
                finally
                {
                    // The SDP offer COM object is released whether or not the user agent was
                    // created, because this method owns it once it is passed in.
                    if (initialOffer != null && Marshal.IsComObject(initialOffer))
                    {
                        Marshal.ReleaseComObject(initialOffer);
                    }
                    // Clearing the parameter has no effect outside this method; the release above
                    // is what matters.
                    initialOffer = null;
                }
            }
            catch (Exception ex)
            {
                // This single COM error code (the call limits of the licence) is also handed to the
                // license handler; the call is disposed and removed in both cases.
                if(ex is System.Runtime.InteropServices.COMException && ((System.Runtime.InteropServices.COMException)ex).ErrorCode == -16012033)
                {
                    // The GUI is told only when one is attached to the kernel; the call is cleaned
                    // up the same way in both branches.
                    SSK.GUI?.OnLimitedLicense();
                    OnExceptionWhileCreatingOutgoingCall(ex);
                }
                else
                {
                    OnExceptionWhileCreatingOutgoingCall(ex);
                }
            }
            StaticObjects.ReportMainThreadIsAlive();

        }

        /// <summary>
        /// Any creation failure marks the cause as abnormal, tells listeners, disposes the call and
        /// removes it from terms. A caller that is not registered is logged as a warning only.
        /// </summary>
        private void OnExceptionWhileCreatingOutgoingCall(Exception exc)
        {
            // A caller that is not registered is an expected outcome, logged as a warning without
            // the exception handling used for other errors.
            if (exc is RegisterAuthServer.UserNotRegisteredException)
            {
                Logs.WriteToLog(LogModule.ssk, this, LogLevel.Warning, "cannot create call: {0}", exc.Message);
           }
            else
            {
                Logs.OnException(exc, this, "creating call", true);
            }
            // The abnormal cause is set before the event is raised, so listeners of the
            // remote-side event see it.
            PstnReleaseCause = PstnReleaseCause.Abnormal;
            // Unlike OnInviteSessionDisconnected, the event is raised here before Dispose, so its
            // handlers still see a live call.
            RaiseDisposedByRemoteSideEvent();
            Dispose();
            lock (SSK.terms)
            {
                // Dispose has usually removed the id already; Remove then finds nothing, while
                // LogTerms still writes the table.
                SSK.terms.Remove(id);
                SSK.LogTerms();
            }
        }
        #endregion
        /// <summary>
        /// Splits the From URI into the values an incoming call needs. Only the caller id is
        /// derived; the route output is fixed.
        /// </summary>
        private static void GetIncomingCallRouteAndCallerId(string fromSipUri, out string callerId, out string route)
        {
           
            // Only the user part of the From URI is kept, for example "sip:0012345@host" gives
            // "0012345".
            AbstractCallUri fromURI = AbstractCallUri.ParseUri(fromSipUri);
            string senderId = fromURI.User;

            int removePrefixLength = StaticObjects.GetSettingsIntValue(SettingsNames.CallerIdRemovePrefixLength, 0);


            // The configured number of leading characters is removed from the caller id, for
            // example with 2, "0012345" becomes "12345". Shorter ids are left unchanged.
            if (removePrefixLength != 0 && senderId.Length >= removePrefixLength)
            {
                senderId = senderId.Substring(removePrefixLength);
            }

            // The route is always null here, so incoming calls carry no route.
            route = null;
            callerId = senderId;
        }
        #region public static SipCall CreateCall
        /// <summary>
        /// On success, this call becomes the manager, SDP agent and settings source for the
        /// incoming user agent. On failure, all out values stay null and the session is ended with
        /// 503.
        /// </summary>
        public static void CreateCallOnInviteUAS(SoftswitchKernel ssk, ISIPUserAgent sipUA, ISDPAgent remoteSDPAgent, string fromURI, string toUri, string remoteContactUriStr, string callId, IMessageHeaders headers, string userName, out ISIPUserAgentManager sipUAManager, out ISDPAgent localSDPAgent, out ISettings settings, out string name)
        {
            StaticObjects.ReportMainThreadIsAlive();
            // All out values are cleared first, so every early return leaves them null and the
            // caller sees the call as refused.
            sipUAManager = null;

            localSDPAgent = null;
            settings = null;
            name = null;

            try
            {
                // A shortage of resources ends the INVITE with 503 before any call object is
                // built.
                ssk.sipModule.AssertSufficientResourcesToCreateCall();
            }
            catch (Exception exc)
            {
                if (exc is InsufficientResourcesException)
                {
                    Logs.WriteToLog(LogModule.ssk, null, LogLevel.Warning, "aborting incoming call: {0}", exc.Message);
                }
                else
                {
                    // Exceptions other than the resource shortage are logged as errors, but the
                    // call is refused in the same way.
                    Logs.WriteError("aborting incoming call on exception: {0}", exc);
                }
                // No call owns these COM objects yet, so they are released here after the
                // rejection.
                sipUA.EndSession(StatusCode.ServiceUnavailable, null, new MessageHeaders("Warning", exc.Message));
                if (sipUA != null && Marshal.IsComObject(sipUA)) Marshal.ReleaseComObject(sipUA);
                if (remoteSDPAgent != null && Marshal.IsComObject(remoteSDPAgent)) Marshal.ReleaseComObject(remoteSDPAgent);
                if (headers != null && Marshal.IsComObject(headers)) Marshal.ReleaseComObject(headers);
                StaticObjects.ReportMainThreadIsAlive();
                return;
            }

            try
            {
                // The whole build runs under the terms lock, so the new id and the insert below
                // are not interleaved with another creation.
                lock (ssk.terms)
                {
                    SipCall call = null;
                    try
                    {
                        string callerId, route;
                        GetIncomingCallRouteAndCallerId(fromURI, out callerId, out route);
                        // The Diversion header, when present, supplies the redirected number
                        // through its parsed called number.
                        string diversion = MessageHeaders.GetHeaderByName(headers, "Diversion");
                        AbstractCallUri uri = AbstractCallUri.ParseUri(toUri);
                        // The route from GetIncomingCallRouteAndCallerId is null, so the called
                        // URI of an incoming call never carries a route.
                        uri.Route = route;

                        // Incoming calls pass no creation callback, so the Confirmed and
                        // Disconnected branches of OnStateChanged skip the callback steps for
                        // them.
                        call = new SipCall(ssk, ssk.NewIncomingTermId, TransactionRole.UAS, null,
                                           string.Format("incoming call from {0} to {1} (contact {2}) created at {3}", fromURI, toUri, remoteContactUriStr, DateTime.Now), callerId, uri,
                                           diversion != null ? AbstractCallUri.ParseUri(diversion).CalledNumber : null, PayloadType.Unknown, PayloadType.Unknown);

                        call.SipCallId = callId;
                        // The headers are copied because the COM object is released in the finally
                        // block below.
                        call.IncomingCallRequestHeaders = new MessageHeaders(headers);
                        call.IncomingCallRequestContact = remoteContactUriStr;
                        // The call takes over the user agent reference here; from now on Dispose
                        // and TerminateSipSessionAndDispose release it.
                        call.sipUA = sipUA;
                        Logs.WriteToLog(LogModule.ssk, call, LogLevel.Info, "created incoming call. callerId = '{0}', calledId = '{1}'", call.CallerId, call.CalledId);

                        // The remote SDP agent comes from the stack for incoming calls, whereas
                        // outgoing calls start with null and get it from CreateInviteSessionUAC.
                        call.callPoint = new SipCallPoint(call, remoteSDPAgent, call.referenceHolder, null);
                        // For incoming calls the media location and settings come from the host of
                        // the remote Contact, not from the To or From URI.
                        AbstractCallUri sipUAUri = AbstractCallUri.ParseUri(remoteContactUriStr);
                        call.sipUaMediaProcessorLocation = new SipUaMediaProcessorLocation(sipUAUri.Host);
                        call.settings = new CallSettings(call.name, sipUAUri.Host);

                        // Incoming calls are attached to the timers before activation, so lifetime
                        // counting starts at once, while session refresh waits for confirmation.
                        ssk.TimerOn10ms += call.SSK_TimerOn10ms;
                        ssk.TimerOn1s += call.SSK_TimerOn1s;
                        // The call point is what the stack uses as the local SDP agent of this
                        // session.
                        localSDPAgent = call.callPoint;
                        // The incoming INVITE is treated as having no SDP, so BeginActivate
                        // creates the proxy point and sends the offer in the 200.
                        call.receivedInviteWithoutSdp = true;
                        // Both events are raised inside the lock and before the call is added to
                        // terms, so their handlers can't yet find it there.
                        ssk.sipModule.RaiseIncomingCreated(call);
                        ssk.RaiseSipCallCreated(call);
                    }
                    catch(Exception ex)
                    {
                        Logs.OnException(ex, null, "creating incoming call term", true);
                        if (call != null)
                        {
                            // The half-built call is detached from the timers so its handlers no
                            // longer run; it is not added to terms.
                            ssk.TimerOn10ms -= call.SSK_TimerOn10ms;
                            ssk.TimerOn1s -= call.SSK_TimerOn1s;
                        }
                        // The session is ended with 503 and a Warning header carrying the
                        // exception text, as on the resource failure path.
                        sipUA.EndSession(StatusCode.ServiceUnavailable, null, new MessageHeaders("Warning",ex.Message));
                        if (sipUA != null && Marshal.IsComObject(sipUA)) Marshal.ReleaseComObject(sipUA);
                        if (remoteSDPAgent != null && Marshal.IsComObject(remoteSDPAgent)) Marshal.ReleaseComObject(remoteSDPAgent);
                        // The agent is cleared again because it was set to the call point above
                        // before the failure.
                        localSDPAgent = null;
                        return;
                    }
                    finally
                    {
                        // The headers object is released on success and failure alike; the
                        // successful path kept only the managed copy.
                        if (headers != null && Marshal.IsComObject(headers)) Marshal.ReleaseComObject(headers);
                    }
                    // The call is registered only after every creation step succeeded. A failed
                    // creation never appears in terms.
                    ssk.terms.Add(call.id, call);
                    ssk.LogTerms();
                    // The out values are filled only after the insert, so a non-null name always
                    // means the call is in terms.
                    name = call.name;
                    sipUAManager = call;
                    settings = call;
                }//lock

                StaticObjects.ReportMainThreadIsAlive();
            }
            catch (Exception exc)
            {
                // This catches failures outside the inner handling, such as the insert into terms,
                // logs them and rethrows with the original stack.
                Logs.OnException(exc, null, "creating incoming call", false);
                throw;
            }
        }
        #endregion

        /// <summary>
        /// Location of the media processor for the remote SIP host, set during creation.
        /// MediaProcessorLocation throws while it is null.
        /// </summary>
        private SipUaMediaProcessorLocation sipUaMediaProcessorLocation;

        /// <summary>
        /// The send methods read the user agent through this property, so they throw on a disposed
        /// call or a call without a user agent; code that tolerates its absence reads the sipUA
        /// field instead.
        /// </summary>
        private ISIPUserAgent SIPUA
        {
            get
            {
                AssertIsNotDisposed();
                if (sipUA == null)
                {
                    throw new Exception("SIP-UA object instance is not set");
                }
                return sipUA;
            }
        }

        /// <summary>
        /// Dispose sets callPoint to null, so after disposal this property throws instead of
        /// returning null.
        /// </summary>
        public override Point CallPoint
        {
            get
            {
                if (callPoint == null)
                {
                    throw new InvalidOperationException();
                }
                return callPoint;
            }
        }
        public SipCallPoint SipCallPoint
        {
            get {
                if (callPoint == null)
                {
                    throw new InvalidOperationException();
                }
                return callPoint;
            }
        }
       
        /// <summary>
        /// Reads the agent stored on the call point: the one from the incoming INVITE, or the one
        /// CreateInviteSessionUAC wrote for an outgoing call.
        /// </summary>
        public ISDPAgent remoteSdpAgent { get { return callPoint.remoteSdpAgent; } }
        /// <summary>
        /// Null until the proxy point is published; after that it reports the current proxy's
        /// statistics, which change when the proxy is moved.
        /// </summary>
        public RTPTermMediaStatistics RtpStatistics
        {
            get
            {
                if (proxyPoint == null)
                {
                    return null;
                }
                return proxyPoint.RtpStatistics;
            }
        }

        /// <summary>
        /// Null before a proxy point exists; otherwise the current proxy's receive recorder file
        /// name.
        /// </summary>
        public string RxDebugRecorderFileName
        {
            get
            {
                if (proxyPoint == null)
                {
                    return null;
                }
                return proxyPoint.RxDebugRecorderFileName;
            }
        }

        /// <summary>
        /// Null before a proxy point exists; otherwise the current proxy's transmit recorder file
        /// name.
        /// </summary>
        public string TxDebugRecorderFileName
        {
            get
            {
                if (proxyPoint == null)
                {
                    return null;
                }
                return proxyPoint.TxDebugRecorderFileName;
            }
        }
        /// <summary>
        /// This is the location of the remote SIP host, which can differ from where the proxy point
        /// runs.
        /// </summary>
        public IMediaProcessorLocation MediaProcessorLocation
        {
            get
            {
                if (sipUaMediaProcessorLocation == null)
                {
                    throw new InvalidOperationException();
                }
                return sipUaMediaProcessorLocation;
            }
        }

        /// <summary>
        /// Looks for the other SIP call sharing this call's contexts. A peer found in two shared
        /// contexts is listed twice, so the count becomes 2 and the result is null.
        /// </summary>
        public SipCall ConnectedCall
        {
            get
            {
                var calls = new List<SipCall>();
                foreach (var cm in Contexts)
                {
                    foreach (var term in cm.Members)
                    {
                        if (term is SipCall && term != this)
                        {
                            calls.Add((SipCall)term);
                        }
                    }
                }
                // A connected call is returned only when exactly one other live SIP call shares
                // this call's contexts.
                if (calls.Count == 1 && !calls[0].IsDisposed)
                {
                    return calls[0];
                }
                else
                {
                    return null;
                }
            }
        }

      
        #region Call properties

        /// <summary>
        /// Local creation time, set once in the constructor.
        /// </summary>
        public DateTime DateCreated { get; private set; }
        /// <summary>
        /// Public field holding the COM user agent. It is null before an outgoing INVITE is sent
        /// and after the session is ended or the call disposed, which several methods test for.
        /// </summary>
        public ISIPUserAgent sipUA;
        /// <summary>
        /// Point facing the SIP side of the call; the proxy point connects to it. Dispose disposes
        /// it and sets it to null.
        /// </summary>
        public SipCallPoint callPoint;

        /// <summary>
        /// Media point bridging the call point and the contexts. It stays null until its connection
        /// to the call point completes, and BeginMoveProxyPoint replaces it with a point at another
        /// location.
        /// </summary>
        public Point proxyPoint;

        /// <summary>
        /// Only the outgoing path fills called and caller; incoming calls leave them null.
        /// </summary>
        public AbstractCallUri called;
        public string caller;

        /// <summary>
        /// Headers sent with the initial INVITE of an outgoing call, including the User-Agent
        /// header.
        /// </summary>
        public MessageHeaders headers;
        /// <summary>
        /// Milliseconds the move condition must still hold before the proxy moves. Null means no
        /// move is pending, either because the setting is zero or because a move has started.
        /// </summary>
        int? timeTillMoveProxyPoint;

        public readonly Point.ReferenceHolder referenceHolder;
        #endregion

        #region ITerm, ITermWithPoint implementation

        public override int Id
        {
            get { return id; }
        }

        public override string Description
        {
            get { return description; }
        }


        public override ITermWithPoint TermWithPoint
        {
            get { return this; }
        }

        public override string IncomingCallRedirectedNumber
        {
            get { return incomingCallRedirectedNumber; }
        }

        #endregion

        public override string CallerId
        {
            get { return callerId; }
        }
        public override AbstractCallUri CalledId
        {
            get { return calledId; }
        }

        public CallSettings Settings
        {
            get { return settings; }
        }
        public SessionState InviteSessionState
        {
            get { return inviteSessionState; }
        }

        #region SipCall methods and properties

        #region Dispose, equals, getHashCode etc
        /// <summary>
        /// Set on the first Dispose and never cleared. Queued delegates and IsPointAvailable test
        /// it to stop work on a dead call.
        /// </summary>
        bool isDisposed;
        /// <summary>
        /// Set by OnInviteSessionDisconnected, which also runs for internal causes through
        /// DisposeOnInternalCause.
        /// </summary>
        bool isDisposedByRemoteSide;
        /// <summary>
        /// Set only by OnCallAnswered. It decides CallIsAnswered, how an OK release status is
        /// mapped, and whether the session refresh clock runs.
        /// </summary>
        bool inviteSessionIsConfirmed;

        public override int GetHashCode()
        {
            // Equality and hashing use only the id, which is unique per term and kept as the
            // terms key.
            return id.GetHashCode();
        }

        /// <summary>
        /// Two SipCall objects with the same id are equal whatever else differs; any other type,
        /// including null, is unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            SipCall call = obj as SipCall;
            if (call != null)
            {
                return id.Equals(call.id);
            }
            else
            {
                return false;
            }
        }


        public override bool IsDisposed
        {
            get { return isDisposed; }
        }

        public override bool IsDisposedByRemoteSide
        {
            get { return isDisposedByRemoteSide; }
        }

        public override bool CallIsAnswered
        {
            get { return inviteSessionIsConfirmed; }
        }

        /// <summary>
        /// Can run more than once and from several paths. Each run tries the removal,
        /// unsubscriptions and releases again, but the disposed event fires only on the first.
        /// </summary>
        public void Dispose()
        {

            // The stack trace is passed as an extra format argument, so it is recorded with the
            // debug message and shows who asked for disposal.
            Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug, ">> SipCall.Dispose()", new System.Diagnostics.StackTrace(true));

            StaticObjects.ReportMainThreadIsAlive();

            // Taking the terms lock here makes the removal consistent with creation, which adds
            // under the same lock.
            lock (SSK.terms)
            {
                StaticObjects.ReportMainThreadIsAlive();
                // Remove returns false when the call is already gone, for example after
                // OnExceptionWhileCreatingOutgoingCall, so only a real removal is logged.
                if (SSK.terms.Remove(id))
                {
                    SSK.LogTerms();
                }
            }

            StaticObjects.ReportMainThreadIsAlive();

            // Unsubscribing a handler that is not attached is allowed, so this line is harmless
            // for calls that never reached the timers.
            SSK.TimerOn10ms -= SSK_TimerOn10ms;
            SSK.TimerOn1s -= SSK_TimerOn1s;

            try
            {
                StaticObjects.ReportMainThreadIsAlive();
                // Releasing the holder disposes every point registered under this call, including
                // the current proxy point, before the user agent and call point are released.
                referenceHolder.DisposeAndReleaseAll();

                StaticObjects.ReportMainThreadIsAlive();
                if (sipUA != null)
                {
                    // Only the COM reference is released here; the SIP session is not ended, which
                    // TerminateSipSessionAndDispose and DisposeOnInternalCause do before
                    // disposing.
                    if (sipUA != null && Marshal.IsComObject(sipUA)) Marshal.ReleaseComObject(sipUA);
                    sipUA = null;
                }

                StaticObjects.ReportMainThreadIsAlive();
                if (callPoint != null)
                {
                    // After this, the CallPoint and SipCallPoint properties throw and the refresh
                    // and fax code that checks callPoint sees null.
                    callPoint.Dispose();
                    callPoint = null;
                }
            }
            catch (Exception exception)
            {
                // A failure while releasing is logged and does not stop the disposed flag and
                // event below.
                Logs.OnException(exception, this, "disposing call", false);
            }

            // The disposed event is raised only on the first Dispose. Later calls only repeat the
            // harmless releases.
            if (!isDisposed)
            {
                isDisposed = true;
                StaticObjects.ReportMainThreadIsAlive();
                DisposeAndRaiseDisposedEvent();
                StaticObjects.ReportMainThreadIsAlive();
            }

            isDisposed = true;
            Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug, "call is disposed");
        }

        /// <summary>
        /// Used for ends decided on this side: lifetime limit, session timer expiry, idle media and
        /// a failed proxy point. The session is ended with the given code, then the disconnect path
        /// disposes the call and raises the remote-side event.
        /// </summary>
        public void DisposeOnInternalCause(StatusCode statusCode, string text)
        {
            AssertIsNotDisposed();

            sipUA.EndSession(statusCode, text, null);
            OnInviteSessionDisconnected(statusCode);
        }


        public override string ToString()
        {
            return name;
        }
        #endregion


        /// <summary>
        /// Peers that receive relayed digits: every other SIP call in each context of this call
        /// whose proxyDtmf flag is set. A peer found in two such contexts is listed twice and gets
        /// each digit twice.
        /// </summary>
        List<SipCall> CallsToProxyDtmf
        {
            get
            {
                var calls = new List<SipCall>();
                foreach (var cm in Contexts)
                {
                    if (cm.proxyDtmf)
                    {
                        foreach (var m in cm.Members)
                        {
                            if ((m is SipCall) && (m != this))
                            {
                                calls.Add(m as SipCall);
                            }
                        }
                    }
                }
                return calls;
            }

        }




        /// <summary>
        /// Runs every 10 ms once the call is attached to the kernel timer. DTMF and the proxy move
        /// each have their own try, so a failure in one doesn't skip the other.
        /// </summary>
        public void SSK_TimerOn10ms(object sender, EventArgs ea)
        {
            try
            {
                SendDtmf();
            }
            catch(Exception exc)
            {
                Logs.OnException(exc, this, "sending dtmf", true);
            }

            try
            {
                // Nothing happens until the proxy point exists, and never when the move is
                // disabled or has already started.
                if (proxyPoint != null && timeTillMoveProxyPoint != null)
                {
                    bool needToMove = false;
                    // The contexts are copied into a list so they can be counted and indexed.
                    List<Context> contexts = new List<Context>(Contexts);
                    // The proxy is moved to the context's remote media server when it only relays
                    // between the call and that context: two connections, or three where the third
                    // is a player doing nothing but proxying.
                    if (proxyPoint.connectedPoints.Count == 2 && contexts.Count == 1 && contexts[0].centralPoint is RemoteMediaServerPoint)
                    {
                        needToMove = true;
                    }
                   if (proxyPoint.connectedPoints.Count == 3 && contexts.Count == 1 && contexts[0].centralPoint is RemoteMediaServerPoint)
                    {
                        foreach (var info in proxyPoint.connectedPoints.Values)
                        {
                            if (info.peerPoint == player as Point && !info.peerPoint.DoesSomethingBesidesProxy)
                            {
                                needToMove= true;
                            }
                        }
                    }
                    // There is no move when the proxy already sits at the same media processor as
                    // the context.
                    if(needToMove && proxyPoint.MediaProcessorLocation.Equals(contexts[0].centralPoint.MediaProcessorLocation) )
                    { needToMove = false; }

                    if (needToMove )
                    {
                        // This is decremented by 10 per 10 ms tick, so the setting is in
                        // milliseconds, for example 500 gives about 50 ticks of the move condition
                        // holding. The condition resets nothing, so the time adds up across
                        // separate periods.
                        timeTillMoveProxyPoint -= 10;
                        if (timeTillMoveProxyPoint < 0)
                        {
                            // Setting this to null makes the move happen at most once per call,
                            // whatever the outcome.
                            timeTillMoveProxyPoint = null;
                            // The result of the move is ignored through an empty callback; the
                            // operation logs its own steps.
                            BeginMoveProxyPoint(contexts[0].centralPoint.MediaProcessorLocation, delegate(IAsyncResult ar){ });
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Logs.OnException(exc, this, "moving proxy point to context", true);
            }
        }

        public override SipCall SipCallInstance
        {
            get { return this; }
        }

        /// <summary>
        /// Adds one digit to the queue and asks the processor for an immediate send attempt; pacing
        /// in SendDtmf still decides whether anything goes out.
        /// </summary>
        void EnqueueSendDtmf(char dtmf)
        {
            Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug, "enqueued DTMF '{0}' to send to call", dtmf);
            dtmfQueue.Enqueue(dtmf);
            // The digit is queued first, and the processor task only tries to send now instead of
            // waiting for the next tick. The task checks disposal because it can run after the
            // call is gone.
            StaticObjects.Processor.Enqueue(
                delegate
                {
                    if (isDisposed)
                    {
                        return;
                    }
                    SendDtmf();
                });
        }

        /// <summary>
        /// Sends at most one queued item per call. For example with the 200 ms default and the
        /// queue "1,2": '1' goes out at t, ',' is taken once 200 ms have passed and starts a
        /// one-second pause, and '2' goes out on the first tick after that pause.
        /// </summary>
        void SendDtmf()
        {
            AssertIsNotDisposed();
            // UTC keeps the pacing unaffected by local clock changes.
            var nowTime = DateTime.UtcNow;
            // A digit is sent only when the minimal interval (200 ms by default) has passed since
            // the last digit and any pause has ended. Otherwise it stays queued for the next 10 ms
            // tick.
            if ((nowTime > (lastSentDtmf + minimalDtmfWaitTime)) && ((timeToWaitUntilDequeueDtmf == null) || (nowTime > timeToWaitUntilDequeueDtmf.Value)))
            {
                if (dtmfQueue.Count != 0)
                {
                    // The item is removed before the send is attempted, so a failed send is not
                    // retried.
                    char digit = dtmfQueue.Dequeue();
                    // ',', 'w' and 'p' are pauses: they send nothing and hold the queue for one
                    // second.
                    if (digit == ',' || digit == 'w' || digit == 'p')
                    {
                        Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug, "waiting 1 second until sending next DTMF digit");
                        // A pause doesn't update lastSentDtmf, so the digit after it only waits
                        // for the pause to end, as long as the 200 ms gap is already covered.
                        timeToWaitUntilDequeueDtmf = nowTime.AddSeconds(1);
                        return;
                    }
                    // RFC 2833 in-band events are used when the setting is non-zero. Otherwise a
                    // SIP INFO is used.
                    if (GetInt32SettingsValue(SettingsNames.UseRFC2833ToSendDTMF, 0) != 0)
                    {
                        // In-band DTMF goes through the proxy point, so the send waits until the
                        // point is available; errors in that callback are only logged.
                        BeginGetPoint(delegate(IAsyncResult ar)
                            {
                                try
                                {
                                    Point point = EndGetPoint(ar);
                                    point.BeginSendRfc2833Dtmf(digit.ToString());
                                }
                                catch (Exception exc)
                                {
                                    Logs.OnException(exc, this, "sending dtmf", false);
                                }
                            });
                    }
                    else if (sipUA == null)
                    {
                        Logs.WriteToLog(LogModule.ssk, this, LogLevel.Warning, "cannot send dtmf '{0}' to call: SIP-UA is not created", digit);
                    }
                    else
                    {
                        // The INFO body names the digit and a fixed 150 ms duration, for example
                        // digit '5' gives "Signal=5\r\nDuration=150\r\n".
                        SendSipInfo(string.Format("Signal={0}\r\nDuration=150\r\n", digit));
                    }
                    // lastSentDtmf is updated even when the digit couldn't be sent, so the pacing
                    // stays the same.
                    lastSentDtmf = nowTime;
                }
            }
        }

        /// <summary>
        /// Goes through SIPUA, so it throws when the call is disposed or has no user agent.
        /// </summary>
        public void SendSipInfo(string info)
        {
            SIPUA.SendInfo(info);
        }
        

        /// <summary>
        /// Accepts a string of any length and queues it one character at a time. Lowercase hex
        /// letters are dropped, while the lowercase pause letters 'w' and 'p' are kept, for example
        /// "12a#w" queues "1", "2", "#" and "w".
        /// </summary>
        public override void EnqueueSendDtmf(string dtmf)
        {
            foreach (char digit in dtmf.ToCharArray())
            {
                // Only 0–9, A–F, '*', '#' and the pause characters are queued. Everything else is
                // silently dropped, for example "1-2" queues "1" and "2".
                if ((digit < '0' || digit > '9') && (digit < 'A' || digit > 'F') && digit != '*' && digit != '#' && digit != ',' && digit!='w' && digit!='p')
                {
                    continue;
                }
                EnqueueSendDtmf(digit);
            }
        }

        /// <summary>
        /// Handles digits from both SIP INFO and RFC 2833. A digit string can hold several digits,
        /// for example "123" from an INFO body, and it reaches handlers and peers as one string.
        /// </summary>
        void OnReceivedDtmf(string originalDtmf)
        {
            // Numeric event codes 10–15 become their keypad symbols, for example "11" becomes "#".
            // Other values pass through unchanged.
            var dtmf = originalDtmf == "10" ? "*" : 
                           (originalDtmf == "11" ? "#" : 
                               (originalDtmf == "12" ? "A" : 
                                   (originalDtmf == "13" ? "B" : 
                                       (originalDtmf == "14" ? "C" : 
                                           (originalDtmf == "15" ? "D" : originalDtmf)))));
            Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug, "call received DTMF '{0}'", dtmf);

            
            // Digits are relayed to peer calls before the local handlers run, so a handler that
            // stops the chain doesn't stop the relay.
            ProxyDtmf(dtmf);
            // Handlers run on the same list that DtmfEventHandlers exposes, in the order they were
            // added.
            foreach (var handler in dtmfEventHandlers)
            {
                try
                {
                    // A handler returning true stops later handlers. A handler that throws is
                    // logged and the chain goes on.
                    bool doNotCallOtherHandlers = handler(dtmf);
                    if (doNotCallOtherHandlers)
                    {
                        break;
                    }
                }
                catch (Exception exc)
                {
                    Logs.OnException(exc, this, "processing dtmf", true);
                }
            }
        }

        /// <summary>
        /// Each peer receives the digits through its string EnqueueSendDtmf, so its own filter and
        /// pacing apply.
        /// </summary>
        void ProxyDtmf(string dtmf)
        {
            foreach (var call in CallsToProxyDtmf)
            {
                Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug, "retransmitting DTMF '{0}' from call {1} to {2}", dtmf, this, call);
                call.EnqueueSendDtmf(dtmf);
            }
        }

        /// <summary>
        /// The list itself is returned, not a copy, so adding to it registers a handler.
        /// </summary>
        public override List<DtmfEventHandler> DtmfEventHandlers
        {
            get { return dtmfEventHandlers; }
        }


        /// <summary>
        /// The Referer object receives this call, the target and the callback, and reports the
        /// outcome of the REFER through it.
        /// </summary>
        public void SendRefer(AbstractCallUri referTo, string referredBy, OperationCompletedEventHandler cb)
        {
            SIPUA.SendRefer(referTo.ToString(), referredBy, new Referer(this, referTo, cb));
        }

        /// <summary>
        /// Passes straight to the call point; the callback runs only on success.
        /// </summary>
        public void AnswerToInitialOfferWithEarlyMedia(StatusCode statusCode, Action successfullCallback)
        {
            callPoint.AnswerToInitialOfferWithEarlyMedia(statusCode, successfullCallback);
        }
        #region invite response

        /// <summary>
        /// Answers an incoming call. The role and state checks, and the disposed check, throw to
        /// the caller directly; later failures are reported through the returned operation.
        /// </summary>
        public override IAsyncResult BeginActivate(AsyncCallback userCallback)
        {
            Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug, ">> Call.BeginActivate()");
            Operation op = new Operation(userCallback);
            AssertIsNotDisposed();
            // Only incoming calls can be activated, and only before the session is confirmed.
            if (role == TransactionRole.UAC)
            {
                throw new InvalidOperationException(string.Format("cannot activate UAC invite session of call {0}", this));
            }

            // Only the states before a final answer are allowed, so activating an answered or
            // ended session throws.
            if (InviteSessionState != SessionState.Null &&
                InviteSessionState != SessionState.Incoming &&
                InviteSessionState != SessionState.Early)
            {
                throw new InvalidOperationException(string.Format("invalid state ({0}) invite session of call {1}", InviteSessionState, this));
            }
            try
            {
                // The branch depends on whether the call point has already handled the offer from
                // the INVITE.
                if (!callPoint.InitialOfferWasProcessed)
                {
                    // Activation is reported to listeners and then to the caller, in that order,
                    // once the media side is ready.
                    Action operationSuccessfullyCompletedCallback = delegate
                                                                        {
                                                                            RaiseIncomingCallActivatedEvent();
                                                                            op.DoCallback();
                                                                        };
                    // Without an incoming SDP offer, the proxy is created and a 200 is sent at
                    // once. Activation completes when the proxy point connects.
                    if (receivedInviteWithoutSdp == true)
                    {
                        BeginCreateAndConnectProxyPoint(operationSuccessfullyCompletedCallback);
                        // The 200 carries a Server header with the assembly version, the same
                        // value outgoing INVITEs put in User-Agent.
                        MessageHeaders headers = new MessageHeaders("Server", string.Format("SeldaLix.SIP v.{0}", StaticObjects.AssemblyVersion));
                        // The 200 is sent right after proxy creation starts, without waiting for
                        // it; the activation callback still waits for the proxy connection.
                        SIPUA.ChangeEarlyStatusUAS(StatusCode.OK, null, headers);
                    }
                    else
                    {
                        // With an offer in the INVITE, the call point answers it with 200 and runs
                        // the callback on success.
                        callPoint.AnswerToInitialOfferWithEarlyMedia(StatusCode.OK, operationSuccessfullyCompletedCallback);
                    }
                }
                else
                {
                    // When the offer was already processed, this only waits for the proxy point
                    // and then sends the 200. The callback fires even on failure, carrying the
                    // exception.
                    BeginGetPoint(delegate(IAsyncResult ar)
                                      {
                                          try
                                          {
                                              // EndGetPoint rethrows any failure of the wait,
                                              // which then skips the 200 and reaches
                                              // op.OnException.
                                              EndGetPoint(ar);

                                              MessageHeaders headers = new MessageHeaders("Server", string.Format("SeldaLix.SIP v.{0}", StaticObjects.AssemblyVersion));
                                              SIPUA.ChangeEarlyStatusUAS(StatusCode.OK, null, headers);
                                              RaiseIncomingCallActivatedEvent();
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
                // Synchronous failures inside the try complete the operation with the exception
                // instead of throwing to the caller.
                op.DoCallbackWithException(exc);
            }
            return op;
        }

        /// <summary>
        /// Completes the operation returned by BeginActivate through Operation.End.
        /// </summary>
        public override void EndActivate(IAsyncResult ar)
        {
            Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug, ">> Call.EndActivate()");


            Operation.End(ar);

        }

        #endregion

        #region fax
        /// <summary>
        /// True from the moment the point has started a fax until EndFaxOperation is called,
        /// whatever the fax outcome.
        /// </summary>
        private bool faxInProgress;
        /// <summary>
        /// Starts a fax on the proxy point once it is available; the point completes the operation,
        /// so the caller's callback comes from the fax itself.
        /// </summary>
        public override IAsyncResult BeginFaxOperation(string fileName, bool sendOrReceive, AsyncCallback userCallback)
        {
            // Only one fax runs per call. The flag is set only after the point has started the
            // fax, and EndFaxOperation clears it.
            if (faxInProgress)
            {
                throw new InvalidOperationException("another fax operation is in progress");
            }
            // The operation is named after the call with a "_fax" suffix, which shows in the fax
            // log entries.
            Operation op = new Operation(userCallback, "{0}_fax", this);
            op.WriteMessageToLog(LogModule.fax, "starting");
            try
            {
                BeginGetPoint(delegate(IAsyncResult ar0)
                                  {
                                      try
                                      {
                                          Point point = EndGetPoint(ar0);
                                          // A null point means the call was disposed while
                                          // waiting, and then the operation's callback never
                                          // fires.
                                          if(point ==null)
                                          {
                                              return;
                                          }
                                          // A point that can't make a fax session completes the
                                          // operation with a FaxFailureException, and the flag
                                          // stays false.
                                          if (!point.CanCreateFaxOperation())
                                          {
                                              op.DoCallbackWithException(new FaxFailureException(string.Format("point {0} cannot create fax session", point)));
                                              return;
                                          }
                                          // The operation and the call point are handed to the
                                          // proxy point, which runs the fax towards the SIP side
                                          // and completes the operation.
                                          point.BeginFaxOperation(op, callPoint, fileName, sendOrReceive);
                                          faxInProgress = true;
                                      }
                                      catch(Exception exc)
                                      {
                                          op.DoCallbackWithException(exc);
                                      }
                                  });
            }
            catch (Exception exc)
            {
                op.DoCallbackWithException(exc);
            }
            return op;
        }


        /// <summary>
        /// The flag is cleared before Operation.End, so a fax that ended with an error also frees
        /// the call for the next fax.
        /// </summary>
        public override void EndFaxOperation(IAsyncResult ar)
        {
            faxInProgress = false;
            Operation.End(ar);
        }


        #endregion

        #region release call
        /// <summary>
        /// Releases with OK, which the mapping in TerminateSipSessionAndDispose turns into a
        /// rejection code when the call was never answered.
        /// </summary>
        public override void ReleaseAndDispose()
        {
            TerminateSipSessionAndDispose(StatusCode.OK, null, null);
        }

        public override void ReleaseAndDispose(StatusCode sipStatusCode)
        {
            TerminateSipSessionAndDispose(sipStatusCode, null, null);
        }

        /// <summary>
        /// Ends the SIP session once with a status fit for the session state, records the SIP and
        /// PSTN release causes and disposes the call. It throws through AssertIsNotDisposed when
        /// called on a disposed call.
        /// </summary>
        public void TerminateSipSessionAndDispose(StatusCode status, string statusText, IMessageHeaders headers)
        {
                Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug, ">> Call.TerminateSipSession(status = {0})", status);
            AssertIsNotDisposed();

            try
            {
                // A 200 can't end an unanswered session, so OK is turned into Declined for an
                // incoming call and RequestTerminated for an outgoing one.
                if (status == StatusCode.OK && role == TransactionRole.UAS && !inviteSessionIsConfirmed)
                {
                    status = StatusCode.Declined;
                }
                else if (status == StatusCode.OK && role == TransactionRole.UAC && !inviteSessionIsConfirmed)
                {
                    status = StatusCode.RequestTerminated;
                }
                StaticObjects.ReportMainThreadIsAlive();
                // The session is ended and the user agent released only once. A second path finds
                // sipUA null and skips this.
                if (sipUA != null)
                {
                    // The optional status text and headers are passed to the stack with the final
                    // status.
                    SIPUA.EndSession(status, statusText, headers);
                    if (sipUA != null && Marshal.IsComObject(sipUA)) Marshal.ReleaseComObject(sipUA);
                    sipUA = null;
                }
                StaticObjects.ReportMainThreadIsAlive();
            }
            catch (Exception exc)
            {
                Logs.OnException(exc, this, "terminating SIP session", false);
            }

            // The release causes are recorded even if ending the session threw, so Dispose and the
            // listeners always see a cause.
            SipReleaseCause = status;
            // The PSTN cause is translated from the final SIP status, so the Declined or
            // RequestTerminated mapping above affects it too.
            PstnReleaseCause = (PstnReleaseCause)TermAbortCauseTranslator.TranslateFromSIP(status);

            Dispose();
        }
        #endregion

        /// <summary>
        /// Sends a re-INVITE offering the current local description, with the first stream's
        /// direction changed when a direction is given. cb runs only after the session modification
        /// succeeds; any failure is logged and cb is not called.
        /// </summary>
        public void SendReinvite(MediaDirection? mediaDirection, Action cb)
        {
            try
            {
                Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug, ">> SipCall.SendReInvite({0})", mediaDirection);

                RFC2327.SessionDescription reInviteOffer = new RFC2327.SessionDescription(callPoint.localSessionDescription);
                // The current description is copied so the stored local description is not
                // changed. Only the first stream's direction is overridden.
                if (mediaDirection != null && reInviteOffer.streams.Count > 0)
                {
                    // For example passing MediaDirection.Both offers the stored description with
                    // its first stream set to Both; a null direction resends it unchanged.
                    reInviteOffer.streams[0].MediaDirection = mediaDirection.Value;
                }
                
                
                callPoint.BeginModifySession(reInviteOffer, delegate(IAsyncResult ar)
                                                                         {
                                                                             try
                                                                             {
                                                                                 Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug,"   SipCall.SendReInvite() modified session");
                                                                                 callPoint.EndModifySession(ar);
                                                                                 // An exception thrown by cb is caught below and
                                                                                 // logged as a re-INVITE failure.
                                                                                 cb();
                                                                             }
                                                                             catch (Exception exc)
                                                                             {
                                                                                 Logs.OnException(exc, this, "sending reinvite", true);
                                                                             }
                                                                         }
                                                                         );
            }
            catch(Exception exc)
            {
                Logs.OnException(exc, this, "sending reinvite", true);
            }
            
        }

        /// <summary>
        /// Settings lookup used by this call and, through ISettings, by the SIP stack. For example
        /// the DTMF and refresh settings come from the remote host's settings once CallSettings
        /// exists.
        /// </summary>
        public int GetInt32SettingsValue(SettingsNames name, int defaultValue)
        {
            // Per-call settings, which depend on the remote host, override the global value once
            // they exist.
            if (settings != null)
            {
                return settings.GetInt32SettingsValue(name, defaultValue);
            }
            return StaticObjects.GetSettingsIntValue(name, defaultValue);
        }

        /// <summary>
        /// Same precedence as the integer lookup: per-call settings when they exist, global
        /// settings before that.
        /// </summary>
        public string GetStringSettingsValue(SettingsNames name)
        {
            if (settings != null)
            {
                return settings.GetStringSettingsValue(name);
            }
            return StaticObjects.GetSettingsStringValue(name);
        }


        /// <summary>
        /// Common end of a session, whether the remote side disconnected or this side ended it
        /// through DisposeOnInternalCause. The causes are recorded before Dispose so that the
        /// disposed event already sees them.
        /// </summary>
        private void OnInviteSessionDisconnected(StatusCode statusCode)
        {
            Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug, ">> Call.OnInviteSessionDisconnected(status = {0})", statusCode);

            StaticObjects.ReportMainThreadIsAlive();
            isDisposedByRemoteSide = true;
            SipReleaseCause = statusCode;
            // The PSTN cause is the translation of the SIP status, for example the 503 used by the
            // internal ends.
            PstnReleaseCause = (PstnReleaseCause)TermAbortCauseTranslator.TranslateFromSIP(statusCode);

            // Dispose runs before the remote-side event, so handlers see the call already disposed
            // and removed from terms.
            Dispose();

            StaticObjects.ReportMainThreadIsAlive();
            StaticObjects.ReportMainThreadIsAlive();
            RaiseDisposedByRemoteSideEvent();
            StaticObjects.ReportMainThreadIsAlive();

        }


        /// <summary>
        /// Marks the session confirmed, which starts the refresh clock, changes how an OK release
        /// is mapped and makes CallIsAnswered true, and then notifies listeners.
        /// </summary>
        private void OnCallAnswered(IMessageHeaders headers)
        {
            Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug, ">> SipCall.CallAnswered()");
           
            inviteSessionIsConfirmed = true;
            
            RaiseCallAnsweredEvent();
            
        }

        /// <summary>
        /// Raised for each Early state report from the SIP stack with that response's status; a
        /// handler that throws is logged and does not affect the call.
        /// </summary>
        public event Action<StatusCode> ReceivedProvisionalResponse;

        #region ISIPUserAgentManager Members

        /// <summary>
        /// Called by the SIP stack on every session state change. The state is stored first, then
        /// Disconnected, Confirmed and Early get their own handling, and any other state is only
        /// stored.
        /// </summary>
        void ISIPUserAgentManager.OnStateChanged(SessionState state, StatusCode status, string causeText, string remoteContact, IMessageHeaders headers)
        {
            try
            {
                StaticObjects.ReportMainThreadIsAlive();
                inviteSessionState = state;

                switch (state)
                {
                    case SessionState.Disconnected:
                        {
                            StaticObjects.ReportMainThreadIsAlive();
                            // For example an outgoing call rejected with 486 before answer is
                            // disposed here, and its creation callback then gets a
                            // SessionInitiationFailedException carrying 486, the cause text and
                            // the call description.
                            OnInviteSessionDisconnected(status);
                            StaticObjects.ReportMainThreadIsAlive();
                            // Only outgoing calls have a creation callback. It gets an exception
                            // when the session ends before being confirmed.
                            if (!inviteSessionIsConfirmed && creationOperationCallback != null)
                            {
                                // The headers are copied before the queued task runs, because the
                                // original COM object is released at the end of this method.
                                var headerscopy = new MessageHeaders(headers);
                                // The callback is queued on the processor rather than called from
                                // inside this stack callback.
                                StaticObjects.Processor.Enqueue(delegate
                                                                {
                                                                    SessionInitiationFailedException exception =
                                                                        new SessionInitiationFailedException(
                                                                            status, causeText, description, headerscopy);
                                                                    Logs.WriteToLog(LogModule.ssk, this,
                                                                                    LogLevel.Debug,
                                                                                    "<< SipCall.EndCreateOutgoingCall(exception: {0})",
                                                                                    exception);
                                                                    creationOperationCallback(exception);
                                                                });

                            }
                            break;
                        }
                    case SessionState.Confirmed:
                        {
                            StaticObjects.ReportMainThreadIsAlive();
                            // Incoming calls have no creation callback, so for them this branch
                            // only marks the call answered and raises the answered event.
                            OnCallAnswered(headers);
                            StaticObjects.ReportMainThreadIsAlive();
                            if (creationOperationCallback != null)
                            {
                                Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug,
                                                "<< SipCall.EndCreateOutgoingCall()");
                                // For outgoing calls, the creation callback with null signals that
                                // the call was answered.
                                creationOperationCallback(null);
                            }
                            break;
                        }
                    case SessionState.Early:
                        {
                            try
                            {
                                Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug, ">> SipCall.ReceivedProvisionalResponse({0})", status);
                                if (ReceivedProvisionalResponse != null)
                                {
                                    ReceivedProvisionalResponse(status);
                                }
                            }
                            catch (Exception exc)
                            {
                                Logs.OnException(exc, this, "raising ReceivedProvisionalResponse event", true);
                            }
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                Logs.OnException(ex, this, null, true);
            }

            StaticObjects.ReportMainThreadIsAlive();
            // The headers object is released after every state, whether or not a branch threw.
            if (headers != null)
            {
                // This method owns the headers COM object and releases it after every state,
                // including after exceptions.
                if (headers != null && Marshal.IsComObject(headers)) Marshal.ReleaseComObject(headers);
            }
            StaticObjects.ReportMainThreadIsAlive();

        }

        /// <summary>
        /// INFO bodies are parsed on the processor queue. A "signal=" form is tried first, then a
        /// "d=" form that must end with CRLF, and a body with neither goes to SipInfoReceived.
        /// </summary>
        void ISIPUserAgentManager.OnReceivedInfo(string messageBody)
        {
            StaticObjects.Processor.Enqueue(
                delegate
                    {
                        StaticObjects.ReportMainThreadIsAlive();
                        // The "signal=" and "d=" keys match in any letter case, and the digit
                        // keeps its own (A-D as the RFC 2833 digits).
                        System.Text.RegularExpressions.Regex signalRx = new System.Text.RegularExpressions.Regex("signal=\\W?(?<dtmf>[0123456789ABCDEF#\\*]+)", System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        System.Text.RegularExpressions.Match match = signalRx.Match(messageBody);
                        // A group that didn't match gives an empty string, not null, so the empty
                        // check is what decides.
                        string  dtmf = match.Groups["dtmf"].Value;
                        if (dtmf !=null &&dtmf != "")
                        {
                            OnReceivedDtmf(dtmf);
                            return;
                        }
                        else
                        {
                            // Only tried when the first pattern found no digit. For example a body
                            // containing "d=7\r\n" gives "7", while "d=7" at the end of the body
                            // without CRLF does not match.
                            System.Text.RegularExpressions.Regex dRx = new System.Text.RegularExpressions.Regex("d=(?<dtmf>[0123456789ABCDEF#\\*]+)\r\n", System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                            match = dRx.Match(messageBody);
                            dtmf = match.Groups["dtmf"].Value;
                            if (dtmf != null && dtmf != "")
                            {
                                OnReceivedDtmf(dtmf);
                                return;
                            }
                            else
                            {
                                // An INFO body with no digit goes to subscribers of
                                // SipInfoReceived, or is logged as invalid when there are none.
                                if (SipInfoReceived != null)
                                {
                                    Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug, ">> SipCall.SipInfoReceived({0})", messageBody);
                                    SipInfoReceived(messageBody);
                                }
                                else
                                {
                                    Logs.WriteToLog(LogModule.ssk, this, LogLevel.Warning, "call received invalid SIP INFO:\r\n{0}", messageBody);
                                }
                            }
                        }
                        StaticObjects.ReportMainThreadIsAlive();
                    });
        }

        /// <summary>
        /// Received UPDATE requests produce no action on this call.
        /// </summary>
        void ISIPUserAgentManager.OnReceivedUpdate()
        {
        }

        /// <summary>
        /// The end of an UPDATE transaction produces no action on this call.
        /// </summary>
        void ISIPUserAgentManager.OnUpdateTransactionEnded(StatusCode statusCode, string text)
        {
        }

        /// <summary>
        /// Transfer requests from the remote side produce no action; the referee is not used here.
        /// </summary>
        void ISIPUserAgentManager.OnTransfer(string referTo, string referBy, IReferee referee)
        {
        }

        #endregion
        /// <summary>
        /// Raised by OnReInviteReceived; handler exceptions are logged and not passed on.
        /// </summary>
        public event Action ReInviteReceived;

        /// <summary>
        /// Public entry point that only raises ReInviteReceived; it changes no session state
        /// itself.
        /// </summary>
        public void OnReInviteReceived()
        {
            try
            {
                if (ReInviteReceived != null)
                {
                    ReInviteReceived();
                }
            }
            catch (Exception exc)
            {
                Logs.OnException(exc, this, "raising ReInviteReceived", true);
            }
        }

        /// <summary>
        /// Raised from the in-process proxy point's signal detector with the detection time and the
        /// signal text.
        /// </summary>
        public event Action<DateTime, string> SignalDetected;
        #region timers
        /// <summary>
        /// Shared by all calls and used only for the random stagger of the first refresh.
        /// </summary>
        static System.Random rnd = new Random();
        /// <summary>
        /// Sets the refresh interval, the expiry interval and a fresh random starting value for
        /// timeSinceRefresh. lifeTime is not touched, so calling this again keeps the lifetime
        /// count.
        /// </summary>
        public void InitializeTimers()
        {
            
            
            // This runs in the constructor and again in SendInitialInvite, after the per-host
            // settings exist, so an outgoing call picks up its host's refresh interval.
            intervalToRefresh = new TimeSpan(0, 0, GetInt32SettingsValue(SettingsNames.SessionRefreshIntervalSeconds, 600));
            // A session expires after four refresh intervals with no successful refresh, for
            // example 600 s gives 2400 s.
            sessionExpirationInterval = new TimeSpan(intervalToRefresh.Ticks * 4);

            // The first refresh is staggered by a random 0–30% of the interval, so calls created
            // together don't refresh together. With 600 s, timeSinceRefresh starts between 0 and
            // 180 s, so the first re-INVITE comes after 420–600 s.
            timeSinceRefresh = new TimeSpan(((long)(intervalToRefresh.Ticks * rnd.NextDouble() * 0.3)));
            Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug,
                            "call timers are initialized. interval to refresh = {0}. timeSinceRefresh = {1}", intervalToRefresh, timeSinceRefresh);
        }

        /// <summary>
        /// Four refresh intervals, set in InitializeTimers.
        /// </summary>
        TimeSpan sessionExpirationInterval;
        TimeSpan intervalToRefresh;
        /// <summary>
        /// True while a refresh re-INVITE is pending; set before BeginModifySession and cleared in
        /// its callback.
        /// </summary>
        bool refreshingNow;
        /// <summary>
        /// Runs once per second for an attached call. It counts lifetime and refresh time, ends
        /// calls over the lifetime limit, starts refresh re-INVITEs and ends calls whose refreshes
        /// have failed for too long. Firing after disposal throws from AssertIsNotDisposed, which
        /// is caught and logged.
        /// </summary>
        public void SSK_TimerOn1s(object sender, EventArgs e)
        {
            try
            {
                AssertIsNotDisposed();
                // One second is counted per TimerOn1s tick, so lifeTime is only as accurate as
                // that timer.
                TimeSpan interval = new TimeSpan(0, 0, 1);
                lifeTime += interval;
                // The refresh clock runs only for an answered call that still has a SIP user
                // agent, so unanswered calls never hit session expiry.
                if (sipUA != null && inviteSessionIsConfirmed)
                {
                    timeSinceRefresh += interval;
                }
                // The lifetime limit is in hours and defaults to 72. This reads settings directly,
                // so it assumes settings was set when the call was created.
                TimeSpan maxLifeTime = new TimeSpan(settings.GetInt32SettingsValue(SettingsNames.MaxCallLifeTimeInHours, 72), 0, 0);
                if (lifeTime > maxLifeTime)
                {
                    Logs.WriteToLog(LogModule.ssk, this, LogLevel.Warning, "lifetime timer is expired ({0})", lifeTime);
                    DisposeOnInternalCause(StatusCode.ServiceUnavailable, "Call lifetime timeout");
                }
                
                // refreshingNow stops a second re-INVITE from starting while one is still pending.
                if (timeSinceRefresh > intervalToRefresh && !refreshingNow && callPoint!=null)
                {
                    // No re-INVITE is sent while this call or its single peer is relaying T.38 or
                    // doing fax. The counter is reset instead, so the session doesn't expire
                    // during the fax.
                    if (callPoint.ProxyingT38 || (ConnectedCall != null && ConnectedCall.SipCallPoint.ProxyingT38) || faxInProgress || callPoint.DoingFaxOnSdpOffer)
                    {
                        timeSinceRefresh = TimeSpan.Zero;
                    }
                    else
                    {
                        refreshingNow = true;
                        Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug, "sending re-INVITE on session timer");
                        // The refresh offers the stored local description unchanged, unlike
                        // SendReinvite, which may change the direction.
                        callPoint.BeginModifySession(callPoint.localSessionDescription, delegate(IAsyncResult ar)
                                                                                            {
                                                                                                try
                                                                                                {
                                                                                                    callPoint.EndModifySession(ar);
                                                                                                    // Only a refresh that succeeds, or gets a
                                                                                                    // non-timeout answer, sets the counter back to zero
                                                                                                    // and pushes expiry away by four intervals.
                                                                                                    timeSinceRefresh = TimeSpan.Zero;
                                                                                                   
                                                                                                }
                                                                                                catch (Exception exc)
                                                                                                {
                                                                                                    exc = Logs.GetInnerException(exc);
                                                                                                    // Any answer from the remote side other than a
                                                                                                    // timeout counts as proof the session is alive and
                                                                                                    // resets the counter. A timeout or other error
                                                                                                    // leaves the counter running toward expiry.
                                                                                                    if (exc is SdpOfferFailedException && ((SdpOfferFailedException)exc).status != StatusCode.RequestTimeout)
                                                                                                    {
                                                                                                        timeSinceRefresh = TimeSpan.Zero;
                                                                                                    }
                                                                                                    else
                                                                                                    {
                                                                                                        Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug, "call refreshing session modification failed: {0}", exc.Message);
                                                                                                    }
                                                                                                }
                                                                                                // This is cleared on success and on failure, so the
                                                                                                // next interval can try again.
                                                                                                refreshingNow = false;
                                                                                            });
                    
                    }
                }
                // This check runs every second even while a refresh is pending, so a session whose
                // re-INVITEs keep timing out ends at four intervals.
                if (timeSinceRefresh > sessionExpirationInterval)
                {
                    Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug, "call session timer is expired");
                    DisposeOnInternalCause(StatusCode.ServiceUnavailable, "Session timer expiry");
                }
            }
            catch (Exception exc)
            {
                Logs.OnException(exc, this, "processing timer event", false);
            }
        }

        #endregion

        /// <summary>
        /// Asks the proxy point to add a voice processor on its connection to the call point,
        /// passing the stream choice, the expand ratio and the call name. The work is queued and
        /// then waits for the point, so this returns before anything is created; failures are only
        /// logged.
        /// </summary>
        public void CreateVoiceProcessor(bool rxOrTxStream, double expandRatio)
        {
            StaticObjects.Processor.Enqueue(delegate()
                {
                    
                    {
                        BeginGetPoint(delegate(IAsyncResult ar)
                        {
                            try
                            {
                                Point point = EndGetPoint(ar);
                                // A null point means the call was disposed while waiting, so
                                // nothing is created.
                                if(point ==null)
                                {
                                    return;
                                }
                                // A point that can't make a voice processor raises an exception
                                // that the catch below only logs.
                                if (!point.CanCreateVoiceProcessor())
                                {
                                    throw new Exception(string.Format("point {0} is unable to create voce processor", point));
                                        
                                }
                                point.BeginCreateVoiceProcessorForPeerPoint(callPoint, rxOrTxStream, expandRatio, name);
                            }
                            catch(Exception exc)
                            {
                                Logs.OnException(exc, this, "creating voice processor", true);
                            }
                        });
                    }
                });
        }

        /// <summary>
        /// Queued like CreateVoiceProcessor; when the point is null nothing is destroyed, and
        /// failures are only logged.
        /// </summary>
        public void DestroyVoiceProcessor()
        {
            StaticObjects.Processor.Enqueue(delegate
            {
                BeginGetPoint(delegate(IAsyncResult ar)
                {
                    try
                    {
                        Point point = EndGetPoint(ar);
                        if (point != null)
                        {
                            point.BeginDestroyVoiceProcessorForPeerPoint(callPoint);
                        }
                    }
                    catch (Exception exc)
                    {
                        Logs.OnException(exc, this, "creating voice processor", true);
                    }
                });
            });
        }
        /// <summary>
        /// Sends a BYE through SIPUA without disposing the call; the disposal follows when the
        /// stack reports Disconnected.
        /// </summary>
        public void SendByeRequest()
        {
            SIPUA.SendByeRequest();
        }
        /// <summary>
        /// Passes the request text to the user agent as given; throws like the other SIPUA uses on
        /// a disposed call or one without a user agent.
        /// </summary>
        public void SendCustomRequest(string requestMessage)
        {
            SIPUA.SendCustomRequest(requestMessage);
        }
        /// <summary>
        /// The name of this term as the point code sees it, the same value as ToString.
        /// </summary>
        string ITermWithPoint.ObjectName
        {
            get { return name; }
        }
        bool ITermWithPoint.IsDisposed
        {
            get { return isDisposed; }
        }
        /// <summary>
        /// Returns an operation whose result is the proxy point, read when IsPointAvailable first
        /// allows it. Several callers can wait at once, and each gets its own operation.
        /// </summary>
        public IAsyncResult BeginGetPoint(AsyncCallback userCallback)
        {
            Operation op = new Operation(userCallback, "callpoint_get_{0}", this);
            // The callback fires only when IsPointAvailable allows, with whatever proxyPoint is at
            // that moment.
            AsyncWaiting.BeginExecute(SSK, delegate { op.DoCallback(proxyPoint); }, IsPointAvailable, op, null);
            return op;
        }

        /// <summary>
        /// The cast is the only conversion; the value is whatever the waiter delegate passed to
        /// DoCallback.
        /// </summary>
        public Point EndGetPoint(IAsyncResult ar)
        {
            return (Point)Operation.End(ar);
        }

        /// <summary>
        /// Chooses where a new proxy point runs when a call sets up media. Passing null asks
        /// StaticObjects for any media server.
        /// </summary>
        private static IMediaProcessorLocation GetLocationForNewProxyPoint()
        {
            // A free remote media server is used when one is available. Otherwise the proxy runs
            // in process.
            AbstractCallUri? freeMediaServerUri = StaticObjects.GetMediaServerSipUriForNewPoint(null);
            if (freeMediaServerUri == null)
            {
                return new InprocessMediaProcessorLocation();
            }
            return new RemoteMediaServerPoint.Location(freeMediaServerUri.Value);
        }

        /// <summary>
        /// Subscribes one lambda that tests SignalDetected each time it fires, so handlers added
        /// later still receive signals. Failures are logged and the call goes on without detection.
        /// </summary>
        private void EnableSignalDetectorIfNeeded()
        {
            try
            {
                Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug, ">> SipCall.EnableSignalDetectorIfNeeded()");
                // The signal detector exists only for in-process proxy points. Remote ones raise
                // no SignalDetected.
                if (proxyPoint is InprocessPoint)
                {
                    ((InprocessPoint)proxyPoint).EnableSignalDetector((ts, sig) =>
                                                                          {
                                                                              if (SignalDetected != null)
                                                                              {
                                                                                  SignalDetected(ts, sig);
                                                                              }
                                                                          });
                }
            }
            catch (Exception exc)
            {
                Logs.OnException(exc, this, "enabling signal detector", true);
            }
        }

        /// <summary>
        /// Creates the proxy point, subscribes its DTMF event, connects it to the call point in
        /// both directions, publishes it, enables signal detection, runs the success callback and
        /// finally subscribes to idle media. Requires the call point; any failure goes to
        /// OnProxyPointFailed.
        /// </summary>
        public void BeginCreateAndConnectProxyPoint(Action successfullCallback = null)
        {
            if (callPoint == null)
            {
                throw new InvalidOperationException();
            }
            StaticObjects.ReportMainThreadIsAlive();
            Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug, ">> Call.BeginCreateAndConnectProxyPoint()");
            // The location is chosen per creation, so a call can land in process while another
            // uses a remote media server.
            SSK.pointsCreator.BeginCreatePoint(string.Format("{0}.proxy", name), referenceHolder, SSK, GetLocationForNewProxyPoint(), null, null, forcedCodec, desiredCodec, delegate(IAsyncResult ar1)
                                              {
                                                  StaticObjects.ReportMainThreadIsAlive();
                                                  try
                                                  {
                                                      // This local shadows the field, so the field stays
                                                      // null until the connection callback publishes the
                                                      // point.
                                                      Point proxyPoint = SSK.pointsCreator.EndCreatePoint(ar1);
                                                      if (proxyPoint is InprocessPoint)
                                                      {
                                                          ((InprocessPoint) proxyPoint).CalledIdOfSipCall = calledId.User;
                                                      }
                                                      StaticObjects.ReportMainThreadIsAlive();
                                                      Logs.WriteToLog(LogModule.points, this, LogLevel.Debug, " @Call.BeginCreateAndConnectProxyPoint() created proxy point {0} for call", proxyPoint);
                                                      // The DTMF subscription comes before the connection,
                                                      // so digits received once media flows already reach
                                                      // OnReceivedDtmf.
                                                      proxyPoint.ReceivedRfc2833Dtmf += proxyPoint_ReceivedRfc2833Dtmf;
                                                      StaticObjects.ReportMainThreadIsAlive();
                            
                                                      proxyPoint.BeginCreateOrModifyConnection(callPoint, MediaDirection.Both,
                                                                                               delegate(IAsyncResult ar2)
                                                                                                   {
                                                                                                       StaticObjects.ReportMainThreadIsAlive();
                                                                                                       // proxyPoint is published only when the connection
                                                                                                       // to the call point completes. Until then,
                                                                                                       // BeginGetPoint callers keep waiting.
                                                                                                       this.proxyPoint = proxyPoint;
                                                                                                       // The field is assigned before
                                                                                                       // EndCreateOrModifyConnection, so a point whose
                                                                                                       // connection failed is still published and
                                                                                                       // BeginGetPoint waiters go on while
                                                                                                       // OnProxyPointFailed ends the call.
                                                                                                       try
                                                                                                       {
                                                                                                           proxyPoint.EndCreateOrModifyConnection(ar2);
                                                                                                       }
                                                                                                       catch (Exception exc)
                                                                                                       {
                                                                                                           OnProxyPointFailed(exc);
                                                                                                           return;
                                                                                                       }
                                                                                                       StaticObjects.ReportMainThreadIsAlive();
                                                                                                       Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug, " @Call.BeginCreateAndConnectProxyPoint() connected proxy point {0} for call", proxyPoint);
                                                                                                       EnableSignalDetectorIfNeeded();
                                                                                                       if (successfullCallback != null)
                                                                                                       {
                                                                                                           // For an outgoing call this callback builds the SDP
                                                                                                           // offer and sends the INVITE; for an incoming one it
                                                                                                           // completes activation.
                                                                                                           successfullCallback();
                                                                                                       }
                                                                                                       StaticObjects.ReportMainThreadIsAlive();

                                                                                                       // The idle-media subscription is made after the
                                                                                                       // success callback, so an exception in that callback
                                                                                                       // leaves it unsubscribed.
                                                                                                       proxyPoint.IdleMediaEvent += proxyPoint_IdleMediaEvent;
                                                                                                   });
                                                      StaticObjects.ReportMainThreadIsAlive();
                                                  }
                                                  catch (Exception exc)
                                                  {
                                                      OnProxyPointFailed(exc);
                                                  }
                                              });
        }

        /// <summary>
        /// A proxy point that can't be created or connected ends the call: an outgoing call not yet
        /// sent is disposed as a failed creation, any other call is ended with 503.
        /// </summary>
        void OnProxyPointFailed(Exception exc)
        {
            Logs.OnException(exc, this, "creating initial point", false);
            if (sipUA == null)
                OnExceptionWhileCreatingOutgoingCall(exc);
            else if (!IsDisposed)
                DisposeOnInternalCause(StatusCode.ServiceUnavailable, "media not connected");
        }

        /// <summary>
        /// Called by the proxy point with the peer whose media has gone quiet and for how long.
        /// </summary>
        private void proxyPoint_IdleMediaEvent(Point connectedPoint, TimeSpan idleTime)
        {
            if (connectedPoint == callPoint)
            {
                // The idle limit is in seconds and defaults to 200. Only idleness on the leg
                // toward this call's own point ends the call.
                if (idleTime.TotalSeconds > settings.GetInt32SettingsValue(SettingsNames.IdleMediaTimeToEndSession,200))
                {
                    Logs.WriteToLog(LogModule.ssk, this, LogLevel.Warning,
                                    ">> Call.proxyPoint_IdleMediaEvent(idleTime = {0}). destroying call..", idleTime);
                    DisposeOnInternalCause(StatusCode.ServiceUnavailable, "Idle media detected");
                }
                else
                {
                    Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug,
                                    ">> Call.proxyPoint_IdleMediaEvent(idleTime = {0})", idleTime);
                }
            }
           
        }

        /// <summary>
        /// Order of the move: create the new point, copy every connection except the call point,
        /// detach the call point from the old proxy, attach it to the new one, swap the field, then
        /// disconnect and release the old proxy. The call point is attached to only one proxy at
        /// any step.
        /// </summary>
        private IAsyncResult BeginMoveProxyPoint(IMediaProcessorLocation newLocation, AsyncCallback userCallback)
        {
            if (proxyPoint.MediaProcessorLocation.Equals(newLocation))
            {
                throw new Exception("no need to move call proxy point to the same location");
            }

            // The operation is named after the old proxy point, so its log lines show which proxy
            // was moved.
            Operation op = new Operation(userCallback, "move_{0}", proxyPoint);
            op.WriteMessageToLog(LogModule.points, "creating new proxy point at {0}", newLocation);
            SSK.pointsCreator.BeginCreatePoint(string.Format("{0}.new_proxy", name), referenceHolder, SSK,
                                               newLocation, null, null, forcedCodec, desiredCodec,
                                               delegate(IAsyncResult ar)
                                                   {
                                                       try
                                                       {
                                                           Point newProxyPoint = SSK.pointsCreator.EndCreatePoint(ar);
                                                           op.WriteMessageToLog(LogModule.points, "created new proxy point {0}", newProxyPoint);
                                                           op.WriteMessageToLog(LogModule.points, "connecting new proxy point, copying connections of old proxy point");
                                                           List<Algorithms.ConnectionTask> tasks = new List<Algorithms.ConnectionTask>();
                                                           // For example an old proxy connected to the call
                                                           // point and to a context's central point yields one
                                                           // task: connect the new proxy to that central point
                                                           // with the same direction.
                                                           foreach (var info in proxyPoint.connectedPoints.Values)
                                                           {
                                                               // The call point is left out here because it is
                                                               // reconnected later, after it has been detached from
                                                               // the old proxy.
                                                               if (info.peerPoint != callPoint)
                                                               {
                                                                   tasks.Add(new Algorithms.ConnectionTask(newProxyPoint,
                                                                                                info.peerPoint,
                                                                                                info.direction));
                                                               }
                                                           }
                                                           // The copied connections are all set up before the
                                                           // call point is touched, so the context side is
                                                           // ready when the call point switches over.
                                                           Algorithms.BeginExecuteConnectionTasks(tasks,
                                                                                                  delegate(
                                                                                                      IAsyncResult ar2)
                                                                                                      {
                                                                                                          try
                                                                                                          {
                                                                                                              Algorithms.EndExecuteConnectionTasks(ar2);
                                                                                                              op.WriteMessageToLog(LogModule.points, "connected new proxy point");
                                                                                                              Point oldProxyPoint = proxyPoint;
                                                                                                              op.WriteMessageToLog(LogModule.points, "disconnecting call point from old proxy point");
                                                                                                              // The call point is detached from the old proxy only
                                                                                                              // after the new proxy's other connections exist.
                                                                                                              Algorithms.BeginDestroyConnection(
                                                                                                                  callPoint, oldProxyPoint, delegate(IAsyncResult ar3)
                                                                                                                                                {
                                                                                                                                                    try
                                                                                                                                                    {
                                                                                                                                                        Algorithms.EndDestroyConnection(ar3);
                                                                                                                                                        op.WriteMessageToLog(LogModule.points, "disconnected call point from old proxy point");
                                                                                                                                                        op.WriteMessageToLog(LogModule.points, "connecting call point to new proxy point");
                                                                                                                                                        // The call point is connected to the new proxy in
                                                                                                                                                        // both directions, the same as in
                                                                                                                                                        // BeginCreateAndConnectProxyPoint.
                                                                                                                                                        Algorithms.BeginCreateOrModifyConnection(callPoint, newProxyPoint, MediaDirection.Both, delegate(IAsyncResult ar4)
                                                                                                                                                                                                                                                   {
                                                                                                                                                                                                                                                       try
                                                                                                                                                                                                                                                       {
                                                                                                                                                                                                                                                           Algorithms.EndCreateOrModifyConnection(ar4);
                                                                                                                                                                                                                                                           op.WriteMessageToLog(LogModule.points, "connected call point to new proxy point");
                                                                                                                                                                                                                                                           // The field is swapped only after the call point is
                                                                                                                                                                                                                                                           // connected to the new proxy, so BeginGetPoint
                                                                                                                                                                                                                                                           // callers keep getting the old, still-working proxy
                                                                                                                                                                                                                                                           // until then.
                                                                                                                                                                                                                                                           proxyPoint = newProxyPoint;
                                                                                                                                                                                                                                                            // Both event subscriptions go to the new point only,
                                                                                                                                                                                                                                                            // because the old one is about to be disconnected.
                                                                                                                                                                                                                                                            proxyPoint.IdleMediaEvent += proxyPoint_IdleMediaEvent;
                                                                                                                                                                                                                                                           Logs.WriteToLog(LogModule.points, this, LogLevel.Debug, "call proxy point moved from {0} to {1}",
                                                                                                                                                                                                                                                                           oldProxyPoint.MediaProcessorLocation,
                                                                                                                                                                                                                                                                           newProxyPoint.MediaProcessorLocation);
                                                                                                                                                                                                                                                           proxyPoint.ReceivedRfc2833Dtmf +=
                                                                                                                                                                                                                                                               proxyPoint_ReceivedRfc2833Dtmf;
                                                                                                                                                                                                                                                           op.WriteMessageToLog(LogModule.points, "disconnecting old proxy point");
                                                                                                                                                                                                                                                           // Whatever the old proxy still holds, such as the
                                                                                                                                                                                                                                                           // copied context connections, is torn down after the
                                                                                                                                                                                                                                                           // swap.
                                                                                                                                                                                                                                                           Algorithms.BeginDisconnectPoint(
                                                                                                                                                                                                                                                               oldProxyPoint, delegate(IAsyncResult ar5)
                                                                                                                                                                                                                                                                                  {
                                                                                                                                                                                                                                                                                      try
                                                                                                                                                                                                                                                                                      {
                                                                                                                                                                                                                                                                                          Algorithms.EndDisconnectPoint(ar5);
                                                                                                                                                                                                                                                                                          op.WriteMessageToLog(LogModule.points, "disconnected old proxy point");
                                                                                                                                                                                                                                                                                      }
                                                                                                                                                                                                                                                                                      catch (Exception exc)
                                                                                                                                                                                                                                                                                      {
                                                                                                                                                                                                                                                                                          // A failure to disconnect is recorded on the
                                                                                                                                                                                                                                                                                          // operation, yet the release and the final callback
                                                                                                                                                                                                                                                                                          // below still run.
                                                                                                                                                                                                                                                                                          op.OnException(exc);
                                                                                                                                                                                                                                                                                      }
                                                                                                                                                                                                                                                                                      // The old proxy is released only while the call
                                                                                                                                                                                                                                                                                      // lives and the point is still operable. After
                                                                                                                                                                                                                                                                                      // disposal, the reference holder has already
                                                                                                                                                                                                                                                                                      // released everything.
                                                                                                                                                                                                                                                                                      if (!IsDisposed &&
                                                                                                                                                                                                                                                                                          oldProxyPoint.
                                                                                                                                                                                                                                                                                              IsOperable)
                                                                                                                                                                                                                                                                                      {
                                                                                                                                                                                                                                                                                          op.WriteMessageToLog(LogModule.points, "releasing old proxy point");
                                                                                                                                                                                                                                                                                          referenceHolder.
                                                                                                                                                                                                                                                                                              Release(
                                                                                                                                                                                                                                                                                                  oldProxyPoint);
                                                                                                                                                                                                                                                                                      }
                                                                                                                                                                                                                                                                                      op.
                                                                                                                                                                                                                                                                                          WriteMessageToLog
                                                                                                                                                                                                                                                                                          (LogModule.points,
                                                                                                                                                                                                                                                                                           "operation successfully completed");
                                                                                                                                                                                                                                                                                      op.DoCallback();
                                                                                                                                                                                                                                                                                  });
                                                                                                                                                                                                                                                       }
                                                                                                                                                                                                                                                       catch (Exception exc)
                                                                                                                                                                                                                                                       {
                                                                                                                                                                                                                                                           op.DoCallbackWithException(exc);
                                                                                                                                                                                                                                                       }
                                                                                                                                                                                                                                                   });

                                                                                                                    }
                                                                                                                    catch (Exception exc)
                                                                                                                    {
                                                                                                                        op.DoCallbackWithException(exc);
                                                                                                                    }
                                                                                                                });
                                                                                          }
                                                                                          catch (Exception exc)
                                                                                          {
                                                                                              op.DoCallbackWithException(exc);
                                                                                          }
                                                                                      });
                                                       }
                                                       catch (Exception exc)
                                                       {
                                                           op.DoCallbackWithException(exc);
                                                       }
                                                   });
            return op;
        }

        /// <summary>
        /// Digits from the media path go through the same code as SIP INFO digits, including the
        /// mapping of numeric codes, the relay to peers and the handler chain.
        /// </summary>
        void proxyPoint_ReceivedRfc2833Dtmf(string digit)
        {
            Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug, "call received RFC 2833 digit '{0}'", digit);
            OnReceivedDtmf(digit);
        }
        

        /// <summary>
        /// This returns true once the call is disposed so that waiters in BeginGetPoint finish.
        /// They then receive a null point, which is why callers check for null.
        /// </summary>
        bool IsPointAvailable(ref string reason)
        {
            if (isDisposed)
            {
                return true;
            }
            if (proxyPoint == null)
            {
                reason = string.Format("proxyPoint is not created for call {0}. call is not disposed", this);
                return false;
            }
            return true;
        }

        #endregion

    }
   
}
