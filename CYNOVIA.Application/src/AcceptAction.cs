/*
 * Answers the session's call for an accept element and completes the returned Operation once the
 * call is active, already answered, or disposed. A missing value, "200", or a non-SIP call
 * triggers full activation, while any other value on a SIP call is sent as an early-media status
 * answer to the initial offer.
 */
using System;
using System.Xml.Linq;
using CYNOVIA.Softswitch;

namespace CYNOVIA.Application
{
    [Action("accept")]
    public class AcceptAction: Action
    {
        public override IAsyncResult BeginExecute(Session session,
            XElement e, AsyncCallback userCallback)
        {
            Operation op = new Operation(userCallback);
            // A disposed call is not treated as an error: the operation completes normally after a
            // warning.
            if (session.Call.IsDisposed)
            {
                Logs.WriteToLog(LogModule.Core, session, LogLevel.Warn, "cannot accept call: call is disposed");
                op.DoCallback();
                return op;
            }
            if (session.Call.CallIsAnswered)
                op.DoCallback();
            else
            {
                string value = session.GetOptionalAttribute(e, "value");
                if (value == null || value == "200" ||
                    !(session.Call is SipCall))
                    session.Call.BeginActivate((ar) =>
                    {
                        // Errors from EndActivate go to op.DoCallbackWithException and return, so
                        // the callback never runs a second time.
                        try { session.Call.EndActivate(ar); }
                        catch (Exception ex)
                        {
                            op.DoCallbackWithException(ex);
                            return;
                        }
                        op.DoCallback();
                    });
                else
                {
                    var call = (SipCall)session.Call;
                    // A value of "180" is cast to StatusCode 180, and a non-numeric value makes
                    // Int32.Parse throw here before any callback is scheduled.
                    var code= (StatusCode)Int32.Parse(value);
                    call.AnswerToInitialOfferWithEarlyMedia(code, () =>
                    {
                        op.DoCallback();
                    });
                }
            }
            return op;
        }
        public AcceptAction()
        {
        }
        public override void EndExecute(IAsyncResult ar)
        {
            // Takes the IAsyncResult that BeginExecute returned.
            Operation.End(ar);
        }
    }
}
