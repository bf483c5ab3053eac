using System;
using System.Runtime.InteropServices;

namespace CYNOVIA
{
    /// <summary>
    /// Callbacks of <see cref="IMediaGateway"/> into its owner.
    /// </summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("8BF851AF-5073-4600-A473-5D648A7018CD")]
    public interface IMediaGatewayController
    {
        /// <summary>
        /// An INVITE created a session at UAS; the owner returns the manager, SDP agent and settings of the session.
        /// </summary>
        void OnCreatedSession_UAS(ISIPUserAgent sipUA, ISDPAgent remoteSDPAgent, string fromURI, string toURI,
            string remoteContactURI, IMessageHeaders headers, string userName, string callId,
            out ISIPUserAgentManager sipUAManager, out ISDPAgent localSDPAgent, out ISettings settings, out string name);

        void OnError(string message);

        void OnReceivedSipMessage(string message, string messageInfo, string fromHost, int fromPort, string callId, string method);

        void OnTransmittedSipMessage(string message, string messageInfo, string toHost, int toPort, string callId, string method);

        void WriteToLog(LogModule module, string objectName, string message, LogLevel logLevel);

        LogLevel GetLogLevel(LogModule module);

        void SDM(string eventType, string eventTypeData);

        string D(string s);

        int V(string pk, string d, string s);

        void LW();
    }
}
