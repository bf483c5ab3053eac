/*
 * Writes call detail records as XML into per-user period files (today, this week, this month) and
 * rolls each one over to a matching previous-period file once its start date leaves the current
 * day, week or month. Disk work is started from two places: the one-second timer handler, which
 * does an hourly pass, and actions that Write hands to Enqueue. Each period file's root element
 * carries a "start" date. GetStartDate reads it, and each RenameTo method compares it with the
 * clock to decide whether to keep the file or replace it. The hourly pass also deletes recorded
 * audio by the date at the start of each file name.
 */
using System;
using System.IO;
using System.Xml;

namespace CYNOVIA.Application
{
	/// <summary>
	/// Keeps per-user daily, weekly and monthly CDR files, rolls them over, and ages recorded
	/// audio; all file work runs on the processor queue.
	/// </summary>
	public class CdrWriter : Processor
	{
		/// <summary>
		/// Every exception, slow queue wait and slow action from the processor base is only logged,
		/// so none of them stops the writer.
		/// </summary>
		public CdrWriter()
		{
			OnException += (exc, action) => Logs.OnException(exc, null, null, true);
			OnMaxActionDelayTime += (ts, action) => Logs.WriteToLog(LogModule.CdrWriter, null, LogLevel.Urgent, "critical queue time = {0} for CDR action {1}", ts, action.Method);
			OnMaxActionExecutionTime += (ts, action) => Logs.WriteToLog(LogModule.CdrWriter, null, LogLevel.Urgent, "critical execution time = {0} for CDR action {1}", ts, action.Method);

			TimerOn1s += CdrWriter_TimerOn1s;
		}

		/// <summary>
		/// Counts one-second ticks from zero, so the hourly work runs on the very first tick after
		/// start-up.
		/// </summary>
		int timerTicks;
		public const string todayFileName = "today.cdr";
		public const string yesterdayFileName = "yesterday.cdr";

		public const string thisweekFileName = "thisweek.cdr";
		public const string lastweekFileName = "lastweek.cdr";

		public const string thismonthFileName = "thismonth.cdr";
		public const string lastmonthFileName = "lastmonth.cdr";

		/// <summary>
		/// These helpers only build paths from the user's CDR directory and a fixed name. Callers
		/// create the directory themselves.
		/// </summary>
		static string GetTodayFileName(string userStringId)
		{
			string appDir = Directories.GetApplicationCdrDirectory(userStringId);
			return Path.Combine(appDir, todayFileName);
		}

		static string GetYesterdayFileName(string userStringId)
		{
			string appDir = Directories.GetApplicationCdrDirectory(userStringId);
			return Path.Combine(appDir, yesterdayFileName);
		}

		static string GetThisWeekFileName(string userStringId)
		{
			string appDir = Directories.GetApplicationCdrDirectory(userStringId);
			return Path.Combine(appDir, thisweekFileName);
		}

		static string GetLastWeekFileName(string userStringId)
		{
			string appDir = Directories.GetApplicationCdrDirectory(userStringId);
			return Path.Combine(appDir, lastweekFileName);
		}

		static string GetThisMonthFileName(string userStringId)
		{
			string appDir = Directories.GetApplicationCdrDirectory(userStringId);
			return Path.Combine(appDir, thismonthFileName);
		}

		static string GetLastMonthFileName(string userStringId)
		{
			string appDir = Directories.GetApplicationCdrDirectory(userStringId);
			return Path.Combine(appDir, lastmonthFileName);
		}

		/// <summary>
		/// Recorded audio is kept 60 days.
		/// </summary>
		static readonly TimeSpan recordedAudioLifeTime = new TimeSpan(60, 0, 0, 0);

		void CdrWriter_TimerOn1s()
		{
			// The 1 s tick fires the work on the first tick and then every 3600 ticks, about
			// hourly.
			if (timerTicks++ % 3600 != 0)
			{
				return;
			}

			// Делаем раз в час

			try
			{
				RenameFiles();
				DeleteOldRecordedAudio();
			}
			catch (Exception exc)
			{
				Logs.OnException(exc, this, "timer procedure", true);
			}
		}

		/// <summary>
		/// Each subfolder name under the users root is taken as a user id. Passing save=true writes
		/// a fresh, empty current file for each new period even when no call has come in. One try
		/// wraps the whole loop, so an exception for one user skips every user after it.
		/// </summary>
		void RenameFiles()
		{
			try
			{
				DateTime dt = DateTime.Now;

				// Creating the root first means GetDirectories below does not throw on a fresh
				// install.
				if (!Directory.Exists(Directories.GetUsersRootDirectory()))
				{
					Directory.CreateDirectory(Directories.GetUsersRootDirectory());
				}
				foreach (string dir in Directory.GetDirectories(Directories.GetUsersRootDirectory()))
				{
					string id = Path.GetFileName(dir);
					if (!Directory.Exists(Directories.GetApplicationCdrDirectory(id)))
					{
						Directory.CreateDirectory(Directories.GetApplicationCdrDirectory(id));
					}

					RenameToYesterday(id, dt, true);
					RenameToLastWeek(id, dt, true);
					RenameToLastMonth(id, dt, true);
				}
			}
			catch (Exception exc)
			{
				Logs.OnException(exc, this, "renaming files", true);
			}
		}

		void DeleteOldRecordedAudio()
		{
			try
			{
				if (!Directory.Exists(Directories.GetUsersRootDirectory()))
				{
					Directory.CreateDirectory(Directories.GetUsersRootDirectory());
				}

				foreach (string dir in Directory.GetDirectories(Directories.GetUsersRootDirectory()))
				{
					string userId = Path.GetFileName(dir);
					// This is the same relative folder under the application directory that
					// CdrEventSink.OnAnsweredB records into.
					string audioDir = Path.Combine(Directories.GetApplicationDirectory(userId), @"cdr\audio");

					if (Directory.Exists(audioDir))
					{
						foreach (string s in Directory.GetFiles(audioDir))
						{
							DeleteOldRecordedAudio(s);
						}
					}
				}
			}
			catch (Exception exc)
			{
				Logs.OnException(exc, this, "deleting cdr audio", true);
			}
		}

		/// <summary>
		/// A parsed name gives midnight of its date, while the cutoff keeps the current time of
		/// day. A file dated exactly 60 days back is therefore already older than the cutoff and is
		/// deleted on that day's first pass.
		/// </summary>
		void DeleteOldRecordedAudio(string fullFileName)
		{
			DateTime? d = FileNameToDateTime(fullFileName);
			// Files whose names don't begin with a readable date are deleted as well.
			if (d != null && d.Value > DateTime.Now - recordedAudioLifeTime)
			{
				return;
			}

			try
			{
				File.Delete(fullFileName);
			}
			catch (Exception exc)
			{
				Logs.OnException(exc, this, "deleting cdr audio", true);
			}
		}

		/// <summary>
		/// Only the first eight characters are read, as four year digits, two month digits and two
		/// day digits. Anything after them, such as the time and caller part, is ignored.
		/// </summary>
		DateTime? FileNameToDateTime(string fullFileName)
		{
			string fileName = Path.GetFileName(fullFileName);
			if (fileName.Length < 8)
			{
				return null;
			}

			int year;
			if (!int.TryParse(fileName.Substring(0, 4), out year))
			{
				return null;
			}

			int month;
			if (!int.TryParse(fileName.Substring(4, 2), out month))
			{
				return null;
			}

			int day;
			if (!int.TryParse(fileName.Substring(6, 2), out day))
			{
				return null;
			}

			// An out-of-range month or day throws here, which ends the sweep of that user's
			// folder.
			return new DateTime(year, month, day);
		}

		/// <summary>
		/// The check runs on the caller's thread, and all file work is deferred to the queued
		/// action.
		/// </summary>
		public void Write(CallDetailRecord cdr, string userStringId)
		{
			// Records with no start time or with an empty number on either side are dropped
			// without writing.
			if (cdr.startCallB == null || string.IsNullOrEmpty(cdr.callerId) || string.IsNullOrEmpty(cdr.calledId))
			{
				return;
			}

			// Errors inside the action are logged and never reach the caller of Write.
			Enqueue(() =>
				{
					try
					{
						if (!Directory.Exists(Directories.GetApplicationCdrDirectory(userStringId)))
						{
							Directory.CreateDirectory(Directories.GetApplicationCdrDirectory(userStringId));
						}

						// Each period file is reloaded from disk for every record, so the
						// rolled-over file is created before the append. The periods are the clock's,
						// as for the hourly timer, so a call begun before a rollover rolls nothing back.
						XmlDocument doc = RenameToYesterday(userStringId, DateTime.Now, false);
						// Each period file is saved on its own. If a later step throws, the files
						// already saved keep this record and the later ones lack it.
						Append(doc, cdr);
						doc.Save(GetTodayFileName(userStringId));

						doc = RenameToLastWeek(userStringId, DateTime.Now, false);
						Append(doc, cdr);
						doc.Save(GetThisWeekFileName(userStringId));

						doc = RenameToLastMonth(userStringId, DateTime.Now, false);
						Append(doc, cdr);
						doc.Save(GetThisMonthFileName(userStringId));
					}
					catch (Exception exc)
					{
						Logs.OnException(exc, this, "writing CDR", true);
					}
				}
				);
		}

		/// <summary>
		/// Builds one cdr element under the file's root. startCallB.Value is safe to read here
		/// because Write rejects records without it. Duration and recordedAudio are added only when
		/// set, so an unanswered call gets neither.
		/// </summary>
		void Append(XmlDocument doc, CallDetailRecord cdr)
		{
			XmlElement el = doc.CreateElement("cdr");

			XmlAttribute attrDate = doc.CreateAttribute("date");
			attrDate.Value = TimeConversionProcedures.DateToString(cdr.startCallB.Value);
			el.Attributes.Append(attrDate);

			XmlAttribute attrTime = doc.CreateAttribute("time");
			attrTime.Value = TimeConversionProcedures.TimespanToString(cdr.startCallB.Value.TimeOfDay);
			el.Attributes.Append(attrTime);

			XmlAttribute attrCallerId = doc.CreateAttribute("callerId");
			attrCallerId.Value = cdr.callerId;
			el.Attributes.Append(attrCallerId);

			XmlAttribute attrCalledId = doc.CreateAttribute("calledId");
			attrCalledId.Value = cdr.calledId;
			el.Attributes.Append(attrCalledId);

			if (cdr.durationB != null)
			{
				XmlAttribute attrDuration = doc.CreateAttribute("duration");
				attrDuration.Value = TimeConversionProcedures.TimespanToString(cdr.durationB.Value);
				el.Attributes.Append(attrDuration);
			}

			if (cdr.recordedAudio != null)
			{
				XmlAttribute attrRecordedAudio = doc.CreateAttribute("recordedAudio");
				attrRecordedAudio.Value = cdr.recordedAudio;
				el.Attributes.Append(attrRecordedAudio);
			}

			XmlAttribute attrStatus = doc.CreateAttribute("abortStatusCode");
			attrStatus.Value = cdr.abortStatusCode.ToString();
			el.Attributes.Append(attrStatus);

			doc.DocumentElement.AppendChild(el);
		}

		/// <summary>
		/// Returns the current daily file if it began on currentTime's date; otherwise moves it to
		/// the yesterday file, replacing the old one, and starts an empty one. An unreadable file
		/// is deleted, losing its records.
		/// </summary>
		XmlDocument RenameToYesterday(string userStringId, DateTime currentTime, bool save)
		{
			// Starts with an empty document; a successful load replaces its contents before the
			// date check.
			XmlDocument doc = new XmlDocument();

			string path = GetTodayFileName(userStringId);
			if (File.Exists(path))
			{
				try
				{
					doc.Load(path);
					DateTime? startDate = GetStartDate(doc);
					// Compared against the clock's date, which the hourly timer and Write both give.
					if (startDate != null && startDate.Value == currentTime.Date)
					{
						return doc;
					}
				}
				catch (Exception exc)
				{
					Logs.OnException(exc, this, "loading cdr file", true);
					Logs.Write("deleting file..");

					try
					{
						File.Delete(path);
					}
					catch
					{
					}
				}
			}

			// The old yesterday file is removed first because File.Move will not overwrite. If
			// that delete fails silently, the Move below throws and the caller's handler logs it.
			string yesterdayPath = GetYesterdayFileName(userStringId);
			try
			{
				File.Delete(yesterdayPath);
			}
			catch
			{
			}

			// Checked again because an unreadable file was deleted above. In that case nothing is
			// moved and the yesterday file is left absent.
			if (File.Exists(path))
			{
				File.Move(path, yesterdayPath);
			}

			doc = new XmlDocument();
			XmlElement root = doc.CreateElement("cdr");
			XmlAttribute attr = doc.CreateAttribute("start");
			// The new file starts on currentTime's date, which keeps it within the current day for
			// the comparison above.
			attr.Value = TimeConversionProcedures.DateToString(currentTime.Date);
			root.Attributes.Append(attr);

			doc.AppendChild(root);

			// The hourly timer saves the empty file at once; Write saves it only after appending.
			if (save)
			{
				doc.Save(path);
			}

			return doc;
		}

		/// <summary>
		/// Weeks start on Monday: a Sunday falls in the week that began six days earlier.
		/// </summary>
		static DateTime StartOfWeek(DateTime dt)
		{
			switch (dt.DayOfWeek)
			{
				case DayOfWeek.Monday:
					return dt.Date;

				case DayOfWeek.Tuesday:
					return dt.Date.AddDays(-1);

				case DayOfWeek.Wednesday:
					return dt.Date.AddDays(-2);

				case DayOfWeek.Thursday:
					return dt.Date.AddDays(-3);

				case DayOfWeek.Friday:
					return dt.Date.AddDays(-4);

				case DayOfWeek.Saturday:
					return dt.Date.AddDays(-5);

				case DayOfWeek.Sunday:
					return dt.Date.AddDays(-6);
			}

			// Reached only if DayOfWeek held a value outside its seven named members.
			throw new Exception();
		}

		/// <summary>
		/// A Sunday and the Monday six days before it both map to that Monday and count as one
		/// week. That Sunday and the next day map to Mondays seven days apart.
		/// </summary>
		static bool WeekEquals(DateTime dt1, DateTime dt2)
		{
			return StartOfWeek(dt1) == StartOfWeek(dt2);
		}

		/// <summary>
		/// Works like RenameToYesterday, but a file is kept while its start date falls in the same
		/// Monday-based week as currentTime.
		/// </summary>
		XmlDocument RenameToLastWeek(string userStringId, DateTime currentTime, bool save)
		{
			XmlDocument doc = new XmlDocument();

			string path = GetThisWeekFileName(userStringId);
			if (File.Exists(path))
			{
				try
				{
					doc.Load(path);
					DateTime? startDate = GetStartDate(doc);
					if (startDate != null && WeekEquals(startDate.Value, currentTime))
					{
						return doc;
					}
				}
				catch (Exception exc)
				{
					Logs.OnException(exc, this, "loading cdr file", true);
					Logs.Write("deleting file..");

					try
					{
						File.Delete(path);
					}
					catch
					{
					}
				}
			}

			string lastWeekPath = GetLastWeekFileName(userStringId);
			try
			{
				File.Delete(lastWeekPath);
			}
			catch
			{
			}

			if (File.Exists(path))
			{
				File.Move(path, lastWeekPath);
			}

			doc = new XmlDocument();
			XmlElement root = doc.CreateElement("cdr");
			XmlAttribute attr = doc.CreateAttribute("start");
			// The start written here is the creation day, not the Monday. WeekEquals maps it back
			// through StartOfWeek, so a week file created on a Thursday still matches until the
			// following Sunday ends.
			attr.Value = TimeConversionProcedures.DateToString(currentTime.Date);
			root.Attributes.Append(attr);

			doc.AppendChild(root);

			if (save)
			{
				doc.Save(path);
			}

			return doc;
		}

		/// <summary>
		/// Works like RenameToYesterday, but a file is kept while its start date falls in the same
		/// calendar month and year.
		/// </summary>
		XmlDocument RenameToLastMonth(string userStringId, DateTime currentTime, bool save)
		{
			XmlDocument doc = new XmlDocument();

			string path = GetThisMonthFileName(userStringId);
			if (File.Exists(path))
			{
				try
				{
					doc.Load(path);
					DateTime? startDate = GetStartDate(doc);
					// Month and year must both match, so the same month a year later still rolls
					// over.
					if (startDate != null && startDate.Value.Month == currentTime.Month && startDate.Value.Year == currentTime.Year)
					{
						return doc;
					}
				}
				catch (Exception exc)
				{
					Logs.OnException(exc, this, "loading cdr file", true);
					Logs.Write("deleting file..");

					try
					{
						File.Delete(path);
					}
					catch
					{
					}
				}
			}

			string lastMonthPath = GetLastMonthFileName(userStringId);
			try
			{
				File.Delete(lastMonthPath);
			}
			catch
			{
			}

			if (File.Exists(path))
			{
				File.Move(path, lastMonthPath);
			}

			doc = new XmlDocument();
			XmlElement root = doc.CreateElement("cdr");
			XmlAttribute attr = doc.CreateAttribute("start");
			attr.Value = TimeConversionProcedures.DateToString(currentTime.Date);
			root.Attributes.Append(attr);

			doc.AppendChild(root);

			if (save)
			{
				doc.Save(path);
			}

			return doc;
		}

		/// <summary>
		/// Returns null when the root has no start attribute or its value does not parse. Either
		/// way the RenameTo methods treat the file as outdated and move it to the previous-period
		/// name.
		/// </summary>
		DateTime? GetStartDate(XmlDocument doc)
		{
			if (doc.DocumentElement.Attributes["start"] == null)
			{
				return null;
			}

			DateTime dt;
			if (!TimeConversionProcedures.TryParseString(doc.DocumentElement.Attributes["start"].Value, out dt))
			{
				return null;
			}

			return dt;
		}
	}
}
