// Stand-in for the native library CYNOVIA.SIP.unmanaged.dll: the server transaction of its SIP
// stack over UDP (RFC 3261 section 17.2: the last response answers a retransmitted request; a
// non-2xx final response to INVITE is retransmitted (timer G) until the ACK, for at most 32 s).

namespace CYNOVIA.SIP.unmanaged
{
    internal class ServerTransaction
    {
        private readonly MediaGateway gateway;
        public readonly SipMessage Request;
        public readonly System.Net.IPEndPoint Source;
        public readonly string Key;
        public SipMessage LastResponse { get; private set; }

        /// <summary>
        /// The INVITE session a received INVITE belongs to (for CANCEL).
        /// </summary>
        public InviteSession Session;

        private bool acked;
        private int interval = MediaGateway.T1;

        public ServerTransaction(MediaGateway gateway, SipMessage request, System.Net.IPEndPoint source, string key)
        {
            this.gateway = gateway;
            Request = request;
            Source = source;
            Key = key;
            gateway.serverTransactions[key] = this;
        }

        public bool HasFinalResponse
        {
            get { return LastResponse != null && LastResponse.StatusCode >= 200; }
        }

        public void Respond(SipMessage response)
        {
            if (HasFinalResponse)
            {
                return;
            }
            LastResponse = response;
            gateway.Transmit(response, Source);
            if (response.StatusCode < 200)
            {
                return;
            }
            if (Request.Method == "INVITE" && response.StatusCode >= 300)
            {
                gateway.SetTimer(interval, Retransmit);
            }
            gateway.SetTimer(64 * MediaGateway.T1, delegate
            {
                ServerTransaction t;
                if (gateway.serverTransactions.TryGetValue(Key, out t) && t == this)
                {
                    gateway.serverTransactions.Remove(Key);
                }
            });
        }

        public void OnRetransmission()
        {
            if (LastResponse != null)
            {
                gateway.Transmit(LastResponse, Source);
            }
        }

        public void OnAck()
        {
            acked = true;
        }

        private void Retransmit()
        {
            if (acked || !gateway.serverTransactions.ContainsKey(Key))
            {
                return;
            }
            gateway.Transmit(LastResponse, Source);
            interval = System.Math.Min(interval * 2, MediaGateway.T2);
            gateway.SetTimer(interval, Retransmit);
        }
    }
}
