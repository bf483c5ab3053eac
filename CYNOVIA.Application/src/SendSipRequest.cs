/*
 * Sends the script element's text through the session's call as one custom SIP request, then
 * completes the step at once, marked synchronous.
 */
using System;
using System.Xml.Linq;

namespace CYNOVIA.Application
{
	[ActionAttribute(new string[] { "sendsiprequest" })]
	public class SendSipRequest : Action
	{
		#region Methods

		#region Overriden

		// The element's text content is sent as the raw custom request.
		public override IAsyncResult BeginExecute(Session session, XElement e, AsyncCallback userCallback)
		{
			Operation op = new Operation(userCallback);

			string request = e.Value;

			Logs.WriteToLog(LogModule.ApplicationServer, session, LogLevel.Debug, ">> SendSipRequest.BeginExecute(): {0}", request);


            CYNOVIA.Softswitch.AbstractCall call = session.Call;
            call.SipCallInstance.SendCustomRequest(request);

			// Set before the callback, so the step ends inside BeginExecute without waiting for
			// any reply to the request.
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
