/*
 * Delivers an external event to another session, identified by the numeric "session" attribute. It
 * completes at once, even when no such session exists.
 */
using System;
using System.Xml.Linq;

namespace CYNOVIA.Application
{
	[ActionAttribute(new string[] { "sendevent" })]
	public class SendEventAction : Action
	{
		#region Fields

		const string attr_session = "session";
		#endregion // Fields

		#region Methods

		#region Overriden

		public override IAsyncResult BeginExecute(Session session, XElement e, AsyncCallback userCallback)
		{
			Operation op = new Operation(userCallback);

			string sessionIdStr = session.GetAttribute(e, attr_session);

			Logs.Write(">>SendEventAction.BeginExecute({0}, {1}, {2})", session, sessionIdStr,
				session.GetAttribute(e, "value"));

			// int.Parse throws if the attribute is not an integer, so the operation is not
			// completed.
			int sessionId = int.Parse(sessionIdStr);

			Session childSession = session.FindSessionById(sessionId);
            if(childSession != null)
            {
                // Variables are set before the event is raised, so the target already sees the
                // sender's id and a copy of its user variables.
                childSession.SetSessionVariable("eventsenderId", session.id.ToString());
                childSession.CopyUserVariablesFrom(session);
				childSession.RaiseExternalEvent(session.GetAttribute(e, "value"));
            }
            op.DoCallback();
            return op;
        }

        public override void EndExecute(IAsyncResult ar)
        {
            Operation.End(ar);
        }

		#endregion // Overriden

		#endregion // Methods
	}
}
