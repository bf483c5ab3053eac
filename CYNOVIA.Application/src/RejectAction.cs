/*
 * Rejects an incoming SIP call with a status code, an optional reason text and optional extra
 * headers. It then terminates and disposes the SIP session and calls back.
 */
using System;
using System.Xml.Linq;

namespace CYNOVIA.Application
{
	[ActionAttribute(new string[] { "reject" })]
	public class RejectAction : Action
	{
		#region Fields

		const string attr_headers = "headers";
		const string attr_text = "text";
		
		#endregion // Fields

		#region Methods

		#region Overriden

		// Only an incoming call that is not answered yet can be rejected; any other role or an
		// established session throws instead of completing the operation.
		public override IAsyncResult BeginExecute(Session session, XElement e, AsyncCallback userCallback)
		{
			Operation op = new Operation(userCallback);

			if (session.Call.SipCallInstance.role == TransactionRole.UAS &&
				(session.Call.SipCallInstance.InviteSessionState == SessionState.Early ||
				 session.Call.SipCallInstance.InviteSessionState == SessionState.Incoming ||
				 session.Call.SipCallInstance.InviteSessionState == SessionState.Null))
			{
				// Without "value" the status is Decline. With one, the text is parsed as an
				// integer and cast, so "486" becomes status 486.
				StatusCode code = StatusCode.Decline;
				string valueStr = session.GetOptionalAttribute(e, "value");

				if (!string.IsNullOrEmpty(valueStr))
				{
					code = (StatusCode)int.Parse(valueStr);
				}

				// The reason text and headers come from optional attributes. The header string is
				// converted by CallXmlParameterConvertor before wrapping in MessageHeaders.
				session.Call.SipCallInstance.TerminateSipSessionAndDispose(
                    code,
					session.GetOptionalAttribute(e, attr_text),
					new MessageHeaders(CallXmlParameterConvertor.ToHeaders(session.GetOptionalAttribute(e, attr_headers))));
			}
			else
				throw new InvalidOperationException("invalid call state to reject");

			// The callback runs before returning, yet completedSynchronously is left unset.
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
