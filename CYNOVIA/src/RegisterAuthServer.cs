/*
 * Keeps an in-memory registry of users who registered a contact address, each with an expiry time,
 * and a table of user passwords read from the "userPasswords" element of the XML settings.
 * OnUserRegistered adds a new user or refreshes an existing one, OnTimer removes users whose
 * expiry has passed, and GetUserContact looks up a registered contact. The users and passwords
 * dictionaries are fields shared by all of these methods. LoadProfile runs once from the
 * constructor and can be called again later to replace the password table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace CYNOVIA
{
	public class RegisterAuthServer : IRegisterAuthServer
	{
		/// <summary>
		/// Limits only new registrations; a name that is already registered can still update its
		/// contact and expiry when the count is at the limit.
		/// </summary>
		private const int maxUsersCount = 10000;

		public RegisterAuthServer()
		{
			LoadProfile();
		}

		public void LoadProfile()
		{
			// Entries are collected in a fresh dictionary and swapped in only after the loop ends.
			// A failure part way, such as a repeated name making Add throw, therefore keeps the
			// previous table. If the element is absent, the previous table also stays in place.
			var newPasswords = new Dictionary<string, string>();

			try {
				var userPasswords = XmlHelper.GetSubElementNullable(StaticObjects.xmlSettings.DocumentElement, "userPasswords");
				if (userPasswords != null) {
					foreach (XmlElement el in XmlHelper.GetSubElements(userPasswords)) {
						var name = XmlHelper.GetAttributeValue(el, "name");
						var value = XmlHelper.GetAttributeValue(el, "value");

						Logs.WriteToLog(LogModule.regauth, name, LogLevel.Debug, "loaded user password from XML settings");
						newPasswords.Add(name, value);
					}

					passwords = newPasswords;
				}
			} catch (Exception ex) {
				// The exception is logged here and not passed to the caller, so a bad settings
				// file leaves the server running with its old passwords.
				Logs.OnException(ex, this, "loading profile", false);
			}
		}

		public void LogUsers()
		{
			Logs.WriteToLog(LogModule.regauth, null, LogLevel.Trace, "{0} users registered{1}", users.Count, users.Count != 0 ? ":" : "");

			foreach (var user in users.Values) {
				Logs.WriteToLog(LogModule.regauth, user, LogLevel.Trace, "user registration expires at {0}", user.expirationDate);
			}
		}

		public void OnTimer()
		{
			var now = DateTime.UtcNow;

			bool removed;
			// Removing from a dictionary while it is being enumerated invalidates the enumerator.
			// Each pass removes at most one expired user, leaves the foreach, and starts over,
			// until a full pass finds nothing expired.
			do {
				removed = false;
				foreach (User user in users.Values) {
					if (user.expirationDate < now) {
						Logs.WriteToLog(LogModule.regauth, user, LogLevel.Info, "user registration is expired (expiration date '{0}', now is '{1}')", user.expirationDate, now);
						users.Remove(user.userName);
						removed = true;
						break;
					}
				}
			} while (removed);
		}

		public AbstractCallUri GetUserContact(string userName)
		{
			User user;
			if (!users.TryGetValue(userName, out user)) {
				throw new UserNotRegisteredException(userName);
			}
			return user.contact;
		}

		#region IRegisterAuthServer impl


		string IRegisterAuthServer.GetUserPassword(string userName)
		{
			string password;
			// Returns null for an unknown name, and also when no password table is present.
			if (passwords == null || !passwords.TryGetValue(userName, out password))
				return null;
			return password;
		}

		StatusCode IRegisterAuthServer.OnUserRegistered(string userName, string contact, int expires)
		{
			Logs.WriteToLog(LogModule.debug, userName, LogLevel.Debug, "===   >> IRegisterAuthServer.OnUserRegistered() 01");
			try {
				User oldUser;
				if (!users.TryGetValue(userName, out oldUser)) {
					if (users.Count >= maxUsersCount) {
						Logs.WriteToLog(LogModule.regauth, null, LogLevel.Warning, "too many users registered ({0})", users.Count);
						return StatusCode.ServiceUnavailable;
					}

					User newUser = new User(userName, AbstractCallUri.ParseUri(contact), expires);
					users.Add(userName, newUser);
					Logs.WriteToLog(LogModule.regauth, newUser, LogLevel.Info, "user was registered (expires = {0}s)", expires);
					Logs.WriteToLog(LogModule.debug, userName, LogLevel.Debug, "===   << IRegisterAuthServer.OnUserRegistered() 10");
					return StatusCode.Null;
				} else {
					oldUser.Update(AbstractCallUri.ParseUri(contact), expires);
					return StatusCode.Null;
				}
			} catch (Exception ex) {
				Logs.OnException(ex, this, "registering", true);
				return StatusCode.ServerInternalError;
			}
		}

		#endregion








		private Dictionary<string, User> users = new Dictionary<string, User>();
		private Dictionary<string, string> passwords = new Dictionary<string, string>();

		private class User
		{
			public readonly string userName;

			public DateTime expirationDate;

			public AbstractCallUri contact;

			public User(string userName, AbstractCallUri contact, int expires)
			{
				this.userName = userName;
				this.contact = contact;
				UpdateExpirationDate(expires);
			}

			public override string ToString()
			{
				return String.Format("'{0}' (contact '{1}')", userName, contact);
			}

			public void Update(AbstractCallUri newContact, int expires)
			{
				if (!contact.Equals(newContact)) {
					Logs.WriteToLog(LogModule.regauth, userName, LogLevel.Info, "user changed contact address from '{0}' to '{1}'", contact, newContact);
				}
				contact = newContact;
				UpdateExpirationDate(expires);
			}

			private void UpdateExpirationDate(int expires)
			{
				// A nonzero value gets 120 extra seconds of grace; for example, expires = 3600
				// gives now + 3720 s. Zero sets the expiry to the current moment, so the next
				// OnTimer run removes the user.
				expirationDate = DateTime.UtcNow.AddSeconds(expires == 0 ? 0 : expires + 120);
			}
		}

		public class UserNotRegisteredException : ApplicationException
		{
			public UserNotRegisteredException(string userName)
				: base(String.Format("user '{0}' not registered", userName))
			{ }
		}
	}
}
