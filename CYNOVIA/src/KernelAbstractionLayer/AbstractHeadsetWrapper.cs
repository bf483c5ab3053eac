/*
 * Presents a Softswitch.AbstractCall through the IHeadsetTerm and ITerm interfaces, reading every
 * value from the wrapped call on demand. Announcements, recording, speech recognition, context
 * changes and release are queued on StaticObjects.Processor, and most of the queued delegates skip
 * their work if the call has been disposed in the meantime. Events go back to an IMediaEventSink
 * through call.SSK.InvokeCallbackAction. There are no fax, redirect or activation members, and
 * SetParam ignores its input.
 */
using System;
using System.Collections.Generic;

namespace CYNOVIA.KernelAbstractionLayer
{
	public class AbstractHeadsetWrapper : IHeadsetTerm, ITerm
	{
	   void IHeadsetTerm.StartAnnouncement(string descriptor, int repeatCount)
	   {
			// Any error here, including the disposed and resource assertions, is logged but not
			// passed to the caller.
			try
			{
				call.AssertIsNotDisposed();
				call.SSK.sipModule.AssertSufficientResourcesToStartAnnouncement();

				StaticObjects.Processor.Enqueue(
					delegate
					{
						if (call.IsDisposed)
							return;

						// Case-insensitive "dtmf\" prefix: the text after its fifth character is
						// sent as DTMF to the other calls in this call's contexts instead of being
						// played.
						if (descriptor.ToLower().StartsWith("dtmf\\"))
						{
							//	it is request to send dtmf
							try
							{
								// Tracks calls already sent the sequence, so a call met in more
								// than one context gets it once.
								List<Softswitch.AbstractCall> sendDtmfRecievers = new List<Softswitch.AbstractCall>();
								foreach (Softswitch.Context con in call.Contexts)
								{
									//	cut dtmf\\ away
									string dtmfSequence = descriptor.Substring(5);
									Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug, "sending dtmf '{0}' to all calls in context {1}", dtmfSequence, con);

									foreach (Softswitch.ITermWithPoint term in con.Members)
									{
										if (term is Softswitch.AbstractCall && !sendDtmfRecievers.Contains((Softswitch.AbstractCall)term))
										{
											sendDtmfRecievers.Add((Softswitch.AbstractCall)term);
											((Softswitch.AbstractCall)term).EnqueueSendDtmf(dtmfSequence);
										}
									}
								}
							}
							catch (Exception exc)
							{
								Logs.OnException(exc, this, "sending DTMF", false);
							}
						}
						else
						{
							try
							{
								// AnnouncementStopped is raised when playback ends, with or
								// without an error.
								call.BeginPlayAnnouncement(
									new Softswitch.PlayerDescription { Descriptor = descriptor, RepeatCount = repeatCount },
									delegate(Exception exc)
									{
										call.SSK.InvokeCallbackAction(delegate(IMediaEventSink es) { es.AnnouncementStopped(MediaTermOwnerType.term, call.Id); });
									});
							}
							catch (Exception exc)
							{
								Logs.OnException(exc, this, "starting announcement", false);
							}
						}
					});
			}
			catch (Exception exc)
			{
				Logs.OnException(exc, this, "starting announcement", false);
			}
		}

		/// <summary>
		/// The assertion is outside any try, so a disposed call throws to the caller.
		/// </summary>
		void IHeadsetTerm.StopAnnouncement()
		{
			call.AssertIsNotDisposed();

			StaticObjects.Processor.Enqueue(
				delegate
				{
					if (call.IsDisposed)
						return;

					call.BeginStopAnnouncement();
				});
		}

		void IHeadsetTerm.StartRecord(ref string recordId, string destinationId, int recordMode)
		{
			// "sr:" in recordId switches to speech recognition, with the rest as the command list:
			// "sr:digits" uses "digits". recordMode 1 passed directly does the same, using
			// destinationId as the list.
			if (recordId != null && recordId.StartsWith("sr:"))
			{
				recordMode = 1;	//	is SR (speech recognition)
				destinationId = recordId.Substring(3);
			}

			// Assertion and URI errors are logged and rethrown to the caller.
			try
			{
				call.AssertIsNotDisposed();

				if (recordMode == 1)
				{
					//	Speech Recognition
					string commandListName = destinationId;
					StaticObjects.Processor.Enqueue(
						delegate
						{
							try
							{
								if (call.IsDisposed)
									return;

								// Each recognized text is reported as TermProceeding; completion
								// errors are logged only.
								call.BeginCreateSR(commandListName,
									delegate(string text)
									{
										call.SSK.InvokeCallbackAction(delegate(IMediaEventSink es) { es.TermProceeding(TermWrapper.CreateTermWrapper(this), text); });
									},
									delegate(IAsyncResult ar)
									{
										try
										{
											call.EndCreateSR(ar);
										}
										catch (Exception exc)
										{
											Logs.OnException(exc, this, "starting SR", false);
										}
									});
							}
							catch (Exception exc)
							{
								Logs.OnException(exc, this, "starting SR", false);
								throw;
							}
						});
				}
				else
				{
					//	Record
					Uri recordUri = UriFromRecordId(destinationId, ref recordId);

					// The current recording is stopped on the processor, ahead of the new start.
					((IHeadsetTerm)this).StopRecord();
					// The delegate rechecks disposal because the call may end before the processor
					// reaches it.
					StaticObjects.Processor.Enqueue(
						delegate
						{
							if (call.IsDisposed)
								return;

							try
							{
								call.BeginStartRecord(new Softswitch.RecorderDescription(recordUri, null), delegate(IAsyncResult ar) { call.EndStartRecord(ar); });
							}
							catch (Exception exc)
							{
								Logs.OnException(exc, this, "starting record", true);
							}
						});
				}
			}
			catch (Exception exc)
			{
				Logs.OnException(exc, this, "starting record", false);
				throw;
			}
		}

		/// <summary>
		/// Sanitizes recordId, returns it through the ref, and builds the .wav URI under
		/// destinationId. recordId "x|y?" becomes "x_y_", giving destinationId\x_y_.wav.
		/// </summary>
		private static Uri UriFromRecordId(string destinationId, ref string recordId)
		{
			if (recordId == null || recordId=="")
			{
				// Empty or null recordId is replaced by the local time with colons and slashes
				// replaced.
				recordId = string.Format("{0}", DateTime.Now.ToString().Replace(':', '_').Replace('/', '_'));
			}
			else
			{
				// Characters that cannot appear in a file name are replaced by '_', so the name
				// cannot point into another directory.
				recordId = recordId.Replace(':', '_');
				recordId = recordId.Replace(';', '_');
				recordId = recordId.Replace('\\', '_');
				recordId = recordId.Replace('/', '_');
				recordId = recordId.Replace('*', '_');
				recordId = recordId.Replace('?', '_');
				recordId = recordId.Replace('"', '_');
				recordId = recordId.Replace('>', '_');
				recordId = recordId.Replace('<', '_');
				recordId = recordId.Replace('|', '_');
			}
			// Throws when the combined path is not absolute, because Uri(string) needs an absolute
			// URI.
			return new Uri(System.IO.Path.Combine(destinationId, recordId) + ".wav");
		}

		/// <summary>
		/// The disposed check on the caller's thread throws directly; StartRecord relies on this
		/// stop being queued ahead of its start.
		/// </summary>
		void IHeadsetTerm.StopRecord()
		{
			call.AssertIsNotDisposed();

			StaticObjects.Processor.Enqueue(
				delegate
				{
					if (call.IsDisposed)
						return;

					call.BeginStopRecord();
				});
		}

		/// <summary>
		/// Proxy class used to link two interfaces: ITerm and IHeadsetTerm. Contains only one Call as its private member, other data
		/// are extracted from it on demand
		/// </summary>
		private readonly Softswitch.AbstractCall call;
		private readonly Dictionary<TermParamType, string> parameters = new Dictionary<TermParamType, string>();

		/// <summary>
		/// Initializes a new instance of the <see cref="AbstractHeadsetWrapper"/> class.
		/// </summary>
		/// <param name="call">The Call wrapped by this object.</param>
		public AbstractHeadsetWrapper(Softswitch.AbstractCall call)
		{
			if (call == null)
				throw new ArgumentNullException();

			this.call = call;
		}

		/// <summary>
		/// Converts instance of objects to string
		/// </summary>
		/// <returns>
		/// A <see cref="String"/> that represents the current <see cref="AbstractHeadsetWrapper"/>.
		/// </returns>
		public override string ToString()
		{
			return call.ToString();
		}

		int ITerm.GetID()
		{
			int rez = call.Id;
			Logs.WriteToLog(LogModule.al_i, call, LogLevel.Debug, "<< ITerm.GetID() returns {0}", rez);
			return rez;
		}

		/// <summary>
		/// Direction mapping: both to Both, input to ReceiveOnly, output to SendOnly, neither to
		/// None; any other value throws.
		/// </summary>
		private static MediaDirection Convert(TermDirection direction)
		{
			switch (direction)
			{
				case TermDirection.both:
					return MediaDirection.Both;
				case TermDirection.input:
					return MediaDirection.ReceiveOnly;
				case TermDirection.output:
					return MediaDirection.SendOnly;
				case TermDirection.neither:
					return MediaDirection.None;
			}
			throw new ArgumentException();
		}

		/// <summary>
		/// There is no disposed check before or inside the delegate; lookup or conversion errors
		/// are only logged on the processor.
		/// </summary>
		void ITerm.AddToContext(int contextId, TermDirection direction)
		{
			StaticObjects.Processor.Enqueue(
				delegate
				{
					try
					{
						call.BeginAddToContext(call.SSK.GetContextInternal(contextId), Convert(direction));
					}
					catch (Exception exc)
					{
						Logs.OnException(exc, this, "adding term to context", false);
					}
				});
		}

		void ITerm.RemoveFromContext(int contextId)
		{
			StaticObjects.Processor.Enqueue(
				delegate
				{
					try
					{
						// Logs a failure reported by the removal's completion delegate; a null
						// argument means success.
						call.BeginRemoveFromContext(call.SSK.GetContextInternal(contextId), false, delegate(Exception exc2)
						{
							if (exc2 != null)
								Logs.OnException(exc2, call, "removing from context", true);
						});
					}
					catch (Exception exc)
					{
						Logs.OnException(exc, this, "removing term from context", false);
					}
				});
		}

		void ITerm.MoveToContext(int contextId, TermDirection direction)
		{
			StaticObjects.Processor.Enqueue(
				delegate
				{
					try
					{
						call.BeginMoveToContext(call.SSK.GetContextInternal(contextId), Convert(direction), false);
					}
					catch (Exception exc)
					{
						Logs.OnException(exc, this, "adding term to context", false);
					}
				});
		}

		/// <summary>
		/// Matches the type name case-insensitively; an unknown name is rethrown. Types not handled
		/// below, and description, return "".
		/// </summary>
		void ITerm.GetParam(string typeStr, out string value)
		{
			try
			{
				value = "";
				var type = (TermParamType)Enum.Parse(typeof(TermParamType), typeStr, true);
				switch (type)
				{
					case TermParamType.called:
						value = call.CalledId.CalledNumber;
						break;
					case TermParamType.cid:
						value = call.CallerId;
						break;
					case TermParamType.direction:
						value = call.CalledId.Route;
						break;
					case TermParamType.redirectedNumber:
						value = call.IncomingCallRedirectedNumber;
						break;
					// State codes: "2" disposed, "1" answered, "0" neither.
					case TermParamType.state:
						if (call.IsDisposed)
							value = "2";
						else if (call.CallIsAnswered)
							value = "1";
						else
							value = "0";
						break;
					case TermParamType.description:
						break;
				}
			}
			catch (Exception exc)
			{
				Logs.OnException(exc, this, "getting term param", false);
				throw;
			}
		}

		/// <summary>
		/// The headset ignores every parameter, including the "dtmf" switch the call wrapper
		/// handles.
		/// </summary>
		void ITerm.SetParam(string type, string value)
		{
		   // do nothing
		}

		void ITerm.Release(int cause)
		{
			try
			{
				// Translation and the assertion both run before anything is queued, so their
				// errors are logged and rethrown to the caller.
				StatusCode status = TermAbortCauseTranslator.TranslateToSIP(cause);

				call.AssertIsNotDisposed();
				StaticObjects.Processor.Enqueue(
					delegate
					{
						if (call.IsDisposed)
							return;

						call.ReleaseAndDispose(status);
					});
			}
			catch (Exception exc)
			{
				Logs.OnException(exc, this, "releasing call term", false);
				throw;
			}
		}

		void ITerm.GetContext(out IContext context, out bool isLast, int offset)
		{
			try
			{
				// Copies the contexts and returns the one at offset. isLast is true only for the
				// final index; an offset past the end throws ArgumentException.
				var contexts = new List<Softswitch.Context>(call.Contexts);
				if (offset >= contexts.Count)
					throw new ArgumentException(string.Format("invalid offset {0} (must be less than {1})", offset, contexts.Count), "offset");
				isLast = offset == contexts.Count - 1;
				context = new ContextWrapper(contexts[offset]);
			}
			catch (Exception exc)
			{
				Logs.OnException(exc, this, "getting context", false);
				throw;
			}
		}
	}
}
