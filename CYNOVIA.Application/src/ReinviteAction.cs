/*
 * Sends a SIP re-INVITE on the session's call, with an optional media direction. The operation
 * completes only when SendReinvite invokes its delegate.
 */
using System;
using System.Xml.Linq;

namespace CYNOVIA.Application
{
	[ActionAttribute(new string[] { "reinvite" })]
	public class ReinviteAction : Action
	{
		#region Fields

		const string attr_direction = "direction";

		
		#endregion // Fields

		#region Methods

		#region Overriden

		public override IAsyncResult BeginExecute(Session session, XElement e, AsyncCallback userCallback)
		{
			Operation op = new Operation(userCallback);

			string direction = session.GetOptionalAttribute(e, attr_direction);
			// No "direction" attribute passes null. Otherwise Enum.Parse needs an exact
			// MediaDirection name and throws on any other text.
			MediaDirection? dir = null;
			if (!string.IsNullOrEmpty(direction))
			{
				dir = (MediaDirection)Enum.Parse(typeof(MediaDirection), direction);
			}

			session.Call.SipCallInstance.SendReinvite(dir, delegate()
			{
				op.DoCallback();
			});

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
