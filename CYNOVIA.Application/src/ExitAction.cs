/*
 * Ends the call session by disposing it at once and returns a fresh operation; nothing in this
 * action invokes that operation's callback.
 */
using System;
using System.Xml.Linq;

namespace CYNOVIA.Application
{
    [Action("exit")]
    public class ExitAction : Action
    {
        public override IAsyncResult BeginExecute(Session session, XElement e, AsyncCallback userCallback)
        {
            var op = new Operation(userCallback);
            session.Dispose();
            return op;
        }

        public override void EndExecute(IAsyncResult ar)
        {
            Operation.End(ar);
        }
    }
}
