/*
 * Runs a text chat over a SOAP events service: with no password it acts as a client installation
 * talking to support, and with a password it acts as support talking to clients. The constructor
 * requests an auth token asynchronously, and once the token arrives availability is raised and a
 * Processor timer starts polling for messages. Each poll passes the latest event time seen so far,
 * and a flag keeps only one poll pending at a time. Incoming messages are decrypted, while
 * outgoing ones are echoed in plain text through the same event before being encrypted and sent.
 */
using CYNOVIA.SIP.API;
using CYNOVIA.DemoEventsCollectorServiceReference;
using System;
using System.Collections.Generic;

namespace CYNOVIA
{
	public class SeldaLixTextChat : IDisposable
	{
		public const string textChatMessageToSupport_EventType = "rxtextchat";
		public const string textChatMessageFromSupport_EventType = "txtextchat";

		readonly DemoEventsCollectorSoapClient _client;
		/// <summary>
		/// Stays null until the token request completes; ReceiveMessages does nothing while it is
		/// null.
		/// </summary>
		string _token = null;
		/// <summary>
		/// Null selects client mode and non-null selects support mode for the token, receive and
		/// send calls.
		/// </summary>
		readonly string _techSupportPassword;
		public SeldaLixTextChat(string techSupportPassword)
		{
			_techSupportPassword = techSupportPassword;
			_client = StaticObjects.CreateDemoEventsCollectorSoapClient();
			try
			{
				// Errors inside the callbacks are logged there, because the outer catch only sees
				// failures that happen while the request is being started.
				if (techSupportPassword == null)
				{
					_client.BeginGetAuthTokenForClient(StaticObjects.InstallationId, ar =>
						{
							try
							{
								_token = _client.EndGetAuthTokenForClient(ar);
								AfterGotToken();
							}
							catch (Exception ex)
							{
								Logs.OnException(ex, null, "connecting to text chat");
							}
						}, null);
				}
				else
				{
					_client.BeginGetAuthTokenForTechSupport(techSupportPassword, ar =>
						{
							try
							{
								_token = _client.EndGetAuthTokenForTechSupport(ar);
								AfterGotToken();
							}
							catch (Exception ex)
							{
								Logs.OnException(ex, null, "connecting to text chat");
							}
						}, null);
				}
			}
			catch (Exception ex)
			{
				Logs.OnException(ex, null, "connecting to text chat");
			}
		}

		/// <summary>
		/// Called from the token callback, so polling starts only once a token exists.
		/// </summary>
		void AfterGotToken()
		{
			OnAvailabilityChanged(true);

			_processor = new Processor();
			_processor.TimerOn1s += ReceiveMessages;
		}
		Processor _processor;
		DateTime? _timeOfPreviouslyReceivedMessageUtc = null;
		bool _receiving = false;
		void ReceiveMessages()
		{
			try
			{
				if (null == _token)
					return;
				// Skips a tick while an earlier request is pending; the success path and every
				// failure path clear the flag.
				if (_receiving)
					return;
				_receiving = true;
				if (_techSupportPassword == null)
				{
					_client.BeginReceiveTextChatMessagesFromSupport(StaticObjects.InstallationId, _timeOfPreviouslyReceivedMessageUtc, _token, ar =>
						{
							try
							{
								OnReceivedMessages(_client.EndReceiveTextChatMessagesFromSupport(ar));
							}
							catch (Exception ex)
							{
								_receiving = false;
								Logs.WriteToLog(LogModule.debug, this, LogLevel.Debug, "receiving messages for text chat failed: " + ex);
							}
						}, null);
				}
				else
				{
					_client.BeginReceiveTextChatMessagesFromClients(_timeOfPreviouslyReceivedMessageUtc, _token, ar =>
						{
							try
							{
								OnReceivedMessages(_client.EndReceiveTextChatMessagesFromClients(ar));
							}
							catch (Exception ex)
							{
								_receiving = false;
								Logs.WriteToLog(LogModule.debug, this, LogLevel.Debug, "receiving messages for text chat failed: " + ex);
							}
						}, null);
				}
			}
			catch (Exception ex)
			{
				_receiving = false;
				Logs.WriteToLog(LogModule.debug, this, LogLevel.Debug, "receiving messages for text chat failed: " + ex);
			}
		}
		void OnReceivedMessages(IEnumerable<DemoEvent> events)
		{
			_receiving = false;
			foreach (DemoEvent e in events)
			{
				// The watermark only moves forward: events at 10:00:03 and then 10:00:01 leave it
				// at 10:00:03, and that value is passed to the next poll.
				if (false == _timeOfPreviouslyReceivedMessageUtc.HasValue || _timeOfPreviouslyReceivedMessageUtc.Value < e.EventTime)
					_timeOfPreviouslyReceivedMessageUtc = e.EventTime;

				// EventData is overwritten in place, so listeners receive plain text.
				e.EventData = StaticObjects.DecryptDemoEventMessage(e.EventData);

				OnMessageSentOrReceived(e);
			}
		}

		/// <summary>
		/// Stops polling by disposing the timer; the SOAP client is left untouched.
		/// </summary>
		public void Dispose()
		{
			if (null != _processor)
			{
				_processor.Dispose();
				_processor = null;
			}
		}

		void OnAvailabilityChanged(bool isAvailable)
		{
			if (null != AvailabilityChanged)
				AvailabilityChanged(isAvailable);
		}
		public event Action<bool> AvailabilityChanged;

		public event Action<DemoEvent> MessageSentOrReceived;
		void OnMessageSentOrReceived(DemoEvent e)
		{
			if (null != MessageSentOrReceived)
				MessageSentOrReceived(e);
		}

		/// <summary>
		/// toInstallationId must be given in support mode and left out in client mode; a mismatch
		/// throws ArgumentException, which the outer catch logs instead of passing it to the
		/// caller.
		/// </summary>
		public void SendMessage(string message, Guid? toInstallationId = null)
		{
			try
			{
				if (toInstallationId.HasValue && _techSupportPassword == null)
					throw new ArgumentException();
				if (false == toInstallationId.HasValue && _techSupportPassword != null)
					throw new ArgumentException();
				// Availability stays false until the send completes; on failure only a log entry
				// is written, so it is not set back to true.
				OnAvailabilityChanged(false);
				var e = new DemoEvent
				{
					EventData = StaticObjects.EncryptDemoEventMessage(message),
					DemoType = toInstallationId.HasValue ? "TechSupportChat" : StaticObjects.DemoType,
					InstallationId = toInstallationId.HasValue ? toInstallationId.Value : StaticObjects.InstallationId,
					MachineId = MediaGatewayDLL.MachineId,
					Id = Guid.NewGuid(),
					SessionId = StaticObjects.demoSessionId,
					EventType = toInstallationId.HasValue ? textChatMessageFromSupport_EventType : textChatMessageToSupport_EventType,
				};
				// The local echo carries the plain message and the same Id as the encrypted event
				// sent below.
				OnMessageSentOrReceived(new DemoEvent { Id = e.Id, InstallationId = e.InstallationId, EventType = e.EventType, EventData = message });
				if (_techSupportPassword == null)
				{
					_client.BeginSendTextChatMessageToSupport(e, _token, ar =>
						{
							try
							{
								_client.EndSendTextChatMessageToSupport(ar);
								OnAvailabilityChanged(true);
							}
							catch (Exception ex)
							{
								Logs.OnException(ex, null, "sending message to text chat");
							}
						}, null);
				}
				else
				{
					_client.BeginSendTextChatMessageFromSupport(e, _token, ar =>
						{
							try
							{
								_client.EndSendTextChatMessageFromSupport(ar);
								OnAvailabilityChanged(true);
							}
							catch (Exception ex)
							{
								Logs.OnException(ex, null, "sending message to text chat");
							}
						}, null);
				}
			}
			catch (Exception ex)
			{
				Logs.OnException(ex, null, "sending message to text chat");
			}
		}
	}
}
