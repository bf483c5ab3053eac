// Stand-in for the native library CYNOVIA.SIP.unmanaged.dll: a registration of its SIP stack at a
// remote registrar (REGISTER with digest authentication, refreshed before it expires or every
// sendInterval seconds, tried again a minute after a failure).

using System;
using System.Net;

namespace CYNOVIA.SIP.unmanaged
{
    internal class Registration : IRegisterClient
    {
        private const int retryIntervalMs = 60000;

        private readonly MediaGateway gateway;
        private readonly IRegisterClientEventHandler eventHandler;
        private readonly string requestUri;
        private readonly string to;
        private readonly int expires;
        private readonly int sendInterval;
        private readonly string password;
        private readonly string user;
        private readonly string name;
        private readonly string fromTag = MediaGateway.NewTag();
        public readonly string CallId = MediaGateway.NewCallId();
        private readonly IPEndPoint server;
        private readonly string contactUri;
        private int cseq;
        private SipTimer timer;
        private bool unregistered;

        /// <summary>
        /// The registrar is host (or the host of the Request-URI) at the Request-URI's port; a host
        /// that cannot be resolved throws COMException DnsLookupFailed.
        /// </summary>
        public Registration(MediaGateway gateway, IRegisterClientEventHandler eventHandler, string requestUri, string host, string to,
            int expires, int sendInterval, string password, string user, string name)
        {
            this.gateway = gateway;
            this.eventHandler = eventHandler;
            this.requestUri = requestUri;
            this.to = to.Contains("<") ? to : "<" + to + ">";
            this.expires = expires;
            this.sendInterval = sendInterval;
            this.password = password;
            this.user = user;
            this.name = name;
            string uriHost;
            int port;
            SipMessage.GetHostPort(requestUri, out uriHost, out port);
            server = gateway.Resolve(string.IsNullOrEmpty(host) ? uriHost : host, port);
            contactUri = string.Format("sip:{0}@{1}:{2}", user, gateway.LocalAddressFor(server.Address), gateway.Port);
        }

        public void Send(int requestedExpires, SipMessage challengeResponse)
        {
            SipMessage r = SipMessage.CreateRequest("REGISTER", requestUri);
            r.AddHeader("Via", gateway.CreateVia(server));
            r.AddHeader("Max-Forwards", "70");
            r.AddHeader("From", to + ";tag=" + fromTag);
            r.AddHeader("To", to);
            r.AddHeader("Call-ID", CallId);
            r.AddHeader("CSeq", ++cseq + " REGISTER");
            r.AddHeader("Contact", "<" + contactUri + ">");
            r.AddHeader("Expires", requestedExpires.ToString());
            if (challengeResponse != null)
            {
                bool proxy = challengeResponse.StatusCode == 407;
                string challenge = challengeResponse.GetHeader(proxy ? "Proxy-Authenticate" : "WWW-Authenticate") ?? "";
                r.AddHeader(proxy ? "Proxy-Authorization" : "Authorization", Digest.CreateAuthorization(challenge, "REGISTER", requestUri, user, password ?? ""));
            }
            bool authorized = challengeResponse != null;
            new ClientTransaction(gateway, r, server, delegate(SipMessage response) { OnResponse(response, requestedExpires, authorized); }).Start();
        }

        private void OnResponse(SipMessage response, int requestedExpires, bool authorized)
        {
            int code = response.StatusCode;
            if (code < 200)
            {
                return;
            }
            if ((code == 401 || code == 407) && !authorized && password != null)
            {
                Send(requestedExpires, response);
                return;
            }
            if (unregistered)
            {
                return;
            }
            int nextMs = retryIntervalMs;
            if (code < 300)
            {
                int granted = GetGrantedExpires(response, requestedExpires);
                nextMs = sendInterval > 0 ? sendInterval * 1000 : Math.Max(1000, granted * 900);
            }
            gateway.WriteToLog(LogModule.ssk, name, code < 300 ? LogLevel.Info : LogLevel.Warning, string.Format("registration: {0} {1}", code, response.ReasonPhrase));
            string reason = response.ReasonPhrase;
            gateway.Post(delegate
            {
                if (!unregistered)
                {
                    eventHandler.OnStatusChanged((StatusCode)code, reason);
                }
            });
            timer = gateway.SetTimer(nextMs, delegate
            {
                if (!unregistered)
                {
                    Send(expires, null);
                }
            });
        }

        /// <summary>
        /// The expires of our Contact in the 2xx, else its Expires header, else what was asked.
        /// </summary>
        private int GetGrantedExpires(SipMessage response, int requestedExpires)
        {
            int granted;
            foreach (string contact in response.GetHeaderValues("Contact"))
            {
                if (string.Equals(SipMessage.GetUri(contact), contactUri, StringComparison.OrdinalIgnoreCase)
                    && int.TryParse(SipMessage.GetParameter(contact, "expires"), out granted))
                {
                    return granted;
                }
            }
            return int.TryParse(response.GetHeader("Expires"), out granted) ? granted : requestedExpires;
        }

        public void Unregister()
        {
            lock (gateway.sync)
            {
                if (unregistered)
                {
                    return;
                }
                unregistered = true;
                timer?.Cancel();
                Send(0, null);
            }
        }
    }
}
