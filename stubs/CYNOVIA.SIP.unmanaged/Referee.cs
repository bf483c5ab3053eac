// Stand-in for the native library CYNOVIA.SIP.unmanaged.dll: the side of the SIP stack that
// received a REFER (RFC 3515): the answer to the REFER and the NOTIFYs of the transfer's progress.

namespace CYNOVIA.SIP.unmanaged
{
    internal class Referee : IReferee
    {
        private readonly InviteSession session;
        private readonly ServerTransaction transaction;

        public Referee(InviteSession session, ServerTransaction transaction)
        {
            this.session = session;
            this.transaction = transaction;
        }

        public void AnswerReferTransaction(StatusCode status, string text)
        {
            lock (session.gateway.sync)
            {
                session.Respond(transaction, (int)status, text, null, null);
            }
        }

        public void Notify(EventSubscriptionState state, StatusCode status, string statusText)
        {
            lock (session.gateway.sync)
            {
                session.SendReferNotify(state, (int)status, statusText);
            }
        }
    }
}
