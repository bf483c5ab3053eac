using System;
using System.Runtime.InteropServices;
using CYNOVIA.RFC2327;

namespace CYNOVIA.Softswitch
{
    /// <summary>
    /// One SDP offer/answer exchange. It is given as the offerer with the offer; the answer
    /// completes it. A non-2xx answer completes it with <see cref="SdpOfferFailedException"/>.
    /// </summary>
    public class SessionModificationOperation : Operation, ISDPOfferer
    {
        private SessionDescription answer;
        private bool isCompleted;

        public SessionModificationOperation(AsyncCallback userCallback, string name)
            : base(userCallback, "{0}", name)
        {
        }

        /// <summary>
        /// Returns the SDP answer (null if the answer had no SDP) or throws the failure of the exchange.
        /// </summary>
        public SessionDescription EndModifySession()
        {
            End();
            return answer;
        }

        /// <summary>
        /// The point that made the offer is disposed: the exchange completes with an error, and a
        /// later answer is ignored.
        /// </summary>
        public void OnPointDisposed(string pointName)
        {
            if (isCompleted)
            {
                return;
            }
            isCompleted = true;
            WriteMessageToLog(LogModule.ms_i, "point {0} is disposed", pointName);
            DoCallbackWithException(new ObjectDisposedException(pointName, "point is disposed"));
        }

        void ISDPOfferer.Answer(ISDPAgent answerer, ISessionDescription answer, StatusCode status, string statusText)
        {
            try
            {
                Logs.WriteToLog(LogModule.ms_i, this, LogLevel.Trace, "received SDP answer {0} {1}:\r\n{2}", (int)status, statusText, answer);
                if (isCompleted)
                {
                    return;
                }
                isCompleted = true;
                try
                {
                    if ((int)status / 100 == 2)
                    {
                        if (answer != null)
                        {
                            this.answer = SessionDescription.Parse(answer);
                        }
                    }
                    else
                    {
                        OnException(new SdpOfferFailedException(status, statusText));
                    }
                }
                catch (Exception ex)
                {
                    OnException(ex);
                }
            }
            finally
            {
                if (answer != null && Marshal.IsComObject(answer))
                {
                    Marshal.ReleaseComObject(answer);
                }
                if (answerer != null && Marshal.IsComObject(answerer))
                {
                    Marshal.ReleaseComObject(answerer);
                }
            }
            try
            {
                DoCallback();
            }
            catch (Exception ex)
            {
                Logs.OnException(ex, this, "processing SDP answer", true);
            }
        }
    }
}
