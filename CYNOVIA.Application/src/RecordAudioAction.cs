/*
 * Records the call's audio for delivery to the mailto address in the value attribute, and keeps
 * recording until the caller presses a digit. A DTMF handler registered before recording starts
 * ends the step. The digit may arrive before the recorder exists, so OnDtmf and the start callback
 * each check the other's state, and the recorder is disposed once it is known. A mail delivery
 * error is posted to the client, not to the operation.
 */
using System;
using System.Collections.Generic;
using CYNOVIA.Softswitch;
using System.Xml.Linq;

namespace CYNOVIA.Application
{
    [Action("recordaudio")]
    public class RecordAudioAction : Action
    {
        private Session session;
        private Operation op;

        private IDisposable recorder;
        private DtmfEventHandler dtmfEventHandler;

        public override IAsyncResult BeginExecute(Session session, XElement e, AsyncCallback userCallback)
        {
            op = new Operation(userCallback);

            Uri uri = new Uri(session.GetAttribute(e, "value"));
            // Any other scheme, such as http, is rejected before anything is registered or
            // started.
            if (uri.Scheme != "mailto")
            {
                throw new ArgumentException("only mailto URI is allowed");
            }

            // The handler is added before the start, which may complete at once.
            dtmfEventHandler =
                new DtmfEventHandler(OnDtmf);
            this.session = session;
            session.Call.DtmfEventHandlers.Add(dtmfEventHandler);

            session.Call.BeginStartRecord(
                new RecorderDescription(uri,
                   delegate(Exception exc)
                   {
                       if (exc != null)
                       {
                           session.crd.PostExceptionToClient(session, exc, "sending recorded message by email");
                       }
                   }),
                ar =>
                {
                    try
                    {
                        recorder = session.Call.EndStartRecord(ar);
                        // A digit that came first has ended the step already.
                        if (!session.Call.DtmfEventHandlers.Contains(dtmfEventHandler))
                        {
                            recorder.Dispose();
                        }
                    }
                    catch (Exception exc)
                    {
                        // Unregistering the handler stops a later digit from completing the
                        // already failed operation a second time.
                        session.Call.DtmfEventHandlers.Remove(dtmfEventHandler);
                        op.DoCallbackWithException(exc);
                    }
                }
                );

            return op;
        }

        public override void EndExecute(IAsyncResult ar)
        {
            Operation.End(ar);
        }

        public override bool IsInterruptableByDtmf
        {
            get
            {
                return false;
            }
        }

        // Invoked when DTMF forwarding from softswitch indicates that
        // the client asks the call session application to stop recording.
        private bool OnDtmf(string dtmf)
        {
            // Removing the handler first is the signal the start callback checks. If recorder is
            // still null here, that callback disposes the recorder when it arrives.
            session.Call.DtmfEventHandlers.Remove(dtmfEventHandler);
            if (recorder != null)
            {
                recorder.Dispose();
            }
            op.DoCallback();
            return true;
        }
    }
}
