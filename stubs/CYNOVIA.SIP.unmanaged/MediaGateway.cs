// Stand-in for the native library CYNOVIA.SIP.unmanaged.dll: its root object, the media gateway
// (IMediaGateway). The SIP stack (SIP over UDP on the LocalSIPPort setting) is here; the terms of
// the media engine are made by MediaEngine. Every callback into the owner is made from
// HandleEvents, on the thread that calls it.
// The stand-in has no licence and always behaves as unlicensed: LW() once after Create, at most 4
// parallel calls and 100 received and created calls.

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using CYNOVIA.RFC2327;

namespace CYNOVIA.SIP.unmanaged
{
    public class MediaGateway : IMediaGateway
    {
        internal const int T1 = 500;
        internal const int T2 = 4000;
        internal const string Allow = "INVITE, ACK, CANCEL, BYE, OPTIONS, INFO, UPDATE, REFER, NOTIFY, REGISTER";

        private const int maxParallelCalls = 4;
        private const int maxReceivedAndCreatedCalls = 100;

        /// <summary>
        /// Held by HandleEvents and by every call into the SIP stack.
        /// </summary>
        internal readonly object sync = new object();

        internal readonly Dictionary<string, ClientTransaction> clientTransactions = new Dictionary<string, ClientTransaction>();
        internal readonly Dictionary<string, ServerTransaction> serverTransactions = new Dictionary<string, ServerTransaction>();
        internal readonly Dictionary<string, InviteSession> sessions = new Dictionary<string, InviteSession>();
        internal int activeCalls;
        internal int createdCalls;

        private readonly ConcurrentQueue<Action> events = new ConcurrentQueue<Action>();
        private readonly List<SipTimer> timers = new List<SipTimer>();
        private readonly byte[] buffer = new byte[65536];
        private IMediaGatewayController controller;
        private ISettings settings;
        private IRegisterAuthServer registerAuthServer;
        private Registrar registrar;
        private MediaEngine media;
        private Socket socket;
        private int port;
        private string forcedLocalAddress;

        internal IMediaGatewayController Controller
        {
            get { return controller; }
        }

        internal IRegisterAuthServer RegisterAuthServer
        {
            get { return registerAuthServer; }
        }

        internal int Port
        {
            get { return port; }
        }

        /// <summary>
        /// Queues a callback into the owner; HandleEvents runs it. Callable from any thread.
        /// </summary>
        internal void Post(Action callback)
        {
            events.Enqueue(callback);
        }

        internal void WriteToLog(LogModule module, string objectName, LogLevel level, string message)
        {
            Post(delegate { controller.WriteToLog(module, objectName, message, level); });
        }

        #region IMediaGateway: life cycle

        public string GetCompilationDateTime()
        {
            // The stand-in is built with the managed library, so it reports the same build time.
            return CompilationInfo.GetCompilationDateTimeUtc();
        }

        public void Create(IMediaGatewayController controller, ISettings settings, IRegisterAuthServer registerAuthServer, string logNamePrefix)
        {
            lock (sync)
            {
                this.controller = controller;
                this.settings = settings;
                this.registerAuthServer = registerAuthServer;
                registrar = new Registrar(this);
                forcedLocalAddress = settings.GetStringSettingsValue(SettingsNames.ForcedLocalAddress);
                OpenSocket(settings.GetInt32SettingsValue(SettingsNames.LocalSIPPort, 5060));
                media = new MediaEngine(this);
                Post(delegate { controller.LW(); });
            }
        }

        public ILocalAudioDevice CreateWithLocalAudioDevice(IMediaGatewayController controller, ISettings settings, string logNamePrefix)
        {
            throw new NotSupportedException("the stand-in of CYNOVIA.SIP.unmanaged.dll has no local audio device");
        }

        public void Destroy()
        {
            lock (sync)
            {
                if (media != null)
                {
                    media.Dispose();
                    media = null;
                }
                if (socket != null)
                {
                    socket.Close();
                    socket = null;
                }
                timers.Clear();
            }
        }

        public void LoadProfile()
        {
            lock (sync)
            {
                forcedLocalAddress = settings.GetStringSettingsValue(SettingsNames.ForcedLocalAddress);
                int newPort = settings.GetInt32SettingsValue(SettingsNames.LocalSIPPort, 5060);
                if (newPort != port)
                {
                    Socket old = socket;
                    OpenSocket(newPort);
                    old.Close();
                }
            }
        }

        private void OpenSocket(int localPort)
        {
            Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                // Mono sets SO_REUSEADDR on new sockets; without it a port in use fails to bind.
                s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
                s.Bind(new IPEndPoint(IPAddress.Any, localPort));
            }
            catch (SocketException exc)
            {
                s.Close();
                throw new COMException(string.Format("cannot open local SIP port {0}: {1}", localPort, exc.Message), (int)HResultCodes.LocalSipPortIsBusy);
            }
            socket = s;
            port = localPort;
            WriteToLog(LogModule.ssk, null, LogLevel.Info, string.Format("SIP stack is listening on UDP port {0}", localPort));
        }

        public string GetM()
        {
            return Environment.MachineName;
        }

        public string GetR()
        {
            return "";
        }

        public int GetMaxParallelCallsCount()
        {
            return maxParallelCalls;
        }

        public int GetMaxReceivedAndCreatedCallsCount()
        {
            return maxReceivedAndCreatedCalls;
        }

        /// <summary>
        /// Waits up to maxTimeMs for a datagram when the processor has nothing else queued, handles
        /// the received messages and the due timers, then makes the queued callbacks.
        /// </summary>
        public void HandleEvents(int maxTimeMs, int processorQueueCount, int processorLastActionDelayMs)
        {
            lock (sync)
            {
                if (socket != null)
                {
                    try
                    {
                        if (events.IsEmpty && processorQueueCount == 0)
                        {
                            socket.Poll(maxTimeMs * 1000, SelectMode.SelectRead);
                        }
                        while (socket.Available > 0)
                        {
                            EndPoint source = new IPEndPoint(IPAddress.Any, 0);
                            int length = socket.ReceiveFrom(buffer, ref source);
                            OnDatagram(length, (IPEndPoint)source);
                        }
                    }
                    catch (SocketException exc)
                    {
                        WriteToLog(LogModule.ssk, null, LogLevel.Warning, "receiving SIP message: " + exc.Message);
                    }
                }

                DateTime now = DateTime.UtcNow;
                foreach (SipTimer timer in timers.FindAll(t => t.Due <= now))
                {
                    timers.Remove(timer);
                    if (!timer.IsCancelled)
                    {
                        Run(timer.Callback);
                    }
                }
                timers.RemoveAll(t => t.IsCancelled);

                Action callback;
                while (events.TryDequeue(out callback))
                {
                    Run(callback);
                }
                if (media != null)
                {
                    media.HandleEvents();
                }
            }
        }

        private void Run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception exc)
            {
                controller.OnError(string.Format("SIP stack: {0}", exc));
            }
        }

        internal SipTimer SetTimer(int delayMs, Action callback)
        {
            SipTimer timer = new SipTimer(DateTime.UtcNow.AddMilliseconds(delayMs), callback);
            timers.Add(timer);
            return timer;
        }

        #endregion

        #region IMediaGateway: SIP

        public ISIPUserAgent CreateInviteSessionUAC(string name, ISIPUserAgentManager manager, ISettings settings,
            ISDPAgent localSdpAgent, ISessionDescription initialOffer, ISDPOfferer initialOfferer,
            string fromUri, string fromUser, string toHeader, string requestUri, string host,
            string authUser, string authPassword, string realm, IMessageHeaders headers, string transport,
            out ISDPAgent remoteSdpAgent, out string callId)
        {
            lock (sync)
            {
                if (activeCalls >= maxParallelCalls || createdCalls >= maxReceivedAndCreatedCalls)
                {
                    // The error code SipCall takes for the limit of the licence.
                    throw new COMException(string.Format("the unlicensed SIP stack allows {0} parallel calls and {1} calls in all",
                        maxParallelCalls, maxReceivedAndCreatedCalls), -16012033);
                }
                InviteSession session = new InviteSession(this, true, name, manager, localSdpAgent, NewCallId());
                session.StartUac(initialOffer == null ? null : initialOffer.GetText(), initialOfferer, fromUri, fromUser, toHeader,
                    requestUri, host, authUser, authPassword, headers);
                remoteSdpAgent = session.remoteAgent;
                callId = session.callId;
                return session;
            }
        }

        public IRegisterClient BeginRegisterUAC(IRegisterClientEventHandler eventHandler, ISettings settings,
            string requestUri, string host, string to, int expires, int sendInterval,
            string password, string user, string realm, string name, string transport, out string callId)
        {
            lock (sync)
            {
                Registration registration = new Registration(this, eventHandler, requestUri, host, to, expires, sendInterval, password, user, name);
                registration.Send(expires, null);
                callId = registration.CallId;
                return registration;
            }
        }

        /// <summary>
        /// Sends the message as it is written (lines trimmed, Content-Length set): a request to its
        /// first Route or its Request-URI, a response to the sent-by of its top Via.
        /// </summary>
        public void SendCustomMessage(string message)
        {
            lock (sync)
            {
                SipMessage m = SipMessage.ParseText(message);
                string host;
                int destinationPort;
                if (m.IsRequest)
                {
                    List<string> routes = m.GetHeaderValues("Route");
                    SipMessage.GetHostPort(routes.Count > 0 ? SipMessage.GetUri(routes[0]) : m.RequestUri, out host, out destinationPort);
                }
                else
                {
                    string via = m.GetHeaderValues("Via")[0];
                    SipMessage.GetHostPort(via.Substring(via.IndexOf(' ') + 1).Split(';')[0].Trim(), out host, out destinationPort);
                    int rport;
                    host = SipMessage.GetParameter(via, "received") ?? host;
                    if (int.TryParse(SipMessage.GetParameter(via, "rport"), out rport))
                    {
                        destinationPort = rport;
                    }
                }
                Transmit(m, Resolve(host, destinationPort));
            }
        }

        #endregion

        #region IMediaGateway: media terms (MediaEngine)

        public IUdpProxy CreateUdpProxy(string name)
        {
            return media.CreateUdpProxy(name);
        }

        public ILocalRTPTerm CreateLocalRTPTermOnRemoteSDPOffer(string name, ISettings settings, IRFC2833EventHandler eventHandler,
            ISessionDescription remoteOffer, MediaDirection localMediaDirectionConstraint,
            int echoCancellerTail, int echoCancellerLatency,
            PayloadType forcedPayloadType, PayloadType desiredPayloadType)
        {
            return media.CreateLocalRTPTermOnRemoteSDPOffer(name, settings, eventHandler, remoteOffer, localMediaDirectionConstraint,
                echoCancellerTail, echoCancellerLatency, forcedPayloadType, desiredPayloadType);
        }

        public ILocalRTPTerm CreateLocalRTPTermOnLocalSDPOffer(string name, ISettings settings, IRFC2833EventHandler eventHandler,
            MediaDirection localMediaDirection, int echoCancellerTail, int echoCancellerLatency,
            PayloadType forcedPayloadType, PayloadType desiredPayloadType)
        {
            return media.CreateLocalRTPTermOnLocalSDPOffer(name, settings, eventHandler, localMediaDirection,
                echoCancellerTail, echoCancellerLatency, forcedPayloadType, desiredPayloadType);
        }

        public ILocalMediaTerm CreateLocalPlayer(string name, ISettings settings, string descriptor, int repeatCount,
            PayloadType payloadType, IPlayerEventHandler eventHandler)
        {
            return media.CreateLocalPlayer(name, settings, descriptor, repeatCount, payloadType, eventHandler);
        }

        public ILocalMediaTerm CreateLocalTtsPlayer(string name, ISettings settings, string text, string voiceToken,
            PayloadType payloadType, IPlayerEventHandler eventHandler)
        {
            return media.CreateLocalTtsPlayer(name, settings, text, voiceToken, payloadType, eventHandler);
        }

        public ILocalMediaTerm CreateLocalRecorderWAVPCMA(string name, ISettings settings, string fileName)
        {
            return media.CreateLocalRecorderWAVPCMA(name, settings, fileName);
        }

        public ILocalMediaTerm CreateLocalSpeechRecognizer(string name, ISettings settings, string commandListName,
            string sourceDescriptor, ISpeechRecognitionEventHandler eventHandler)
        {
            return media.CreateLocalSpeechRecognizer(name, settings, commandListName, sourceDescriptor, eventHandler);
        }

        public void LockMedia(string ident)
        {
            media.LockMedia(ident);
        }

        public void UnlockMedia(string ident)
        {
            media.UnlockMedia(ident);
        }

        #endregion

        #region transport

        private void OnDatagram(int length, IPEndPoint source)
        {
            if (length < 8)
            {
                // keep-alive (CRLF)
                return;
            }
            SipMessage m;
            string text = Encoding.UTF8.GetString(buffer, 0, length);
            try
            {
                m = SipMessage.Parse(buffer, length);
            }
            catch (FormatException exc)
            {
                WriteToLog(LogModule.sipmsg, null, LogLevel.Warning, string.Format("dropped invalid SIP message from {0}: {1}", source, exc.Message));
                return;
            }
            string firstLine = m.FirstLine;
            string callId = m.CallId;
            string method = m.MethodOrCSeqMethod;
            Post(delegate { controller.OnReceivedSipMessage(text, firstLine, source.Address.ToString(), source.Port, callId, method); });
            if (callId == null || m.GetHeader("CSeq") == null || m.GetHeaderValues("Via").Count == 0)
            {
                return;
            }
            // handled in turn with the callbacks, so that they come in the order of the messages
            Post(delegate
            {
                if (m.IsRequest)
                {
                    OnRequest(m, source);
                }
                else
                {
                    OnResponse(m);
                }
            });
        }

        internal void Transmit(SipMessage m, IPEndPoint destination)
        {
            string text = m.ToString();
            string firstLine = m.FirstLine;
            string callId = m.CallId;
            string method = m.MethodOrCSeqMethod;
            try
            {
                socket.SendTo(Encoding.UTF8.GetBytes(text), destination);
            }
            catch (Exception exc)
            {
                WriteToLog(LogModule.sipmsg, null, LogLevel.Warning, string.Format("cannot send SIP message to {0}: {1}", destination, exc.Message));
            }
            Post(delegate { controller.OnTransmittedSipMessage(text, firstLine, destination.Address.ToString(), destination.Port, callId, method); });
        }

        /// <summary>
        /// An IPv4 address of the host; COMException DnsLookupFailed when there is none.
        /// </summary>
        internal IPEndPoint Resolve(string host, int destinationPort)
        {
            IPAddress address;
            if (!IPAddress.TryParse(host, out address))
            {
                try
                {
                    address = Array.Find(Dns.GetHostAddresses(host), a => a.AddressFamily == AddressFamily.InterNetwork);
                }
                catch (SocketException)
                {
                }
                if (address == null)
                {
                    throw new COMException(string.Format("DNS lookup of '{0}' failed", host), (int)HResultCodes.DnsLookupFailed);
                }
            }
            return new IPEndPoint(address, destinationPort);
        }

        /// <summary>
        /// The ForcedLocalAddress setting, else the local address the system routes to the remote address.
        /// </summary>
        internal string LocalAddressFor(IPAddress remote)
        {
            if (!string.IsNullOrEmpty(forcedLocalAddress))
            {
                return forcedLocalAddress;
            }
            try
            {
                using (Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    s.Connect(remote, 9);
                    return ((IPEndPoint)s.LocalEndPoint).Address.ToString();
                }
            }
            catch (SocketException)
            {
                return IPAddress.Loopback.ToString();
            }
        }

        /// <summary>
        /// The local address to write in SDP for media exchanged with the remote host.
        /// </summary>
        internal string GetLocalAddress(string remoteHost)
        {
            return LocalAddressFor(Resolve(remoteHost, 0).Address);
        }

        internal string CreateVia(IPEndPoint destination)
        {
            return string.Format("SIP/2.0/UDP {0}:{1};rport;branch=z9hG4bK{2}", LocalAddressFor(destination.Address), port, Guid.NewGuid().ToString("N"));
        }

        internal static string NewTag()
        {
            return Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        internal static string NewCallId()
        {
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// The top Via branch (or Call-ID, CSeq and From tag of a peer without branch) and the method.
        /// </summary>
        internal static string TransactionKey(SipMessage m, string method)
        {
            return (m.ViaBranch ?? string.Format("{0}:{1}:{2}", m.CallId, m.CSeqNumber, m.FromTag)) + "|" + method;
        }

        internal static void AddHeaders(SipMessage m, IMessageHeaders headers)
        {
            if (headers == null)
            {
                return;
            }
            int count = headers.Count;
            for (int i = 0; i < count; i++)
            {
                string name, value;
                headers.GetHeader(i, out name, out value);
                m.AddHeader(name, value);
            }
        }

        internal static MessageHeaders ToMessageHeaders(SipMessage m)
        {
            MessageHeaders headers = new MessageHeaders();
            foreach (KeyValuePair<string, string> h in m.Headers)
            {
                headers.AddHeader(h.Key, h.Value);
            }
            return headers;
        }

        #endregion

        #region dispatching

        private void OnRequest(SipMessage request, IPEndPoint source)
        {
            if (request.Method == "ACK")
            {
                ServerTransaction inviteTransaction;
                InviteSession s;
                if (serverTransactions.TryGetValue(TransactionKey(request, "INVITE"), out inviteTransaction) && inviteTransaction.LastResponse != null
                    && inviteTransaction.LastResponse.StatusCode >= 300)
                {
                    inviteTransaction.OnAck();
                }
                else if (request.ToTag != null && sessions.TryGetValue(request.CallId + "|" + request.ToTag, out s))
                {
                    s.OnAck(request);
                }
                return;
            }

            string key = TransactionKey(request, request.Method);
            ServerTransaction t;
            if (serverTransactions.TryGetValue(key, out t))
            {
                t.OnRetransmission();
                return;
            }
            t = new ServerTransaction(this, request, source, key);

            if (request.Method == "CANCEL")
            {
                ServerTransaction inviteTransaction;
                if (serverTransactions.TryGetValue(TransactionKey(request, "INVITE"), out inviteTransaction) && !inviteTransaction.HasFinalResponse)
                {
                    Respond(t, 200, null);
                    if (inviteTransaction.Session != null)
                    {
                        inviteTransaction.Session.OnCancel();
                    }
                    else
                    {
                        Respond(inviteTransaction, 487, null);
                    }
                }
                else
                {
                    Respond(t, 481, null);
                }
                return;
            }

            if (request.ToTag != null)
            {
                InviteSession s;
                if (sessions.TryGetValue(request.CallId + "|" + request.ToTag, out s))
                {
                    s.OnRequest(request, t);
                }
                else
                {
                    Respond(t, 481, null);
                }
                return;
            }

            switch (request.Method)
            {
                case "INVITE":
                    OnInvite(request, t);
                    break;

                case "REGISTER":
                    registrar.OnRegister(request, t);
                    break;

                case "OPTIONS":
                    Respond(t, 200, null);
                    break;

                case "BYE":
                    Respond(t, 481, null);
                    break;

                default:
                    Respond(t, 405, null);
                    break;
            }
        }

        private void OnInvite(SipMessage request, ServerTransaction t)
        {
            if (activeCalls >= maxParallelCalls || createdCalls >= maxReceivedAndCreatedCalls)
            {
                WriteToLog(LogModule.ssk, null, LogLevel.Warning, string.Format("incoming call refused: the unlicensed SIP stack allows {0} parallel calls and {1} calls in all",
                    maxParallelCalls, maxReceivedAndCreatedCalls));
                Respond(t, 503, null);
                return;
            }
            ISessionDescription offer = null;
            if (request.HasSdp)
            {
                try
                {
                    offer = SessionDescription.Parse(request.Body);
                }
                catch (Exception exc)
                {
                    WriteToLog(LogModule.ssk, null, LogLevel.Warning, "invalid SDP in INVITE: " + exc.Message);
                    Respond(t, 488, null);
                    return;
                }
            }
            new InviteSession(this, false, "uas" + (createdCalls + 1), null, null, request.CallId).StartUas(request, t, offer);
        }

        private void OnResponse(SipMessage response)
        {
            ClientTransaction t;
            InviteSession s;
            if (clientTransactions.TryGetValue(TransactionKey(response, response.CSeqMethod), out t))
            {
                t.OnResponse(response);
            }
            else if (response.CSeqMethod == "INVITE" && response.StatusCode / 100 == 2 && response.FromTag != null
                && sessions.TryGetValue(response.CallId + "|" + response.FromTag, out s))
            {
                s.OnStray2xx(response);
            }
        }

        /// <summary>
        /// A response outside a dialog, with a To tag of its own and the Allow header.
        /// </summary>
        internal void Respond(ServerTransaction t, int statusCode, string reason)
        {
            SipMessage response = SipMessage.CreateResponse(t.Request, statusCode, reason, NewTag());
            if (statusCode == 405 || t.Request.Method == "OPTIONS")
            {
                response.AddHeader("Allow", Allow);
            }
            t.Respond(response);
        }

        #endregion
    }
}
