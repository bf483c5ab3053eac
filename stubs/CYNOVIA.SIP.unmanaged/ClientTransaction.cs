// Stand-in for the native library CYNOVIA.SIP.unmanaged.dll: the client transaction of its SIP
// stack over UDP (RFC 3261 section 17.1: retransmission timers A/E, timeouts B/F, the ACK of a
// non-2xx final response to INVITE; 2xx responses to INVITE are passed on for 32 s, RFC 6026).

using System;

namespace CYNOVIA.SIP.unmanaged
{
    internal class ClientTransaction
    {
        private readonly MediaGateway gateway;
        public readonly SipMessage Request;
        public readonly System.Net.IPEndPoint Destination;
        public readonly string Key;
        private readonly Action<SipMessage> onResponse;
        private readonly bool isInvite;
        private bool receivedProvisional;
        private bool completed;
        private int interval = MediaGateway.T1;
        private SipTimer retransmitTimer;
        private SipTimer timeoutTimer;
        private SipMessage ack;

        /// <summary>
        /// onResponse gets every response but retransmitted non-2xx finals, and a 408 made here when
        /// no final response comes in time.
        /// </summary>
        public ClientTransaction(MediaGateway gateway, SipMessage request, System.Net.IPEndPoint destination, Action<SipMessage> onResponse)
        {
            this.gateway = gateway;
            Request = request;
            Destination = destination;
            this.onResponse = onResponse;
            isInvite = request.Method == "INVITE";
            Key = MediaGateway.TransactionKey(request, request.Method);
        }

        public void Start()
        {
            gateway.clientTransactions[Key] = this;
            gateway.Transmit(Request, Destination);
            retransmitTimer = gateway.SetTimer(interval, Retransmit);
            timeoutTimer = gateway.SetTimer(64 * MediaGateway.T1, OnTimeout);
        }

        private void Retransmit()
        {
            if (completed || (isInvite && receivedProvisional))
            {
                return;
            }
            gateway.Transmit(Request, Destination);
            interval = isInvite ? interval * 2 : (receivedProvisional ? MediaGateway.T2 : Math.Min(interval * 2, MediaGateway.T2));
            retransmitTimer = gateway.SetTimer(interval, Retransmit);
        }

        private void OnTimeout()
        {
            if (completed)
            {
                return;
            }
            Complete(0);
            onResponse(SipMessage.CreateResponse(Request, 408, "Request Timeout", null));
        }

        public void OnResponse(SipMessage response)
        {
            if (response.StatusCode < 200)
            {
                if (!completed)
                {
                    receivedProvisional = true;
                    if (isInvite)
                    {
                        // Timer B runs only until a provisional response (RFC 3261 section 17.1.1.2)
                        timeoutTimer.Cancel();
                    }
                    onResponse(response);
                }
                return;
            }
            if (isInvite && response.StatusCode >= 300)
            {
                if (ack == null)
                {
                    ack = CreateAck(response);
                    gateway.Transmit(ack, Destination);
                    Complete(32000);
                    onResponse(response);
                }
                else
                {
                    gateway.Transmit(ack, Destination);
                }
                return;
            }
            if (isInvite)
            {
                if (!completed)
                {
                    Complete(32000);
                }
                onResponse(response);
                return;
            }
            if (!completed)
            {
                Complete(5000);
                onResponse(response);
            }
        }

        /// <summary>
        /// Stops the timers; the transaction stays known for lingerMs to absorb retransmissions.
        /// </summary>
        private void Complete(int lingerMs)
        {
            completed = true;
            retransmitTimer?.Cancel();
            timeoutTimer?.Cancel();
            gateway.SetTimer(lingerMs, delegate
            {
                ClientTransaction t;
                if (gateway.clientTransactions.TryGetValue(Key, out t) && t == this)
                {
                    gateway.clientTransactions.Remove(Key);
                }
            });
        }

        /// <summary>
        /// The ACK of a non-2xx final response: the request's Request-URI, top Via and Route, the
        /// response's To (RFC 3261 section 17.1.1.3).
        /// </summary>
        private SipMessage CreateAck(SipMessage response)
        {
            SipMessage ack = SipMessage.CreateRequest("ACK", Request.RequestUri);
            ack.AddHeader("Via", Request.GetHeaderValues("Via")[0]);
            ack.AddHeader("Max-Forwards", "70");
            ack.AddHeader("From", Request.GetHeader("From"));
            ack.AddHeader("To", response.GetHeader("To"));
            ack.AddHeader("Call-ID", Request.CallId);
            ack.AddHeader("CSeq", Request.CSeqNumber + " ACK");
            foreach (string route in Request.GetHeaderValues("Route"))
            {
                ack.AddHeader("Route", route);
            }
            return ack;
        }
    }
}
