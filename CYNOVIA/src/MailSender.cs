/*
 * Sends one e-mail through SMTP, using the server, sender and credentials read from settings,
 * optionally with a file attachment that it can delete afterwards. Callers build a Parameters
 * object, either from explicit fields or from a mailto-style URI, and pass it to Send directly or
 * through the SendDelegate returned by GetSendDelegate. Success or failure is reported by calling
 * the parameters' handler with null or with the exception. The static disposing flag, set by
 * BeginDispose, cuts short the attachment wait and the delete retry loops.
 */
using System;
using System.Threading;
using System.Net.Mail;
using System.Net;

namespace CYNOVIA
{
	public static class MailSender
	{
		public class Parameters
		{
			public readonly string to;
			public readonly string subject;
			public readonly string messageBody;
			public readonly OperationCompletedEventHandler mailSentEventHandler;
			public Parameters (string to, string subject, string messageBody, OperationCompletedEventHandler mailSentEventHandler)
			{
				if (to == null)
					throw new ArgumentNullException ("to");
				this.to = to;
				this.subject = subject;
				this.messageBody = messageBody;
				this.mailSentEventHandler = mailSentEventHandler;

			}
			/// <summary>
			/// Reads the recipient as UserInfo@Host and takes subject and body from the query part
			/// of OriginalString. Every piece between '?' or '&amp;' separators must hold '=', else
			/// the whole URI is rejected; names other than subject and body are ignored, and a
			/// later duplicate overrides an earlier one. Example:
			/// '...?subject=Hi%20all&amp;body=a%0Db' gives subject 'Hi all' and body 'a', carriage
			/// return, 'b'.
			/// </summary>
			public Parameters (Uri uri, OperationCompletedEventHandler mailSentEventHandler)
			{
				this.mailSentEventHandler = mailSentEventHandler;
				this.to = string.Format ("{0}@{1}", uri.UserInfo, uri.Host);
				this.subject = "";
				this.messageBody = "";
				if (uri.OriginalString.Contains ("?")) {
					string parameters = uri.OriginalString.Substring (uri.OriginalString.IndexOf ('?') + 1);
					string[] nameValuePairs = parameters.Split (new[]{ '?', '&' });
					foreach (string nameValuePair in nameValuePairs) {
						if (!string.IsNullOrEmpty (nameValuePair)) {
							int i = nameValuePair.IndexOf ('=');
							if (i == -1)
								throw new Exception (string.Format ("invalid uri '{0}'", uri));
							string name = nameValuePair.Substring (0, i);
							string val = nameValuePair.Substring (i + 1);
							// suppose parameters are encoded non-recursively allowing 1 encoding only
							val = val.Replace ("%20", " ");
							val = val.Replace ("%0D", "\r");
							val = val.Replace ("%0A", "\n");
							if (name == "subject")
								subject = val;
							else if (name == "body") {
								messageBody = val;
							}
						}
					}
				}
			}

		}
		/// <summary>
		/// Set by BeginDispose and never reset; the retry loops in Send test it so they give up at
		/// once instead of waiting.
		/// </summary>
		static bool disposing = false;
		public delegate void SendDelegate (string attachmentFileName, bool deleteFile, Parameters parameters);
		public static SendDelegate GetSendDelegate ()
		{
			return Send;
		}
		public static void BeginDispose ()
		{
			disposing = true;
		}
		public static void Send (string attachmentFileName, bool deleteFile, Parameters parameters)
		{
			try {
				MailMessage mailMessage = null;
				try {
					Logs.WriteToLog (LogModule.email, null, LogLevel.Debug, "sending email to '{0}' (subject = '{1}', attachment = '{2}')"
					                 , parameters.to, parameters.subject, attachmentFileName);
                
					string userName = StaticObjects.GetRequiredSettingsStringValue (SettingsNames.MailSenderUserName);
					string password = StaticObjects.GetSettingsStringValue (SettingsNames.MailSenderPassword);
					string server = StaticObjects.GetRequiredSettingsStringValue (SettingsNames.MailSenderServer);
					string from = StaticObjects.GetRequiredSettingsStringValue (SettingsNames.MailSenderFrom);
                            
					mailMessage = new MailMessage (from, parameters.to, parameters.subject, parameters.messageBody);
					if (attachmentFileName != null) {
						// Waits until the attachment can be opened for reading, checking every 2
						// seconds; the open is only a probe and is closed at once. The counter is
						// tested before it increments, so the 102nd failure, or any failure once
						// disposing is set, rethrows to the catch below, which logs it and reports
						// it to the handler.
						for (int i = 0;;) {
							try {
								var fs = new System.IO.FileStream (attachmentFileName, System.IO.FileMode.Open, System.IO.FileAccess.Read);
								fs.Close ();
								break;
							} catch (Exception e) {
								if (i++ > 100 || disposing)
									throw e;
								Thread.Sleep (2000);
							}
						}
						mailMessage.Attachments.Add (new Attachment (attachmentFileName));
					}
					var smtpClient = new SmtpClient (server);
					// Credentials go only over SSL; a plain send (no password) that fails with an
					// SMTP error is retried once over SSL.
					if (!string.IsNullOrEmpty (password)) {
						smtpClient.Credentials = new NetworkCredential (userName, password);
						smtpClient.EnableSsl = true;
					}
					try {
						smtpClient.Send (mailMessage);
					} catch (SmtpException) when (!smtpClient.EnableSsl) {
						smtpClient.EnableSsl = true;
						smtpClient.Send (mailMessage);
					}
					// The handler receives null on success; the catch below passes it the
					// exception instead.
					if (parameters.mailSentEventHandler != null)
						parameters.mailSentEventHandler (null);
				} catch (Exception e) {
					Logs.OnException (e, parameters, "sending email", true);
					if (parameters.mailSentEventHandler != null)
						parameters.mailSentEventHandler (e);
				} finally {
					// The attachments are disposed apart as well: under Mono disposing the message
					// leaves the attachment's file open.
					if (mailMessage != null) {
						mailMessage.Attachments.Dispose ();
						mailMessage.Dispose ();
					}
				}
				// Deletion runs whether or not sending succeeded; each attempt waits 2 seconds
				// first, and after 100 failures, or at the first failure once disposing has
				// started, it logs and stops.
				if (attachmentFileName != null) {
					if (deleteFile) {
						for (int i = 0;;) {
							try {
								Thread.Sleep (2000);
								System.IO.File.Delete (attachmentFileName);
								Logs.Write ("deleted attachment file '{0}'", attachmentFileName);
								break;
							} catch (Exception e) {
								if (i++ >= 100 || disposing) {
									Logs.OnException (e, "MailSender", "deleting attachment", true);
									break;
								}
							}
						}
					}
				}
			} catch {
			}
		}
	}
}
