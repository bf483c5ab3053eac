/*
 * Starts a child session from this action element and completes right away. It does not wait for
 * the child to run.
 */
using System;
using System.Xml.Linq;

namespace CYNOVIA.Application
{
	[ActionAttribute(new string[] { "run" })]
	public class RunAction : Action
	{
		#region Fields

		const string attr_var = "var";

		#endregion // Fields

		#region Methods

		#region Overriden

		public override IAsyncResult BeginExecute(Session session, XElement e, AsyncCallback userCallback)
		{
			Operation op = new Operation(userCallback);

			// The child gets the parent session, this element and the current root call-XML
			// location.
			Session childSession = session.applicationServer.CreateSession(session, e, session.CurrentRootNodeCallXmlLocation);
			string varname = session.GetOptionalAttribute(e, attr_var);
			// The stored id is the number a later "sendevent" action reads from its "session"
			// attribute.
			if (varname != null)
				session.SetUserVariable(varname, childSession.id.ToString());

			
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
