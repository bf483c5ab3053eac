/*
 * Speaks text on the session's call, or into a conference context, by text-to-speech. Optionally
 * it runs speech recognition that raises "sr" events. The operation normally completes after TTS
 * ends plus a "maxsilence" delay. With nowait="true" it completes immediately. The interrupted
 * flag, shared by BeginExecute, the delayed event and BeginInterrupt, decides whether the delayed
 * completion still calls back.
 */
using System;
using System.Xml;
using System.Xml.Linq;

namespace CYNOVIA.Application
{
	[ActionAttribute(new string[] { "say" })]
    public class SayAction : Action
    {
        #region Fields

        // Saved so OnTtsCompleted and BeginInterrupt can reach the call.
        Session session;

		bool interrupted = false;

		const string attr_voice = "voice";
		const string attr_nowait = "nowait";
		const string attr_conference = "conference";
		
		#endregion // Fields

        #region Methods

        #region Overriden

        public override IAsyncResult BeginExecute(Session session, XElement e, AsyncCallback userCallback)
        {               
            Operation op = new Operation(userCallback);

            this.session = session;

			CYNOVIA.Softswitch.AbstractCall call = session.Call;

			string text = session.GetOptionalAttribute(e, "value");

			// If "value" is missing or empty, the element's inner XML is used as the text to
			// speak.
			if (string.IsNullOrEmpty(text))
			{
				XmlReader r = e.CreateReader();
				r.MoveToContent();
				text = r.ReadInnerXml();
			}

			string nowaitStr = session.GetOptionalAttribute(e, attr_nowait);

			bool nowait = nowaitStr == "true";

			// With no text there is nothing to say, so the step completes synchronously and no
			// recognizer is created.
			if (string.IsNullOrEmpty(text))
			{
				op.completedSynchronously = true;
				op.DoCallback();
				return op;
			}

			string commandList = session.GetOptionalAttribute(e, "srcommandlist");

			// Recognition is started only when the step waits; a failure to create it ends the
			// operation with that exception.
			if (commandList != null && !nowait)
			{
				call.BeginCreateSR(
					commandList,
					delegate(string commandText)
					{
						session.RaiseEvent("sr", commandText);
					},
					delegate(IAsyncResult ar)
					{
						try
						{
							call.EndCreateSR(ar);
						}
						catch (Exception ex)
						{
							op.DoCallbackWithException(ex);
						}
					}
					);
			}

			// Conference path: TTS plays into the conference context. Each notification is
			// forwarded as a SIP INFO "tts_notification:" message to every member that is a
			// SipCall.
			string conferenceId = session.GetOptionalAttribute(e, attr_conference);
			if (conferenceId != null)
			{
				CYNOVIA.Softswitch.Context context = session.GetConferenceContext(conferenceId);

				Logs.WriteToLog(LogModule.ApplicationServer, session, LogLevel.Debug, ">> SayAction.BeginExecute() conference = '{0}', context = {1}, nowait = {2}",
				 conferenceId, context, nowait);
			
				context.BeginTextToSpeech(
					 text, session.GetOptionalAttribute(e, attr_voice),
					 delegate(string notification)
					 {
						 Logs.WriteToLog(LogModule.ApplicationServer, session, LogLevel.Debug, "SayAction received TTS notification from context {0}: {1}", context, notification);

						 foreach (CYNOVIA.Softswitch.ITermWithPoint term in context.Members)
						 {
							 if (term is CYNOVIA.Softswitch.SipCall)
							 {
								 Logs.WriteToLog(LogModule.ApplicationServer, session, LogLevel.Debug, "SayAction sending TTS notification {0} to member {1}", notification, term);

								 ((CYNOVIA.Softswitch.SipCall)term).SendSipInfo("tts_notification:" + notification);
							 }
						 }
					 },
					 delegate(IAsyncResult ar)
					 {
						 
						 try
						 {
							 context.EndTextToSpeech(ar);
							 OnTtsCompleted(e, op);
						 }
						 catch (Exception ex)
						 {
							 op.DoCallbackWithException(ex);
						 }
					 }
				 );

				// In nowait mode the step completes now; the flag keeps the later TTS completion
				// from ending speech recognition or calling back again.
				if (nowait)
				{
					interrupted = true;
					op.completedSynchronously = true;
					op.DoCallback();
					return op;
				}
			}
			else
			{
				Logs.WriteToLog(LogModule.ApplicationServer, session, LogLevel.Debug, ">> SayAction.BeginExecute({0}) nowait = {1}", text, nowait);

				// Without a conference, TTS runs on the call's own SIP instance.
				call.SipCallInstance.BeginTextToSpeech(
					 text, session.GetOptionalAttribute(e, attr_voice),
					 delegate(IAsyncResult ar)
					 {
						 try
						 {
							 call.SipCallInstance.EndTextToSpeech(ar);
							 OnTtsCompleted(e, op);
						 }
						 catch (Exception ex)
						 {
							 op.DoCallbackWithException(ex);
						 }
					 }
				 );

				if (nowait)
				{
					interrupted = true;
					op.completedSynchronously = true;
					op.DoCallback();
					return op;
				}
			}

			return op;
        }

		void OnTtsCompleted(XElement e, Operation op)
		{
			Logs.WriteToLog(LogModule.ApplicationServer, session, LogLevel.Debug, ">> SayAction.OnTtsCompleted()");

			string maxsilence = session.GetOptionalAttribute(e, "maxsilence");

			// An absent "maxsilence" gives a zero delay, so completion is queued to run without
			// waiting.
			TimeSpan delay = string.IsNullOrEmpty(maxsilence) ? TimeSpan.Zero : TimeSpanConvertor.TimeSpanFromStr(maxsilence);

			// Completion is deferred through the call's delayed events, so recognition stays
			// active during the silence window.
			session.Call.SSK.delayedEvents.Add(
				delay,
				delegate()
				{
					// The interrupted flag ensures the operation is called back only once, whether
					// by timeout, interruption or nowait.
					if (interrupted)
					{
						return;
					}

					if (session.Call.IsDisposed)
					{
						return;
					}

					// The flag is set before destroying recognition and calling back, so a later
					// interrupt or duplicate timer cannot complete the operation again.
					interrupted = true;

					session.Call.BeginDestroySR();

					op.DoCallback();
				});
		}

        public override void EndExecute(IAsyncResult ar)
        {
            Operation.End(ar);
        }

		public override void BeginInterrupt()
		{
			Logs.WriteToLog(LogModule.ApplicationServer, session, LogLevel.Debug, ">> SayAction.BeginInterrupt() interruptable = true");

			// Setting the flag first stops a pending delayed event from calling back. This method
			// itself does not complete the operation.
			interrupted = true;

			session.Call.BeginStopAnnouncement();
            session.Call.BeginDestroySR();
		}

        #endregion // Overriden

        #endregion // Methods
    }
}
