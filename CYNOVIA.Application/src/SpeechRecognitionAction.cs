/*
 * Starts speech recognition on the session's call using the command list in the srcommandlist
 * attribute. Each recognized command raises an "sr" session event carrying its text. The operation
 * completes in three ways: at once if the call is already disposed, with an exception if creating
 * the recognizer fails, or when the optional maxtime elapses, at which point the recognizer is
 * destroyed.
 */
using System;
using CYNOVIA.Softswitch;
using System.Xml.Linq;

namespace CYNOVIA.Application
{
    [Action("speechrecognition")]
    public class SpeechRecognitionAction : Action
    {
        const string attr_commandlist = "srcommandlist";

        private Session session;

        public override IAsyncResult BeginExecute(Session session, XElement e, AsyncCallback userCallback)
        {
            this.session = session;
            Operation op = new Operation(userCallback);
            if (session.Call.IsDisposed)
            {
                op.DoCallback();
                return op;
            }

            string commandsXml = session.GetAttribute(e, attr_commandlist);

            AbstractCall call = session.Call;
            call.BeginCreateSR(commandsXml,
                delegate(string commandText)
                {
                    session.RaiseEvent("sr", commandText);
                },
                ar =>
                {
                    try
                    {
                        call.EndCreateSR(ar);
                    }
                    catch (Exception exc)
                    {
                        op.DoCallbackWithException(exc);
                    }
                }
            );

            string maxTime=session.GetOptionalAttribute(e, "maxtime");
            // Without maxtime, recognition goes on until a handler of an event takes over.
            if (string.IsNullOrEmpty(maxTime))
                return op;
            TimeSpan delay = TimeSpanConvertor.TimeSpanFromStr(maxTime);
            // The timer does nothing if the call has been disposed by then. Otherwise it starts
            // destroying the recognizer and completes the step without waiting for that to finish.
            session.Call.SSK.delayedEvents.Add(delay,
                delegate()
                {
                    if (session.Call.IsDisposed)
                    {
                        return;
                    }
                    session.Call.BeginDestroySR();
                    op.DoCallback();
                }
            );

            return op;
        }

        public override void EndExecute(IAsyncResult ar)
        {
            Operation.End(ar);
        }
    }
}
