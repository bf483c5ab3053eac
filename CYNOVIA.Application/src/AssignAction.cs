/*
 * Stores one string from the action element into a session variable and then completes at once,
 * calling back before BeginExecute returns. A non-empty "globalvar" attribute makes it a global
 * variable; otherwise the required "var" attribute names a user variable.
 */
using System;
using System.Xml.Linq;

namespace CYNOVIA.Application
{
	[ActionAttribute(new string[] { "assign" })]
	public class AssignAction : Action
	{
		// Shared by every AssignAction instance and never reset, so successive "values"
		// assignments anywhere rotate through their lists.
		static int counter;

		#region Methods

		#region Overriden

		public override IAsyncResult BeginExecute(Session session, XElement e, AsyncCallback userCallback)
		{
			Operation op = new Operation(userCallback);

			string value;
			string values = session.GetOptionalAttribute(e, "values");

			if (values != null)
			{
				string[] valuesArray = values.Split(';');
				// With values="a;b;c" and the counter at 0, 1, 2, 3 the picks are a, b, c, a.
				value = valuesArray[counter++ % valuesArray.Length];
			}
			else
				value = session.GetAttribute(e, "value");

			string varName = session.GetOptionalAttribute(e, "globalvar");
			if (!string.IsNullOrEmpty(varName))
			{
				session.SetGlobalVariable(varName, value);
			}
			else
			{
				varName = session.GetAttribute(e, "var");
				session.SetUserVariable(varName, value);
			}

			op.completedSynchronously = true;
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
