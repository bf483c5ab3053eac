// Stand-in for the native library CYNOVIA.SIP.unmanaged.dll: the offerer of an SDP offer that the
// SIP stack received (in an INVITE, a re-INVITE or the 2xx of an INVITE sent without SDP); the
// answer given to it goes out in the response or in the ACK.

namespace CYNOVIA.SIP.unmanaged
{
    internal class SessionOfferer : ISDPOfferer
    {
        private readonly InviteSession session;

        /// <summary>
        /// The transaction of the INVITE that brought the offer; null for an offer in a 2xx.
        /// </summary>
        public readonly ServerTransaction Transaction;

        public SessionOfferer(InviteSession session, ServerTransaction transaction)
        {
            this.session = session;
            Transaction = transaction;
        }

        public void Answer(ISDPAgent answerer, ISessionDescription answer, StatusCode status, string statusText)
        {
            lock (session.gateway.sync)
            {
                session.OnAnswer(this, answer == null ? null : answer.GetText(), status, statusText);
            }
        }
    }
}
