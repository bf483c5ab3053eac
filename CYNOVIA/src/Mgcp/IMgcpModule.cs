using System;
using System.Net;

namespace CYNOVIA.Mgcp
{
    /// <summary>
    /// MGCP (RFC 3435) transactions with media gateways.
    /// </summary>
    public interface IMgcpModule
    {
        /// <summary>
        /// Sends the command to the gateway; completes with the gateway's response.
        /// </summary>
        IAsyncResult BeginSendRequest(MgcpRequest request, EndPoint remoteEndPoint, AsyncCallback userCallback);

        MgcpResponse EndSendRequest(IAsyncResult ar);
    }
}
