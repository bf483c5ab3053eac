// Stand-in for the native library CYNOVIA.SIP.unmanaged.dll: the SDP agent of the remote side of
// an INVITE session; an offer made to it goes out in a re-INVITE, or in the 2xx of an INVITE that
// came without SDP.

namespace CYNOVIA.SIP.unmanaged
{
    internal class RemoteSdpAgent : ISDPAgent
    {
        private readonly InviteSession session;

        public RemoteSdpAgent(InviteSession session)
        {
            this.session = session;
        }

        public void Offer(ISessionDescription offer, ISDPOfferer offerer)
        {
            lock (session.gateway.sync)
            {
                session.OnLocalOffer(offer.GetText(), offerer);
            }
        }

        public void CancelLastOffer()
        {
            lock (session.gateway.sync)
            {
                session.CancelLastOffer();
            }
        }
    }
}
