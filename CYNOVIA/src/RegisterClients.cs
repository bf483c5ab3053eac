/*
 * Keeps one SIP registration per configured server and user alive through a media gateway, and
 * lends their credentials to outgoing calls. ParseXml reads registrations from a 'registrations'
 * XML element and SaveToXml writes them back. ApplyRegistrations reuses clients whose server and
 * user still match, creates new ones and disposes the rest. Each RegisterClient sends its REGISTER
 * when built, records progress in Status, and receives later results from the gateway through
 * OnStatusChanged.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Xml;
namespace CYNOVIA
{
	[ComVisible(false)]
	public class RegisterClients : IDisposable, IClientsAuthorization
	{
		/// <summary>
		/// Owns one gateway registration handle; the object survives password or expiry changes
		/// because Update re-registers in place.
		/// </summary>
		[ComVisible(false)]
		public class RegisterClient : IRegisterClientEventHandler, IDisposable
		{
			readonly IMediaGateway mg;
			IRegisterClient mg_client;
			RegistrationInfo registrationInfo;
			public string CallId { get; private set; }
			public RegistrationInfo RegistrationInfo {
				get {
					return this.registrationInfo;
				}
			}
			/// <summary>
			/// Address of record built from the registration; for example, user 'u100' on host
			/// 'pbx', port 5060, gives 'sip:u100@pbx:5060'.
			/// </summary>
			string To {
				get {
					return string.Format ("sip:{0}@{1}:{2}", registrationInfo.user, registrationInfo.serverUri.Host, registrationInfo.serverUri.Port);
				}
			}
			public RegisterClient (RegistrationInfo registrationInfo, IMediaGateway mg)
			{
				this.mg = mg;
				this.registrationInfo = registrationInfo;
				this.Register ();
			}
			public override string ToString ()
			{
				return this.To;
			}
			void Register ()
			{
				// A missing expires defaults to 3600 and a missing sendInterval to 0; both values
				// come from ParseXml with their 's' suffix removed.
				var expires = registrationInfo.expires == null ? 3600 : registrationInfo.expires.Value;
				var sendInterval = registrationInfo.sendInterval == null ? 0 : registrationInfo.sendInterval.Value;
				StaticObjects.ReportMainThreadIsAlive ();
				try {
					// The request target is a copy of the server URI with its own parameter
					// dictionary, so removing auth parameters and the transport here leaves
					// registrationInfo.serverUri untouched; the transport is passed to the gateway
					// as a separate argument instead.
					var transport = new AbstractCallUri (registrationInfo.serverUri.scheme, registrationInfo.serverUri.User, registrationInfo.serverUri.Host, registrationInfo.serverUri.Port, new Dictionary<string, string> (registrationInfo.serverUri.Parameters));
					transport = transport.RemoveAuthParams ();
					transport.Transport = null;
					string callId;
					mg_client = mg.BeginRegisterUAC (this, StaticObjects.DefaultSettings, transport.ToString (), transport.Host, To, expires, sendInterval, registrationInfo.password, registrationInfo.user, null, this.ToString (), registrationInfo.serverUri.Transport, out callId);
					this.Status = "sent REGISTER to " + transport;
					this.CallId = callId;
				} catch (Exception ex) {
					if (ex is COMException && ((COMException)ex).ErrorCode == (int)HResultCodes.DnsLookupFailed) {
						Logs.WriteWarning ("can't register '{0}': DNS lookup failed", registrationInfo.serverUri);
						this.Status = "DNS lookup failed. Please check host name.";
					} else {
						Logs.OnException (ex, this, "registering", true);
						this.Status = "can't register";
					}
				}
				StaticObjects.ReportMainThreadIsAlive ();
			}
			/// <summary>
			/// Unregisters and releases the COM handle if one exists; a second call finds mg_client
			/// null and only resets Status.
			/// </summary>
			public void Dispose ()
			{
				if (this.mg_client != null) {
					try {
						mg_client.Unregister ();
					} catch (Exception e) {
						Logs.OnException (e, this, "can't unregister", true);
					}
					if (mg_client != null && Marshal.IsComObject (mg_client)) Marshal.ReleaseComObject (mg_client);
					mg_client = null;
				}
				this.Status = "unregistered";
			}
			/// <summary>
			/// Server and user must match, else ArgumentException. Only a change of password or
			/// expires triggers a full unregister and re-register; a change in sendInterval alone
			/// keeps the running registration.
			/// </summary>
			public void Update (RegistrationInfo newRegistrationInfo)
			{
				if (newRegistrationInfo.user != this.registrationInfo.user || newRegistrationInfo.serverUri.ToString () != this.registrationInfo.serverUri.ToString ())
					throw new ArgumentException ();
				if (this.registrationInfo.password != newRegistrationInfo.password || this.registrationInfo.expires != newRegistrationInfo.expires) {
					this.Dispose ();
					this.registrationInfo = newRegistrationInfo;
					this.Register ();
				}
			}
			public StatusCode? StatusCode { get; private set; }
			/// <summary>
			/// Called by the gateway; Status becomes the numeric code followed by causeText.
			/// </summary>
			public void OnStatusChanged (StatusCode status, string causeText)
			{
				this.StatusCode = status;
				this.Status = string.Format ("{0} {1}", (int)status, causeText);
			}
			public string Status { get; private set; }
		}
		readonly IMediaGateway mg;
		public List<RegisterClient> Clients {
			get {
				return this.clients;
			}
		}
		List<RegisterClient> clients = new List<RegisterClient> ();
		public RegisterClients (IMediaGateway mg, XmlElement settingsXmlElement)
		{
			this.mg = mg;
			this.LoadProfile (settingsXmlElement);
		}
		public void Dispose ()
		{
			foreach (RegisterClient client in clients) {
				client.Dispose ();
			}
			clients.Clear ();
		}
		/// <summary>
		/// A value type, so callers get copies; expires and sendInterval are fixed at construction,
		/// while the other fields stay writable.
		/// </summary>
		[ComVisible(false)]
		public struct RegistrationInfo
		{
			public AbstractCallUri serverUri;
			public string user;
			public string password;
			public readonly int? expires;
			public readonly int? sendInterval;
			public RegistrationInfo (AbstractCallUri serverUri, string user, string password, int? expires, int? sendInterval)
			{
				this.serverUri = serverUri;
				this.user = user;
				this.password = password;
				this.expires = expires;
				this.sendInterval = sendInterval;
			}
			public override string ToString ()
			{
				return string.Format ("sip:{0}@{1}:{2} transport={3}", user, serverUri.Host, serverUri.Port, serverUri.Transport);
			}
		}
		/// <summary>
		/// Returns an empty list when there is no 'registrations' element. An absent optional
		/// attribute comes back null. Expires and sendInterval must end in 's', so expires='600s'
		/// yields 600 while '600' throws, and a non-numeric remainder makes int.Parse throw.
		/// </summary>
		public static List<RegistrationInfo> ParseXml (XmlElement settingsXmlElement)
		{
			var profile = new List<RegistrationInfo> ();
			var registrations = XmlHelper.GetSubElementNullable (settingsXmlElement, "registrations");
			if (registrations != null) {
				foreach (XmlElement registration in XmlHelper.GetSubElements (registrations, "registration")) {
					string server = XmlHelper.GetAttributeValue (registration, "server");
					string user = XmlHelper.GetAttributeValue (registration, "user");
					string password = XmlHelper.GetAttributeValueNullable (registration, "password");
					string expires = XmlHelper.GetAttributeValueNullable (registration, "expires");
					if (expires != null) {
						if (!expires.EndsWith ("s"))
							throw new Exception ("'expires' is in invalid format");
						expires = expires.Substring (0, expires.Length - 1);
					}
					string sendInterval = XmlHelper.GetAttributeValueNullable (registration, "sendInterval");
					if (sendInterval != null) {
						if (!sendInterval.EndsWith ("s"))
							throw new Exception ("'sendInterval' is in invalid format");
						sendInterval = sendInterval.Substring (0, sendInterval.Length - 1);
					}
            
					var info = new RegistrationInfo (
						           AbstractCallUri.ParseUri (server),
						           user,
						           password,
						           expires == null ? null : new int? (int.Parse (expires)),
						           sendInterval == null ? null : new int? (int.Parse (sendInterval)));
					profile.Add (info);
				}
			}
			return profile;
		}
		/// <summary>
		/// Replaces any existing 'registrations' element with a fresh one in enumeration order,
		/// writing the timers back with the 's' suffix that ParseXml expects.
		/// </summary>
		public static void SaveToXml (XmlElement settingsXmlElement, IEnumerable<RegistrationInfo> registrationInfos)
		{
			XmlElement registrations = XmlHelper.GetSubElementNullable (settingsXmlElement, "registrations");
			if (registrations != null) {
				settingsXmlElement.RemoveChild (registrations);
			}
			registrations = settingsXmlElement.OwnerDocument.CreateElement ("registrations");
			settingsXmlElement.AppendChild (registrations);
			foreach (RegistrationInfo r in registrationInfos) {
				var x = settingsXmlElement.OwnerDocument.CreateElement ("registration");
				x.SetAttribute ("server", r.serverUri.ToString ());
				x.SetAttribute ("user", r.user);
				x.SetAttribute ("password", r.password);
				if (r.expires != null)
					x.SetAttribute ("expires", r.expires + "s");
				if (r.sendInterval != null)
					x.SetAttribute ("sendInterval", r.sendInterval + "s");
				registrations.AppendChild (x);
			}
		}
		public RegisterClient FindClient (AbstractCallUri serverUri, string user)
		{
			foreach (RegisterClient client in this.clients) {
				if (client.RegistrationInfo.serverUri.Equals (serverUri) && client.RegistrationInfo.user == user)
					return client;
			}
			return null;
		}
		public void LoadProfile (XmlElement settingsXmlElement)
		{
			var registrationInfos = ParseXml (settingsXmlElement);
			ApplyRegistrations (registrationInfos);
		}
		/// <summary>
		/// Entries with an empty host or user are skipped. Lookup searches only the previous list,
		/// so a matching client is carried over and updated, while two identical new entries each
		/// create a client. A carried-over client is added before Update runs, so it stays in the
		/// list even if Update throws; each entry's error is logged and does not stop the rest.
		/// </summary>
		public void ApplyRegistrations (IEnumerable<RegistrationInfo> registrationInfos)
		{
			var newClients = new List<RegisterClient> ();
			foreach (RegistrationInfo info in registrationInfos) {
				if (!string.IsNullOrEmpty (info.serverUri.Host) && !string.IsNullOrEmpty (info.user)) {
					try {
						var client = this.FindClient (info.serverUri, info.user);
						if (client != null) {
							newClients.Add (client);
							client.Update (info);
						} else {
							newClients.Add (new RegisterClient (info, mg));
						}
					} catch (Exception ex) {
						if (ex is COMException && (ex as COMException).ErrorCode == (int)HResultCodes.DnsLookupFailed) {
							Logs.WriteWarning ("cannot register {0}: DNS lookup failed", info);
						} else {
							Logs.OnException (ex, info, "registering", true);
						}
					}
				}
			}
			// Clients that were not carried over are unregistered before the list is swapped.
			foreach (RegisterClient client in this.clients) {
				if (!newClients.Contains (client))
					client.Dispose ();
			}
			this.clients = newClients;
		}
		/// <summary>
		/// Only a URI without an authentication user is changed. The first client whose host
		/// matches ignoring case, whose port matches and, when fromUser is given, whose user equals
		/// it, supplies user and password; otherwise targetUri is returned as is.
		/// </summary>
		public AbstractCallUri TryGetCredentialsForCall (AbstractCallUri targetUri, string fromUser)
		{
			if (targetUri.AuthUser == null) {
				foreach (RegisterClient client in this.clients) {
					if (string.Compare (client.RegistrationInfo.serverUri.Host, targetUri.Host, true) == 0
					    && client.RegistrationInfo.serverUri.Port == targetUri.Port
					    && (fromUser == null || fromUser == client.RegistrationInfo.user)) {
						return new AbstractCallUri (targetUri, client.RegistrationInfo.user, client.RegistrationInfo.password);
					}
				}
			}
			return targetUri;
		}
	}
}
