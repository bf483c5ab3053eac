using System;
using System.Runtime.InteropServices;

namespace CYNOVIA
{
    /// <summary>
    /// The referrer's side of a REFER sent by <see cref="ISIPUserAgent.SendRefer"/>.
    /// </summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("05359747-088B-414D-8BA6-AB7D5D8C3F4D")]
    public interface IReferer
    {
        /// <summary>
        /// A NOTIFY of the transfer: the state of the subscription and the status line of the sipfrag body.
        /// </summary>
        void OnNotify(EventSubscriptionState state, StatusCode status, string statusText);

        /// <summary>
        /// The final response to the REFER request.
        /// </summary>
        void OnReferTransactionStateChanged(StatusCode status, string text);
    }
}
