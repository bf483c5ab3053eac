/*
 * Runs the "call" action from the call script. It resolves one or more destinations from the
 * element's value attribute and dials them one after another as outgoing B-legs of the session.
 * The public BeginExecute either picks a random option or splits the value on ';'. A recursive
 * chain then routes each value through session.BeginGetRoute, places the call, and starts the next
 * value only after the previous operation completes. That operation completes on disposal of the
 * call, on maxtime expiry or on failure. Only the last value reports failures as script events.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using CYNOVIA;
using CYNOVIA.Softswitch;

namespace CYNOVIA.Application
{
	[Action("call")]
	public class CallAction : Action
	{
		public override IAsyncResult BeginExecute( Session session, XElement xElement, AsyncCallback userCallback )
		{
			Operation op = new Operation( userCallback );
			string attrValue = session.GetAttribute( xElement, "value" );
			// The literal value "$rand_from_options;" means dial one randomly chosen option child
			// instead of the value itself.
			if( attrValue == "$rand_from_options;" )
			{
				BeginExecute( session, xElement, op, new[] { GetOneOfValuesFromList( xElement ) }, 0 );
				return op;
			}

			// Any other value is a ';'-separated list dialed in order, so "a;b" yields the entries
			// "a" and "b".
			var arr = attrValue.Split( ';' );
			BeginExecute( session, xElement, op, arr, 0 );
			return op;
		}

		/// <summary>
		/// Keeps only options whose value parses to a URI with both a host and a user, then returns
		/// one picked by Session.GetRandomInteger; throws CallXmlException when none qualify.
		/// </summary>
		private string GetOneOfValuesFromList( XElement xElement )
		{
			var allValues = ( from x in xElement.Elements( "option" )
							  let value = (string)x.Attribute( "value" )
							  where !string.IsNullOrEmpty( value )
							  select AbstractCallUri.ParseUri( value ) )
							  .Where( x => ! string.IsNullOrEmpty( x.Host ) && ! string.IsNullOrEmpty( x.User ) ).ToList();
			if( allValues.Count == 0 )
			{
				throw new CallXmlException( "no options for <call> value" );
			}
			return allValues[ Session.GetRandomInteger( allValues.Count ) ].ToString();
		}

		/// <summary>
		/// Recursive step over values: an index past the end completes op; otherwise it dials
		/// values[index] with raiseEvent true only for the last entry, and moves to index + 1 when
		/// that call's operation completes. If EndExecute throws, the chain stops and op completes
		/// with that exception.
		/// </summary>
		void BeginExecute( Session session, XElement e, Operation op, string[] values, int index )
		{
			if( index >= values.Length )
			{
				op.DoCallback();
				return;
			}

			BeginExecute( session, e, values[ index ], index == values.Length - 1, ( ar ) =>
			{
				try
				{
					EndExecute( ar );
					BeginExecute( session, e, op, values, index + 1 );
				}
				catch( Exception exc )
				{
					op.DoCallbackWithException( exc );
				}
			} );
		}

		/// <summary>
		/// Refuses to start while the session still holds an undisposed call, resolves the value to
		/// a route, then hands it to the dialing overload; routing errors complete op with the
		/// exception.
		/// </summary>
		IAsyncResult BeginExecute( Session session, XElement xElement, string value, bool raiseEvent, AsyncCallback userCallback )
		{
			Operation op = new Operation( userCallback );
			if( session.call != null && !session.call.IsDisposed )
				throw new InvalidOperationException( "session already has a call" );

			session.BeginGetRoute( value, ( ar ) =>
			{
				try
				{
					AbstractCallUri callUri = session.EndGetRoute( ar );
					BeginExecute( session, op, callUri, raiseEvent, xElement );
				}
				catch( Exception exc )
				{
					op.DoCallbackWithException( exc );
				}
			} );
			return op;
		}

		/// <summary>
		/// The new call is stored in session.call before the handlers below are attached; the
		/// creation callback handles failure, 3xx redirects and answer.
		/// </summary>
		void BeginExecute( Session session, Operation op, AbstractCallUri targetUri, bool raiseEvent, XElement e )
		{
			SoftswitchKernel ssk = session.applicationServer.ssk;

			if( session.call != null && !session.call.IsDisposed )
				throw new InvalidOperationException( "session already has active call" );

			bool callAnswered = false;
			session.call = session.BeginCreateOutgoingCall( targetUri, e, ( exc ) =>
			{
				if( exc != null )
				{
					exc = Logs.GetInnerException( exc );
					if( exc is SessionInitiationFailedException )
					{
						Logs.WriteToLog( LogModule.ServerSide, session, LogLevel.sip, "call failed: {0}", exc.Message );
						SessionInitiationFailedException se = (SessionInitiationFailedException)exc;
						session.cdr.OnDestroyedB_BeforeTalk( se.statusCode, se.statusText );

						// A 3xx response with a Contact header redials the Contact URI with the
						// original auth user and password, reusing the same op.
						if( (int)se.statusCode / 100 == 3 )
						{
							var contactUri = se.headers[ "Contact" ];
							if( contactUri != null )
							{
								var uri = AbstractCallUri.ParseUri( contactUri );
								var newAbsUri = new AbstractCallUri( uri, targetUri.AuthUser, targetUri.AuthPassword );
								Logs.WriteToLog( LogModule.ServerSide, session, LogLevel.sip, "redirecting call on received 3xx response {0} to new destination '{1}'", se.statusCode, newAbsUri );
								BeginExecute( session, op, newAbsUri, raiseEvent, e );
								return;
							}
						}

						// Only the last destination turns a failure into lastError and a
						// callfailure event; earlier ones complete op with the exception instead.
						if( raiseEvent )
						{
							session.SetSessionVariable( "lastError", ( (int)se.statusCode ).ToString() );
							session.RaiseEvent( "callfailure", ( (int)se.statusCode ).ToString() );
						}
						else
						{
							op.DoCallbackWithException( exc );
						}
					}
					else
					{
						session.OnException( exc, "calling B" );
					}
					return;
				}

				callAnswered = true;
				session.RaiseEvent("answer", null);
				session.cdr.OnAnsweredB(session.call, session);
				// The CDR record written after talk depends on whether the remote side ended the
				// answered call.
				session.call.Disposed += () =>
					{
						if(session.call.IsDisposedByRemoteSide)
							session.cdr.OnDestroyingB_AfterTalk();
						else
							session.cdr.OnDestroyedB_AfterTalk();
					};
			} );

			session.SetCallEventHandlers();
			// Disposal of the call completes op, which is what lets the next destination in the
			// chain start.
			session.call.Disposed += () =>
			{
				Logs.WriteToLog( LogModule.ServerSide, session, LogLevel.sip, "session ended executing 'call' action on disposing of call" );
				op.DoCallback();
			};

			session.RaiseCallAnswered(session.call);

			session.cdr.OnCallingB(targetUri);

			string tempMaxTime = session.GetOptionalAttribute(e, "maxtime");
			if (tempMaxTime != null)
			{
				TimeSpan maxtime = TimeSpanConvertor.TimeSpanFromStr(tempMaxTime);
				// After maxtime, an unanswered and undisposed call is released; op completes
				// unless raiseEvent is set and RaiseEvent returns true. With maxtime 30 s and no
				// answer, the call is released at 30 s.
				ssk.delayedEvents.Add(maxtime, () =>
				{
					if (callAnswered || session.call.CallIsAnswered)
						return;
					if (session.call.IsDisposed)
						return;
					// A SIP call whose INVITE session is still in the Null state is left running
					// when maxtime is under 100 ms.
					if (session.call is SipCall && 
						((SipCall)session.call).InviteSessionState == SessionState.Null &&
						maxtime.TotalMilliseconds < 100)
					{
						return;
					}
					session.call.ReleaseAndDispose();
					if (!raiseEvent || !session.RaiseEvent("maxtime", null))
						op.DoCallback();
				});
			}
		}

		public override void EndExecute( IAsyncResult ar )
		{
			Operation.End( ar );
		}
	}
}
