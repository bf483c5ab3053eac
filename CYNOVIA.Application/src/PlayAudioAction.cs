/*
 * Plays an audio descriptor to the session's call or to a named conference, with an optional
 * repeat count, speech-recognition commands, an overall time limit and a silence wait after
 * playback. BeginExecute resolves the attributes and starts playback. OnEndPlaying runs when
 * playback ends and schedules completion after maxsilence, while a maxtime timer or BeginInterrupt
 * can stop playback early. The shared interrupted field ensures that once one delayed event has
 * acted, later ones return without completing the Operation again.
 */
using System;
using System.Xml.Linq;
using CYNOVIA.Softswitch;
using System.IO;

namespace CYNOVIA.Application
{
	[Action("playaudio")]
	public class PlayAudioAction : Action
	{
		#region attr

		Session session;
		bool interrupted;

		#endregion attr

		#region BeginExecute/EndExecute

		public override IAsyncResult BeginExecute(Session session, XElement e, AsyncCallback userCallback)
		{
			this.session = session;

			Operation op = new Operation(userCallback);
			if (session.Call.IsDisposed)
			{
				Logs.WriteToLog(LogModule.PlayAudioAction, session, LogLevel.Normal, "cannot play audio: call is disposed");
				// When the call is already disposed, the method logs and returns the Operation
				// without starting playback.
				return op;
			}

			string descriptorStr = session.GetAttribute(e, "value");
			if (!Path.IsPathRooted(descriptorStr))
			{
				// A relative path resolves against the local path of the current root CallXML
				// location.
				descriptorStr = Path.Combine(session.CurrentRootNodeCallXmlLocation.LocalPath, session.GetAttribute(e, "value"));
			}

			int repeatCount = 1;
			string repeatCountStr = session.GetOptionalAttribute(e, "repeat");
			if (repeatCountStr != null)
			{
				// "infinite" becomes 1000000000 repetitions, and any other text is parsed as an
				// integer.
				repeatCount = repeatCountStr == "infinite" ? 1000000000 : int.Parse(repeatCountStr);
			}

			string srCommandList = session.GetOptionalAttribute(e, "srcommandlist");
			if (srCommandList != null)
			{
				AbstractCall call = session.Call;
				// Each recognized command is raised as an "sr" event. A failure to create the
				// recognizer completes the Operation with that exception.
				call.BeginCreateSR(srCommandList, commandText => { session.RaiseEvent("sr", commandText); }, ar =>
				    	{
				    		try
				    		{
				    			call.EndCreateSR(ar);
				    		}
				    		catch (Exception exc)
				    		{
				    			op.DoCallbackWithException(exc);
				    		}
				    	}
				    );
			}

			Context conferenceContext = null;
			string conferenceName = session.GetOptionalAttribute(e, "conference");
			if (!string.IsNullOrEmpty(conferenceName))
			{
				conferenceContext = session.GetConferenceContext(conferenceName);
				conferenceContext.BeginPlayAnnouncement(new PlayerDescription() { Descriptor = descriptorStr, RepeatCount = repeatCount }, exc =>
					{
						OnEndPlaying(op, e, exc);
					}
					);
			}
			else
			{
				session.Call.BeginPlayAnnouncement(new PlayerDescription() { Descriptor = descriptorStr, RepeatCount = repeatCount }, exc =>
					{
						OnEndPlaying(op, e, exc);
					}
					);
			}

			string maxTimeString = session.GetOptionalAttribute(e, "maxtime");
			if (!string.IsNullOrEmpty(maxTimeString))
			{
				TimeSpan maxTime = TimeSpanConvertor.TimeSpanFromStr(maxTimeString);

				// Fires once after maxtime and stops the announcement on whichever target playback
				// started on. It then raises "maxtime", destroys the recognizer if RaiseEvent
				// returns false, and completes the Operation.
				session.Call.SSK.delayedEvents.Add(maxTime, () =>
					{
						if (interrupted)
						{
							return;
						}
						else if (session.Call.IsDisposed)
						{
							return;
						}

						interrupted = true;
						if (conferenceContext != null)
						{
							conferenceContext.BeginStopAnnouncement();
						}
						else
						{
							session.Call.BeginStopAnnouncement();
						}

						if (!session.RaiseEvent("maxtime", null))
						{
							session.Call.BeginDestroySR();
						}

						op.DoCallback();
					}
					);
			}

			return op;
		}


		/// <summary>
		/// Does nothing once the call is disposed. A playback error goes to op.OnException, but the
		/// silence wait is still scheduled.
		/// </summary>
		void OnEndPlaying(Operation op, XElement e, Exception exc)
		{
			if (session.Call.IsDisposed)
			{
				return;
			}

			if (exc != null)
			{
				op.OnException(exc);
			}

			string maxSilenceStr = session.GetOptionalAttribute(e, "maxsilence");
			// Without maxsilence the delay is zero, so completion is queued through the delayed
			// events rather than done inline.
			TimeSpan maxSilence = String.IsNullOrEmpty(maxSilenceStr) ? TimeSpan.Zero : TimeSpanConvertor.TimeSpanFromStr(maxSilenceStr);

			session.Call.SSK.delayedEvents.Add(maxSilence, () =>
				{
					if (interrupted)
					{
						return;
					}
					else if (session.Call.IsDisposed)
					{
						return;
					}

					interrupted = true;
					session.Call.BeginDestroySR();

					op.DoCallback();
				}
				);
		}

		public override void BeginInterrupt()
		{
			// Set first so that pending maxtime and maxsilence events return without acting.
			interrupted = true;
			session.Call.BeginStopAnnouncement();
			session.Call.BeginDestroySR();
		}

		public override void EndExecute(IAsyncResult ar)
		{
			Operation.End(ar);
		}


		#endregion BeginExecute/EndExecute
	}
}
