/*
 * Hosts a SIP media gateway and bridges it to the softswitch kernel, acting as the gateway's
 * controller for incoming calls, SIP message traces, logging and error reports. BeginInitialize
 * creates the gateway. A COM failure re-queues creation on the shared processor queue, after first
 * asking the GUI for a new port if the SIP port is busy. After a successful creation,
 * HandleSIPEvents re-enqueues itself on that queue as a polling loop and the 1-second timer drives
 * the register server. Both stop doing work once the gateway field is null, which Dispose sets
 * after releasing the COM objects.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Text;

using CYNOVIA.InProcessMediaResources;

namespace CYNOVIA.Softswitch
{
	[ComVisible(false)]
	public class SipModule : IMediaGatewayController, IAbstractCallModule
	{
		/// <summary>
		/// Read from the gateway right after it is created; stays 0 until then.
		/// </summary>
		public int MaxParallelCallsCount { get; private set; }
		public int MaxCreatedAndReceivedCallsCount { get; private set; }

		/// <summary>
		/// When null, CreateMediaGatewaySync passes this instance to the gateway as its controller.
		/// </summary>
		private readonly IMediaGatewayController optionalMediaGatewayController;
		private IMediaGateway mg;
		public bool MgIsCreated => mg != null;
		public IMediaGateway MG
		{
			get
			{
				if (mg == null)
				{
					throw new InvalidOperationException("media gateway is not created");
				}

				return mg;
			}
		}

		private readonly SoftswitchKernel ssk;
		public readonly RegisterAuthServer registerServer;

		private RegisterClients registerClients;
		/// <summary>
		/// Throws until AfterCreatedMediaGateway has run, because the register clients are built
		/// from the live gateway.
		/// </summary>
		public RegisterClients RegisterClients
		{
			get
			{
				if (registerClients == null)
				{
					throw new InvalidOperationException("RegisterClients object is not created");
				}

				return registerClients;
			}
		}

		private ILocalAudioDevice audioDevice;
		public ILocalAudioDevice AudioDevice => audioDevice;
		private readonly bool createAudioDevice;

		private FaxServerWrapperNew faxServer;

		public FaxServerWrapperNew FaxServer
		{
			get
			{
				if (faxServer == null)
				{
					throw new Exception("fax server is unavailable");
				}

				return faxServer;
			}
		}

		/// <summary>
		/// A construction failure only logs a warning and leaves faxServer null, so the FaxServer
		/// getter throws afterwards instead of the whole module failing.
		/// </summary>
		private void ConnectToFaxServer()
		{
			try
			{
				faxServer = new FaxServerWrapperNew();
			}
			catch (Exception exc)
			{
				Logs.WriteWarning("cannot connect to fax server: {0}", exc.Message);
				faxServer = null;
			}
		}

		private readonly IGui _gui;

		private bool InsufficientResources
		{
			get
			{

				// The defaults allow up to 400 queued actions or a 10000 ms last-action delay
				// before this reports true.
				if (StaticObjects.Processor.QueueCount > StaticObjects.GetSettingsIntValue(SettingsNames.ProcessorQueueCountToAbortCallTerms, 400))
				{
					return true;
				}

				if (StaticObjects.Processor.LastActionDelayTime.TotalMilliseconds > StaticObjects.GetSettingsIntValue(SettingsNames.ProcessorQueueTimeToAbortCallTerms, 10000))
				{
					return true;
				}

				return false;
			}
		}

		/// <summary>
		/// Throws when the processor queue holds more than the critical count (default 150) or the
		/// last action was delayed more than the critical time (default 1500 ms). For example, 151
		/// queued items throws even with no delay.
		/// </summary>
		public void AssertSufficientResourcesToCreateCall()
		{
			if (StaticObjects.Processor == null)
			{
				throw new InvalidOperationException();
			}

			if(StaticObjects.Processor.QueueCount > StaticObjects.GetSettingsIntValue(SettingsNames.CriticalProcessorQueueCount, 150) || StaticObjects.Processor.LastActionDelayTime.TotalMilliseconds > StaticObjects.GetSettingsIntValue(SettingsNames.CriticalProcessorQueueTime, 1500))
			{
				throw new InsufficientResourcesException(string.Format("insufficient resources to create call (processor queue count = {0}, delay = {1})", StaticObjects.Processor.QueueCount, StaticObjects.Processor.LastActionDelayTime));
			}
		}

		public void AssertSufficientResourcesToStartAnnouncement()
		{
			if (StaticObjects.Processor == null)
			{
				throw new InvalidOperationException();
			}

			if (StaticObjects.Processor.QueueCount > StaticObjects.GetSettingsIntValue(SettingsNames.CriticalProcessorQueueCount, 150) || StaticObjects.Processor.LastActionDelayTime.TotalMilliseconds > StaticObjects.GetSettingsIntValue(SettingsNames.CriticalProcessorQueueTime, 1500))
			{
				throw new InsufficientResourcesException(string.Format("insufficient resources to start announcement (processor queue count = {0}, delay = {1})", StaticObjects.Processor.QueueCount, StaticObjects.Processor.LastActionDelayTime));
			}
		}

		public readonly EventsCounter incomingCallsCounter = new EventsCounter();
		public readonly EventsCounter outgoingCallsCounter = new EventsCounter();

		private DateTime? lastHandleSIPEventsTime = null;

		/// <summary>
		/// Only wires fields and subscribes to the kernel; the gateway is not created until
		/// BeginInitialize.
		/// </summary>
		public SipModule(SoftswitchKernel ssk, IMediaGatewayController optionalMediaGatewayController, bool createAudioDevice, IGui gui)
		{
			_gui = gui;
			this.ssk = ssk;
			this.createAudioDevice = createAudioDevice;
			this.optionalMediaGatewayController = optionalMediaGatewayController;

			registerServer = new RegisterAuthServer();

			ssk.MediaServerDisconnected += ssk_MediaServerDisconnected;
		}

		private void ssk_MediaServerDisconnected(object sender, EventArgs e)
		{
			var hts = new List<HeadsetTerm>();
			foreach (ITermWithPoint t in ssk.terms.Values)
			{
				if (t is HeadsetTerm)
				{
					hts.Add((HeadsetTerm)t);
				}
			}
		}

		/// <summary>
		/// Does nothing before the gateway exists, because the subscription is made in
		/// BeginInitialize even when creation fails and is retried later.
		/// </summary>
		private void OnTimer1s()
		{
			if (mg == null)
			{
				return;
			}

			try
			{
				// Reported both before and after the register server's timer work, so a long
				// OnTimer call is bracketed by liveness signals.
				StaticObjects.ReportMainThreadIsAlive();

				registerServer.OnTimer();

				StaticObjects.ReportMainThreadIsAlive();
			}
			catch (Exception exc)
			{
				Logs.OnException(exc, this, null, true);
			}
		}

		/// <summary>
		/// Tears down in dependency order: register clients and fax server before the audio device
		/// and gateway they were built around. Each reference is nulled, which also ends the
		/// HandleSIPEvents loop.
		/// </summary>
		public void Dispose()
		{
			if (registerClients != null)
			{
				registerClients.Dispose();
				registerClients = null;
			}

			Logs.Write("destroying fax server...");
			if (faxServer != null)
			{
				faxServer.Dispose();
				faxServer = null;
			}

			if (audioDevice != null)
			{
				Logs.Write("destroying audio device...");

				audioDevice.Destroy();
				// COM objects are released explicitly so the native gateway side is freed now
				// rather than at finalization.
				if (audioDevice != null && Marshal.IsComObject(audioDevice)) Marshal.ReleaseComObject(audioDevice);
				audioDevice = null;

				Logs.Write("destroyed audio device");
			}

			if (mg != null)
			{
				Logs.Write("destroying media gateway...");

				// A COMException from destroying the gateway is swallowed, so the closing log line
				// is still written.
				try
				{
					mg.Destroy();
					if (mg != null && Marshal.IsComObject(mg)) Marshal.ReleaseComObject(mg);
					mg = null;
				}
				catch (COMException)
				{
				}

				Logs.Write("destroyed media gateway");
			}
		}

		public void LoadProfile()
		{
			if (registerServer != null)
			{
				registerServer.LoadProfile();
			}

			if (registerClients != null)
			{
				registerClients.LoadProfile(StaticObjects.xmlSettings.DocumentElement);
			}

			if (MgIsCreated)
			{
				MG.LoadProfile();
			}
		}

		/// <summary>
		/// Runs on the calling thread. Retries are scheduled on the processor queue rather than
		/// looped, so the queue keeps running between attempts. The callback fires only after a
		/// successful creation.
		/// </summary>
		private void CreateMediaGatewaySync(Action initializedSuccessfullyCallback)
		{
			IMediaGatewayController controller;
			if (optionalMediaGatewayController == null)
			{
				controller = this;
			}
			else
			{
				controller = optionalMediaGatewayController;
			}

			Logs.Write($"creating IMediaGateway with IMediaGatewayController = {controller}");


			try
			{
				// The audio-device variant also returns the local audio device through an out
				// parameter; the other variant is handed the register server instead.
				if (createAudioDevice)
				{
					mg = MediaGatewayDLL.CreateMediaGatewayWithAudioDevice(controller, StaticObjects.DefaultSettings, "", out audioDevice);
				}
				else
				{
					mg = MediaGatewayDLL.CreateMediaGateway(controller, registerServer, StaticObjects.DefaultSettings, "");
				}

				MaxParallelCallsCount = mg.GetMaxParallelCallsCount();
				MaxCreatedAndReceivedCallsCount = mg.GetMaxReceivedAndCreatedCallsCount();
			}
			catch (InvalidDllVersionException exc)
			{
				Logs.WriteWarning("cannot create media gateway: {0}", exc);
				StaticObjects.SendDemoEvent("error", $@"installation is corrupt: {exc}");
				_gui?.OnInstallationIsCorrupt();
				return;
			}
			catch (COMException exc)
			{
				Logs.WriteWarning("cannot create media gateway: {0}", exc.Message);

				// Only a busy local SIP port with a GUI present prompts the user. The chosen port
				// is saved and applied on the processor queue before creation is retried, and the
				// retry still happens if saving fails.
				if(exc.ErrorCode == (int)HResultCodes.LocalSipPortIsBusy && _gui != null)
				{
					_gui.OnCantOpenPort(StaticObjects.GetSettingsIntValue(SettingsNames.LocalSIPPort, 5060),
						(int newPort) =>
						{
							StaticObjects.Processor.Enqueue(() =>
							{
								try
								{
									StaticObjects.SetSettingsValueAndSaveAndAply(SettingsNames.LocalSIPPort, newPort.ToString());
								}
								catch (Exception exc2)
								{
									Logs.OnException(exc2, this, "saving settings after selected new sip port", true);
								}

								CreateMediaGatewaySync(initializedSuccessfullyCallback);
							});
						});
				}
				else
				{
					// Any other COM error retries on the next turn of the processor queue, with no
					// limit on attempts.
					StaticObjects.Processor.Enqueue(() => CreateMediaGatewaySync(initializedSuccessfullyCallback));
				}

				return;
			}

			// The order matters: register clients need MG, the event loop needs mg, and listeners
			// learn of availability only after everything is ready.
			AfterCreatedMediaGateway();

			EnqueueHandleSIPEventsIfNotTerminated();

			initializedSuccessfullyCallback();

			AvailabilityChanged?.Invoke(true);
		}

		private void AfterCreatedMediaGateway()
		{
			ConnectToFaxServer();

			registerClients = new RegisterClients(MG, StaticObjects.xmlSettings.DocumentElement);

			ssk.PostMessageToDeveloper(
				$@"SIP module v.{StaticObjects.AssemblyVersion} started successfully on {Environment.MachineName}:{StaticObjects.localSipPort ?? 5060}",
				$@"current date: {DateTime.Now}");
		}

		/// <summary>
		/// A disposed processor ends the polling loop because nothing is enqueued any more.
		/// </summary>
		private void EnqueueHandleSIPEventsIfNotTerminated()
		{
			if (!StaticObjects.Processor.IsDisposed)
			{
				StaticObjects.Processor.Enqueue(HandleSIPEvents);
			}
		}

		/// <summary>
		/// One polling step: it lets the gateway process events for up to the value 10 while
		/// passing it the current queue load, then runs the kernel's 10 ms tick and re-enqueues
		/// itself. Exceptions are logged and the loop continues. If mg is null, the early return
		/// skips the re-enqueue, so the loop stops.
		/// </summary>
		private void HandleSIPEvents()
		{
			try
			{
				if (mg == null)
				{
					return;
				}

				StaticObjects.ReportMainThreadIsAlive();

				mg.HandleEvents(10, StaticObjects.Processor.QueueCount, (int)StaticObjects.Processor.LastActionDelayTime.TotalMilliseconds);

				ssk.OnTimer10ms();

				DateTime now = DateTime.Now;
				// The first call only records the time. For example, calls at t and t+12 ms feed
				// 12 ms to both counters, and identical timestamps feed nothing.
				if(lastHandleSIPEventsTime != null && lastHandleSIPEventsTime.Value != now)
				{
					TimeSpan timePassed = now - lastHandleSIPEventsTime.Value;

					incomingCallsCounter.OnTimePassed(timePassed);
					outgoingCallsCounter.OnTimePassed(timePassed);
				}

				lastHandleSIPEventsTime = now;
			}
			catch (Exception exc)
			{
				Logs.OnException(exc, this, null, true);
			}

			EnqueueHandleSIPEventsIfNotTerminated();
		}

		/// <summary>
		/// Called by the gateway for each incoming INVITE. SipCall builds the call and fills every
		/// out value the gateway needs to answer.
		/// </summary>
		void IMediaGatewayController.OnCreatedSession_UAS(ISIPUserAgent sipUA,
														  ISDPAgent remoteSDPAgent,
														  string fromURI,
														  string toURI,
														  string remoteContactURI,
														  IMessageHeaders headers,
														  string userName,
														  string callId,
														  out ISIPUserAgentManager sipUAManager,
														  out ISDPAgent localSDPAgent,
														  out ISettings settings,
														  out string name)
		{
			SipCall.CreateCallOnInviteUAS(ssk, sipUA, remoteSDPAgent, fromURI, toURI, remoteContactURI, callId, headers, userName, out sipUAManager, out localSDPAgent, out settings, out name);

			incomingCallsCounter.OnEventOccured();

			Logs.WriteToLog(LogModule.ssk, "incoming calls", LogLevel.Trace, incomingCallsCounter.Report);
		}

		void IMediaGatewayController.OnError(string message)
		{
			ssk.PostErrorToDeveloper(message);
		}

		/// <summary>
		/// One traced SIP message. rxOrTx is true for received and false for transmitted, and
		/// remoteHost and remotePort are the sender or destination accordingly.
		/// </summary>
		[ComVisible(false)]
		public struct Message
		{
			public DateTime time;
			public bool rxOrTx;
			public string message;
			public string messageInfo;
			public int remotePort;
			public string remoteHost;
			public string callId;
			public string method;
		}

		public event Action<Message> ReceivedOrTransmittedSipMessage;

		/// <summary>
		/// Each received message is logged in full under the sipmsg module and then raised to
		/// subscribers.
		/// </summary>
		void IMediaGatewayController.OnReceivedSipMessage(string message, string messageInfo, string fromHost, int fromPort, string callId, string method)
		{
			Logs.WriteToLog(LogModule.sipmsg, null, LogLevel.Info,
							$@">>> RX {messageInfo} from {fromHost}:{fromPort}:
{message}>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>end message>>>>>");

			ReceivedOrTransmittedSipMessage?.Invoke(new Message
			{
				time = DateTime.Now,
				rxOrTx = true,
				callId = callId,
				message = message,
				messageInfo = messageInfo,
				method = method,
				remoteHost = fromHost,
				remotePort = fromPort
			});
		}

		void IMediaGatewayController.OnTransmittedSipMessage(string message, string messageInfo, string toHost, int toPort, string callId, string method)
		{
			Logs.WriteToLog(LogModule.sipmsg, null, LogLevel.Info,
							$@"<<< TX {messageInfo} to {toHost}:{toPort}:
{message}<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<end message<<<<<");

			ReceivedOrTransmittedSipMessage?.Invoke(new Message
			{
				time = DateTime.Now,
				rxOrTx = false,
				callId = callId,
				message = message,
				messageInfo = messageInfo,
				method = method,
				remoteHost = toHost,
				remotePort = toPort
			});
		}

		void IMediaGatewayController.WriteToLog(LogModule module, string objectName, string message, LogLevel logLevel)
		{
			// Maps the gateway's module enum to the name used by the shared log. Writing uses the
			// name table, while GetLogLevel uses the enum's ToString.
			Logs.Log.Write(Logs._moduleNames[module], objectName, message, logLevel);
		}


		LogLevel IMediaGatewayController.GetLogLevel(LogModule module)
		{
			return Logs.Log.GetLogLevel(module.ToString());
		}

		void IMediaGatewayController.SDM(string eventType, string eventTypeData)
		{
			StaticObjects.SendDemoEvent(eventType, eventTypeData);
		}

		string IMediaGatewayController.D(string s)
		{
			return StaticObjects.DecryptDemoEventMessage(s);
		}

		/// <summary>
		/// Loads an RSA public key from its XML form and checks the Base64 signature s over the
		/// ASCII bytes of d with SHA-1, returning 1 if it matches and 0 otherwise.
		/// </summary>
		int IMediaGatewayController.V(string pk, string d, string s)
		{
			var rsa = new RSACryptoServiceProvider();
			rsa.FromXmlString(pk);
			bool b = rsa.VerifyData(Encoding.ASCII.GetBytes(d), new SHA1CryptoServiceProvider(), Convert.FromBase64String(s));
			return b ? 1 : 0;
		}

		void IMediaGatewayController.LW()
		{
			ssk.GUI?.OnLimitedLicense();
		}

		/// <summary>
		/// The timer is subscribed after the first creation attempt whether or not it succeeded;
		/// OnTimer1s guards against a missing gateway.
		/// </summary>
		public void BeginInitialize(Action initializedSuccessfullyCallback)
		{
			CreateMediaGatewaySync(initializedSuccessfullyCallback);
			StaticObjects.Processor.TimerOn1s += OnTimer1s;
		}

		public AbstractCallUriScheme AbstractCallUriScheme => AbstractCallUriScheme.sip;

		/// <summary>
		/// Delegates to SipCall with no codecs preferred (PayloadType.Unknown) and the transport
		/// taken from the called URI.
		/// </summary>
		public AbstractCall BeginCreateOutgoingCall(string callerId, AbstractCallUri calledId, Action<Exception> callback)
		{
			return SipCall.BeginCreateOutgoingCall(
				ssk,
				callerId,
				calledId,
				null,
				PayloadType.Unknown,
				PayloadType.Unknown,
				null, null, false,
				calledId.Transport,
				callback);
		}

		public bool TryGetCall(int id, out AbstractCall call)
		{
			call = null;
			return false;
		}

		public event Action<AbstractCall> IncomingCallCreated;

		/// <summary>
		/// Raises IncomingCallCreated so IAbstractCallModule listeners see SIP calls as abstract
		/// calls.
		/// </summary>
		public void RaiseIncomingCreated(SipCall incomingCall)
		{
			IncomingCallCreated?.Invoke(incomingCall);
		}

		/// <summary>
		/// Raised with true once the gateway is created and running.
		/// </summary>
		public event Action<bool> AvailabilityChanged;
	}
}
