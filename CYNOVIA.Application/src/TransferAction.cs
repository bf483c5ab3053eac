/*
 * Transfers the session's call to one of several destinations, tried in order. A blind transfer
 * sends a SIP REFER on the call. A bridged transfer places a second call B and joins caller A and
 * B in one media context. Each destination is routed and attempted, and if it is not answered the
 * next one follows; the shared answered flag stops the chain. In bridged mode, DTMF from B can
 * dial a third party C into the same context, and if B hangs up after C has answered, C takes B's
 * place.
 */
using System;
using CYNOVIA.Softswitch;
using System.Xml.Linq;

namespace CYNOVIA.Application
{
    [Action("transfer")]
    public class TransferAction : Action
    {
        /// <summary>
        /// These are the digits and announcement names used by the conference menu driven from call
        /// B's DTMF. The announcement names are passed as player descriptors.
        /// </summary>
        const string conferenceDigit = "*";
        const string numberTerminatingDigit = "#";
        const string callCErrorAnnouncement = "error";
        const string enterPhoneAnnouncement = "enter_phone";

        private Session session;

        /// <summary>
        /// States of B's DTMF menu. talking is the start. * moves to enteringPhone, and # dials C,
        /// giving callingC. C answering moves to talkingWithC, but only if B is still alive.
        /// </summary>
        private enum ConferencingState
        {
            talking, enteringPhone, callingC, talkingWithC
        };

        /// <summary>
        /// Bridge context of the latest bridged attempt. A new destination replaces it, so each
        /// per-attempt timer keeps its own copy.
        /// </summary>
        private Context context;
        /// <summary>
        /// A is the session's call, B the transfer target, and C the conference party dialed from
        /// B. After B hangs up with C answered, callB points to C's call.
        /// </summary>
        private CYNOVIA.Softswitch.AbstractCall callA;
        private CYNOVIA.Softswitch.AbstractCall callB;
        private CYNOVIA.Softswitch.AbstractCall callC;

        /// <summary>
        /// Set only when a ringbacktone attribute is given. Later callbacks test for non-null to
        /// know they must stop the tone on A or in the context.
        /// </summary>
        CYNOVIA.Softswitch.PlayerDescription ringbacktonePlayerDescription;

        /// <summary>
        /// Set once a blind REFER succeeds or call B answers. It is checked before each next
        /// destination, by the maxtime timers and by A's Disposed handler.
        /// </summary>
        private bool answered = false;

        #region callC-related fields

        CdrEventSink callC_CDR;
        private ConferencingState conferencingState;
        /// <summary>
        /// Holds the digits B typed after *, and is reset on each new *.
        /// </summary>
        private string enteredPhone;

        #endregion

        public override IAsyncResult BeginExecute(Session session, XElement e, AsyncCallback userCallback)
        {
            this.session = session;
            Operation op = new Operation(userCallback);
            // Example: value "100;200" gives two destinations, tried in that order.
            string[] destinations = session.GetAttribute(e, "value").Split(';');
            BeginExecute(session, e, op, destinations,0);
            return op;

        }

        /// <summary>
        /// Tries values[index] and, when that attempt completes, recurses with index + 1. Only the
        /// last destination gets raiseEvents, so for "a;b;c" only c's failure can raise the
        /// callfailure or maxtime events. The whole operation completes when a destination answers
        /// or the list runs out.
        /// </summary>
        private void BeginExecute(Session session, XElement e, Operation op, string[] values, int index)
        {
            if (!answered && index < values.Length)
            {
                BeginExecute(session, e, values[index], index == (values.Length - 1),
                    ar =>
                    {
                        try
                        {
                            // Any exception from ending this attempt or starting the next one
                            // completes the whole transfer with that exception and stops the
                            // chain.
                            EndExecute(ar);
                            BeginExecute(session, e, op, values, index + 1);
                        }
                        catch (Exception exc)
                        {
                            op.DoCallbackWithException(exc);
                        }
                    }
                    );
            }
            else
            {
                op.DoCallback();
            }


        }

        private IAsyncResult BeginExecute(Session session, XElement e, string value, bool raiseEvents, AsyncCallback userCallback)
        {
            this.session = session;
            // Each attempt replaces the CDR sink used for call C, so the sink belongs to the
            // latest destination.
            callC_CDR = new CdrEventSink(session.applicationServer, session.ClientData, session.applicationServer.cdrWriter);

            Operation op = new Operation(userCallback);

            // Route lookup is asynchronous. An unroutable value or an invalid mode throws inside
            // this callback and completes the attempt with that exception.
            session.BeginGetRoute(value,
                ar =>
                {
                    try
                    {
                        AbstractCallUri targetUri = session.EndGetRoute(ar);
                        BeginExecute(session,op,targetUri,e,raiseEvents);                        
                    }
                    catch (Exception exc)
                    {
                        op.DoCallbackWithException(exc);
                    }
                }
                );

            return op;
        }


        private void BeginExecute(Session session, Operation op,AbstractCallUri targetUri, XElement e, bool raiseEvents)
        {
            bool isBlindTransfer;
            // Flags are words separated by ';' or ','. blind wins if both blind and bridged
            // appear. A mode with neither, such as "disablehold" alone, throws ArgumentException.
            string mode = session.GetOptionalAttribute(e, "mode");
            if (mode == null)
            {
                mode = "bridged";
            }

            if (ModeContainsFlag(mode, "blind"))
            {
                isBlindTransfer = true;
            }
            else if (ModeContainsFlag(mode, "bridged"))
            {
                isBlindTransfer = false;
            }
            else
            {
                throw new ArgumentException(string.Format("invalid transfer mode '{0}'", mode));
            }

            if (isBlindTransfer)
            {
                BeginBlindTransfer(op, mode, session, targetUri, raiseEvents);
            }
            else
            {
                BeginBridgedTransfer(op, mode, session, e, targetUri, raiseEvents);
            }
        }

        private void BeginBlindTransfer(Operation op, string mode, Session session, AbstractCallUri uri, bool raiseEvents)
        {
            // The session is told the call is answered before the REFER is sent, whatever the
            // REFER's outcome.
            session.RaiseCallAnswered(session.Call);

            session.Call.SipCallInstance.SendRefer(uri,
                null,
                
                (Exception exc) =>
                {
                    bool raisedEvent = false;
                    // A successful REFER marks the transfer answered, so no further destination is
                    // tried.
                    answered = exc == null;
                    if (exc != null)
                    {
                        Logs.WriteToLog(LogModule.callsessions, session, LogLevel.trace_normal, "transfer failed: {0}", exc.Message);

                        if (exc is SessionInitiationFailedException)
                        {
                            // Only the last destination raises events. lastError gets the numeric
                            // SIP status, for example 486, and the callfailure event receives the
                            // same text.
                            if (raiseEvents)
                            {
                                SessionInitiationFailedException sipExc = exc as SessionInitiationFailedException;
                                session.SetSessionVariable("lastError", ((int)sipExc.statusCode).ToString());
                                raisedEvent = session.RaiseEvent("callfailure", ((int)sipExc.statusCode).ToString());
                            }
                        }
                        else
                        {
                            session.OnException(exc, "transferring call");
                        }
                    }

                    // If a callfailure handler took over (RaiseEvent returned true), the operation
                    // stays open. Otherwise the attempt completes and the next destination, if
                    // any, is tried.
                    if (!raisedEvent)
                    {
                        op.DoCallback();
                    }

                }
                );
        }

        /// <summary>
        /// Calls the target and bridges it with the current call once the target answers.
        /// </summary>
        private void BeginBridgedTransfer(Operation op, string mode, Session session,
            XElement e, AbstractCallUri targetUri, bool raiseEvents)
        {
            SoftswitchKernel ssk = session.applicationServer.ssk;

            // A is kept in a field so that the disposal handlers, the DTMF menu and BeginInterrupt
            // can reach it.
            callA = session.Call;

            session.RaiseCallAnswered(session.call);

            // at first, B is not answered
            bool callBAnswered = false;

            // <PrepareRbt>
            // See if call has ringbacktone attribute.
            string rbt = session.GetOptionalAttribute(e, "ringbacktone");
            // With a tone, A hears the file while B rings, and A and B join the context only after
            // B answers. The file is resolved relative to the current call XML location and
            // repeated up to 1000 times. Without a tone, A and B join the context right away.
            if (!string.IsNullOrEmpty(rbt))
            {
                // --bridge context should be created right after A is answered
                string rbtFile = System.IO.Path.Combine(session.CurrentRootNodeCallXmlLocation.LocalPath,rbt);
                ringbacktonePlayerDescription = new PlayerDescription() { Descriptor = rbtFile, RepeatCount = 1000 };
                callA.BeginPlayAnnouncement(ringbacktonePlayerDescription,
                    delegate(Exception exc)
                    {
                        if (exc != null)
                        {
                            session.OnException(exc, "playing ringback tone");
                        }
                    }
                    );
            }
            // <PrepareRbt/>

            bool addToContextBeforeAnswer;
            if (!string.IsNullOrEmpty(rbt))
            {
                addToContextBeforeAnswer = false;
            }
            else
            {
                addToContextBeforeAnswer = true;
            }
            Logs.WriteToLog(LogModule.callsessions, this,
                LogLevel.trace_normal, "<transfer/> addToContextBeforeAnswer = {0}, ringbacktone = '{1}'", addToContextBeforeAnswer, rbt);

            // A new context is created for each attempt. The word proxydtmf in the mode turns on
            // that context's proxyDtmf flag.
            context = ssk.CreateContextInternal(false);
            context.proxyDtmf = ModeContainsFlag(mode, "proxydtmf");


            callB = session.BeginCreateOutgoingCall(targetUri, e,
                delegate(Exception exc)
                {
                    // remove handler because call B might be alive and it can generate DTMF at any time

                    // <DeactivateRbt>
                    if (ringbacktonePlayerDescription!=null)
                    {
                        // This runs on both outcomes, so A stops hearing ringback whether B
                        // answered or failed.
                        callA.BeginStopAnnouncement();
                    }
                    // </DeactivateRbt>

                    if (exc != null)
                    {
                        bool raisedEvent = false;

                        exc = Logs.GetInnerException(exc);

                        if (exc is SessionInitiationFailedException)
                        {
                            Logs.WriteToLog(LogModule.callsessions, session, LogLevel.trace_normal, "transfer failed: {0}", exc.Message);
                            SessionInitiationFailedException e1 = (SessionInitiationFailedException) exc;
                            // Integer division picks out 3xx redirects: 302 / 100 is 3. If a
                            // Contact header is present, the whole attempt restarts at the parsed
                            // contact, keeping the original auth user and password. This callback
                            // then ends without completing the operation.
                            if ((int)e1.statusCode / 100 == 3)
                            {
                                string contact = e1.headers["Contact"];
                                if(contact!=null)
                                {
                                    AbstractCallUri newUri=new AbstractCallUri(AbstractCallUri.ParseUri(contact),targetUri.AuthUser,targetUri.AuthPassword);
                                    Logs.WriteToLog(LogModule.callsessions, session, LogLevel.trace_normal, "redirecting transfer on received 3xx response {0} to new destination '{1}'", e1.statusCode,newUri);
                                    BeginExecute(session, op, newUri, e, raiseEvents);
                                    return;
                                }
                            }
                            // Without a usable redirect, only the last destination records
                            // lastError, raises callfailure and writes the failed-before-talk CDR
                            // record.
                            if (raiseEvents)
                            {
                                session.SetSessionVariable("lastError", ((int)e1.statusCode).ToString());
                                raisedEvent = session.RaiseEvent("callfailure", ((int)e1.statusCode).ToString());
                                session.cdr.OnDestroyedB_BeforeTalk(e1.statusCode, e1.statusText);
                            }
                        }
                        else
                        {
                            // Non-SIP failures are reported through the session. They complete the
                            // attempt, since no event was raised.
                            session.OnException(exc, "calling B");
                        }

                        if (!raisedEvent)
                        {
                            op.DoCallback();
                        }
                    }
                    else
                    {
                        // if call A is not answered, answer it
                        if (!callA.CallIsAnswered)
                        {
                            // Activation errors are reported through the session and do not fail
                            // the transfer.
                            callA.BeginActivate(
                                ar =>
                                {
                                    try
                                    {
                                        callA.EndActivate(ar);
                                    }
                                    catch (Exception exc1)
                                    {
                                        session.OnException(exc1, "activating call A");
                                    }
                                }
                                );
                        }

                        // if call A was in RBT, it should be added to context, now
                        // same with call B
                        if (addToContextBeforeAnswer == false)
                        {
                            callA.BeginAddToContext(context,MediaDirection.Both);
                            callB.BeginAddToContext(context,MediaDirection.Both);
                        }

                        callBAnswered = true;
                        // Setting answered stops the destination chain and disarms both the
                        // maxtime timer and A's Disposed handler for this attempt.
                        answered = true;

                        // notify CDR, flow: EVENT_RECEIVED_SESSION_PROGRESS_INFO -> EVENT_ANSWERED_INCALL_AFTER_TALK
                        session.cdr.OnAnsweredB(callB, session);

                        // support recording
                        string recordAudioUri = session.GetOptionalAttribute(e, "recordaudio");
                        if (recordAudioUri != null)
                        {
                            // A non-mailto recordaudio URI throws here, inside B's answer
                            // callback. Otherwise recording starts on the bridge context, and mail
                            // errors are posted to the client.
                            Uri uri = new Uri(recordAudioUri);
                            if (uri.Scheme != "mailto")
                            {
                                throw new ArgumentException("only mailto URI is allowed");
                            }

                            context.StartRecord(new RecorderDescription(uri, 
                                delegate(Exception exc2)
                                {
                                    if (exc2 != null)
                                    {
                                        session.crd.PostExceptionToClient(session, exc2, "sending recorded message by email");
                                    }
                                })
                                );
                        }

                        // A's disposal and B's disposal determine CDR EVENT_DESTROYED_INCALL_AFTER_TALK
                        callA.DisposedByRemoteSide += delegate()
                        {
                            // Dispose call B and the context
                            try
                            {
                                // When A hangs up from its side, the context and B are torn down.
                                // B's destroying-after-talk CDR record is written only if B was
                                // still alive.
                                if (!context.IsDisposed)
                                {
                                    context.Dispose();
                                }

                                if (callB != null && !callB.IsDisposed)
                                {
                                    // notify CDR, flow: EVENT_ANSWERED_INCALL_AFTER_TALK -> EVENT_DESTROYED_INCALL_AFTER_TALK
                                    session.cdr.OnDestroyingB_AfterTalk();

                                    callB.ReleaseAndDispose();
                                }
                            }
                            catch (Exception exc1)
                            {
                                Logs.OnException(exc1, session, null, true);
                            }
                            callA = null;
                        };

                        callB.DisposedByRemoteSide += delegate()
                        {
                            try
                            {
                                // notify CDR, flow: EVENT_ANSWERED_INCALL_AFTER_TALK -> EVENT_DESTROYED_INCALL_AFTER_TALK
                                session.cdr.OnDestroyedB_AfterTalk();

                                // Dispose A if and only if C doesn't exist / isn't disposed, or still rings.
                                if (callC != null && !callC.IsDisposed && conferencingState == ConferencingState.talkingWithC)
                                {
                                    return;
                                }                            

                                if (!context.IsDisposed)
                                {
                                    context.Dispose();
                                }

                                if (callA != null && !callA.IsDisposed)
                                {
                                    callA.ReleaseAndDispose();
                                }
                            }
                            catch (Exception exc1)
                            {
                                Logs.OnException(exc1, session, null, true);
                            }
                            callB = null;                            
                        };

                        // The DTMF conference menu is installed on B unless the mode contains
                        // disablehold.
                        if (!ModeContainsFlag(mode, "disablehold"))
                        {
                            callB.DtmfEventHandlers.Add(new DtmfEventHandler(callB_dtmfEventHandler));
                        }

                        // leg B can finish by itself
                        callB.DisposedByRemoteSide += delegate()
                        {
                            // This is a second handler on the same event. B hanging up ends the
                            // transfer step, unless C is talking and is about to take B's place.
                            if (callC != null && !callC.IsDisposed && conferencingState == ConferencingState.talkingWithC)
                            {
                                return;
                            }
                            op.DoCallback();                            
                        };

                        // B is reported as the answered call only after all its handlers are in
                        // place.
                        session.RaiseCallAnswered(callB);
                    }
                }
                );

            // Recorded as soon as the outgoing call has been started, before its outcome is known.
            session.cdr.OnCallingB(targetUri);

            // <PrepareRbt>
            // Call A may be originated inside a virtual context.
            if (addToContextBeforeAnswer == true)
            {
                callA.BeginAddToContext(context,MediaDirection.Both);
                callB.BeginAddToContext(context,MediaDirection.Both);
            }
            // </PrepareRbt>

            callA.Disposed += delegate()
                {
                    // don't shutdown the call here if A answered prematurelly but B didn't answer yet
                    // It will be freed within timeout or by DisposedByRemoteSide event handler 
                    // for callB
                    if (!answered)
                    {
                        // A ended before B answered. B is released with a destroying-before-talk
                        // CDR record and the context is disposed. After an answer this handler
                        // does nothing.
                        if (!callB.IsDisposed)
                        {
                            // notify CDR, flow: INCALL_TALKING -> EVENT_DESTROYED_INCALL_BEFORE_TALK
                            session.cdr.OnDestroyingB_BeforeTalk();

                            callB.ReleaseAndDispose();
                        }
                        context.Dispose();
                    }
                };
            
            string maxtime = session.GetOptionalAttribute(e, "maxtime");
            if (maxtime != null)
            {
                TimeSpan limit = TimeSpanConvertor.TimeSpanFromStr(maxtime);
                // this target's call and bridge: a later target's attempt has its own timer
                CYNOVIA.Softswitch.AbstractCall attemptCallB = callB;
                Context attemptContext = context;
                // The limit applies only while B is unanswered. If it fires first, B and its
                // context are released. The maxtime event is raised only for the last destination,
                // because with raiseEvents false RaiseEvent is never called. If no handler takes
                // over, the attempt completes and the next destination is tried.
                ssk.delayedEvents.Add(limit,
                    delegate()
                    {
                        if (answered || attemptCallB.IsDisposed)
                        {
                            return;
                        }
                        attemptCallB.ReleaseAndDispose();
                        attemptContext.Dispose();
                        if ((!raiseEvents) || (!session.RaiseEvent("maxtime", null)))
                        {
                            op.DoCallback();
                        }
                    }
                )
                    ;
            }
        }


        public override void EndExecute(IAsyncResult ar)
        {
            Operation.End(ar);
        }

        /// <summary>
        /// Tears down the current attempt's B and context and stops any tone on A. The operation is
        /// not completed here.
        /// </summary>
        public override void BeginInterrupt()
        {
            if (callB != null && !callB.IsDisposed)
            {
                callB.ReleaseAndDispose();
            }

            if (context != null)
            {
                context.Dispose();
            }
            if (callA != null)
            {
                callA.BeginStopAnnouncement();
            }
        }

        /// <summary>
        /// Exact, case-sensitive word match. "blind,proxydtmf" contains both blind and proxydtmf,
        /// but "Blind", or " blind" with a leading space, does not match. A null mode gives false.
        /// </summary>
        private bool ModeContainsFlag(string mode, string flag)
        {
            if (mode != null)
            {
                foreach (string word in mode.Split(';', ','))
                {
                    if (word == flag)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        // Handles DTMFs coming from practically any source and either 
        // [1] does conferencing, if call B being on hold is generating
        //     requests for creating call C,
        // [2] notifies user with DTMF event of current call, by passing
        //     true by passing DTMF return code,
        // [3] notifies user with DTMF event of any other call, by passing
        //     false as DTMF return code.
        private bool callB_dtmfEventHandler(string dtmf)
        {
            // Example: B presses *, 5, 5, #. The menu moves from talking to enteringPhone,
            // collects "55", then looks up a route for it. Once C's call is started, the state
            // becomes callingC.
            switch (conferencingState)
            {
                case ConferencingState.talking:
                    if (dtmf == conferenceDigit)
                    {
                        conferencingState = ConferencingState.enteringPhone;
                        callB.BeginPlayAnnouncement(new PlayerDescription() { Descriptor = enterPhoneAnnouncement },
                            delegate(Exception exc)
                            {
                            }
                            );
                        enteredPhone = "";
                        // and don't alert user
                        return true;
                    }
                    // alert user
                    return false;
                case ConferencingState.enteringPhone:
                    if (dtmf == numberTerminatingDigit)
                    {
                        callB.BeginStopAnnouncement();
                        try
                        {
                            // A missing router is handled like a routing failure: it is reported
                            // through the session and B hears the error announcement.
                            if (session.ClientData.Router == null)
                            {
                                throw new CallXmlException("no router available");
                            }
                            session.ClientData.Router.BeginGetRoute(enteredPhone,
                                OnCallCRouteResolved
                            );
                        }
                        catch (Exception exc)
                        {
                            session.OnException(exc, "calling C",false);
                            OnFailedCallC();
                        }
                    }
                    else
                    {
                        enteredPhone += dtmf;
                    }
                    // and don't do anything with user's digits, since client instructs sessions
                    // when participant C's started or dropped.
                    break;
                case ConferencingState.callingC:
                    // * while C is still ringing cancels C and returns to talking. Once C has
                    // answered, the state is talkingWithC, which no case handles, so digits only
                    // reach the final return false.
                    if (dtmf == conferenceDigit && !callC.IsDisposed)
                    {
                        callC.ReleaseAndDispose();
                        conferencingState = ConferencingState.talking;
                        if (ringbacktonePlayerDescription != null)
                        {
                            context.BeginStopAnnouncement();
                        }
                    }
                    break;
            }
            return false;
        }

        private void OnFailedCallC()
        {
            // Errors from playing this prompt are ignored.
            callB.BeginPlayAnnouncement(new PlayerDescription() { Descriptor = callCErrorAnnouncement },
                  delegate(Exception exc)
                  {
                  }
                  );
        }

        private void OnCallCRouteResolved(IAsyncResult ar)
        {
            try
            {
                // A null route falls back to the client's default outbound proxy, with the typed
                // digits as the number. With neither, NoRouteException is thrown and caught below.
                AbstractCallUri? newTargetUri = session.ClientData.Router.EndGetRoute(ar);
                if (!newTargetUri.HasValue)
                {
                    if (session.ClientData.DefaultOutboundProxy.HasValue)
                    {
                        newTargetUri =
                            new AbstractCallUri(session.ClientData.DefaultOutboundProxy.Value, enteredPhone);
                    }
                    else
                    {
                        throw new NoRouteException(enteredPhone);
                    }
                }
                
                bool callCAnswered = false;

                // C is placed using A's caller id. Its callback stops the context tone. On failure
                // it writes C's CDR record for SIP errors, plays the error prompt to B and returns
                // the menu to talking.
                callC = callA.SSK.BeginCreateCall(callA.CallerId, newTargetUri.Value,
                      delegate(Exception exc)
                      {
                          if (ringbacktonePlayerDescription != null)
                          {
                              context.BeginStopAnnouncement();
                          }

                          if (exc != null)
                          {
                              if (exc is SessionInitiationFailedException)
                              {
                                  SessionInitiationFailedException sipExc = exc as SessionInitiationFailedException;
                                  callC_CDR.OnDestroyedB_BeforeTalk(sipExc.statusCode, sipExc.statusText);
                              }
                              session.OnException(exc, "calling C", false);
                              OnFailedCallC();
                              conferencingState = ConferencingState.talking;

                              return;
                          }
                          callCAnswered = true;
                          callC_CDR.OnAnsweredB(callC, session);
                          // talkingWithC is entered only if B is still up. In that state, B
                          // hanging up hands the call over to C instead of ending the transfer.
                          if (callB != null && !callB.IsDisposed)
                          {
                              conferencingState = ConferencingState.talkingWithC;
                          }
                      });
                // notify CDR
                callC_CDR.OnServicingA(callB.CalledId.CalledNumber,null);
                callC_CDR.OnCallingB(newTargetUri.Value);

                // Joining B's context puts C in the same media bridge as A and B.
                callC.BeginAddToContext(context,MediaDirection.Both);

                // Play ringback tone.
                if (ringbacktonePlayerDescription != null)
                {
                    // Ringback is played into the whole context while C rings. It is stopped by
                    // C's callback or by B pressing *.
                    context.BeginPlayAnnouncement(ringbacktonePlayerDescription,
                        delegate(Exception exc)
                        {
                        }
                        );
                }

                // callC terminates -> switch back to call B                
                callC.DisposedByRemoteSide += delegate()
                {
                    if (callCAnswered)
                    {
                        callC_CDR.OnDestroyedB_AfterTalk();
                    }

                    // After C hangs up, A is released only if B is already gone. Otherwise A and B
                    // keep talking.
                    if (callB==null || callB.IsDisposed)
                    {
                        if (!context.IsDisposed)
                        {
                            context.Dispose();
                        }

                        if (callA != null && !callA.IsDisposed)
                        {
                            callA.ReleaseAndDispose();
                        }
                    }
                };

                // callB terminates -> switch to call C
                callB.DisposedByRemoteSide += delegate()
                {
                    // If call C has been dropped while it was trying to answer, just drop it.
                    if (!callCAnswered)
                    {
                        // B left while C was still ringing, so C is dropped too and its CDR is
                        // closed.
                        callC.ReleaseAndDispose();
                        callC_CDR.OnDestroyedA();
                        return;
                    }

                    // C becomes the new B. The menu returns to talking, the new B gets its own
                    // DTMF handler, and if A is later disposed by its remote side, C's CDR gets
                    // the destroyed-A record.
                    callB = callC;
                    callC = null;
                    conferencingState = ConferencingState.talking;

                    // This enables B talking to A, etc.
                    callB.DtmfEventHandlers.Add(new DtmfEventHandler(callB_dtmfEventHandler));

                    callA.Disposed += delegate()
                        {
                            if (callA.IsDisposedByRemoteSide)
                            {
                                callC_CDR.OnDestroyedA();
                            }
                        };

                };

                // Set after C's call and handlers are in place, so * from B now cancels C.
                conferencingState = ConferencingState.callingC;
            }
            catch (Exception exc)
            {
                // Routing and call-creation errors end here. They are reported through the session
                // and B hears the error announcement.
                session.OnException(exc, "calling C", false);
                OnFailedCallC();
            }
        }
    }
}
