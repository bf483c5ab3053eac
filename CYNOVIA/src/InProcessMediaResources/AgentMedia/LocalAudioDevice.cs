/*
 * Wraps a local audio device as a media-server slave point backed by an in-process softswitch
 * kernel. The constructor builds the kernel synchronously, then queues volume setup and optional
 * debug recorders on the shared processor. Incoming SIP sessions addressed to the user
 * "mediaServer" go to the remote media server, while any other session is bound to this device,
 * which accepts only one. Teardown runs on the same processor queue in a fixed order: base point,
 * remote media server, debug recorders, then kernel.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using CYNOVIA.Softswitch;
using CYNOVIA.Softswitch.RMS;

namespace CYNOVIA.InProcessMediaResources.AgentMedia 
{
	[ComVisible(false)]
	public partial class LocalAudioDevice : RemoteMediaServerSlavePoint,IDisposable,IMediaGatewayController 
	{
		private readonly SoftswitchKernelCreator sskCreator = new SoftswitchKernelCreator();

		private DateTime lastLoadProfileTime = DateTime.MinValue;
		/// <summary>
		/// One minute (0 hours, 1 minute, 0 seconds); the last-load time starts at
		/// DateTime.MinValue.
		/// </summary>
		private static readonly TimeSpan loadProfileInterval = new TimeSpan(0, 1, 0);

		private readonly List<ILocalRTPTerm> streams = new List<ILocalRTPTerm>();

		private SoftswitchKernel ssk;
		public SoftswitchKernel SSK { get { return ssk; } }

		/// <summary>
		/// Reads through ssk, so it cannot be used once Dispose has set ssk to null; the device
		/// itself may be null, which the callers below check.
		/// </summary>
		private ILocalAudioDevice AudioDevice { get { return ssk.sipModule.AudioDevice; } }

		/// <summary>
		/// Uses the default settings file and log prefix and leaves playback volume unchanged.
		/// </summary>
		public LocalAudioDevice(int localPort) : this("is_rmtmedia_settings.xml", "RMT_", null, localPort) { }
		
		public LocalAudioDevice(string settingsFileName, string logNamePrefix) : this(settingsFileName, logNamePrefix, null, null) { }

		public LocalAudioDevice(string settingsFileName, string logNamePrefix, double? playbackVolume, int? localPort)
			: base(new RemoteMediaServer(), null, Guid.NewGuid(), "audioDevice") 
		{
			// Stores the port in shared static state before the kernel is created; a null port
			// leaves the existing value.
			if (localPort != null) StaticObjects.localSipPort = localPort.Value;
			// The kernel is created synchronously with this instance passed in, and only then
			// handed to the remote media server.
			ssk = sskCreator.CreateSync(settingsFileName, logNamePrefix, null, this, true, null);
			rms.SSK = ssk;
			
			// Volume and debug recorders are applied on the processor queue rather than on the
			// constructor's thread.
			StaticObjects.Processor.Enqueue(() => {
			                                	if (playbackVolume != null) AudioDevice.PlaybackVolume = playbackVolume.Value;
			                                	CreateDebugRecorders();
			                                });
		}

		public void Dispose()
		{
			Logs.Write(">> LocalAudioDevice.Dispose()");
			// Objects are destroyed on the processor queue in order: base point, remote media
			// server, recorders, kernel; any exception stops the remaining steps and is logged.
			StaticObjects.Processor.Enqueue(() => {
				                                try {
				                                	// Destroy the external media.
				                                	base.Dispose();

				                                	if (rms != null) {
														rms.Dispose();
														rms = null;
													}

				                                	if (debugRecorderTX != null) {
				                                		debugRecorderTX.Destroy();
				                                		// Each recorder is destroyed first and then its COM
				                                		// reference released.
				                                		Marshal.ReleaseComObject(debugRecorderTX);
				                                	}

				                                	if (debugRecorderRX != null) {
				                                		debugRecorderRX.Destroy();
				                                		Marshal.ReleaseComObject(debugRecorderRX);
				                                	}

				                                	if (ssk != null) {
				                                		ssk.Dispose();
				                                		ssk = null;
				                                	}
				                                }
				                                catch (Exception ex) {
				                                	Logs.OnException(ex, this, "destroying objects", true);
				                                }
			                                });
			// Runs right after the teardown is queued.
			StaticObjects.Dispose();
		}

		public double PlaybackVolume {
			get { return AudioDevice.PlaybackVolume; }
			set { AudioDevice.PlaybackVolume = value; }
		}

		void IMediaGatewayController.OnCreatedSession_UAS(ISIPUserAgent sipUA, ISDPAgent remoteSDPAgent, string fromURI, string toURI,
		                                                  string remoteContactURI, IMessageHeaders headers, string userName, string callId,
		                                                  out ISIPUserAgentManager sipUAManager, out ISDPAgent localSDPAgent, out ISettings settings, out string name) {
			// Released up front, so neither branch below uses the remote SDP agent.
			Marshal.ReleaseComObject(remoteSDPAgent);
			try
			{
				var uri = AbstractCallUri.ParseUri(toURI);
				// For example, a To URI whose user part is mediaServer is handled by the remote
				// media server without binding this device.
				if (uri.User == "mediaServer") {
					rms.OnCreatedSession_UAS(sipUA, headers, fromURI, toURI, remoteContactURI, userName, out sipUAManager, out localSDPAgent, out settings, out name);
				}
				else {
					// A second device session throws here and falls into the catch, which ends
					// that call with a server error.
					if (this.sipUA != null) throw new InvalidOperationException("cannot create more than one session with audio device");
					this.sipUA = sipUA;
					rms.OnCreatedSession_UAS(this, sipUA, headers, fromURI, toURI, remoteContactURI, userName, out sipUAManager, out localSDPAgent, out settings, out name);
				}
			}
			catch (Exception ex) {
				// On failure the call is ended with a server error, the exception text is sent as
				// a Warning header, and every out value is set to null. The remote SDP agent was
				// released at the start.
				Logs.OnException(ex, this, null, true);
				sipUA.EndSession(StatusCode.ServerInternalError, null, new MessageHeaders("Warning", ex.Message));
				Marshal.ReleaseComObject(sipUA);
				localSDPAgent = null;
				settings = null;
				name = null;
				sipUAManager = null;
			}
			// Headers are released on both the success and failure paths.
			Marshal.ReleaseComObject(headers);
			StaticObjects.ReportMainThreadIsAlive();
		}

		void IMediaGatewayController.OnError(string message)
		{

		}

		/// <summary>
		/// Forwarded unchanged to the kernel's own controller implementation.
		/// </summary>
		void IMediaGatewayController.OnReceivedSipMessage(string message, string messageInfo, string fromHost, int fromPort, string callId, string method) {
			((IMediaGatewayController)ssk).OnReceivedSipMessage(message, messageInfo, fromHost, fromPort, callId, method);
		}

		void IMediaGatewayController.OnTransmittedSipMessage(string message, string messageInfo, string toHost, int toPort, string callId, string method) {
			((IMediaGatewayController)ssk).OnTransmittedSipMessage(message, messageInfo, toHost, toPort, callId, method);
		}

		void IMediaGatewayController.WriteToLog(LogModule module, string objectName, string message, LogLevel logLevel)
		{
			// The module enum is passed by its name.
			Logs.Log.Write(module.ToString(), objectName, message, logLevel);
		}

		LogLevel IMediaGatewayController.GetLogLevel(LogModule module)
		{
			return Logs.Log.GetLogLevel(module.ToString());
		}

		/// <summary>
		/// Any nonzero integer setting enables debug media; a missing setting defaults to 0.
		/// </summary>
		private bool EnableDebugMedia { get { return StaticObjects.GetSettingsIntValue(SettingsNames.DebugMedia, 0) != 0; } }

		private void CreateDebugRecorders() {
			if (EnableDebugMedia && ssk.sipModule.AudioDevice != null) {
				StaticObjects.ReportMainThreadIsAlive();

				try {
					var now = DateTime.Now;
					var debugPath = StaticObjects.GetSettingsStringValue(SettingsNames.DebugMediaPath, @"c:\debug_media");
					// Builds debugPath\YYYY_MM_DD\HH_MM_SS from the local time; recorder paths
					// then add _RX or _TX to that last part.
					var debugFilePrefix = System.IO.Path.Combine(debugPath, String.Format("{0}_{1:D2}_{2:D2}", now.Year, now.Month, now.Day));
					debugFilePrefix = System.IO.Path.Combine(debugFilePrefix, String.Format("{0:D2}_{1:D2}_{2:D2}", now.Hour,now.Minute,now.Second));

					// The null checks mean a repeated call keeps existing recorders instead of
					// creating new ones.
					if (debugRecorderRX == null) {
						debugRecorderRX = ssk.sipModule.MG.CreateLocalRecorderWAVPCMA(String.Format("{0}_debug_recorder_RX.wav", name),
						                                                StaticObjects.DefaultSettings, debugFilePrefix + "_RX");
						ssk.sipModule.AudioDevice.CreateConnection(debugRecorderRX, true);
					}

					if (debugRecorderTX == null) {
						debugRecorderTX = ssk.sipModule.MG.CreateLocalRecorderWAVPCMA(String.Format("{0}_debug_recorder_TX.wav", name),
													StaticObjects.DefaultSettings, debugFilePrefix + "_TX");
						ssk.sipModule.AudioDevice.CreateConnection(debugRecorderTX, false);
					}
				}
				catch (Exception ex) {
					// A failure is logged, and a recorder created before it stays assigned and
					// connected.
					Logs.OnException(ex, this, "creating debug recorders", true);
				}

				StaticObjects.ReportMainThreadIsAlive();
			}
		}

		protected override IAsyncResult BeginGetAdditionalTerms(AsyncCallback cb) {
			return base.BeginGetAdditionalTerms(cb);
		}

		protected override List<LocalMediaTermDisposable> EndGetAdditionalTerms(IAsyncResult ar) {
			var t = base.EndGetAdditionalTerms(ar);
			// Adds the audio device as an extra term after whatever the base returns.
			t.Add(new LocalMediaTermDisposable(ssk.sipModule.AudioDevice));
			return t;
		}

		private InprocessPoint localInprocessPoint = null;

		public InprocessPoint LocalInprocessPoint {
			get {
				// Returns null while no device exists, without caching; otherwise the point is
				// built once and reused.
				if (ssk.sipModule.AudioDevice == null) return null;
				if (localInprocessPoint == null) {
					localInprocessPoint = new InprocessPoint("audioDevice", new CYNOVIA.Softswitch.Point.ReferenceHolder("audioDevice"), ssk, StaticObjects.DefaultSettings, PayloadType.Unknown, PayloadType.Unknown,
					                                         new LocalMediaTermDisposable(AudioDevice));
				}

				return localInprocessPoint;
			}
		}

		void IMediaGatewayController.SDM(string eventType, string eventTypeData) {
			// Forwards the event type and data as a demo event.
			StaticObjects.SendDemoEvent(eventType, eventTypeData);
		}

		void IMediaGatewayController.LW() {
		}

		/// <summary>
		/// Set by CreateDebugRecorders, then destroyed and released in Dispose.
		/// </summary>
		private ILocalMediaTerm debugRecorderRX;
		private ILocalMediaTerm debugRecorderTX;
	}
}
