/*
 * Pauses the call script for the time in the value attribute, using the softswitch's delayed
 * events to complete the operation.
 */
using System;
using System.Xml.Linq;

namespace CYNOVIA.Application
{
    [Action("wait")]
    public class Wait:Action
    {
        const string attr_value = "value";

        private bool interrupted;

        public override IAsyncResult BeginExecute(Session session, XElement e, AsyncCallback userCallback)
        {
            Operation op = new Operation(userCallback);
            TimeSpan delay = TimeSpanConvertor.TimeSpanFromStr(session.GetAttribute(e, attr_value));
            session.applicationServer.ssk.delayedEvents.Add(delay,
                delegate()
                {
                    // A disposed call or an earlier BeginInterrupt leaves the operation
                    // uncompleted. A null call does not block completion.
                    if (session.call != null && session.call.IsDisposed)
                    {
                        return;
                    }

                    if (interrupted)
                    {
                        return;
                    }

                    op.DoCallback();
                }
            );
            return op;
        }

        public override void EndExecute(IAsyncResult ar)
        {
            Operation.End(ar);
        }

        public override void BeginInterrupt()
        {
            // Only sets the flag the timer reads. The operation is not completed here.
            interrupted = true;
        }
    }
}
