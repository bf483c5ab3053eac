/*
 * Builds one call-detail record over the life of an incoming leg A and an outgoing leg B, filling
 * its fields as softswitch events arrive. The A and B event methods set record fields and the two
 * nullable leg flags. The B teardown methods also fill a report from settings templates and, when
 * the customer data enables it, email the report asynchronously. Each teardown then calls
 * SaveIfCompleted, which writes the record only when neither flag is true and SaveCDR is set, so
 * either leg may end last.
 */
using System;
using System.IO;
using CYNOVIA.Softswitch;

namespace CYNOVIA.Application
{
	public class CdrEventSink
	{
		/// <summary>
		/// null means the leg was never created, true means it is active and false means it has
		/// been torn down. SaveIfCompleted treats null and false alike.
		/// </summary>
		bool? callACreated;
		bool? callBCreated;

		readonly AbstractClientDataForCallXmlRuntime cd;
		readonly CdrWriter writer;
		readonly CallDetailRecord record = new CallDetailRecord();
		readonly ApplicationServer applicationServer;

		public CdrEventSink(ApplicationServer applicationServer, AbstractClientDataForCallXmlRuntime cd, CdrWriter writer)
		{
			this.cd = cd;
			this.writer = writer;
			this.applicationServer = applicationServer;
		}

		public void OnServicingA(string callerId, string serviceId)
		{
			callACreated = true;
			record.callerId = callerId;
			record.serviceId = serviceId;
		}

		public void OnDestroyedA()
		{
			record.durationA = DateTime.Now - record.startCallA;
			callACreated = false;

			SaveIfCompleted();
		}

		public void OnCallingB(AbstractCallUri targetUri)
		{
			record.calledId = targetUri.User;
			record.abonentBRouteId = targetUri.ToString();
			callBCreated = true;
		}

		public void OnAnsweredB(AbstractCall callB, Session session)
		{
			record.startCallB = DateTime.Now;

			// recording cdr audio
			if (cd.SaveCDR && cd.RecordCDRTalks)
			{
				// When the application server has no CDR writer, no audio is recorded and the
				// method returns early.
				if (session.applicationServer.cdrWriter == null)
				{
					return;
				}

				DateTime d = DateTime.Now;
				// The name is built from the answer time and the caller id, with both slash kinds
				// turned into underscores so the id cannot add directory levels. For example,
				// caller "12/3" gives a name like YYYYMMDD_HHMMSS_12_3.wav.
				record.recordedAudio = Path.Combine(@"cdr\audio", string.Format("{0:D4}{1:D2}{2:D2}_{3:D2}{4:D2}{5:D2}_{6}.wav", d.Year, d.Month, d.Day, d.Hour, d.Minute, d.Second, (record.callerId ?? "").Replace('/', '_').Replace('\\', '_')));
				string fullPath = Path.Combine(Directories.GetApplicationDirectory(cd.stringId), record.recordedAudio);
				try
				{
					// Errors from starting the recording, whether thrown here or from the
					// callback, go to session.OnException and do not stop answer handling.
					callB.BeginStartRecord(new RecorderDescription(fullPath), ar =>
						{
							try
							{
								callB.EndStartRecord(ar);
							}
							catch (Exception exc)
							{
								session.OnException(exc, "recording CDR audio");
							}
						}
						);
				}
				catch (Exception exc)
				{
					session.OnException(exc, "recording CDR audio");
				}
			}
		}

		public void OnDestroyingB_BeforeTalk()
		{
			// startCallB is stamped here for a leg that was never answered, so the {startCallB}
			// placeholder in the failure report has a value.
			record.startCallB = DateTime.Now;
			record.abortStatusCode = (int)StatusCode.RequestTerminated;

			OnCallFailed();

			callBCreated = false;

			SaveIfCompleted();
		}

		public void OnDestroyingB_AfterTalk()
		{
			record.abortStatusCode = (int)StatusCode.OK;
			// durationB is measured from the startCallB set in OnAnsweredB.
			record.durationB = DateTime.Now - record.startCallB;

			OnCallSuceeded();
			callBCreated = false;

			SaveIfCompleted();
		}

		public void OnDestroyedB_AfterTalk()
		{
			record.abortStatusCode = (int)StatusCode.OK;
			record.durationB = DateTime.Now - record.startCallB;

			OnCallSuceeded();
			callBCreated = false;

			SaveIfCompleted();
		}

		public void OnDestroyedB_BeforeTalk(StatusCode status, string statusText)
		{
			record.startCallB = DateTime.Now;
			record.abortStatusCode = (int)status;
			record.abortStatusText = statusText;

			OnCallFailed();

			callBCreated = false;

			SaveIfCompleted();
		}

		/// <summary>
		/// Any exception is logged and swallowed, so a reporting failure does not escape the
		/// teardown handler. The body is substituted even when no email is sent.
		/// </summary>
		void OnCallFailed()
		{
			try
			{
				string defaultBody =
					"Неудачный звонок с номера {callerId} на {calledId}\r\n" +
					"Причина: {reason}\r\n" +
					"Время звонка: {startCallB}";

				string body = Substitute(StaticObjects.GetSettingsStringValue(SettingsNames.FailedCallBody, defaultBody));

				if (cd.SendFailedCallReportsByEmail && !string.IsNullOrEmpty(cd.emailAddress))
				{
					MailSender.SendDelegate sender = MailSender.GetSendDelegate();

					string subject = Substitute(StaticObjects.GetSettingsStringValue(SettingsNames.FailedCallSubject, "Неудачный звонок с номера {callerId} на {calledId}"));
					// The send runs through the delegate's BeginInvoke, and any error raised in
					// EndInvoke is discarded.
					sender.BeginInvoke(null, false, new MailSender.Parameters(cd.emailAddress, subject, body, null), ar =>
						{
							try
							{
								sender.EndInvoke(ar);
							}
							catch
							{
							}
						}
						, null);
				}
			}
			catch (Exception exc)
			{
				Logs.OnException(exc, cd.stringId, "processng call failure event", true);
			}
		}

		void OnCallSuceeded()
		{
			try
			{
				string defaultBody =
					"Звонок с номера {callerId} на {calledId}\r\n" +
					"Время звонка: {startCallB}\r\n" +
					"Длительность звонка: {durationB}";

				string body = Substitute(StaticObjects.GetSettingsStringValue(SettingsNames.SucceededCallBody, defaultBody));

				if (cd.SendSuceededCallReportsByEmail && !string.IsNullOrEmpty(cd.emailAddress))
				{
					MailSender.SendDelegate sender = MailSender.GetSendDelegate();

					string subject = Substitute(StaticObjects.GetSettingsStringValue(SettingsNames.SucceededCallSubject, "Звонок с номера {callerId} на {calledId}"));
					sender.BeginInvoke(null, false, new MailSender.Parameters(cd.emailAddress, subject, body, null), ar =>
						{
							try
							{
								sender.EndInvoke(ar);
							}
							catch
							{
							}
						}
						, null);
				}
			}
			catch (Exception exc)
			{
				Logs.OnException(exc, cd.stringId, "processng call success event", true);
			}
		}

		/// <summary>
		/// Replaces each placeholder in turn. A missing start time or duration becomes an empty
		/// string.
		/// </summary>
		string Substitute(string str)
		{
			str = str.Replace(CdrSubstitutionConstants.startCallB, record.startCallB != null ? DateTimeToString(record.startCallB.Value) : "");
			str = str.Replace(CdrSubstitutionConstants.durationB, record.durationB != null ? DurationToString(record.durationB.Value) : "");

			str = str.Replace(CdrSubstitutionConstants.reason, ReasonFromStatusCode(record.abortStatusCode));
			str = str.Replace(CdrSubstitutionConstants.callerId, record.callerId);
			str = str.Replace(CdrSubstitutionConstants.calledId, record.calledId);

			return str;
		}

		static string DateTimeToString(DateTime dt)
		{
			string weekday = "";
			switch (dt.DayOfWeek)
			{
				case DayOfWeek.Friday: weekday = "пятница"; break;
				case DayOfWeek.Monday: weekday = "понедельник"; break;
				case DayOfWeek.Saturday: weekday = "суббота"; break;
				case DayOfWeek.Sunday: weekday = "воскресенье"; break;
				case DayOfWeek.Thursday: weekday = "четверг"; break;
				case DayOfWeek.Tuesday: weekday = "вторник"; break;
				case DayOfWeek.Wednesday: weekday = "среда"; break;
			}

			return dt.ToString(new System.Globalization.CultureInfo("ru-RU")) + ", " + weekday;
		}

		static string DurationToString(TimeSpan duration)
		{
			// Minutes are whole total minutes and seconds are the remainder, and each suffix is
			// chosen from the last digit. For example, 2 min 21 s gives "2 минуты 21 секунда".
			int minutes = (int)duration.TotalMinutes;
			int seconds = duration.Seconds;

			string extraMinutes = "";
			switch (minutes % 10)
			{
				case 1: extraMinutes = "а"; break;
				case 2:
				case 3:
				case 4: extraMinutes = "ы"; break;
			}

			string extraSeconds = "";
			switch (seconds % 10)
			{
				case 1: extraSeconds = "а"; break;
				case 2:
				case 3:
				case 4: extraSeconds = "ы"; break;
			}

			return string.Format("{0} минут{1} {2} секунд{3}", minutes, extraMinutes, seconds, extraSeconds);
		}

		static string ReasonFromStatusCode(int code)
		{
			// RequestTerminated, set when B is torn down before answering, maps to "no answer" and
			// the two busy codes map to "busy". Any other code falls through to the default text,
			// which includes the number.
			switch (code)
			{
				case (int)StatusCode.RequestTerminated:
					return "абонент не отвечает";

				case (int)StatusCode.Busy:
				case (int)StatusCode.BusyEverywhere:
					return "абонент занят";

				default:
					return "сеть недоступна (" + code + ")";
			}
		}

		void SaveIfCompleted()
		{
			if (callACreated != null && callACreated == true)
			{
				return;
			}

			if (callBCreated != null && callBCreated == true)
			{
				return;
			}

			if (!cd.SaveCDR)
			{
				return;
			}

			// With no writer, nothing is written even when SaveCDR is on.
			if (writer != null)
			{
				writer.Write(record, cd.stringId);
			}
		}
	}

	/// <summary>
	/// Placeholder tokens that Substitute replaces. They must match the tokens used in the default
	/// and settings templates.
	/// </summary>
	class CdrSubstitutionConstants
	{
		public const string startCallB = "{startCallB}";
		public const string durationB = "{durationB}";
		public const string reason = "{reason}";
		public const string callerId = "{callerId}";
		public const string calledId = "{calledId}";
	}
}
