// Stand-in for the native library CYNOVIA.SIP.unmanaged.dll: an INVITE session (dialog) of its SIP
// stack, at UAC or UAS: offer/answer through the SDP agents, provisional and final responses, ACK,
// CANCEL, BYE, re-INVITE, INFO, UPDATE, REFER and its NOTIFYs. Every event goes to the session's
// manager from MediaGateway.HandleEvents; after EndSession the manager hears nothing more.

using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using CYNOVIA.RFC2327;

namespace CYNOVIA.SIP.unmanaged
{
    /// <summary>
    /// Drives one SIP INVITE dialog as caller (StartUac) or callee (StartUas); the ISIPUserAgent
    /// methods lock gateway.sync. Requests go out through ClientTransaction, retried once with
    /// Digest credentials after a 401 or 407 when a password is set. A sent 2xx is resent on timers
    /// doubling from T1 up to T2 until its ACK comes, and past 64*T1 the dialog ends with BYE.
    /// SetBody gives every sent SDP the previous o= line, its version raised only when the rest
    /// changed. Callbacks posted through Notify are dropped once endedByManager is set; Activate
    /// and Deactivate keep gateway.sessions and the call counters in step.
    /// </summary>
    internal class InviteSession : ISIPUserAgent
    {
        public readonly MediaGateway gateway;
        public readonly bool isUac;
        public readonly RemoteSdpAgent remoteAgent;
        public readonly string callId;
        public readonly string localTag;
        private string name;
        private ISIPUserAgentManager manager;
        private ISDPAgent localAgent;
        private bool endedByManager;
        private bool isActive;
        private SessionState state = SessionState.Null;

        // dialog
        private string remoteTag;
        private string localUri;
        private string remoteUri;
        private string localContact;
        private int localCSeq;
        private string remoteTarget;
        private List<string> routeSet = new List<string>();
        private IPEndPoint nextHop;
        private string authUser;
        private string authPassword;

        // SDP
        private string localSdp;
        /// <summary>The o= line of the last SDP sent in the dialog, and that SDP without it.</summary>
        private string sentOrigin;
        private string sentSdpRest;
        private ISDPOfferer initialOfferer;
        private string earlySdp;
        private ISDPOfferer pendingOfferer;
        private string pendingOffer;
        private bool waitingForAnswerInAck;
        private bool initialOfferReceived;
        private bool initialOfferAnswered;
        /// <summary>
        /// The 2xx of a re-INVITE without SDP offered the session's SDP: the answer in the ACK goes
        /// to the local SDP agent.
        /// </summary>
        private bool answerInAckToLocalAgent;

        // UAC INVITE
        private SipMessage invite;
        private bool receivedProvisional;
        private bool cancelOnProvisional;
        private bool inviteAuthSent;
        private SipMessage lastAck;
        private SipMessage confirmingMessage;
        private ClientTransaction reinviteTransaction;

        // UAS INVITE
        private ServerTransaction inviteTransaction;
        private ServerTransaction incomingReinvite;
        private SipMessage pending2xx;
        private int pending2xxInterval;
        /// <summary>
        /// A local offer made while the 2xx waits for its ACK: the re-INVITE goes out on the ACK.
        /// </summary>
        private string offerAfterAck;
        private ISDPOfferer offererAfterAck;
        private DateTime pending2xxDeadline;

        private IReferer referer;

        public InviteSession(MediaGateway gateway, bool isUac, string name, ISIPUserAgentManager manager, ISDPAgent localAgent, string callId)
        {
            this.gateway = gateway;
            this.isUac = isUac;
            this.name = name;
            this.manager = manager;
            this.localAgent = localAgent;
            this.callId = callId;
            localTag = MediaGateway.NewTag();
            remoteAgent = new RemoteSdpAgent(this);
        }

        public override string ToString()
        {
            return name;
        }

        #region start

        /// <summary>
        /// Sends the INVITE. The destination is host (or the Request-URI's host) at the Request-URI's
        /// port; a host that cannot be resolved throws COMException DnsLookupFailed.
        /// </summary>
        public void StartUac(string offer, ISDPOfferer offerer, string fromUri, string fromUser, string toHeader, string requestUri,
            string host, string authUser, string authPassword, IMessageHeaders headers)
        {
            string uriHost;
            int port;
            SipMessage.GetHostPort(requestUri, out uriHost, out port);
            nextHop = gateway.Resolve(string.IsNullOrEmpty(host) ? uriHost : host, port);
            string localAddress = gateway.LocalAddressFor(nextHop.Address);
            string user = string.IsNullOrEmpty(fromUser) ? "anonymous" : fromUser;
            localUri = fromUri == null ? string.Format("<sip:{0}@{1}>", user, localAddress) : (fromUri.Contains("<") ? fromUri : "<" + fromUri + ">");
            remoteUri = toHeader ?? "<" + requestUri + ">";
            remoteTarget = requestUri;
            localContact = string.Format("<sip:{0}@{1}:{2}>", user, localAddress, gateway.Port);
            this.authUser = authUser;
            this.authPassword = authPassword;
            initialOfferer = offerer;
            localSdp = offer;

            invite = CreateRequest("INVITE");
            MediaGateway.AddHeaders(invite, headers);
            SetBody(invite, offer);
            Activate();
            new ClientTransaction(gateway, invite, nextHop, OnInviteResponse).Start();
            state = SessionState.Calling;
            NotifyState(SessionState.Calling, StatusCode.Null, null, null);
        }

        /// <summary>
        /// A received INVITE: 100 Trying, then (from HandleEvents) OnCreatedSession_UAS and the offer
        /// of the INVITE to the local SDP agent.
        /// </summary>
        public void StartUas(SipMessage request, ServerTransaction transaction, ISessionDescription offer)
        {
            inviteTransaction = transaction;
            transaction.Session = this;
            initialOfferReceived = offer != null;
            remoteTag = request.FromTag;
            remoteUri = WithoutTag(request.GetHeader("From"));
            localUri = WithoutTag(request.GetHeader("To"));
            remoteTarget = SipMessage.GetUri(request.GetHeader("Contact")) ?? SipMessage.GetUri(request.GetHeader("From"));
            routeSet = request.GetHeaderValues("Record-Route");
            nextHop = transaction.Source;
            UpdateNextHop();
            string user = SipMessage.GetUser(request.RequestUri) ?? "anonymous";
            localContact = string.Format("<sip:{0}@{1}:{2}>", user, gateway.LocalAddressFor(transaction.Source.Address), gateway.Port);
            Activate();
            Respond(transaction, 100, null, null, null);
            state = SessionState.Incoming;

            gateway.Post(delegate
            {
                ISIPUserAgentManager m = null;
                ISDPAgent agent = null;
                ISettings settings;
                string n = null;
                // reported before what the owner does while it creates the session
                NotifyState(SessionState.Incoming, StatusCode.Null, null, request);
                try
                {
                    gateway.Controller.OnCreatedSession_UAS(this, remoteAgent, SipMessage.GetUri(request.GetHeader("From")),
                        SipMessage.GetUri(request.GetHeader("To")), remoteTarget, MediaGateway.ToMessageHeaders(request),
                        user, callId, out m, out agent, out settings, out n);
                }
                catch (Exception exc)
                {
                    gateway.WriteToLog(LogModule.ssk, name, LogLevel.Warning, "creating session at UAS failed: " + exc.Message);
                }
                if (m == null || endedByManager)
                {
                    // The owner refused the session (it may have ended it already).
                    if (!endedByManager)
                    {
                        endedByManager = true;
                        Respond(transaction, 500, null, null, null);
                        Deactivate();
                    }
                    return;
                }
                manager = m;
                localAgent = agent;
                name = n ?? name;
                if (offer != null)
                {
                    SessionOfferer offerer = new SessionOfferer(this, transaction);
                    Notify(delegate { localAgent.Offer(offer, offerer); });
                }
            });
        }

        #endregion

        #region ISIPUserAgent

        public void EndSession(StatusCode status, string statusText, IMessageHeaders headers)
        {
            lock (gateway.sync)
            {
                if (endedByManager)
                {
                    return;
                }
                endedByManager = true;
                if (state == SessionState.Disconnected)
                {
                    return;
                }
                if (isUac && (state == SessionState.Calling || state == SessionState.Early))
                {
                    // The INVITE is cancelled; the session goes when its final response comes.
                    if (receivedProvisional)
                    {
                        SendCancel(headers);
                    }
                    else
                    {
                        cancelOnProvisional = true;
                    }
                    Deactivate(false);
                }
                else if (!isUac && !inviteTransaction.HasFinalResponse)
                {
                    Respond(inviteTransaction, (int)status >= 300 ? (int)status : (int)StatusCode.Decline, statusText, headers, null);
                    Deactivate();
                }
                else
                {
                    if (isUac && waitingForAnswerInAck)
                    {
                        SendAck(confirmingMessage.CSeqNumber, null);
                    }
                    SendRequest(CreateRequest("BYE", headers), null);
                    Deactivate();
                }
            }
        }

        public void ChangeEarlyStatusUAS(StatusCode status, string statusText, IMessageHeaders headers)
        {
            lock (gateway.sync)
            {
                if (isUac || endedByManager || inviteTransaction.HasFinalResponse)
                {
                    return;
                }
                int code = (int)status;
                if (code < 200)
                {
                    state = SessionState.Early;
                    Respond(inviteTransaction, code, statusText, headers, code == 183 ? localSdp : null);
                }
                else if (code < 300)
                {
                    if (!initialOfferReceived && pendingOffer != null)
                    {
                        // The 2xx carries the local offer; the ACK brings the answer.
                        localSdp = pendingOffer;
                        pendingOffer = null;
                        waitingForAnswerInAck = true;
                    }
                    Send2xx(inviteTransaction, statusText, headers, initialOfferReceived && !initialOfferAnswered ? null : localSdp);
                }
                else
                {
                    EndSession(status, statusText, headers);
                }
            }
        }

        public void SendInfo(string messageBody)
        {
            lock (gateway.sync)
            {
                SipMessage info = CreateRequest("INFO");
                info.AddHeader("Content-Type", messageBody.StartsWith("Signal=", StringComparison.OrdinalIgnoreCase) ? "application/dtmf-relay" : "text/plain");
                info.Body = messageBody;
                SendRequest(info, null);
            }
        }

        public void SendUpdateRequest()
        {
            lock (gateway.sync)
            {
                SendRequest(CreateRequest("UPDATE"), delegate(SipMessage r)
                {
                    if (r.StatusCode >= 200)
                    {
                        Notify(delegate { manager.OnUpdateTransactionEnded((StatusCode)r.StatusCode, r.ReasonPhrase); });
                    }
                });
            }
        }

        public void SendByeRequest()
        {
            lock (gateway.sync)
            {
                SendRequest(CreateRequest("BYE"), null);
                Finish(StatusCode.OK, "BYE sent", null);
            }
        }

        /// <summary>
        /// Sends a request written by the script in the dialog: the dialog's Via, From, To, Call-ID,
        /// CSeq, Max-Forwards and Route replace the script's; a request line of only a method is sent
        /// to the remote target.
        /// </summary>
        public void SendCustomRequest(string requestMessage)
        {
            lock (gateway.sync)
            {
                string text = requestMessage.Trim();
                int lineEnd = text.IndexOf('\n');
                string firstLine = (lineEnd < 0 ? text : text.Substring(0, lineEnd)).Trim();
                if (firstLine.IndexOf(' ') < 0)
                {
                    text = firstLine + " " + remoteTarget + (lineEnd < 0 ? "" : text.Substring(lineEnd));
                }
                SipMessage custom = SipMessage.ParseText(text);
                SipMessage request = CreateRequest(custom.Method);
                request.RequestUri = custom.RequestUri;
                foreach (KeyValuePair<string, string> h in custom.Headers)
                {
                    if (Array.IndexOf(new string[] { "Via", "From", "To", "Call-ID", "CSeq", "Max-Forwards", "Route", "Content-Length" }, h.Key) < 0)
                    {
                        request.AddHeader(h.Key, h.Value);
                    }
                }
                request.Body = custom.Body;
                if (request.Method == "ACK")
                {
                    gateway.Transmit(request, nextHop);
                }
                else
                {
                    SendRequest(request, null);
                }
            }
        }

        public void SendRefer(string referTo, string referredBy, IReferer referer)
        {
            lock (gateway.sync)
            {
                this.referer = referer;
                SipMessage refer = CreateRequest("REFER");
                refer.AddHeader("Refer-To", referTo.Contains("<") ? referTo : "<" + referTo + ">");
                if (referredBy != null)
                {
                    refer.AddHeader("Referred-By", referredBy.Contains("<") ? referredBy : "<" + referredBy + ">");
                }
                SendRequest(refer, delegate(SipMessage r)
                {
                    if (r.StatusCode < 200)
                    {
                        return;
                    }
                    Notify(delegate { referer.OnReferTransactionStateChanged((StatusCode)r.StatusCode, r.ReasonPhrase); });
                    if (r.StatusCode >= 300)
                    {
                        // A refused REFER ends the implicit subscription at once.
                        Notify(delegate { referer.OnNotify(EventSubscriptionState.Terminated, (StatusCode)r.StatusCode, r.ReasonPhrase); });
                    }
                });
            }
        }

        #endregion

        #region offer/answer

        /// <summary>
        /// An offer of the local side (made to the remote SDP agent).
        /// </summary>
        public void OnLocalOffer(string offer, ISDPOfferer offerer)
        {
            if (!isUac && !inviteTransaction.HasFinalResponse && !initialOfferReceived && !endedByManager)
            {
                pendingOffer = offer;
                pendingOfferer = offerer;
            }
            else if (state == SessionState.Confirmed && reinviteTransaction == null && incomingReinvite == null && pending2xx == null && !endedByManager)
            {
                pendingOfferer = offerer;
                localSdp = offer;
                inviteAuthSent = false;
                SipMessage reinvite = CreateRequest("INVITE");
                SetBody(reinvite, offer);
                reinviteTransaction = new ClientTransaction(gateway, reinvite, nextHop, OnReinviteResponse);
                reinviteTransaction.Start();
            }
            else if (pending2xx != null && !waitingForAnswerInAck && reinviteTransaction == null && incomingReinvite == null && offerAfterAck == null && !endedByManager)
            {
                offerAfterAck = offer;
                offererAfterAck = offerer;
            }
            else
            {
                StatusCode status = state == SessionState.Disconnected ? StatusCode.CallLegTransNotExist : (StatusCode)491;
                gateway.Post(delegate { offerer.Answer(remoteAgent, null, status, SipMessage.GetReasonPhrase((int)status)); });
            }
        }

        public void CancelLastOffer()
        {
            pendingOffer = null;
            pendingOfferer = null;
        }

        /// <summary>
        /// The local side answered an offer the stack received.
        /// </summary>
        public void OnAnswer(SessionOfferer offerer, string answer, StatusCode status, string statusText)
        {
            int code = (int)status;
            if (offerer.Transaction == null)
            {
                // the answer to an offer in a 2xx goes in the ACK
                if (!waitingForAnswerInAck)
                {
                    return;
                }
                waitingForAnswerInAck = false;
                if (answer != null && code < 300)
                {
                    localSdp = answer;
                }
                SendAck(confirmingMessage.CSeqNumber, code < 300 ? answer : null);
                Confirm(confirmingMessage);
                return;
            }
            ServerTransaction t = offerer.Transaction;
            if (t.HasFinalResponse || endedByManager || state == SessionState.Disconnected)
            {
                return;
            }
            if (code >= 300 || answer == null)
            {
                code = code >= 300 ? code : (int)StatusCode.NotAcceptableHere;
                Respond(t, code, statusText, null, null);
                if (t == inviteTransaction)
                {
                    Finish((StatusCode)code, statusText, null);
                }
                incomingReinvite = null;
                return;
            }
            localSdp = answer;
            if (t == inviteTransaction)
            {
                initialOfferAnswered = true;
            }
            if (code < 200)
            {
                state = SessionState.Early;
                Respond(t, code, statusText, null, answer);
            }
            else if (t.Request.Method == "UPDATE")
            {
                Respond(t, code, statusText, null, answer);
                incomingReinvite = null;
            }
            else
            {
                Send2xx(t, statusText, null, answer);
                incomingReinvite = null;
            }
        }

        #endregion

        #region UAC responses

        private void OnInviteResponse(SipMessage r)
        {
            int code = r.StatusCode;
            if (code < 200)
            {
                receivedProvisional = true;
                if (code > 100 && state != SessionState.Disconnected)
                {
                    remoteTag = r.ToTag ?? remoteTag;
                    if (r.HasSdp)
                    {
                        earlySdp = r.Body;
                    }
                    state = SessionState.Early;
                    NotifyState(SessionState.Early, (StatusCode)code, r.ReasonPhrase, r);
                }
                if (cancelOnProvisional)
                {
                    cancelOnProvisional = false;
                    SendCancel(null);
                }
                return;
            }
            if (code < 300)
            {
                On2xx(r);
                return;
            }
            if ((code == 401 || code == 407) && authPassword != null && !inviteAuthSent && !endedByManager)
            {
                inviteAuthSent = true;
                invite = CreateAuthorizedRequest(invite, r);
                new ClientTransaction(gateway, invite, nextHop, OnInviteResponse).Start();
                return;
            }
            Finish((StatusCode)code, r.ReasonPhrase, r);
        }

        private void On2xx(SipMessage r)
        {
            if (lastAck != null && lastAck.CSeqNumber == r.CSeqNumber)
            {
                gateway.Transmit(lastAck, nextHop);
                return;
            }
            if (waitingForAnswerInAck)
            {
                return;
            }
            remoteTag = r.ToTag;
            remoteTarget = SipMessage.GetUri(r.GetHeader("Contact")) ?? remoteTarget;
            routeSet = r.GetHeaderValues("Record-Route");
            routeSet.Reverse();
            UpdateNextHop();
            if (endedByManager || state == SessionState.Disconnected)
            {
                // answered after it was cancelled or ended
                SendAck(r.CSeqNumber, null);
                SendRequest(CreateRequest("BYE"), null);
                Deactivate();
                return;
            }
            string sdp = r.HasSdp ? r.Body : earlySdp;
            confirmingMessage = r;
            if (initialOfferer != null)
            {
                ISDPOfferer offerer = initialOfferer;
                initialOfferer = null;
                SendAck(r.CSeqNumber, null);
                NotifyAnswer(offerer, sdp, sdp != null ? (StatusCode)r.StatusCode : StatusCode.NotAcceptableHere, r.ReasonPhrase);
                Confirm(r);
            }
            else if (sdp != null && ParseSdp(sdp) != null)
            {
                // the 2xx brings the offer: the ACK waits for the local answer
                waitingForAnswerInAck = true;
                state = SessionState.Connecting;
                NotifyState(SessionState.Connecting, (StatusCode)r.StatusCode, r.ReasonPhrase, r);
                ISessionDescription offer = ParseSdp(sdp);
                SessionOfferer offerer = new SessionOfferer(this, null);
                Notify(delegate { localAgent.Offer(offer, offerer); });
            }
            else
            {
                SendAck(r.CSeqNumber, null);
                Confirm(r);
            }
        }

        private void OnReinviteResponse(SipMessage r)
        {
            int code = r.StatusCode;
            if (code < 200)
            {
                return;
            }
            if (code < 300)
            {
                if (lastAck != null && lastAck.CSeqNumber == r.CSeqNumber)
                {
                    gateway.Transmit(lastAck, nextHop);
                    return;
                }
                remoteTarget = SipMessage.GetUri(r.GetHeader("Contact")) ?? remoteTarget;
                UpdateNextHop();
                SendAck(r.CSeqNumber, null);
            }
            else if ((code == 401 || code == 407) && authPassword != null && !inviteAuthSent && !endedByManager)
            {
                inviteAuthSent = true;
                reinviteTransaction = new ClientTransaction(gateway, CreateAuthorizedRequest(reinviteTransaction.Request, r), nextHop, OnReinviteResponse);
                reinviteTransaction.Start();
                return;
            }
            reinviteTransaction = null;
            ISDPOfferer offerer = pendingOfferer;
            pendingOfferer = null;
            if (offerer != null)
            {
                NotifyAnswer(offerer, code < 300 && r.HasSdp ? r.Body : null, (StatusCode)code, r.ReasonPhrase);
            }
        }

        /// <summary>
        /// A 2xx to the INVITE that no transaction knows any more: its ACK again.
        /// </summary>
        public void OnStray2xx(SipMessage r)
        {
            if (lastAck != null && lastAck.CSeqNumber == r.CSeqNumber)
            {
                gateway.Transmit(lastAck, nextHop);
            }
        }

        #endregion

        #region requests received in the dialog

        public void OnRequest(SipMessage request, ServerTransaction t)
        {
            switch (request.Method)
            {
                case "BYE":
                    Respond(t, 200, null, null, null);
                    if (!isUac && !inviteTransaction.HasFinalResponse)
                    {
                        Respond(inviteTransaction, 487, null, null, null);
                    }
                    Finish(StatusCode.OK, "BYE", request);
                    break;

                case "INVITE":
                    OnReinvite(request, t);
                    break;

                case "INFO":
                    Respond(t, 200, null, null, null);
                    Notify(delegate { manager.OnReceivedInfo(request.Body); });
                    break;

                case "UPDATE":
                    if (request.HasSdp)
                    {
                        // an offer in UPDATE goes to the local SDP agent as a re-INVITE's does
                        OnReinvite(request, t);
                    }
                    else
                    {
                        Respond(t, 200, null, null, null);
                    }
                    Notify(delegate { manager.OnReceivedUpdate(); });
                    break;

                case "REFER":
                    Referee referee = new Referee(this, t);
                    string referTo = SipMessage.GetUri(request.GetHeader("Refer-To"));
                    string referredBy = request.GetHeader("Referred-By");
                    Notify(delegate { manager.OnTransfer(referTo, referredBy, referee); });
                    // a REFER the owner left unanswered is declined
                    gateway.Post(delegate { Respond(t, 603, null, null, null); });
                    break;

                case "NOTIFY":
                    Respond(t, 200, null, null, null);
                    OnNotify(request);
                    break;

                case "OPTIONS":
                    Respond(t, 200, null, null, null);
                    break;

                default:
                    Respond(t, 405, null, null, null);
                    break;
            }
        }

        private void OnReinvite(SipMessage request, ServerTransaction t)
        {
            if (reinviteTransaction != null || incomingReinvite != null || pending2xx != null)
            {
                Respond(t, 491, null, null, null);
                return;
            }
            ISessionDescription offer = null;
            if (request.HasSdp && (offer = ParseSdp(request.Body)) == null)
            {
                Respond(t, 488, null, null, null);
                return;
            }
            remoteTarget = SipMessage.GetUri(request.GetHeader("Contact")) ?? remoteTarget;
            UpdateNextHop();
            if (request.Method == "INVITE")
            {
                Respond(t, 100, null, null, null);
            }
            if (offer == null)
            {
                // without an offer the 2xx offers the SDP of the session; the answer in the ACK goes
                // to the local SDP agent as the offer of a re-INVITE does
                answerInAckToLocalAgent = true;
                Send2xx(t, null, null, localSdp);
                return;
            }
            incomingReinvite = t;
            SessionOfferer offerer = new SessionOfferer(this, t);
            Notify(delegate { localAgent.Offer(offer, offerer); });
        }

        /// <summary>
        /// A NOTIFY of a REFER this side sent: the status line of its sipfrag body goes to the referer.
        /// </summary>
        private void OnNotify(SipMessage request)
        {
            IReferer r = referer;
            string subscriptionState = (request.GetHeader("Subscription-State") ?? "").Trim().ToLowerInvariant();
            string[] statusLine = request.Body.Trim().Split(new char[] { '\n' })[0].Trim().Split(new char[] { ' ' }, 3);
            int code;
            if (r == null || statusLine.Length < 2 || !int.TryParse(statusLine[1], out code))
            {
                return;
            }
            string text = statusLine.Length > 2 ? statusLine[2] : "";
            EventSubscriptionState s = subscriptionState.StartsWith("terminated") ? EventSubscriptionState.Terminated
                : subscriptionState.StartsWith("pending") ? EventSubscriptionState.Pending : EventSubscriptionState.Active;
            Notify(delegate { r.OnNotify(s, (StatusCode)code, text); });
        }

        public void SendReferNotify(EventSubscriptionState subscriptionState, int status, string statusText)
        {
            SipMessage notify = CreateRequest("NOTIFY");
            notify.AddHeader("Event", "refer");
            notify.AddHeader("Subscription-State", subscriptionState == EventSubscriptionState.Terminated ? "terminated;reason=noresource"
                : subscriptionState == EventSubscriptionState.Pending ? "pending" : "active;expires=60");
            notify.AddHeader("Content-Type", "message/sipfrag;version=2.0");
            notify.Body = string.Format("SIP/2.0 {0} {1}\r\n", status, statusText ?? SipMessage.GetReasonPhrase(status));
            SendRequest(notify, null);
        }

        public void OnAck(SipMessage ack)
        {
            if (pending2xx == null || ack.CSeqNumber != pending2xx.CSeqNumber)
            {
                return;
            }
            pending2xx = null;
            if (waitingForAnswerInAck)
            {
                waitingForAnswerInAck = false;
                ISDPOfferer offerer = pendingOfferer;
                pendingOfferer = null;
                bool hasAnswer = ack.HasSdp && ParseSdp(ack.Body) != null;
                NotifyAnswer(offerer, hasAnswer ? ack.Body : null, hasAnswer ? StatusCode.OK : StatusCode.NotAcceptableHere, hasAnswer ? "OK" : "no SDP answer in ACK");
            }
            if (answerInAckToLocalAgent)
            {
                // the local agent's answer is the SDP the 2xx offered already: it is not sent
                answerInAckToLocalAgent = false;
                ISessionDescription answer = ack.HasSdp ? ParseSdp(ack.Body) : null;
                if (answer != null)
                {
                    SessionOfferer offerer = new SessionOfferer(this, null);
                    Notify(delegate { localAgent.Offer(answer, offerer); });
                }
            }
            if (state == SessionState.Connecting)
            {
                Confirm(ack);
            }
            if (offerAfterAck != null)
            {
                string offer = offerAfterAck;
                offerAfterAck = null;
                OnLocalOffer(offer, offererAfterAck);
            }
        }

        public void OnCancel()
        {
            if (inviteTransaction.HasFinalResponse)
            {
                return;
            }
            Respond(inviteTransaction, 487, null, null, null);
            Finish(StatusCode.RequestTerminated, "Request Terminated", inviteTransaction.Request);
        }

        #endregion

        #region sending

        private SipMessage CreateRequest(string method, IMessageHeaders headers = null)
        {
            SipMessage r = SipMessage.CreateRequest(method, remoteTarget);
            r.AddHeader("Via", gateway.CreateVia(nextHop));
            r.AddHeader("Max-Forwards", "70");
            r.AddHeader("From", localUri + ";tag=" + localTag);
            r.AddHeader("To", remoteTag == null ? remoteUri : remoteUri + ";tag=" + remoteTag);
            r.AddHeader("Call-ID", callId);
            r.AddHeader("CSeq", (method == "ACK" ? localCSeq : ++localCSeq) + " " + method);
            foreach (string route in routeSet)
            {
                r.AddHeader("Route", route);
            }
            if (method == "INVITE" || method == "UPDATE" || method == "REFER" || method == "NOTIFY")
            {
                r.AddHeader("Contact", localContact);
                r.AddHeader("Allow", MediaGateway.Allow);
            }
            MediaGateway.AddHeaders(r, headers);
            return r;
        }

        /// <summary>
        /// The request again with a new CSeq and branch and the Authorization of the 401/407's
        /// challenge.
        /// </summary>
        private SipMessage CreateAuthorizedRequest(SipMessage request, SipMessage challengeResponse)
        {
            SipMessage r = request.Clone();
            bool proxy = challengeResponse.StatusCode == 407;
            string challenge = challengeResponse.GetHeader(proxy ? "Proxy-Authenticate" : "WWW-Authenticate") ?? "";
            r.SetHeader("Via", gateway.CreateVia(nextHop));
            r.SetHeader("CSeq", ++localCSeq + " " + r.Method);
            r.SetHeader(proxy ? "Proxy-Authorization" : "Authorization", Digest.CreateAuthorization(challenge, r.Method, r.RequestUri, authUser ?? "", authPassword));
            return r;
        }

        /// <summary>
        /// Sends a request of the dialog; a 401/407 is answered once with the credentials of the session.
        /// </summary>
        private void SendRequest(SipMessage request, Action<SipMessage> onResponse)
        {
            bool authSent = false;
            ClientTransaction t = null;
            Action<SipMessage> handler = null;
            handler = delegate(SipMessage r)
            {
                if ((r.StatusCode == 401 || r.StatusCode == 407) && authPassword != null && !authSent)
                {
                    authSent = true;
                    new ClientTransaction(gateway, CreateAuthorizedRequest(t.Request, r), nextHop, handler).Start();
                    return;
                }
                if (onResponse != null)
                {
                    onResponse(r);
                }
            };
            t = new ClientTransaction(gateway, request, nextHop, handler);
            t.Start();
        }

        private void SendAck(int cseq, string sdp)
        {
            SipMessage ack = CreateRequest("ACK");
            ack.SetHeader("CSeq", cseq + " ACK");
            SetBody(ack, sdp);
            lastAck = ack;
            gateway.Transmit(ack, nextHop);
        }

        private void SendCancel(IMessageHeaders headers)
        {
            SipMessage cancel = SipMessage.CreateRequest("CANCEL", invite.RequestUri);
            cancel.AddHeader("Via", invite.GetHeaderValues("Via")[0]);
            cancel.AddHeader("Max-Forwards", "70");
            cancel.AddHeader("From", invite.GetHeader("From"));
            cancel.AddHeader("To", invite.GetHeader("To"));
            cancel.AddHeader("Call-ID", callId);
            cancel.AddHeader("CSeq", invite.CSeqNumber + " CANCEL");
            foreach (string route in invite.GetHeaderValues("Route"))
            {
                cancel.AddHeader("Route", route);
            }
            MediaGateway.AddHeaders(cancel, headers);
            new ClientTransaction(gateway, cancel, nextHop, delegate { }).Start();
        }

        public void Respond(ServerTransaction t, int code, string reason, IMessageHeaders headers, string sdp)
        {
            SipMessage response = SipMessage.CreateResponse(t.Request, code, reason, localTag);
            if (t.Request.Method == "INVITE" && code > 100 && code < 300)
            {
                response.AddHeader("Contact", localContact);
                response.AddHeader("Allow", MediaGateway.Allow);
            }
            MediaGateway.AddHeaders(response, headers);
            SetBody(response, sdp);
            t.Respond(response);
        }

        /// <summary>
        /// A 2xx to an INVITE: the session retransmits it until the ACK comes (RFC 3261 section
        /// 13.3.1.4); without an ACK in 32 s the session ends with BYE.
        /// </summary>
        private void Send2xx(ServerTransaction t, string reason, IMessageHeaders headers, string sdp)
        {
            Respond(t, 200, reason, headers, sdp);
            pending2xx = t.LastResponse;
            pending2xxInterval = MediaGateway.T1;
            pending2xxDeadline = DateTime.UtcNow.AddMilliseconds(64 * MediaGateway.T1);
            SipMessage sent = pending2xx;
            gateway.SetTimer(pending2xxInterval, delegate { Retransmit2xx(sent, t.Source); });
            if (t == inviteTransaction)
            {
                state = SessionState.Connecting;
                NotifyState(SessionState.Connecting, StatusCode.OK, null, null);
            }
        }

        private void Retransmit2xx(SipMessage sent, IPEndPoint destination)
        {
            if (pending2xx != sent)
            {
                return;
            }
            if (DateTime.UtcNow > pending2xxDeadline)
            {
                pending2xx = null;
                SendRequest(CreateRequest("BYE"), null);
                Finish(StatusCode.RequestTimeout, "no ACK", null);
                return;
            }
            gateway.Transmit(sent, destination);
            pending2xxInterval = Math.Min(pending2xxInterval * 2, MediaGateway.T2);
            gateway.SetTimer(pending2xxInterval, delegate { Retransmit2xx(sent, destination); });
        }

        /// <summary>
        /// Puts the SDP into the message. RFC 3264 section 8: every SDP sent in the dialog has the
        /// origin of the previous one, its version one higher when the rest differs and the same
        /// when it does not (a session refresh).
        /// </summary>
        private void SetBody(SipMessage m, string sdp)
        {
            if (sdp != null)
            {
                Match origin = Regex.Match(sdp, @"^o=\S+ \S+ \d+ [^\r\n]*", RegexOptions.Multiline);
                if (origin.Success)
                {
                    string rest = sdp.Remove(origin.Index, origin.Length);
                    string line = origin.Value;
                    if (sentOrigin != null)
                    {
                        string[] fields = sentOrigin.Split(' ');
                        if (rest != sentSdpRest)
                        {
                            fields[2] = (long.Parse(fields[2]) + 1).ToString();
                        }
                        line = string.Join(" ", fields);
                        sdp = rest.Insert(origin.Index, line);
                    }
                    sentOrigin = line;
                    sentSdpRest = rest;
                }
                m.SetHeader("Content-Type", "application/sdp");
                m.Body = sdp;
            }
        }

        #endregion

        #region state

        private void Confirm(SipMessage message)
        {
            state = SessionState.Confirmed;
            NotifyState(SessionState.Confirmed, StatusCode.OK, "OK", message);
        }

        /// <summary>
        /// The session is over: the manager hears Disconnected with the status.
        /// </summary>
        private void Finish(StatusCode status, string text, SipMessage message)
        {
            if (state == SessionState.Disconnected)
            {
                return;
            }
            NotifyState(SessionState.Disconnected, status, text, message);
            Deactivate();
        }

        /// <summary>
        /// No longer a parallel call; with forget, no longer found by the requests of the dialog.
        /// </summary>
        private void Deactivate(bool forget = true)
        {
            if (isActive)
            {
                isActive = false;
                gateway.activeCalls--;
            }
            if (forget)
            {
                gateway.sessions.Remove(Key);
                state = SessionState.Disconnected;
                pending2xx = null;
            }
        }

        /// <summary>
        /// Counts the session as a call of the gateway and makes the requests of the dialog find it.
        /// </summary>
        private void Activate()
        {
            isActive = true;
            gateway.activeCalls++;
            gateway.createdCalls++;
            gateway.sessions[Key] = this;
        }

        public string Key
        {
            get { return callId + "|" + localTag; }
        }

        private void UpdateNextHop()
        {
            try
            {
                string host;
                int port;
                SipMessage.GetHostPort(routeSet.Count > 0 ? SipMessage.GetUri(routeSet[0]) : remoteTarget, out host, out port);
                nextHop = gateway.Resolve(host, port);
            }
            catch (Exception exc)
            {
                gateway.WriteToLog(LogModule.ssk, name, LogLevel.Warning, "cannot resolve the next hop of the dialog: " + exc.Message);
            }
        }

        /// <summary>
        /// Runs the callback from HandleEvents unless the manager ended the session meanwhile.
        /// </summary>
        private void Notify(Action callback)
        {
            gateway.Post(delegate
            {
                if (!endedByManager && manager != null)
                {
                    callback();
                }
            });
        }

        private void NotifyState(SessionState newState, StatusCode status, string text, SipMessage message)
        {
            string contact = remoteTarget;
            MessageHeaders headers = message == null ? new MessageHeaders() : MediaGateway.ToMessageHeaders(message);
            Notify(delegate { manager.OnStateChanged(newState, status, text, contact, headers); });
        }

        private void NotifyAnswer(ISDPOfferer offerer, string sdp, StatusCode status, string text)
        {
            ISessionDescription answer = sdp == null ? null : ParseSdp(sdp);
            if (sdp != null && answer == null)
            {
                status = StatusCode.NotAcceptableHere;
            }
            Notify(delegate { offerer.Answer(remoteAgent, answer, status, text); });
        }

        private ISessionDescription ParseSdp(string sdp)
        {
            try
            {
                return SessionDescription.Parse(sdp);
            }
            catch (Exception exc)
            {
                gateway.WriteToLog(LogModule.ssk, name, LogLevel.Warning, "invalid SDP: " + exc.Message);
                return null;
            }
        }

        private static string WithoutTag(string headerValue)
        {
            int gt = headerValue.LastIndexOf('>');
            int tag = headerValue.IndexOf(";tag=", gt < 0 ? 0 : gt, StringComparison.OrdinalIgnoreCase);
            return tag < 0 ? headerValue : headerValue.Substring(0, tag);
        }

        #endregion
    }
}
