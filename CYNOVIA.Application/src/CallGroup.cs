/*
 * Runs the "callgroup" action from the call script. It finds a named group under a callgroups
 * element, reads its mode and callgroupitem children, and dials the items, bridging caller A with
 * the B-leg that answers. BeginExecute locates the group by walking up the script tree, builds the
 * item list, optionally rotates it by the firstitem attribute and hands it to an Operation
 * subclass chosen by mode. SerialCallOperation tries items in order, moving on after a failure or
 * a maxtime timeout. ParallelCallOperation dials all routes together and releases the rest once
 * one answers. An operation completes on remote disposal of the answered B-leg, or when the last
 * item fails or times out and no script handler takes over.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using CYNOVIA;
using System.IO;
using CYNOVIA.Softswitch;

namespace CYNOVIA.Application
{
    [Action("callgroup")]
    class CallGroup : Action
    {
        /// <summary>
        /// A group name that cannot be found is a script error, not an empty dial.
        /// </summary>
        public override IAsyncResult BeginExecute(Session session, XElement e, AsyncCallback userCallback)
        {
            string name = session.GetAttribute(e, "value");
            XElement groupNode = FindCallGroup(e, name);
            if (groupNode == null)
                throw new CallXmlException(string.Format("call group '{0}' not found", name));
            return BeginExecute(session, e, name, groupNode, userCallback);
        }

        IAsyncResult BeginExecute(Session session, XElement e, string groupName, XElement groupNode, AsyncCallback userCallback)
        {
            // mode defaults to serial; any other text must match a CallGroupMode member name
            // (case-sensitive), else a CallXmlException names both the value and the group.
            XAttribute modeAttr = groupNode.Attribute("mode");
            CallGroupMode mode = CallGroupMode.serial;
            if (modeAttr != null)
            {
                try
                {
                    mode = (CallGroupMode)Enum.Parse(typeof(CallGroupMode), modeAttr.Value);
                }
                catch (Exception)
                {
                    throw new CallXmlException(string.Format("invalid mode '{0}' for call group '{1}'", modeAttr.Value, groupName));
                }
            }

            List<CallGroupItem> items = new List<CallGroupItem>();
            // Uses Descendants rather than Elements, so callgroupitem nodes nested at any depth
            // count, in document order; each needs a value, and maxtime is optional.
            foreach (XElement item in groupNode.Descendants())
            {
                if (item.Name == "callgroupitem")
                {
                    TimeSpan? maxTime = null;
                    if (item.Attribute("maxtime") != null)
                    {
                        string temp = item.Attribute("maxtime").Value;
                        maxTime = TimeSpanConvertor.TimeSpanFromStr(temp);
                    }
                    var value = session.GetAttribute(item, "value");
                    items.Add(new CallGroupItem { Number = value, Duration = maxTime });
                }
            }

            // firstitem is a 1-based index of the item to start from; text that cannot be parsed
            // only logs a warning.
            string firstItem = session.GetOptionalAttribute(e, "firstitem");
            int firstIndex = -1;
            if (firstItem != null)
            {
                try
                {
                    firstIndex = Convert.ToInt32(firstItem);
                }
                catch
                {
                    firstIndex = -1;
                    Logs.WriteWarning("Invalid first item attribute");
                }
            }
            if (firstIndex != -1)
            {
                // Rotates the list rather than dropping items: with four items and firstitem 3 the
                // order becomes items 3, 4, 1, 2. Values below 1 or above the count are ignored
                // with a warning.
                if (firstIndex > 0 && firstIndex <= items.Count)
                {
                    List<CallGroupItem> rearangedList = new List<CallGroupItem>();
                    for (int i = firstIndex - 1; i < items.Count; i++)
                    {
                        rearangedList.Add(items[i]);
                    }
                    for (int i = 0; i < firstIndex -1; i++)
                    {
                        rearangedList.Add(items[i]);
                    }
                    items.Clear();
                    items = null;
                    items = rearangedList;
                }
                else
                {
                    Logs.WriteWarning("first item attribute value is not the number of an item. firstitem attribute will be ignored");
                }
            }
            return BeginExecute(session, groupNode, e, mode, items, userCallback);
        }

        /// <summary>
        /// Constructing the operation starts the dialing; the returned operation is the
        /// IAsyncResult the caller later passes to EndExecute.
        /// </summary>
        IAsyncResult BeginExecute(Session session, XElement groupNode, XElement e, CallGroupMode mode, List<CallGroupItem> items, AsyncCallback userCallback)
        {
            switch (mode)
            {
                case CallGroupMode.serial:
                    return new SerialCallOperation(session, e, groupNode, mode, false, items, userCallback);
                case CallGroupMode.parallel:
                    return new ParallelCallOperation(session, groupNode, e, mode, items, userCallback);
                case CallGroupMode.queue:
                    return new QueueCallOperation(session, groupNode, e, mode, items, userCallback);
                default:
                    throw new ArgumentException("invalid call group mode");
            }
        }

        public override void EndExecute(IAsyncResult ar)
        {
            Operation.End(ar);
        }

        /// <summary>
        /// Searches the callgroups siblings of currentNode, then those of each ancestor in turn,
        /// and returns the first child whose name attribute equals groupName. The search covers the
        /// children of the run element but stops there; a null node or a node without a parent
        /// gives null.
        /// </summary>
        XElement FindCallGroup(XElement currentNode, string groupName)
        {
            if (currentNode == null || currentNode.Parent == null)
                return null;
            foreach (XElement sibling in currentNode.Parent.Elements())
            {
                if (sibling != currentNode && sibling.Name == "callgroups")
                    foreach (XElement item in sibling.Elements())
                    {
                        if (item.Attribute("name") != null &&
                            item.Attribute("name").Value == groupName)
                        {
                            return item;
                        }
                    }
            }

            if (currentNode.Parent.Name == "run")
                return null;
            return FindCallGroup(currentNode.Parent, groupName);
        }

        /// <summary>
        /// One dial target: Number is the value before routing, and Duration is the optional
        /// per-item ring limit taken from maxtime.
        /// </summary>
        public class CallGroupItem
        {
            public TimeSpan? Duration { get; set; }
            public string Number { get; set; }
        }

        /// <summary>
        /// Dials items one at a time, with itemsIndex marking the current one; proxyDtmf is copied
        /// onto each media context.
        /// </summary>
        public class SerialCallOperation : Operation
        {
            readonly XElement actionNode;
            readonly Session session;
            readonly List<CallGroupItem> items;
            int itemsIndex;
            readonly bool proxyDtmf;

            /// <summary>
            /// playingRingbacktone is true while ringback plays to A. addToContextBeforeAnswer is
            /// true only when there is no ringback tone, so media is bridged at once rather than
            /// after B answers.
            /// </summary>
            bool playingRingbacktone;
            bool addToContextBeforeAnswer;

            public SerialCallOperation(Session session, XElement actionNode, XElement groupNode, CallGroupMode mode, bool proxyDtmf, List<CallGroupItem> items, AsyncCallback userCallback)
                : base(userCallback)
            {
                this.proxyDtmf = proxyDtmf;
                this.actionNode = actionNode;
                this.session = session;
                this.items = items;
                // An empty group completes immediately without touching the call.
                if (items.Count == 0)
                {
                    DoCallback();
                    return;
                }
                SoftswitchKernel ssk = session.applicationServer.ssk;

                AbstractCall callA = session.Call;
                // The action's ringbacktone overrides the group's. The path is relative to the
                // current root script location and is played with RepeatCount 1000 until B's
                // outcome stops it.
                string ringbackTone = session.GetOptionalAttribute(actionNode, "ringbacktone");
                if (string.IsNullOrEmpty(ringbackTone))
                    ringbackTone = session.GetOptionalAttribute(groupNode, "ringbacktone");
                if (!string.IsNullOrEmpty(ringbackTone))
                {
                    PlayerDescription player = new PlayerDescription
                    {
                        Descriptor = Path.Combine(session.CurrentRootNodeCallXmlLocation.LocalPath, ringbackTone),
                        RepeatCount = 1000
                    };
                    callA.BeginPlayAnnouncement(player, (exc) =>
                    {
                        if (exc != null)
                            session.OnException(exc, "playing ringback tone");
                    });
                    playingRingbacktone = true;
                    addToContextBeforeAnswer = false;
                }
                else
                    addToContextBeforeAnswer = true;
                BeginGetRouteAndCall();
            }

            /// <summary>
            /// Past the last item the operation completes normally; otherwise the current item is
            /// routed and dialed, and the operation completes with the exception if routing or
            /// dialing throws.
            /// </summary>
            void BeginGetRouteAndCall()
            {
                if (itemsIndex >= items.Count)
                {
                    DoCallback();
                    return;
                }

                CallGroupItem item = items[itemsIndex];
                session.BeginGetRoute(item.Number, (ar) =>
                {
                    try
                    {
                        var absUri = session.EndGetRoute(ar);
                        BeginCall(absUri, item.Duration);
                    }
                    catch (Exception exc)
                    {
                        DoCallbackWithException(exc);
                    }
                });
            }

            /// <summary>
            /// Places one B-leg. The creation callback handles failure, redirect and answer; the
            /// code after it sets up the context, the cleanup on A disposal and the maxtime timer.
            /// </summary>
            void BeginCall(AbstractCallUri targetUri, TimeSpan? maxtime)
            {
                SoftswitchKernel ssk = session.applicationServer.ssk;
                AbstractCall callA = session.Call;

                bool callBAnswered = false;
                // context is assigned only after BeginCreateOutgoingCall returns; the callback
                // captures the variable, so it sees the context once it is set, and it checks for
                // null before recording.
                Context context = null;
                AbstractCall callB = null;
                callB = session.BeginCreateOutgoingCall(targetUri, actionNode, (exc) =>
                {
                    // Any outcome of B stops ringback to A.
                    if (playingRingbacktone)
                        callA.BeginStopAnnouncement();
                    playingRingbacktone = false;

                    if (exc != null)
                    {
                        bool redirectCall = false;

                        exc = Logs.GetInnerException(exc);
                        if (exc is SessionInitiationFailedException)
                        {
                            Logs.WriteToLog(LogModule.ServerSide, session, LogLevel.sip, "call failed {0}", exc.Message);
                            SessionInitiationFailedException se = (SessionInitiationFailedException)exc;
                            // A 3xx response with a Contact header redials that URI with the
                            // original credentials and the same maxtime, keeping itemsIndex
                            // unchanged.
                            if ((int)se.statusCode / 100 == 3)
                            {
                                var contactUri = se.headers["Contact"];
                                if (contactUri != null)
                                {
                                    var uri = AbstractCallUri.ParseUri(contactUri);
                                    var newAbsUri = new AbstractCallUri(uri, targetUri.AuthUser, targetUri.AuthPassword);
                                    Logs.WriteToLog(LogModule.ServerSide, session, LogLevel.sip, "redirecting transfer on received 3xx response {0} to new destination '{1}'", se.statusCode, newAbsUri);
                                    BeginCall(newAbsUri, maxtime);
                                    return;
                                }
                            }

                            // Only the last item sets lastError, raises callfailure and writes the
                            // CDR record. If the handler returns true the script takes over;
                            // otherwise itemsIndex advances, which for the last item completes the
                            // operation.
                            if (RaiseEvents)
                            {
                                session.SetSessionVariable("lastError", ((int)se.statusCode).ToString());
                                redirectCall = session.RaiseEvent("callfailure", ((int)se.statusCode).ToString());
                                session.cdr.OnDestroyedB_BeforeTalk(se.statusCode, se.statusText);
                            }
                        }
                        else
                            session.OnException(exc, "calling B");
                        if (!redirectCall)
                        {
                            itemsIndex++;
                            BeginGetRouteAndCall();
                        }
                        return;
                    }

                    // B answered: A is activated if it is not yet answered, and with ringback the
                    // media is bridged only now.
                    if (!callA.CallIsAnswered)
                        callA.BeginActivate((ar2) =>
                            {
                                try
                                {
                                    callA.EndActivate(ar2);
                                }
                                catch (Exception ex)
                                {
                                    session.OnException(ex, "activating call A");
                                }
                            });
                    if (!addToContextBeforeAnswer)
                    {
                        callA.BeginAddToContext(context, MediaDirection.Both);
                        callB.BeginAddToContext(context, MediaDirection.Both);
                    }

                    // callBAnswered stops the A-disposal and maxtime handlers from releasing this
                    // B-leg.
                    callBAnswered = true;
                    session.cdr.OnAnsweredB(callB, session);

                    // recordaudio must be a mailto URI; the recording is sent there, and a send
                    // failure is posted to the client.
                    string recordAudio = session.GetOptionalAttribute(actionNode, "recordaudio");
                    if (recordAudio != null && context != null)
                    {
                        Uri recordUri = new Uri(recordAudio);
                        if (recordUri.Scheme != "mailto")
                            throw new ArgumentException("only mailto URI is allowed");
                        context.StartRecord(new RecorderDescription(recordUri, (exc2) =>
                        {
                            if (exc2 != null)
                                session.crd.PostExceptionToClient(session, exc2, "sending recorded message by email");
                        }));
                    }

                    // If A hangs up, the context is disposed and B is released with the after-talk
                    // CDR record.
                    callA.DisposedByRemoteSide += () =>
                    {
                        try
                        {
                            if (context != null)
                                context.Dispose();
                            if (callB != null && !callB.IsDisposed)
                            {
                                session.cdr.OnDestroyingB_AfterTalk();
                                callB.ReleaseAndDispose();
                            }
                        }
                        catch (Exception ex)
                        {
                            Logs.OnException(ex, session, null);
                        }
                        callA = null;
                    };
                    // If B hangs up, the CDR and context are finalized, and the handler added
                    // after this one completes the operation.
                    callB.DisposedByRemoteSide += () =>
                    {
                        try
                        {
                            session.cdr.OnDestroyedB_AfterTalk();
                            if (context != null)
                                context.Dispose();
                        }
                        catch (Exception ex)
                        {
                            Logs.OnException(ex, session, null);
                        }
                        callB = null;
                    };
                    callB.DisposedByRemoteSide += () => DoCallback();
                });
                session.cdr.OnCallingB(targetUri);
                context = ssk.CreateContextInternal(false);
                context.proxyDtmf = proxyDtmf;

                if (addToContextBeforeAnswer)
                {
                    callA.BeginAddToContext(context, MediaDirection.Both);
                    callB.BeginAddToContext(context, MediaDirection.Both);
                }

                // If A goes away before B answers, the context is disposed and B is cancelled with
                // the before-talk CDR record.
                callA.Disposed += () =>
                {
                    if (!callBAnswered)
                    {
                        context.Dispose();
                        if (!callB.IsDisposed)
                        {
                            session.cdr.OnDestroyingB_BeforeTalk();
                            callB.ReleaseAndDispose();
                        }
                    }
                };

                // Per-item ring limit: an unanswered B is released after maxtime and the next item
                // is tried. On the last item, maxtime is raised and the operation completes unless
                // a handler takes it. Items with maxtime 20 s and 30 s ring the first for 20 s,
                // then the second for 30 s.
                if (maxtime != null)
                    ssk.delayedEvents.Add(maxtime.Value, () =>
                    {
                        if (callBAnswered)
                            return;
                        if (callB.IsDisposed)
                            return;
                        callB.ReleaseAndDispose();
                        context.Dispose();

                        if (itemsIndex < items.Count - 1)
                        {
                            itemsIndex++;
                            BeginGetRouteAndCall();
                        }
                        else
                        {
                            if (!session.RaiseEvent("maxtime", null))
                                this.DoCallback();
                        }
                    });
            }

            /// <summary>
            /// True while the current item is the last one: with three items it holds only at
            /// itemsIndex 2.
            /// </summary>
            bool RaiseEvents
            {
                get
                {
                    return itemsIndex >= items.Count - 1;
                }
            }
        }

        /// <summary>
        /// Routes and dials every item at once. callingItems holds the B-legs still ringing, and
        /// answered is set by the first B-leg to answer.
        /// </summary>
        class ParallelCallOperation : Operation
        {
            readonly List<CallingItem> callingItems = new List<CallingItem>();
            bool answered;
            readonly Session session;
            bool playingRingbacktone;
            // items whose route is not known yet: they are not in callingItems
            int routing;

            readonly XElement actionNode;

            public ParallelCallOperation(Session session, XElement groupNode, XElement actionNode, CallGroupMode mode, List<CallGroupItem> items, AsyncCallback userCallback)
                : base(userCallback)
            {
                this.session = session;
                this.actionNode = actionNode;
                if (items.Count == 0)
                {
                    DoCallback();
                    return;
                }
                // The check that callingItems is empty and routing is zero means nothing is
                // pending. With three items, after all three routes return and one fails, routing
                // is 0 while two calls still ring.
                routing = items.Count;

                foreach (CallGroupItem item in items)
                {
                    TimeSpan? maxTime = item.Duration;
                    session.BeginGetRoute(item.Number, (ar) =>
                    {
                        // The decrement comes before the answered check, so late routes still
                        // count down; after an answer they are not dialed.
                        routing--;
                        if (answered)
                            return;
                        try
                        {
                            AbstractCallUri absUri = session.EndGetRoute(ar);
                            BeginCall(item, absUri, maxTime);
                        }
                        catch (Exception exc)
                        {
                            // A routing error ends the operation only when nothing else is
                            // pending; otherwise it is reported and the other items continue.
                            if (callingItems.Count == 0 && routing == 0)
                                DoCallbackWithException(exc);
                            else
                                session.OnException(exc, "calling B", false);
                        }
                    });
                }

                // Ringback starts after every route has been requested, and only an answer stops
                // it.
                AbstractCall callA = session.Call;
                string ringbackTone = session.GetOptionalAttribute(actionNode, "ringbacktone");
                if (string.IsNullOrEmpty(ringbackTone))
                    ringbackTone = session.GetOptionalAttribute(groupNode, "ringbacktone");
                if (!string.IsNullOrEmpty(ringbackTone))
                {
                    PlayerDescription player = new PlayerDescription
                    {
                        Descriptor = Path.Combine(session.CurrentRootNodeCallXmlLocation.LocalPath, ringbackTone),
                        RepeatCount = 1000
                    };
                    callA.BeginPlayAnnouncement(player, (exc) =>
                    {
                        if (exc != null)
                            session.OnException(exc, "playing ringback tone");
                    });
                    playingRingbacktone = true;
                }
            }

            void BeginCall(CallGroupItem item, AbstractCallUri targetUri, TimeSpan? maxTime)
            {
                SoftswitchKernel ssk = session.applicationServer.ssk;
                AbstractCall callA = session.Call;

                bool callBAnswered = false;
                AbstractCall callB = null;
                callB = session.BeginCreateOutgoingCall(targetUri, actionNode, (exc) =>
                {
                    // The finished item leaves callingItems first, so the pending checks below
                    // count only the other items.
                    callingItems.RemoveAll((i) => i.CallGroupItem == item);
                    if (exc != null)
                    {
                        exc = Logs.GetInnerException(exc);
                        bool redirectCall = false;
                        if (exc is SessionInitiationFailedException)
                        {
                            Logs.WriteToLog(LogModule.ServerSide, session, LogLevel.sip, "call failed: {0}", exc.Message);
                            SessionInitiationFailedException se = (SessionInitiationFailedException)exc;
                            if ((int)se.statusCode / 100 == 3)
                            {
                                var contactUri = se.headers["Contact"];
                                if (contactUri != null)
                                {
                                    var uri = AbstractCallUri.ParseUri(contactUri);
                                    var newAbsUri = new AbstractCallUri(uri, targetUri.AuthUser, targetUri.AuthPassword);
                                    Logs.WriteToLog(LogModule.ServerSide, session, LogLevel.sip, "redirecting transfer on received 3xx response {0} to new destination '{1}'", se.statusCode, newAbsUri);
                                    BeginCall(item, newAbsUri, maxTime);
                                    return;
                                }
                            }

                            // Failure events and the CDR record come only from the last pending
                            // item; earlier failures are just logged.
                            if (callingItems.Count == 0 && routing == 0)
                            {
                                session.SetSessionVariable("lastError", ((int)se.statusCode).ToString());
                                redirectCall = session.RaiseEvent("callfailure", ((int)se.statusCode).ToString());
                                session.cdr.OnDestroyedB_BeforeTalk(se.statusCode, se.statusText);
                            }
                        }
                        else
                            session.OnException(exc, "calling B");
                        // The operation completes once nothing is pending and no callfailure
                        // handler has taken over.
                        if (callingItems.Count == 0 && routing == 0 && !redirectCall)
                            DoCallback();

                        return;
                    }

                    if (playingRingbacktone)
                    {
                        callA.BeginStopAnnouncement();
                    }
                    playingRingbacktone = false;

                    if (!callA.CallIsAnswered)
                        callA.BeginActivate((ar2) =>
                        {
                            try
                            {
                                if (callA != null)
                                    callA.EndActivate(ar2);
                            }
                            catch (Exception ex)
                            {
                                session.OnException(ex, "activating call A");
                            }
                        });

                    // answered stops further dialing. The other ringing B-legs are released and
                    // callingItems is emptied; a release error is logged rather than thrown.
                    answered = true;
                    callBAnswered = true;
                    foreach (CallingItem item2 in callingItems)
                    {
                        try
                        {
                            item2.Call.ReleaseAndDispose();
                        }
                        catch (Exception ex)
                        {
                            Logs.OnException(ex, item2.Call, "canceling call");
                        }
                    }
                    callingItems.Clear();
                    session.cdr.OnCallingB(targetUri);
                    session.cdr.OnAnsweredB(callB, session);

                    // Unlike serial mode, media is always bridged after the answer, in a new
                    // context.
                    Context context = ssk.CreateContextInternal(false);

                    callA.BeginAddToContext(context, MediaDirection.Both);
                    callB.BeginAddToContext(context, MediaDirection.Both);

                    string recordAudio = session.GetOptionalAttribute(actionNode, "recordaudio");
                    if (recordAudio != null)
                    {
                        Uri recordUri = new Uri(recordAudio);
                        if (recordUri.Scheme != "mailto")
                            throw new ArgumentException("only mailto URI is allowed");
                        context.StartRecord(new RecorderDescription(recordUri, (exc2) =>
                        {
                            if (exc2 != null)
                                session.crd.PostExceptionToClient(session, exc2, "sending recorded message by email");
                        }));
                    }

                    callA.DisposedByRemoteSide += () =>
                    {
                        try
                        {
                            if (context != null)
                                context.Dispose();
                            if (callB != null && !callB.IsDisposed)
                            {
                                session.cdr.OnDestroyingB_AfterTalk();
                                callB.ReleaseAndDispose();
                            }
                        }
                        catch (Exception ex)
                        {
                            Logs.OnException(ex, session, null);
                        }
                        callA = null;
                    };
                    callB.DisposedByRemoteSide += () =>
                    {
                        try
                        {
                            session.cdr.OnDestroyedB_AfterTalk();
                            if (context != null)
                                context.Dispose();
                        }
                        catch (Exception ex)
                        {
                            Logs.OnException(ex, session, null);
                        }
                        callB = null;
                    };
                    callB.DisposedByRemoteSide += () => DoCallback();
                });
                callingItems.Add(new CallingItem { Call = callB, CallGroupItem = item });
                session.cdr.OnCallingB(targetUri);

                // If A goes away before any answer, this B-leg is cancelled.
                callA.Disposed += () =>
                {
                    if (!callBAnswered && !callB.IsDisposed)
                    {
                        session.cdr.OnDestroyingB_BeforeTalk();
                        callB.ReleaseAndDispose();
                    }
                };

                // Per-item timeout: the B-leg is released and removed. When it was the last
                // pending item, maxtime is raised and the operation completes unless a handler
                // takes it.
                if (maxTime != null)
                    ssk.delayedEvents.Add(maxTime.Value, () =>
                    {
                        if (callBAnswered)
                            return;
                        if (callB.IsDisposed)
                            return;
                        callB.ReleaseAndDispose();
                        callingItems.RemoveAll((i) => i.Call == callB);
                        if (callingItems.Count == 0 && routing == 0 && !session.RaiseEvent("maxtime", null))
                            DoCallback();
                    });
            }

            /// <summary>
            /// Pairs a ringing B-leg with its group item, so the entry can be removed when that
            /// call ends or times out.
            /// </summary>
            class CallingItem
            {
                public CallGroupItem CallGroupItem { get; set; }
                public AbstractCall Call { get; set; }
            }
        }

        class QueueCallOperation : Operation
        {
            public QueueCallOperation(Session session, XElement groupNode, XElement actionNode, CallGroupMode mode, List<CallGroupItem> items, AsyncCallback userCallback)
                : base(userCallback)
            {
            }
        }
    }
}
