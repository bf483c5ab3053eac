using System;
using System.Runtime.InteropServices;

namespace CYNOVIA
{
    /// <summary>
    /// One INVITE session of the SIP stack; its events go to the <see cref="ISIPUserAgentManager"/> of the session.
    /// </summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("63A10C25-F607-4FC7-8C84-282C6794A4E5")]
    public interface ISIPUserAgent
    {
        /// <summary>
        /// Ends the session whatever its state: CANCEL or BYE at UAC, a final response or BYE at UAS.
        /// </summary>
        void EndSession(StatusCode status, string statusText, IMessageHeaders headers);

        /// <summary>
        /// Sends a response with the status to the INVITE received at UAS.
        /// </summary>
        void ChangeEarlyStatusUAS(StatusCode status, string statusText, IMessageHeaders headers);

        void SendInfo(string messageBody);

        void SendUpdateRequest();

        void SendByeRequest();

        void SendCustomRequest(string requestMessage);

        void SendRefer(string referTo, string referredBy, IReferer referer);
    }
}
