/*
 * Wraps a local audio device into a SIP phone that a caller drives by method calls and then polls
 * for results. Call creation results, SIP INFO, call teardown and log lines arrive on other
 * threads and go into separate locked queues. The Dequeue methods drain these one item at a time
 * and return false or null when a queue is empty. Call destruction, disposal and INFO sending are
 * posted to StaticObjects.Processor rather than run on the caller's thread. Create must succeed
 * first, since the other methods rely on audioDevice.
 */
using System;
using System.Collections.Generic;
using CYNOVIA.InProcessMediaResources.AgentMedia;
using CYNOVIA.Softswitch;
namespace CYNOVIA
{
	public class SipPhone
	{
		LocalAudioDevice audioDevice;
		/// <summary>
		/// Each log queue holds at most 10000 lines; lines that arrive while a queue is full are
		/// dropped.
		/// </summary>
		Queue<string> logMessages = new Queue<string> ();
		Queue<string> errorLogMessages = new Queue<string> ();
		Queue<KeyValuePair<int, string>> createCallOperations = new Queue<KeyValuePair<int, string>> ();
		Queue<KeyValuePair<int, string>> receivedSipInfo = new Queue<KeyValuePair<int, string>> ();
		Queue<int> destroyedCalls = new Queue<int> ();
		Dictionary<int, SipCall> calls = new Dictionary<int, SipCall> ();
		MediaDirection dir = MediaDirection.Both;
		/// <summary>
		/// Returns null on success or the exception text on failure, after Dispose has undone any
		/// partial setup; a second call while already created fails with 'already created'.
		/// </summary>
		public string Create (string settingsFileName)
		{
			try {
				if (this.audioDevice != null)
					throw new InvalidOperationException ("already created");

				this.audioDevice = new LocalAudioDevice (settingsFileName, "", null, null);
				Logs.Log.LineWritten += Log_LineWritten;
				Logs.Log.ErrorLineWritten += Log_ErrorLineWritten;
				return null;
			} catch (Exception e) {
				this.Dispose ();
				return e.ToString ();
			}
		}
		void Log_ErrorLineWritten (string message)
		{
			if (errorLogMessages.Count < 10000) {
				lock (errorLogMessages) {
					this.errorLogMessages.Enqueue (message);
				}
			}
		}
		void Log_LineWritten (string message)
		{
			if (logMessages.Count < 10000) {
				lock (logMessages) {
					this.logMessages.Enqueue (message);
				}
			}
		}
		public void SetPlaybackVolume (double volume)
		{
			this.audioDevice.PlaybackVolume = volume;
		}
		public void SetMicrophoneVolume (double volume)
		{
			throw new NotImplementedException ();
		}
		/// <summary>
		/// The codec number is cast straight to PayloadType. callId is set at once, but whether the
		/// call was set up arrives later through DequeueCreateCallCallbacks, with a null message
		/// meaning success.
		/// </summary>
		public string BeginCreateCall (string fromUser, string sipUri, int codec, out int callId)
		{
			callId = 0;
			try {
				SipCall call = null;
				// The table is locked while the call is created and added, so that its callback,
				// which takes the lock too, finds it there.
				lock (calls) {
					call = SipCall.BeginCreateOutgoingCall (this.audioDevice.SSK, fromUser, AbstractCallUri.ParseUri (sipUri), null, (PayloadType)codec, PayloadType.Unknown, null, null, false, null,
						(Exception exc) => {
							// A failed call is reported with its exception text and dropped from
							// the table; a successful one gets handlers that queue its SIP INFO
							// messages and, on disposal, queue its id and remove it.
							if (exc != null) {
								lock (createCallOperations) {
									this.createCallOperations.Enqueue (new KeyValuePair<int, string> (call.id, exc.ToString ()));
								}
								lock (calls) {
									this.calls.Remove (call.Id);
								}
							} else {
								Logs.WriteToLog (LogModule.ssk, call.id, LogLevel.Info, "SIP phone call created");
								lock (createCallOperations) {
									this.createCallOperations.Enqueue (new KeyValuePair<int, string> (call.id, null));
								}
								call.SipInfoReceived += (info) => {
									Logs.WriteToLog (LogModule.ssk, call.id, LogLevel.Info, "SIP phone call received info '{0}'", info);
									lock (receivedSipInfo) {
										this.receivedSipInfo.Enqueue (new KeyValuePair<int, string> (call.id, info));
									}
								};
								call.Disposed += () => {
									lock (destroyedCalls) {
										this.destroyedCalls.Enqueue (call.Id);
									}
									lock (calls) {
										this.calls.Remove (call.Id);
									}
								};
							}
						});
					callId = call.id;
					this.calls.Add (call.id, call);
				}
				// Connects every call in the table, the new one included, to the audio device.
				this.ConnectCalls ();
				return null;
			} catch (Exception ex) {
				return ex.Message;
			}
		}
		public string BeginDestroyCall (int callId)
		{
			try {
				Logs.WriteToLog (LogModule.ssk, this, LogLevel.Info, ">> SipPhone.BeginDestroyCall({0})", callId);
				// Runs later on the processor; an id no longer in the table, for instance after
				// the call disposed itself, is ignored.
				StaticObjects.Processor.Enqueue (delegate {
					lock (calls) {
						if (this.calls.ContainsKey (callId)) {
							var c = this.calls [callId];
							this.calls.Remove (callId);
							c.Dispose ();
						}
					}
				});
				return null;
			} catch (Exception ex) {
				return ex.Message;
			}
		}
		public void Dispose ()
		{
			Logs.WriteToLog (LogModule.ssk, this, LogLevel.Info, ">> SipPhone.Dispose()");
			if (this.audioDevice != null) {
				// The calls are disposed on the processor, while the audio device is disposed
				// right away without waiting for that work. Log handlers are detached even when
				// Create failed.
				StaticObjects.Processor.Enqueue (delegate {
					lock (calls) {
						List<SipCall> callsToDispose = new List<SipCall> (calls.Values);
						foreach (var call in callsToDispose) {
							if (!call.IsDisposed) {
								call.Dispose ();
							}
						}
						this.calls.Clear ();
					}
				});
				this.audioDevice.Dispose ();
				this.audioDevice = null;
			}
			Logs.Log.LineWritten -= Log_LineWritten;
			Logs.Log.ErrorLineWritten -= Log_ErrorLineWritten;
		}
		/// <summary>
		/// Returns null when the queue is empty; the bool Dequeue methods instead return false and
		/// leave zeroed out values.
		/// </summary>
		public string DequeueLogMessage ()
		{
			if (logMessages.Count == 0)
				return null;
			string ret;
			lock (logMessages) {
				ret = this.logMessages.Dequeue ();
			}
			return ret;
		}
		public string DequeueErrorLogMessage ()
		{
			if (errorLogMessages.Count == 0)
				return null;
			string ret;
			lock (errorLogMessages) {
				ret = this.errorLogMessages.Dequeue ();
			}
			return ret;
		}
		public bool DequeueCreateCallCallbacks (out int callId, out string message)
		{
			callId = 0;
			message = null;
			if (createCallOperations.Count == 0)
				return false;
			KeyValuePair<int, string> args;
			lock (createCallOperations) {
				args = this.createCallOperations.Dequeue ();
				callId = args.Key;
				message = args.Value;
			}
			return true;
		}
		public bool DequeueDestroyedCallEvents (out int callId)
		{
			callId = 0;
			if (destroyedCalls.Count == 0)
				return false;
			int id;
			lock (destroyedCalls) {
				id = this.destroyedCalls.Dequeue ();
				callId = id;
			}
			return true;
		}
		public bool DequeueSipInfo (out int callId, out string info)
		{
			callId = 0;
			info = null;
			try {
				if (receivedSipInfo.Count == 0)
					return false;
				KeyValuePair<int, string> args;
				lock (receivedSipInfo) {
					args = this.receivedSipInfo.Dequeue ();
					callId = args.Key;
					info = args.Value;
				}

			} catch (Exception e) {
				Logs.OnException (e, this, "DequeueSipInfo", true);
				return false;
			}
			return true;
		}
		public void SendSipInfo (string info)
		{
			StaticObjects.Processor.Enqueue (delegate {
				try {
					lock (calls) {
						foreach (var c in calls.Values) {
							if (!c.IsDisposed) {
								c.SendSipInfo (info);
							}
						}
					}
				} catch (Exception e) {
					Logs.OnException (e, this, "sending SIP INFO", true);
				}
			});
		}
		public void EnableMicrophone (bool enable)
		{
			// Disabling leaves only MediaDirection.FromEndpoint; the new direction takes effect by
			// reconnecting every call.
			this.dir = enable ? MediaDirection.ToEndpoint | MediaDirection.FromEndpoint : MediaDirection.FromEndpoint;
			ConnectCalls ();
		}
		public bool IsAudioDeviceInitialized ()
		{
			return this.audioDevice.LocalInprocessPoint != null;
		}
		/// <summary>
		/// For each call, fetches its media point asynchronously, then creates or modifies its
		/// connection to the local in-process point using the current direction; nothing happens if
		/// the device has no such point.
		/// </summary>
		void ConnectCalls ()
		{
			if (this.audioDevice.LocalInprocessPoint == null) {
				Logs.WriteToLog (LogModule.ssk, this, LogLevel.Debug, "do not connect call to audio device: audio device initialization failed");
				return;
			}
			//connect new calls
			lock (calls) {
				foreach (SipCall call in this.calls.Values) {
					call.BeginGetPoint ((ar) => {
						var p = call.EndGetPoint (ar);
						p.BeginCreateOrModifyConnection (this.audioDevice.LocalInprocessPoint, this.dir, (ar2) => {
							p.EndCreateOrModifyConnection (ar2);
						});
					});
				}
			}
		}
	}
}
