/*
 * Represents a headset term in the softswitch. Creation registers the term in the kernel's term
 * table, then builds a remote media server point for its audio on the StaticObjects.Processor
 * queue, optionally connecting that point to an RTP stream. Announcement, recording, context and
 * release requests check state on the caller's thread, then queue their work, where players,
 * recorders and the point are created, reused or disposed. Queued steps recheck isDisposed because
 * the term can be disposed between enqueue and run. Dispose unregisters the term, releases what
 * referenceHolder tracks and begins removing the term from the contexts in its list.
 */
using System;
using System.Collections.Generic;
using CYNOVIA.Softswitch.PointsAlgorithms;
using CYNOVIA.RFC2327;
using CYNOVIA.KernelAbstractionLayer;

namespace CYNOVIA.Softswitch {
	// ==========================================================================
	public class HeadsetTerm : IHeadsetTerm, ITermWithPoint {
		readonly SoftswitchKernel ssk;
		readonly int id;
		/// <summary>
		/// Passed to the point, player and recorder creation calls below, and released all at once
		/// in Dispose.
		/// </summary>
		public readonly Point.ReferenceHolder referenceHolder;
		bool isDisposed;
		/// <summary>
		/// Assigned from RemoteMediaServerPoint.BeginCreate inside the queued creation step, so it
		/// is null until that step runs and null again after Dispose.
		/// </summary>
		RemoteMediaServerPoint audioDevicePoint;
		/// <summary>
		/// Throws instead of returning null; AudioDevicePointIsCreated lets callers test first.
		/// </summary>
		public RemoteMediaServerPoint AudioDevicePoint {
			get {
				if (audioDevicePoint == null) {
					throw new InvalidOperationException("headset audio device point is not created");
				}
				else {
					return audioDevicePoint;
				}
			}
		}
		public bool AudioDevicePointIsCreated { get {return audioDevicePoint != null;} }
		/// <summary>
		/// Created by the first StartAnnouncement, restarted by later ones, and disposed in
		/// Dispose.
		/// </summary>
		IPlayer player;
		/// <summary>
		/// Created by the first StartRecord and reused afterwards; Dispose stops its recorders but
		/// keeps the reference.
		/// </summary>
		PointsAlgorithms.Algorithms.RecordersOnSeparatePoint recorders;
		/// <summary>
		/// Passed to the Context add, move and remove helpers, and read by GetContext under a lock
		/// on the list.
		/// </summary>
		readonly List<Context> contexts = new List<Context>();
		readonly string name;
		/// <summary>
		/// Set only after a successful RTP connect in the rtpAddr overload; while it is null,
		/// GetParam reports a zero address.
		/// </summary>
		MediaStreamDescription rtpStreamDescription;

		// --------------------------------------------------------------------------
		HeadsetTerm (SoftswitchKernel ssk, int id) {
			// Bit 0x8000 is cleared for the name only, so id 0x8005 gives "hs5" while the full id
			// stays the table key.
			this.name = String.Format("hs{0}", id & ~0x8000);
			this.ssk = ssk;
			this.id = id;
			this.referenceHolder = new Point.ReferenceHolder(name);
		}

		// --------------------------------------------------------------------------
		public override string ToString () {
			return name;
		}

		// --------------------------------------------------------------------------
		public static HeadsetTerm BeginCreate (SoftswitchKernel ssk, AbstractCallUri remoteUri, bool raiseActivatedEvent, AsyncCallback userCallback) {
			// The term is registered and returned at once, but point creation runs later on the
			// processor queue, so the user callback signals readiness, not the return.
			HeadsetTerm hs = new HeadsetTerm(ssk, ssk.NewOutgoingTermId);
			lock (ssk.terms) {
				ssk.terms.Add(hs.id, hs);
			}
			ssk.LogTerms();
			Operation op = new Operation(userCallback);
			// This is the value EndCreate casts back to HeadsetTerm.
			op.returnedValue = hs;
			StaticObjects.Processor.Enqueue(delegate {
				try {
					// The point starts with a blackhole SDP named after the term, for example
					// "hs5.lmd", and a URI derived from remoteUri with "audioDevice".
					hs.audioDevicePoint = RemoteMediaServerPoint.BeginCreate(ssk, hs.referenceHolder, ssk, hs.name, new AbstractCallUri(remoteUri, "audioDevice"), SessionDescription.CreateBlackholeSDP(hs.name+".lmd"), delegate (IAsyncResult ar) {
						try {
							RemoteMediaServerPoint.EndCreate(ar);
						}
						catch (Exception exc) {
							hs.OnExceptionWhileCreating(exc);
							op.OnException(exc);
						}
						op.DoCallback(hs);
					});
					// The active event is raised right after point creation starts, before its
					// callback reports success or failure.
					if (raiseActivatedEvent) {
						ssk.InvokeCallbackAction(delegate (IMediaEventSink es) {
							es.TermInfo(hs, TermState.active);
						});
					}
				}
				catch (Exception exc) {
					hs.OnExceptionWhileCreating(exc);
					op.DoCallbackWithException(exc);
				}
			});
			return hs;
		}

		// --------------------------------------------------------------------------
		public static HeadsetTerm BeginCreate (SoftswitchKernel ssk, string rtpAddr, int rtpPort, AsyncCallback userCallback) {
			// Builds the term against the media server URI, then connects its point to an RTP
			// stream at rtpAddr:rtpPort; the active event follows only a successful connect.
			HeadsetTerm hs;
			Operation op = new Operation(userCallback);
			AbstractCallUri? mediaServerUri = StaticObjects.GetMediaServerSipUriForNewPoint(null);
			// Without a media server URI the call throws before any term is created or registered.
			if (!mediaServerUri.HasValue) {
				throw new ApplicationException("cannot create headset term: media server address is not specified");
			}
			// The event flag is false because this overload raises the active event itself after
			// the RTP connect.
			hs = BeginCreate(ssk, mediaServerUri.Value, false, delegate (IAsyncResult ar) {
				// A creation failure completes the operation with its exception, and the RTP
				// connect below is skipped.
				try {
					hs = EndCreate(ar);
				}
				catch (Exception exc) {
					op.DoCallbackWithException(exc);
					return;
				}
				op.returnedValue = hs;
				// The returned stream description is what GetParam later reports as
				// headsetAddressOut.
				hs.audioDevicePoint.BeginConnectWithRtpStreamG711a(rtpAddr, rtpPort, delegate (IAsyncResult ar2) {
					try {
						hs.rtpStreamDescription = hs.audioDevicePoint.EndConnectWithRtpStreamG711a(ar2);
						ssk.InvokeCallbackAction(delegate (IMediaEventSink es) {
							es.TermInfo(hs, TermState.active);
						});
					}
					catch (Exception exc) {
						op.OnException(exc);
						hs.Dispose();
					}
					op.DoCallback();
				});
			});
			return hs;
		}

		// --------------------------------------------------------------------------
		public static HeadsetTerm EndCreate (IAsyncResult ar) {
			// The RTP overload treats a throw from here as a creation failure.
			return (HeadsetTerm)Operation.End(ar);
		}

		// --------------------------------------------------------------------------
		void OnExceptionWhileCreating (Exception exc) {
			// Logs, disposes, and removes the id again under the terms lock, then reports
			// TermAborted with an abnormal cause for the id.
			Logs.OnException(exc, this, "creating headset", false);
			Dispose();
			lock (ssk.terms) {
				ssk.terms.Remove(id);
				ssk.LogTerms();
			}
			ssk.InvokeCallbackAction(delegate (IMediaEventSink es) {
				es.TermAborted(id, (int)PstnReleaseCause.Abnormal);
			});
		}

		// --------------------------------------------------------------------------
		public void Dispose () {
			Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug, "disposing headset");
			// Terms are logged only when this call actually removed the id.
			lock (ssk.terms) {
				if (ssk.terms.Remove(id)) {
					ssk.LogTerms();
				}
			}
			referenceHolder.DisposeAndReleaseAll();
			if (audioDevicePoint != null) {
				// A point that is no longer operable is dropped without another Dispose.
				if (audioDevicePoint.IsOperable) {
					audioDevicePoint.Dispose();
				}
				audioDevicePoint = null;
			}
			if (player != null) {
				player.Dispose();
				player = null;
			}
			if (recorders != null) {
				recorders.StopAllRecorders();
			}
			// Set before context removal begins, so queued delegates that run later skip their
			// work.
			isDisposed = true;
			Context.BeginRemoveTermFromContextsOnDispose(this, contexts);
		}

		// --------------------------------------------------------------------------
		void AssertIsOperable () {
			// Three checks in order: disposed term, point not yet assigned, then the point's own
			// check; each throws.
			if (isDisposed) {
				throw new ObjectDisposedException(name);
			}
			if (audioDevicePoint == null) {
				throw new InvalidOperationException("audio device point is not created");
			}
			audioDevicePoint.AssertIsOperable();
		}

		// --------------------------------------------------------------------------
		public void StartAnnouncement (string descriptor, int repeatCount) {
			// Only the state check runs on the caller's thread; starting the player is queued, so
			// failures there do not reach this caller.
			try {
				AssertIsOperable();
				StaticObjects.Processor.Enqueue(delegate () {
					// The term may be released between enqueue and run, so a disposed term skips
					// the work.
					if (isDisposed) {
						return;
					}
					// An existing player restarts with the new descriptor; otherwise a player is
					// created on a new point linked to the audio device point, and both paths
					// report stops through OnAnnouncementStopped.
					if (player != null) {
						player.BeginStart(new PlayerDescription() {
							Descriptor = descriptor,
							RepeatCount = repeatCount
						}, delegate (IAsyncResult ar) {
							player.EndStart(ar);
							Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug, "started existing player for headset");
						}, OnAnnouncementStopped);
					}
					else {
						PointsAlgorithms.Algorithms.BeginCreatePlayerWithNewPoint(
							referenceHolder, 
							ssk, 
							audioDevicePoint, 
							new PlayerDescription() {
								Descriptor = descriptor,
								RepeatCount = repeatCount
							}, 
							ssk.pointsCreator, 
							delegate (IAsyncResult ar) {
								player = PointsAlgorithms.Algorithms.EndCreatePlayerWithNewPoint(ar);
								Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug, "started new player for headset");
							}, 
							OnAnnouncementStopped
						);
					}
				});
			}
			catch (Exception exc) {
				// Synchronous errors are logged and swallowed here, while StopAnnouncement and the
				// record methods rethrow theirs.
				Logs.OnException(exc, this, null, true);
			}
		}

		// --------------------------------------------------------------------------
		void OnAnnouncementStopped (Exception exc) {
			// The exception argument is not inspected, so every stop is reported as
			// AnnouncementStopped for this term id.
			Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug, "announcement stopped for headset");
			ssk.InvokeCallbackAction(delegate (IMediaEventSink es) {
				es.AnnouncementStopped(MediaTermOwnerType.term, this.id);
			});
		}

		// --------------------------------------------------------------------------
		public void StopAnnouncement () {
			try {
				AssertIsOperable();
				StaticObjects.Processor.Enqueue(delegate () {
					if (isDisposed) {
						return;
					}
					// With no player there is nothing to stop, and nothing is reported.
					if (player != null) {
						try {
							player.BeginStop(delegate (IAsyncResult ar) {
								player.EndStop(ar);
								Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug, "stopped player for headset");
							});
						}
						catch (Exception exc) {
							Logs.OnException(exc, this, "stoping announcement", true);
						}
					}
				});
			}
			catch (Exception exc) {
				Logs.OnException(exc, this, "stoping announcement", false);
				throw;
			}
		}

		// --------------------------------------------------------------------------
		public void StartRecord (ref string recordId, string destinationId, int recordMode) {
			try {
				AssertIsOperable();
				// recordId is passed by ref, so the caller sees whatever UriFromRecordId leaves in
				// it; the file URI is built before any queued work.
				Uri fileUri = RecorderDescription.UriFromRecordId(destinationId, ref recordId);
				// StopRecord repeats the state check and queues its stop before the start below is
				// queued.
				StopRecord();
				StaticObjects.Processor.Enqueue(delegate () {
					if (isDisposed) {
						return;
					}
					// When recorders already exist they are stopped and the new recording starts
					// on their point, as an existing player is restarted.
					if (recorders != null) {
						recorders.StopAllRecorders();
						recorders.BeginStartNewRecorder(new RecorderDescription(fileUri, null), delegate (IAsyncResult ar) {
							recorders.EndStartNewRecorder(ar);
							Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug, "started existing recorder for headset");
						});
						return;
					}
					// First recording: recorders are created on a separate point linked to the
					// audio device point, then kept for reuse.
					PointsAlgorithms.Algorithms.BeginCreateRecordersOnSeparatePoint(
						referenceHolder, 
						ssk, 
						audioDevicePoint, 
						new RecorderDescription(fileUri, null), 
						ssk.pointsCreator, 
						delegate (IAsyncResult ar) {
							recorders = PointsAlgorithms.Algorithms.EndCreateRecordersOnSeparatePoint(ar);
							Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug, "started new recorder for headset");
						}
					);
				});
			}
			catch (Exception exc) {
				Logs.OnException(exc, this, "starting record", false);
				throw;
			}
		}

		// --------------------------------------------------------------------------
		public void StopRecord () {
			try {
				AssertIsOperable();
				StaticObjects.Processor.Enqueue(delegate () {
					if (isDisposed) {
						return;
					}
					// If no recorders were ever created, the stop does nothing.
					if (recorders == null) {
						return;
					}
					try {
						recorders.StopAllRecorders();
						Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug, "stopped recorder for headset");
					}
					catch (Exception exc) {
						Logs.OnException(exc, this, "stoping record", true);
					}
				});
			}
			catch (Exception exc) {
				Logs.OnException(exc, this, "stoping record", false);
				throw;
			}
		}

		#region IHeadsetTerm members

		// --------------------------------------------------------------------------
		public int GetID () {
			return id;
		}

		// --------------------------------------------------------------------------
		void ITerm.AddToContext (int contextId, TermDirection direction) {
			// The context lookup and direction conversion run inside the queued step, so their
			// failures are only logged and this call never reports them.
			StaticObjects.Processor.Enqueue(delegate () {
				try {
					Context.BeginAddTermToContext(
						ssk,
						this, 
						ssk.GetContextInternal(contextId), 
						MediaDirectionProcedures.Convert(direction),
						contexts
					);
				}
				catch (Exception exc) {
					Logs.OnException(exc, this, "adding term to context", false);
				}
			});
		}

		// --------------------------------------------------------------------------
		void ITerm.RemoveFromContext (int contextId) {
			StaticObjects.Processor.Enqueue(delegate () {
				try {
					Context context = ssk.GetContextInternal(contextId);
					Context.BeginRemoveTermFromContext(ssk, this, context, contexts, false, delegate (Exception exc2) {
						if (exc2 != null) {
							Logs.OnException(exc2, this, String.Format("removing headset term from context {0}", context), true);
						}
					});
				}
				catch (Exception exc) {
					Logs.OnException(exc, this, "removing term from context", false);
				}
			});
		}

		// --------------------------------------------------------------------------
		void ITerm.MoveToContext (int contextId, TermDirection direction) {
			StaticObjects.Processor.Enqueue(delegate () {
				try {
					Context.BeginMoveTermToContext(ssk, this, ssk.GetContextInternal(contextId), MediaDirectionProcedures.Convert(direction), contexts, false);
				}
				catch (Exception exc) {
					Logs.OnException(exc, this, "moving term to context", false);
				}
			});
		}

		// --------------------------------------------------------------------------
		public void GetParam (string type, out string value) {
			try {
				// Parsing ignores case; an unknown name makes Enum.Parse throw ArgumentException,
				// which is logged and rethrown below.
				TermParamType paramType = (TermParamType)Enum.Parse(typeof(TermParamType), type, true);
				if (paramType == TermParamType.headsetAddressOut) {
					if (rtpStreamDescription == null) {
						value = "rtp:0.0.0.0:0";
					}
					else {
						value = String.Format("rtp:{0}:{1}", rtpStreamDescription.ConnectionData.Address, rtpStreamDescription.port);
					}
				}
				else {
					throw new ArgumentException(String.Format("invalid parameter type '{0}'", type));
				}
			}
			catch (Exception exc) {
				Logs.OnException(exc, this, "getting param", false);
				throw;
			}
		}

		// --------------------------------------------------------------------------
		public void SetParam (string type, string value) {
		}

		// --------------------------------------------------------------------------
		public void Release (int cause) {
			try {
				// Disposal is queued; a later Release finds isDisposed set and does nothing.
				StaticObjects.Processor.Enqueue(delegate () {
					if (isDisposed) {
						return;
					}
					Dispose();
				});
			}
			catch (Exception exc) {
				Logs.OnException(exc, this, "releasing term", false);
				throw;
			}
		}

		// --------------------------------------------------------------------------
		public void GetContext (out IContext context, out bool isLast, int offset) {
			try {
				// Locking keeps the count check and the indexing consistent; with two contexts,
				// offset 1 returns the second with isLast true, offset 2 throws ArgumentException,
				// and a negative offset fails in the list indexer.
				lock (contexts) {
					if (offset >= contexts.Count) {
						throw new ArgumentException(String.Format("invalid offset {0} (must be less than {1})", offset, contexts.Count), "offset");
					}
					isLast = offset == contexts.Count - 1;
					context = new ContextWrapper(contexts[offset]);
				}
			}
			catch (Exception exc) {
				Logs.OnException(exc, this, "getting context", false);
				throw;
			}
		}
		#endregion IHeadsetTerm members

		#region ITermWithPoint Members

		// --------------------------------------------------------------------------
		IAsyncResult ITermWithPoint.BeginGetPoint (AsyncCallback userCallback) {
			// Completes at once with the raw field, not AudioDevicePoint, so the result is null
			// instead of an exception before the point is assigned.
			Operation op = new Operation(userCallback);
			op.DoCallback(this.audioDevicePoint);
			return op;
		}

		// --------------------------------------------------------------------------
		Point ITermWithPoint.EndGetPoint (IAsyncResult ar) {
			return (Point)Operation.End(ar);
		}

		// --------------------------------------------------------------------------
		bool ITermWithPoint.IsDisposed { get { return this.isDisposed; } }

		// --------------------------------------------------------------------------
		string ITermWithPoint.ObjectName { get { return this.name; } }

		#endregion ITermWithPoint Members
	} // HeadsetTerm
} // namespace CYNOVIA.Softswitch
