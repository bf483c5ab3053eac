/*
 * Joins the session's call to a conference named by the script element, for both the "conference"
 * and "globalconference" step names. BeginExecute reads the conference id, an optional media
 * direction and an optional interruptable flag, logs them and asks the session to join. The
 * session and conference id are kept in fields so that BeginInterrupt can later make the call
 * leave the same conference. BeginInterrupt therefore depends on BeginExecute having run first on
 * the same instance.
 */
using System;
using System.Xml.Linq;

namespace CYNOVIA.Application
{
	[ActionAttribute(new string[] { "conference", "globalconference" })]
	public class ConferenceAction: Action
	{
		#region Fields

		// Set by BeginExecute and read by BeginInterrupt; interruptable stays false unless the
		// attribute enables it.
		Session session;
		string conferenceId;
		bool interruptable;

		const string attr_direction = "direction";

		// Accepted direction values, matched case-sensitively by the switch, so "SendOnly" falls
		// back to Both.
		const string attr_direction_sendrecv = "sendrecv";
		const string attr_direction_sendonly = "sendonly";
		const string attr_direction_none = "none";
		const string attr_direction_recvonly = "recvonly";

		#endregion // Fields

		#region Methods

		#region Overriden

		// Completes only through the conference join machinery outside this method; it returns
		// without calling back.
		public override IAsyncResult BeginExecute(Session session, XElement e, AsyncCallback userCallback)
		{
			this.session = session;
			Operation op = new Operation(userCallback);
			conferenceId = session.GetAttribute(e, "value");
			MediaDirection direction = MediaDirection.Both;

			// A missing or unrecognised direction keeps Both.
			switch (session.GetOptionalAttribute(e, attr_direction))
			{
				case attr_direction_sendrecv:
					direction = MediaDirection.Both;
					break;
				case attr_direction_none:
					direction = MediaDirection.None;
					break;
				case attr_direction_recvonly:
					direction = MediaDirection.ReceiveOnly;
					break;
				case attr_direction_sendonly:
					direction = MediaDirection.SendOnly;
					break;
			}

			string interruptableStr = session.GetOptionalAttribute(e, "interruptable");

			// Only the exact lowercase string "true" enables interruption.
			if (interruptableStr == "true")
			{
				this.interruptable = true;
			}

			Logs.WriteToLog(LogModule.ApplicationServer, session, LogLevel.Debug, ">> ConferenceAction.BeginExecute({0}) interruptable = {1}, direction = {2}",
				conferenceId, this.interruptable, direction);

			session.JoinConference(conferenceId, direction);

			return op;
		}

		public override void EndExecute(IAsyncResult ar)
		{
			Operation.End(ar);
		}

		// A non-interruptable conference ignores interrupts and keeps the call joined.
		public override void BeginInterrupt()
		{
			if (interruptable)
			{
				Logs.WriteToLog(LogModule.ApplicationServer, session, LogLevel.Debug, ">> ConferenceAction.BeginInterrupt() interruptable = true");
				// Uses the id saved by BeginExecute, so the call leaves the conference it joined.
				session.LeaveConference(conferenceId);
			}
		}


		#endregion // Overriden

		#endregion // Methods
	}
}
