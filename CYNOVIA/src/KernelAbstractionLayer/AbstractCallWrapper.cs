/*
 * Presents a Softswitch.AbstractCall through the ICallTerm and ITerm interfaces, holding only the
 * call and reading every value from it on demand. Methods that change media or context state queue
 * the real work on StaticObjects.Processor, several of them first asserting on the caller's thread
 * that the call is not disposed. Most queued delegates check IsDisposed again before calling one
 * of the call's Begin methods. Results flow back through call.SSK.InvokeCallbackAction, which
 * hands an IMediaEventSink the announcement-stopped, recognized-text and fax-finished events.
 * Failures go to Logs.OnException; some methods then rethrow to the caller, others only log.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace CYNOVIA.KernelAbstractionLayer
{
	public class AbstractCallWrapper : ICallTerm, ITerm
	{
		//ICallTerm interface methods:
		void ICallTerm.StartAnnouncement(string descriptor, int repeatCount)
		{
			// This try only logs, so a disposed call or too few resources for an announcement is
			// never reported to the caller as an exception.
			try
			{
				call.AssertIsNotDisposed();
				call.SSK.sipModule.AssertSufficientResourcesToStartAnnouncement();

				StaticObjects.Processor.Enqueue(
					delegate
					{
						// The call can be disposed between enqueueing and running on the
						// processor, so the delegate checks again.
						if (call.IsDisposed)
							return;

						// A descriptor starting with "dtmf\" (any case) sends DTMF instead of
						// playing. For "DTMF\12#", Substring(5) drops the five-character prefix
						// and leaves "12#".
						if (descriptor.ToLower().StartsWith("dtmf\\"))
						{
							//	it is request to send dtmf
							try
							{
								// A call that shares several contexts with this one appears in
								// each of them; this list makes sure it is sent the sequence only
								// once.
								List<Softswitch.AbstractCall> sendDtmfRecievers = new List<Softswitch.AbstractCall>();
								foreach (Softswitch.Context con in call.Contexts)
								{
									//	cut dtmf\\ away
									string dtmfSequence = descriptor.Substring(5);
									Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug, "sending dtmf '{0}' to all calls in context {1}", dtmfSequence, con);

									foreach (Softswitch.ITermWithPoint term in con.Members)
									{
										// Only AbstractCall members are sent DTMF; other kinds of
										// ITermWithPoint in the context are skipped.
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
								// The completion delegate ignores its exception argument, so the
								// sink gets AnnouncementStopped for this call's Id whether the
								// play ended normally or failed.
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
		/// Unlike StartAnnouncement, the assertion here is not caught, so a disposed call throws
		/// to the caller.
		/// </summary>
		void ICallTerm.StopAnnouncement()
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

		/// <summary>
		/// A recordId beginning with "sr:" forces speech recognition whatever recordMode was
		/// passed: "sr:menu" gives recordMode 1 and command list "menu". In record mode recordId is
		/// rewritten through the ref to the file name actually used; in SR mode it comes back
		/// unchanged.
		/// </summary>
		void ICallTerm.StartRecord(ref string recordId, string destinationId, int recordMode)
		{
			if (recordId != null && recordId.StartsWith("sr:"))
			{
				recordMode = 1;	//	is SR (speech recognition)
				destinationId = recordId.Substring(3);
			}

			// Unlike StartAnnouncement, errors here, including a failed disposed-call assertion or
			// a bad record URI, are logged and then rethrown to the caller.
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

								// The second delegate runs for each piece of recognized text and
								// forwards it as TermProceeding on a new term wrapper; failures
								// from EndCreateSR are only logged.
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

					// Any running recording is stopped before the new one starts; the stop is
					// queued on the processor ahead of the start.
					((ICallTerm)this).StopRecord();
					// recordUri is built before anything is queued, so an invalid destination
					// fails synchronously and reaches the caller.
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
								// Errors from BeginStartRecord are only logged here, because
								// StartRecord has already returned.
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
		/// Turns recordId into a file name, writes it back through the ref, and joins it with
		/// destinationId plus ".wav". For destinationId "C:\rec" and recordId "a:b/c" it yields
		/// "a_b_c" and a file URI for C:\rec\a_b_c.wav.
		/// </summary>
		private static Uri UriFromRecordId(string destinationId, ref string recordId)
		{
			if (recordId == null || recordId=="")
			{
				// With no recordId the current local time is used, with colons and slashes
				// replaced so it is a valid file name.
				recordId = string.Format("{0}", DateTime.Now.ToString().Replace(':', '_').Replace('/', '_'));
			}
			else
			{
				// Each of these characters is replaced by '_' so that recordId stays a single file
				// name and cannot add directories.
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
			// Uri(string) requires an absolute address, so a relative destinationId makes this
			// throw.
			return new Uri(System.IO.Path.Combine(destinationId, recordId) + ".wav");
		}

		/// <summary>
		/// The assertion is outside any try, so a disposed call throws to the caller. StartRecord
		/// calls this first so that the stop is queued ahead of the new start.
		/// </summary>
		void ICallTerm.StopRecord()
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

		void ICallTerm.Redirect(int direction, string cid, string called, int media)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Unlike the other media calls, there is no disposed assertion on the caller's thread;
		/// failures from EndActivate are only logged.
		/// </summary>
		void ICallTerm.Activate()
		{
			StaticObjects.Processor.Enqueue(
				delegate
				{
					if (call.IsDisposed)
						return;

					call.BeginActivate(delegate(IAsyncResult ar)
					{
						try
						{
							call.EndActivate(ar);
						}
						catch (Exception exc)
						{
							Logs.OnException(exc, this, "activating call", false);
						}
					});
				});
		}

		/// <summary>
		/// valueName is lowercased to match the keys ParseFaxModemParameters stores. A missing key
		/// throws ArgumentException, which StartFaxModem logs and rethrows.
		/// </summary>
		private static string GetFaxParameter(Dictionary<string, string> parameters, string valueName)
		{
			string value;
			if (!parameters.TryGetValue(valueName.ToLower(), out value))
				throw new ArgumentException(string.Format("fax/modem parameter '{0}' not found", valueName), "faxModemParameters");
			return value;
		}

		/// <summary>
		/// Every child of the root element must be a "par" node (any case) with name and value
		/// subnodes. For
		/// &lt;p&gt;&lt;par&gt;&lt;name&gt;Mode&lt;/name&gt;&lt;value&gt;fax&lt;/value&gt;&lt;/par&gt;&lt;/p&gt;
		/// the result is {"mode": "fax"}. Any other child, such as an XML comment, throws; a
		/// repeated name makes Dictionary.Add throw.
		/// </summary>
		private static Dictionary<string, string> ParseFaxModemParameters(string faxModemParametersXML)
		{
			var reader = System.Xml.XmlReader.Create(new System.IO.StringReader(faxModemParametersXML));
			var doc = new System.Xml.XmlDocument();
			doc.Load(reader);
			reader.Close();

			var parameters = new Dictionary<string, string>();

			foreach (System.Xml.XmlNode parameterNode in doc.DocumentElement.ChildNodes)
			{
				switch (parameterNode.Name.ToLower())
				{
					case "par":
						var name = XmlHelper.GetSubNodeInnerText(parameterNode, "name").ToLower();
						var value = XmlHelper.GetSubNodeInnerText(parameterNode, "value");
						Logs.Write("fax parameter '{0}' = '{1}'", name, value);
						parameters.Add(name, value);
						break;
					default:
						throw new Exception(string.Format("invalid node name '{0}'", parameterNode.Name));
				}
			}
			return parameters;
		}

		void ICallTerm.StartFaxModem(string faxModemParameters)
		{
			try
			{
				var parameters = ParseFaxModemParameters(faxModemParameters);

				var mode = GetFaxParameter(parameters, "mode");
				switch (mode.ToLower())
				{
					case "fax":
					{
						var action = GetFaxParameter(parameters, "action");
						string fileName;
						// filename is optional; when it is absent, fileName stays null and is
						// passed on as null.
						parameters.TryGetValue("filename", out fileName);

						bool sendOrReceive;
						switch (action.ToLower())
						{
							case "send":
								sendOrReceive = true;
								break;
							case "receive":
								sendOrReceive = false;
								break;
							default:
								throw new Exception(string.Format("invalid fax/modem action '{0}'", action));
						}
					
						// Parsing and the checks of mode and action all run before this point, so
						// bad parameters throw to the caller and nothing is queued.
						StaticObjects.Processor.Enqueue(
							delegate
							{
								if (call.IsDisposed)
									return;

								try
								{
									// The sink gets FaxModemFinished with 0 on success, or with -1
									// when EndFaxOperation or BeginFaxOperation throws.
									call.BeginFaxOperation(fileName, sendOrReceive, delegate(IAsyncResult ar)
									{
										try
										{
											call.EndFaxOperation(ar);
											call.SSK.InvokeCallbackAction(delegate(IMediaEventSink es) { es.FaxModemFinished(0, this); });
										}
										catch (Exception exc)
										{
											Logs.OnException(exc, this, "fax operation", false);
											call.SSK.InvokeCallbackAction(delegate(IMediaEventSink es) { es.FaxModemFinished(-1, this); });
										}
									});
								}
								catch (Exception exc)
								{
									Logs.OnException(exc, this, "fax operation", false);
									call.SSK.InvokeCallbackAction(delegate(IMediaEventSink es) { es.FaxModemFinished(-1, this); });
								}
							});
					} break;
					default:
						throw new Exception(string.Format("invalid fax/modem mode '{0}'", mode));
				}
			}
			catch (Exception exc)
			{
				Logs.OnException(exc, this, "creating fax session", true);
				throw;
			}
		}

		void ICallTerm.StopFaxModem()
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Proxy class used to link two interfaces: ITerm and ICallTerm. Contains only one Call as its private member, other data
		/// are extracted from it on demand
		/// </summary>
		private readonly Softswitch.AbstractCall call;
		private readonly Dictionary<TermParamType, string> parameters = new Dictionary<TermParamType, string>();

		/// <summary>
		/// Initializes a new instance of the <see cref="AbstractCallWrapper"/> class.
		/// </summary>
		/// <param name="call">The Call wrapped by this object.</param>
		public AbstractCallWrapper(Softswitch.AbstractCall call)
		{
			if (call == null)
				throw new ArgumentNullException();

			this.call = call;
		}

		/// <summary>
		/// Converts instance of objects to string
		/// </summary>
		/// <returns>
		/// A <see cref="String"/> that represents the current <see cref="AbstractCallWrapper"/>.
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
		/// Maps input to ReceiveOnly and output to SendOnly. A value outside the four named members
		/// throws ArgumentException.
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
		/// Context lookup and direction conversion happen inside the queued delegate, so an unknown
		/// context id or bad direction is only logged and never reaches the caller.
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
						// The completion delegate gets null on success and logs any exception it
						// is given.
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
		/// typeStr is parsed case-insensitively, so an unknown name throws from Enum.Parse and is
		/// rethrown. value starts as "", so description and any type not listed return an empty
		/// string. state returns "2" if disposed, "1" if answered, otherwise "0".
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
		/// Only "dtmf" (any case) is handled: "on" (any case) enables the detector and any other
		/// value disables it. Other types are ignored, and errors are logged without being
		/// rethrown.
		/// </summary>
		void ITerm.SetParam(string type, string value)
		{
			try
			{
				if (type.ToLower() == "dtmf")
				{
					call.SwitchDtmfDetector(value.ToLower() == "on");
				}
			}
			catch (Exception exc)
			{
				Logs.OnException(exc, this, "setting term param", false);
			}
		}

		void ITerm.Release(int cause)
		{
			try
			{
				// The cause is translated on the caller's thread, so a translation error, like a
				// failed assertion, is logged and rethrown.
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
				// A snapshot of the call's contexts is indexed by offset. With two contexts,
				// offset 1 returns the second with isLast true and offset 2 throws. A negative
				// offset fails in the List indexer and is also rethrown.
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
