// Stand-in for the native library CYNOVIA.SIP.unmanaged.dll: the registrar of its SIP stack for
// local users: REGISTER is authenticated by digest (RFC 2617) with the password the owner's
// IRegisterAuthServer gives, and the binding is handed to IRegisterAuthServer.OnUserRegistered.

namespace CYNOVIA.SIP.unmanaged
{
    internal class Registrar
    {
        private readonly MediaGateway gateway;

        public Registrar(MediaGateway gateway)
        {
            this.gateway = gateway;
        }

        public void OnRegister(SipMessage request, ServerTransaction t)
        {
            IRegisterAuthServer authServer = gateway.RegisterAuthServer;
            string user = SipMessage.GetUser(SipMessage.GetUri(request.GetHeader("To")));
            string password = authServer == null || user == null ? null : authServer.GetUserPassword(user);
            if (password == null)
            {
                gateway.Respond(t, 403, null);
                return;
            }
            string authorization = request.GetHeader("Authorization");
            if (authorization == null || Digest.Get(Digest.ParseParameters(authorization), "username") != user
                || !Digest.Verify(authorization, "REGISTER", password))
            {
                string realm;
                int port;
                SipMessage.GetHostPort(request.RequestUri, out realm, out port);
                SipMessage challenge = SipMessage.CreateResponse(request, 401, null, MediaGateway.NewTag());
                challenge.AddHeader("WWW-Authenticate", Digest.CreateChallenge(realm));
                t.Respond(challenge);
                return;
            }

            SipMessage ok = SipMessage.CreateResponse(request, 200, null, MediaGateway.NewTag());
            System.Collections.Generic.List<string> contacts = request.GetHeaderValues("Contact");
            if (contacts.Count > 0)
            {
                // one binding per user: the first contact
                int expires;
                if (!int.TryParse(SipMessage.GetParameter(contacts[0], "expires"), out expires)
                    && !int.TryParse(request.GetHeader("Expires"), out expires))
                {
                    expires = 3600;
                }
                string contact = contacts[0].Trim() == "*" ? "*" : SipMessage.GetUri(contacts[0]);
                StatusCode result = authServer.OnUserRegistered(user, contact, expires);
                if ((int)result >= 300)
                {
                    gateway.Respond(t, (int)result, null);
                    return;
                }
                if (expires > 0 && contact != "*")
                {
                    ok.AddHeader("Contact", string.Format("<{0}>;expires={1}", contact, expires));
                }
                ok.AddHeader("Expires", expires.ToString());
            }
            ok.AddHeader("Date", System.DateTime.UtcNow.ToString("r"));
            t.Respond(ok);
        }
    }
}
