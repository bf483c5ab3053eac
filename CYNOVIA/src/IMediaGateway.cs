using System;
using System.Runtime.InteropServices;

namespace CYNOVIA
{
    /// <summary>
    /// Root object of CYNOVIA.SIP.unmanaged.dll: the SIP stack and the media engine. Events of the stack are
    /// delivered through the <see cref="IMediaGatewayController"/> given to Create, from HandleEvents only.
    /// </summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("861C5E65-68C4-4FDB-8791-AD9DAA01FB64")]
    public interface IMediaGateway
    {
        /// <summary>
        /// "yyyy-MM-dd HH:mm" of the build of the unmanaged library.
        /// </summary>
        string GetCompilationDateTime();

        void Create(IMediaGatewayController controller, ISettings settings, IRegisterAuthServer registerAuthServer, string logNamePrefix);

        ILocalAudioDevice CreateWithLocalAudioDevice(IMediaGatewayController controller, ISettings settings, string logNamePrefix);

        void Destroy();

        /// <summary>
        /// Rereads the settings given to Create.
        /// </summary>
        void LoadProfile();

        string GetM();

        string GetR();

        int GetMaxParallelCallsCount();

        int GetMaxReceivedAndCreatedCallsCount();

        /// <summary>
        /// Processes pending stack and media events for at most maxTimeMs; every callback into the controller,
        /// user agent managers, SDP agents and event handlers is made from here.
        /// </summary>
        void HandleEvents(int maxTimeMs, int processorQueueCount, int processorLastActionDelayMs);

        ISIPUserAgent CreateInviteSessionUAC(string name, ISIPUserAgentManager manager, ISettings settings,
            ISDPAgent localSdpAgent, ISessionDescription initialOffer, ISDPOfferer initialOfferer,
            string fromUri, string fromUser, string toHeader, string requestUri, string host,
            string authUser, string authPassword, string realm, IMessageHeaders headers, string transport,
            out ISDPAgent remoteSdpAgent, out string callId);

        IRegisterClient BeginRegisterUAC(IRegisterClientEventHandler eventHandler, ISettings settings,
            string requestUri, string host, string to, int expires, int sendInterval,
            string password, string user, string realm, string name, string transport, out string callId);

        /// <summary>
        /// Sends a complete SIP message given as text.
        /// </summary>
        void SendCustomMessage(string message);

        IUdpProxy CreateUdpProxy(string name);

        /// <summary>
        /// An RTP term whose SDP (GetMediaSessionDescription) answers the remote offer.
        /// </summary>
        ILocalRTPTerm CreateLocalRTPTermOnRemoteSDPOffer(string name, ISettings settings, IRFC2833EventHandler eventHandler,
            ISessionDescription remoteOffer, MediaDirection localMediaDirectionConstraint,
            int echoCancellerTail, int echoCancellerLatency,
            PayloadType forcedPayloadType, PayloadType desiredPayloadType);

        /// <summary>
        /// An RTP term whose SDP (GetMediaSessionDescription) is a local offer; the answer is given later
        /// through SetRemoteSDP.
        /// </summary>
        ILocalRTPTerm CreateLocalRTPTermOnLocalSDPOffer(string name, ISettings settings, IRFC2833EventHandler eventHandler,
            MediaDirection localMediaDirection, int echoCancellerTail, int echoCancellerLatency,
            PayloadType forcedPayloadType, PayloadType desiredPayloadType);

        /// <summary>
        /// A player of the descriptor (a sound file or a comma separated list of them), repeated repeatCount times;
        /// it plays into the terms it is connected to (CreateConnection) and reports its end to eventHandler.
        /// </summary>
        ILocalMediaTerm CreateLocalPlayer(string name, ISettings settings, string descriptor, int repeatCount,
            PayloadType payloadType, IPlayerEventHandler eventHandler);

        /// <summary>
        /// A player that speaks the text with the voice.
        /// </summary>
        ILocalMediaTerm CreateLocalTtsPlayer(string name, ISettings settings, string text, string voiceToken,
            PayloadType payloadType, IPlayerEventHandler eventHandler);

        /// <summary>
        /// Records what the connected terms send into a WAV file (A-law).
        /// </summary>
        ILocalMediaTerm CreateLocalRecorderWAVPCMA(string name, ISettings settings, string fileName);

        ILocalMediaTerm CreateLocalSpeechRecognizer(string name, ISettings settings, string commandListName,
            string sourceDescriptor, ISpeechRecognitionEventHandler eventHandler);

        /// <summary>
        /// Locks the media engine while several connections of terms are changed; ident names the owner in the log.
        /// </summary>
        void LockMedia(string ident);

        void UnlockMedia(string ident);
    }
}
