/*
 * Gathers terms into a mix: each member term's point is connected to one central point, created
 * asynchronously in the constructor and kept by the context's reference holder. Every operation
 * that needs the central point goes through ExecuteWithCentralPoint, which waits until the point
 * exists or the context is disposed. Membership is held in three places kept in step: the members
 * list, the memberInfos dictionary, and each term's own termContexts list. Add, remove and move
 * change membership synchronously before any asynchronous connect or disconnect starts, so later
 * callbacks check membership again. The announcement player, the TTS player and the recorders hang
 * off the central point; they are made on first use, reused afterwards, and stopped by Dispose,
 * which then releases the holder and raises Disposed.
 */
using System;
using System.Collections.Generic;
using CYNOVIA.Softswitch.PointsAlgorithms;

namespace CYNOVIA.Softswitch
{
    /// <summary>
    /// A bridge or conference: the points of the member terms are connected to one central point,
    /// which mixes them. The central point is made by the points creator on the media server when
    /// one is configured, otherwise in process. Announcements, text to speech and recording go to
    /// every member. With proxyDtmf the SIP members pass their DTMF to each other.
    /// </summary>
    public class Context : IDisposable
    {
        /// <summary>
        /// What the context keeps of a member: the point connected to the central point, and the
        /// term's own list of contexts.
        /// </summary>
        private class MemberInfo
        {
            /// <summary>
            /// Set in BeginAddTermToContext only once the term's point is known and the central
            /// point exists, so it can still be null for a pending member;
            /// BeginRemoveTermFromContextsOnDispose relies on it, and BeginRemoveTermFromContext
            /// uses it as a fallback.
            /// </summary>
            public Point point;
            /// <summary>
            /// The caller's own list instance, not a copy: RemoveMember and Dispose take this
            /// context out of it, so the term's view of its contexts follows the context's
            /// membership.
            /// </summary>
            public List<Context> termContexts;
        }

        /// <summary>
        /// Also builds the name, e.g. id 7 gives "ctx7" and a central point named "ctx7.central".
        /// </summary>
        public readonly int id;
        private readonly SoftswitchKernel ssk;
        /// <summary>
        /// Owns the central point and the points made for the player and the recorders; Dispose
        /// releases them all through DisposeAndReleaseAll, after the central point's disconnect has
        /// finished.
        /// </summary>
        private readonly Point.ReferenceHolder referenceHolder;
        /// <summary>
        /// Every add puts the term both here and in memberInfos, and RemoveMember takes it out of
        /// both, so the list and the dictionary keys hold the same terms.
        /// </summary>
        private readonly List<ITermWithPoint> members = new List<ITermWithPoint>();
        private readonly Dictionary<ITermWithPoint, MemberInfo> memberInfos = new Dictionary<ITermWithPoint, MemberInfo>();
        private readonly string name;
        /// <summary>
        /// Set at the very start of Dispose; asynchronous callbacks read it to drop points, players
        /// and recorders that arrive after disposal.
        /// </summary>
        private bool isDisposed;
        /// <summary>
        /// Made by the first BeginPlayAnnouncement and started again by later ones;
        /// BeginStopAnnouncement stops it but keeps it for reuse.
        /// </summary>
        private IPlayer player;
        private IPlayer ttsPlayer;
        /// <summary>
        /// Made by the first StartRecord; recorders made by a concurrent first call are merged into
        /// it, so StopAllRecorders on this field reaches them all.
        /// </summary>
        private Algorithms.RecordersOnSeparatePoint recorders;

        /// <summary>
        /// The mixing point; null until the points creator has made it.
        /// </summary>
        public Point centralPoint;
        public bool proxyDtmf;

        /// <summary>
        /// Raised from Dispose after media are stopped and the central point's disconnect has
        /// begun, possibly before that disconnect completes; exceptions thrown by handlers are
        /// logged, not passed on.
        /// </summary>
        public event Action Disposed;

        /// <summary>
        /// Made by SoftswitchKernel.CreateContextInternal.
        /// </summary>
        public Context(SoftswitchKernel ssk, int id)
        {
            this.ssk = ssk;
            this.id = id;
            // Appears in log lines, ToString, ObjectDisposedException messages and the waiting key
            // of ExecuteWithCentralPoint.
            name = string.Format("ctx{0}", id);
            referenceHolder = new Point.ReferenceHolder(name);

            // A null result means no media server is configured, which selects the in-process
            // location below.
            AbstractCallUri? mediaServerUri = StaticObjects.GetMediaServerSipUriForNewPoint(null);
            IMediaProcessorLocation location = mediaServerUri == null
                ? (IMediaProcessorLocation)new InprocessMediaProcessorLocation()
                : new RemoteMediaServerPoint.Location(mediaServerUri.Value);
            // The callback can run after the constructor has returned; until then centralPoint
            // stays null and operations queue up in ExecuteWithCentralPoint. The point is created
            // under referenceHolder, so releasing the holder releases the point.
            ssk.pointsCreator.BeginCreatePoint(string.Format("{0}.central", name), referenceHolder, ssk, location, null, null, PayloadType.Unknown, PayloadType.Unknown, delegate(IAsyncResult ar)
            {
                try
                {
                    // Rethrows a failed creation, which lands in the catch below.
                    Point point = ssk.pointsCreator.EndCreatePoint(ar);
                    // A context disposed meanwhile has released its holder, and the point with it.
                    if (!isDisposed)
                    {
                        // From here IsCentralPointAvailable returns true, so actions waiting in
                        // ExecuteWithCentralPoint can run.
                        centralPoint = point;
                        Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug, "created central point {0} of context", point);
                    }
                }
                catch (Exception exc)
                {
                    Logs.OnException(exc, this, "creating central point of context", true);
                    // a context without its central point can serve no member: its waiters fail
                    Dispose();
                }
            });
        }

        public ICollection<ITermWithPoint> Members
        {
            // Returns the live list, so callers see membership change while they hold it.
            get { return members; }
        }

        public bool IsDisposed
        {
            get { return isDisposed; }
        }

        public override string ToString()
        {
            return name;
        }

        /// <summary>
        /// Runs the action once the central point exists; a context that is disposed first fails
        /// the operation.
        /// </summary>
        private void ExecuteWithCentralPoint(Action action, Operation op)
        {
            // The condition also returns true for a disposed context, so the wait can end there
            // and the action then throws ObjectDisposedException instead of running on a released
            // point.
            AsyncWaiting.BeginExecute(ssk, delegate
            {
                if (isDisposed)
                {
                    throw new ObjectDisposedException(name);
                }
                action();
            }, IsCentralPointAvailable, op, string.Format("{0}_central_point", name));
        }

        /// <summary>
        /// Sets reason only when it returns false, describing what the wait is still blocked on.
        /// </summary>
        private bool IsCentralPointAvailable(ref string reason)
        {
            if (isDisposed || centralPoint != null)
            {
                return true;
            }
            reason = string.Format("central point of context {0} is not created", this);
            return false;
        }

        #region Dispose

        /// <summary>
        /// Takes every member out (their points are disconnected from the central point), stops
        /// the media of the context, releases the central point and raises Disposed.
        /// </summary>
        public void Dispose()
        {
            // Makes Dispose run once: the constructor's failure path, OnRemovedMember and outside
            // callers can all call it.
            if (isDisposed)
            {
                return;
            }
            isDisposed = true;
            Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug, ">> Context.Dispose()");

            // Only the terms' lists are updated here; no per-member disconnect is started, the
            // sole disconnect being that of the central point below.
            foreach (MemberInfo info in memberInfos.Values)
            {
                info.termContexts.Remove(this);
            }
            members.Clear();
            memberInfos.Clear();

            // The three media are stopped in one try, so an exception from one of them skips those
            // after it in this block; it is logged and disposal continues.
            try
            {
                if (player != null)
                {
                    player.Dispose();
                    player = null;
                }
                if (ttsPlayer != null)
                {
                    ttsPlayer.Dispose();
                    ttsPlayer = null;
                }
                if (recorders != null)
                {
                    recorders.StopAllRecorders();
                    recorders = null;
                }
            }
            catch (Exception exc)
            {
                Logs.OnException(exc, this, "stopping media of context", false);
            }

            // The holder is released only after the central point's disconnect completes or fails
            // to start, so the point is not released while still connected. With no central point
            // yet, the holder is released at once, and the constructor's callback then ignores a
            // point arriving later.
            if (centralPoint != null)
            {
                // Kept in a local for the callback below.
                Point point = centralPoint;
                try
                {
                    Algorithms.BeginDisconnectPoint(point, delegate(IAsyncResult ar)
                    {
                        try
                        {
                            Algorithms.EndDisconnectPoint(ar);
                        }
                        catch (Exception exc)
                        {
                            Logs.OnException(exc, this, "disconnecting central point of context", false);
                        }
                        // Runs whether EndDisconnectPoint succeeded or threw.
                        referenceHolder.DisposeAndReleaseAll();
                    });
                }
                catch (Exception exc)
                {
                    Logs.OnException(exc, this, "disconnecting central point of context", false);
                    referenceHolder.DisposeAndReleaseAll();
                }
            }
            else
            {
                referenceHolder.DisposeAndReleaseAll();
            }

            if (Disposed != null)
            {
                try
                {
                    Disposed();
                }
                catch (Exception exc)
                {
                    Logs.OnException(exc, this, "raising Disposed event", true);
                }
            }
        }

        #endregion

        #region members

        /// <summary>
        /// The term becomes a member at once; its point is connected to the central point when
        /// both exist. direction is the direction of the term's media. A failed connection takes
        /// the term out again.
        /// </summary>
        public static void BeginAddTermToContext(SoftswitchKernel ssk, ITermWithPoint term, Context context, MediaDirection direction, List<Context> termContexts)
        {
            // These checks throw to the caller synchronously, unlike failures later on, which
            // reach only the log and undo the membership.
            if (context.isDisposed)
            {
                throw new ObjectDisposedException(context.name);
            }
            if (context.members.Contains(term))
            {
                throw new InvalidOperationException(string.Format("term {0} is already a member of context {1}", term.ObjectName, context));
            }
            Logs.WriteToLog(LogModule.ssk, context, LogLevel.Debug, "adding term {0} to context, direction = {1}", term.ObjectName, direction);
            // Membership is recorded before any asynchronous step, so a second add of the same
            // term is rejected by Contains even while the first is pending, and a removal in
            // between is seen by the ContainsKey check below.
            MemberInfo info = new MemberInfo { termContexts = termContexts };
            context.members.Add(term);
            context.memberInfos.Add(term, info);
            termContexts.Add(context);

            // Completes once the connection is made, or with the failure, which is logged and
            // undoes the membership through RemoveMember.
            Operation op = new Operation(delegate(IAsyncResult ar)
            {
                try
                {
                    Operation.End(ar);
                    Logs.WriteToLog(LogModule.ssk, context, LogLevel.Debug, "added term {0} to context", term.ObjectName);
                }
                catch (Exception exc)
                {
                    Logs.OnException(exc, context, string.Format("adding term {0} to context", term.ObjectName), false);
                    context.RemoveMember(term);
                }
            });
            // The term may still be creating its point, hence the asynchronous get.
            term.BeginGetPoint(delegate(IAsyncResult ar)
            {
                try
                {
                    Point point = term.EndGetPoint(ar);
                    // A missing point or a disposed term is treated as a disposed term; the
                    // exception fails op, whose callback then takes the term out.
                    if (point == null || term.IsDisposed)
                    {
                        throw new ObjectDisposedException(term.ObjectName);
                    }
                    // op is passed so that a context disposed before its central point exists
                    // fails op as well.
                    context.ExecuteWithCentralPoint(delegate
                    {
                        // The term may have left meanwhile.
                        if (!context.memberInfos.ContainsKey(term))
                        {
                            // Completes op without error: the removal has already cleaned up the
                            // membership, so there is nothing to connect or undo.
                            op.DoCallback();
                            return;
                        }
                        // Recorded before the connection starts, so a removal while connecting can
                        // still find the point.
                        info.point = point;
                        Algorithms.BeginCreateOrModifyConnection(point, context.centralPoint, direction, delegate(IAsyncResult ar2)
                        {
                            try
                            {
                                Algorithms.EndCreateOrModifyConnection(ar2);
                            }
                            catch (Exception exc)
                            {
                                // Records the failure and the DoCallback below completes op, so
                                // Operation.End in op's callback rethrows and the member is
                                // removed.
                                op.OnException(exc);
                            }
                            op.DoCallback();
                        });
                    }, op);
                }
                catch (Exception exc)
                {
                    // Catches failures of EndGetPoint and of ExecuteWithCentralPoint itself.
                    op.DoCallbackWithException(exc);
                }
            });
        }

        /// <summary>
        /// The term leaves at once; its point is disconnected from the central point afterwards and
        /// then the callback runs. With disposeContextIfEmpty a context left without members is
        /// disposed.
        /// </summary>
        public static void BeginRemoveTermFromContext(SoftswitchKernel ssk, ITermWithPoint term, Context context, List<Context> termContexts, bool disposeContextIfEmpty, OperationCompletedEventHandler callback)
        {
            // For a term that is not a member, the context is still taken out of the term's list
            // to bring the two back in step; the callback gets the error, and the empty-context
            // check is skipped.
            if (!context.members.Contains(term))
            {
                termContexts.Remove(context);
                if (callback != null)
                {
                    callback(new InvalidOperationException(string.Format("term {0} is not a member of context {1}", term.ObjectName, context)));
                }
                return;
            }
            Logs.WriteToLog(LogModule.ssk, context, LogLevel.Debug, "removing term {0} from context", term.ObjectName);
            // Read before RemoveMember deletes it, for its recorded point.
            MemberInfo info = context.memberInfos[term];
            // Membership ends now, before the disconnect, so a pending add finds the term gone and
            // stops.
            context.RemoveMember(term);

            term.BeginGetPoint(delegate(IAsyncResult ar)
            {
                Exception error = null;
                try
                {
                    // Falls back to the point recorded when the term joined when the term returns
                    // none.
                    Point point = term.EndGetPoint(ar) ?? info.point;
                    Point central = context.centralPoint;
                    // Disconnects only if a connection still exists; for example, a term removed
                    // before its add connected has no connection, so the callback gets null at
                    // once.
                    if (point != null && central != null && point.connectedPoints.ContainsKey(central))
                    {
                        Algorithms.BeginDestroyConnection(point, central, delegate(IAsyncResult ar2)
                        {
                            Exception error2 = null;
                            try
                            {
                                Algorithms.EndDestroyConnection(ar2);
                            }
                            catch (Exception exc)
                            {
                                error2 = exc;
                            }
                            // The empty check and the callback run after the disconnect, whether
                            // it succeeded or not.
                            context.OnRemovedMember(disposeContextIfEmpty, callback, error2);
                        });
                        return;
                    }
                }
                catch (Exception exc)
                {
                    error = exc;
                }
                context.OnRemovedMember(disposeContextIfEmpty, callback, error);
            });
        }

        private void OnRemovedMember(bool disposeContextIfEmpty, OperationCompletedEventHandler callback, Exception error)
        {
            // Members are counted when the callback runs, so a term added in the meantime keeps
            // the context alive.
            if (disposeContextIfEmpty && members.Count == 0 && !isDisposed)
            {
                Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug, "disposing context without members");
                Dispose();
            }
            if (callback != null)
            {
                callback(error);
            }
        }

        /// <summary>
        /// The term leaves its other contexts (each disposed if left empty when
        /// disposeContextIfEmpty) and joins this one, or only changes its direction when it is a
        /// member already.
        /// </summary>
        public static void BeginMoveTermToContext(SoftswitchKernel ssk, ITermWithPoint term, Context context, MediaDirection direction, List<Context> termContexts, bool disposeContextIfEmpty)
        {
            // Iterates over a copy because each removal takes its context out of termContexts
            // synchronously.
            foreach (Context other in new List<Context>(termContexts))
            {
                if (other != context)
                {
                    // Removals are only started, not awaited: the add or direction change below
                    // begins at once, and removal failures are only logged.
                    BeginRemoveTermFromContext(ssk, term, other, termContexts, disposeContextIfEmpty, delegate(Exception exc)
                    {
                        if (exc != null)
                        {
                            Logs.OnException(exc, other, string.Format("removing term {0} from context", term.ObjectName), false);
                        }
                    });
                }
            }
            // After the removals the term can still be a member only of this context, and only if
            // it already was.
            if (!context.members.Contains(term))
            {
                BeginAddTermToContext(ssk, term, context, direction, termContexts);
                return;
            }

            Logs.WriteToLog(LogModule.ssk, context, LogLevel.Debug, "changing direction of term {0} in context to {1}", term.ObjectName, direction);
            // A member keeps its membership; only its connection is reconnected with the new
            // direction. A missing point or a disposed term ends this quietly.
            term.BeginGetPoint(delegate(IAsyncResult ar)
            {
                try
                {
                    Point point = term.EndGetPoint(ar);
                    if (point == null || term.IsDisposed)
                    {
                        return;
                    }
                    // No operation is passed, so nothing reports back to a caller; failures reach
                    // only the log.
                    context.ExecuteWithCentralPoint(delegate
                    {
                        Algorithms.BeginCreateOrModifyConnection(point, context.centralPoint, direction, delegate(IAsyncResult ar2)
                        {
                            try
                            {
                                Algorithms.EndCreateOrModifyConnection(ar2);
                            }
                            catch (Exception exc)
                            {
                                Logs.OnException(exc, context, string.Format("changing direction of term {0}", term.ObjectName), false);
                            }
                        });
                    }, null);
                }
                catch (Exception exc)
                {
                    Logs.OnException(exc, context, string.Format("changing direction of term {0}", term.ObjectName), false);
                }
            });
        }

        /// <summary>
        /// For a term being disposed: it leaves each of its contexts. Its point is going away, so
        /// only the central point drops its side of the connection.
        /// </summary>
        public static void BeginRemoveTermFromContextsOnDispose(ITermWithPoint term, List<Context> termContexts)
        {
            // Iterates over a copy because RemoveMember takes each context out of termContexts.
            foreach (Context context in new List<Context>(termContexts))
            {
                // One try per context, so a failure in one does not stop the others.
                try
                {
                    if (!context.members.Contains(term))
                    {
                        termContexts.Remove(context);
                        continue;
                    }
                    Logs.WriteToLog(LogModule.ssk, context, LogLevel.Debug, "removing disposed term {0} from context", term.ObjectName);
                    // Uses the point recorded at join instead of asking the term, which is being
                    // disposed.
                    Point point = context.memberInfos[term].point;
                    context.RemoveMember(term);
                    Point central = context.centralPoint;
                    // Unlike BeginRemoveTermFromContext, the check and the destroy go through the
                    // central point's side of the connection.
                    if (point != null && central != null && central.connectedPoints.ContainsKey(point))
                    {
                        central.BeginDestroyConnection(point, delegate(IAsyncResult ar)
                        {
                            try
                            {
                                central.EndDestroyConnection(ar);
                            }
                            catch (Exception exc)
                            {
                                Logs.OnException(exc, context, string.Format("disconnecting disposed term {0}", term.ObjectName), false);
                            }
                        });
                    }
                }
                catch (Exception exc)
                {
                    Logs.OnException(exc, context, string.Format("removing disposed term {0} from context", term.ObjectName), false);
                }
            }
        }

        /// <summary>
        /// A term not in the dictionary leaves the term lists untouched; a second call for the same
        /// term changes nothing.
        /// </summary>
        private void RemoveMember(ITermWithPoint term)
        {
            MemberInfo info;
            if (memberInfos.TryGetValue(term, out info))
            {
                info.termContexts.Remove(this);
                memberInfos.Remove(term);
            }
            members.Remove(term);
        }

        #endregion

        #region media of the context

        /// <summary>
        /// Plays to every member on a point of its own connected to the central point; an existing
        /// player is started again with the new description.
        /// </summary>
        public void BeginPlayAnnouncement(PlayerDescription description, OperationCompletedEventHandler stoppedHandler)
        {
            // The whole play waits for the central point; if that wait fails, for example on a
            // disposed context, the operation below passes the failure to stoppedHandler.
            ExecuteWithCentralPoint(delegate
            {
                if (player != null)
                {
                    IPlayer existingPlayer = player;
                    // Restarts the player with the new description; stoppedHandler then belongs to
                    // this playback.
                    existingPlayer.BeginStart(description, delegate(IAsyncResult ar)
                    {
                        try
                        {
                            existingPlayer.EndStart(ar);
                        }
                        catch (Exception exc)
                        {
                            OnAnnouncementFailed(exc, stoppedHandler);
                        }
                    }, stoppedHandler);
                }
                else
                {
                    // Creates a new point under referenceHolder, connected to the central point,
                    // with a player on it, so Dispose releases that point as well.
                    Algorithms.BeginCreatePlayerWithNewPoint(referenceHolder, ssk, centralPoint, description, ssk.pointsCreator, delegate(IAsyncResult ar)
                    {
                        try
                        {
                            IPlayer newPlayer = Algorithms.EndCreatePlayerWithNewPoint(ar);
                            // Context disposed while the player was made: the new player is
                            // disposed and not stored.
                            if (isDisposed)
                            {
                                newPlayer.Dispose();
                                return;
                            }
                            player = newPlayer;
                        }
                        catch (Exception exc)
                        {
                            OnAnnouncementFailed(exc, stoppedHandler);
                        }
                    }, stoppedHandler);
                }
            }, new Operation(delegate(IAsyncResult ar)
            {
                try
                {
                    Operation.End(ar);
                }
                catch (Exception exc)
                {
                    OnAnnouncementFailed(exc, stoppedHandler);
                }
            }));
        }

        private void OnAnnouncementFailed(Exception exc, OperationCompletedEventHandler stoppedHandler)
        {
            OnAnnouncementFailed(this, exc, stoppedHandler);
        }

        /// <summary>
        /// A playback of the owner (a context or a call) could not start: logged, and its stopped
        /// handler is told.
        /// </summary>
        internal static void OnAnnouncementFailed(object owner, Exception exc, OperationCompletedEventHandler stoppedHandler)
        {
            Logs.OnException(exc, owner, "starting announcement", false);
            if (stoppedHandler != null)
            {
                stoppedHandler(exc);
            }
        }

        public void BeginStopAnnouncement()
        {
            // Both calls skip a null player; the fields keep their players, so a later
            // announcement reuses the existing player.
            StopPlayer(this, player);
            StopPlayer(this, ttsPlayer);
        }

        /// <summary>
        /// Stops a player of the owner (a context or a call), if it has one.
        /// </summary>
        internal static void StopPlayer(object owner, IPlayer p)
        {
            if (p == null)
            {
                return;
            }
            try
            {
                // Failures are logged whether BeginStop throws at once or EndStop throws later.
                p.BeginStop(delegate(IAsyncResult ar)
                {
                    try
                    {
                        p.EndStop(ar);
                        Logs.WriteToLog(LogModule.ssk, owner, LogLevel.Debug, "stopped player");
                    }
                    catch (Exception exc)
                    {
                        Logs.OnException(exc, owner, "stopping announcement", true);
                    }
                });
            }
            catch (Exception exc)
            {
                Logs.OnException(exc, owner, "stopping announcement", true);
            }
        }

        /// <summary>
        /// Speaks the text to every member on the central point; notificationHandler gets the TTS
        /// notifications. The operation completes when the speech ends.
        /// </summary>
        public IAsyncResult BeginTextToSpeech(string text, string voice, Action<string> notificationHandler, AsyncCallback userCallback)
        {
            // Returned to the caller and completed when the speech ends or fails; EndTextToSpeech
            // rethrows the failure.
            Operation op = new Operation(userCallback, "{0}_tts", this);
            PlayerDescription description = new PlayerDescription { Descriptor = text, VoiceToken = voice };
            ExecuteWithCentralPoint(delegate
            {
                Point point = centralPoint;
                // An exception thrown here ends the action before any TTS player is disposed or
                // made.
                if (!point.CanCreateTtsPlayer(description))
                {
                    throw new Exception(string.Format("point {0} cannot create TTS player", point));
                }
                // Only one TTS player is kept: the previous one is disposed before the new one is
                // made.
                if (ttsPlayer != null)
                {
                    ttsPlayer.Dispose();
                    ttsPlayer = null;
                }
                point.BeginCreateTtsPlayer(description, delegate(IAsyncResult ar)
                {
                    try
                    {
                        IPlayer newPlayer = point.EndCreateTtsPlayer(ar);
                        if (isDisposed)
                        {
                            newPlayer.Dispose();
                            return;
                        }
                        ttsPlayer = newPlayer;
                    }
                    catch (Exception exc)
                    {
                        // A failed creation completes op with the error.
                        op.DoCallbackWithException(exc);
                    }
                }, delegate(Exception exc)
                {
                    // Called when the speech ends: an error is recorded first, so the DoCallback
                    // below completes op with it.
                    if (exc != null)
                    {
                        op.OnException(exc);
                    }
                    op.DoCallback();
                }, notificationHandler);
            }, op);
            // Returned before the central point exists; the caller passes it to EndTextToSpeech.
            return op;
        }

        public void EndTextToSpeech(IAsyncResult ar)
        {
            Operation.End(ar);
        }

        /// <summary>
        /// Records the mix of the members on the recorders' point connected to the central point.
        /// </summary>
        public void StartRecord(RecorderDescription description)
        {
            ExecuteWithCentralPoint(delegate
            {
                if (recorders != null)
                {
                    // Kept in a local because the field can change before the callback runs.
                    Algorithms.RecordersOnSeparatePoint existingRecorders = recorders;
                    existingRecorders.BeginStartNewRecorder(description, delegate(IAsyncResult ar)
                    {
                        try
                        {
                            existingRecorders.EndStartNewRecorder(ar);
                        }
                        catch (Exception exc)
                        {
                            OnRecordFailed(exc, description);
                        }
                    });
                }
                else
                {
                    Algorithms.BeginCreateRecordersOnSeparatePoint(referenceHolder, ssk, centralPoint, description, ssk.pointsCreator, delegate(IAsyncResult ar)
                    {
                        try
                        {
                            Algorithms.RecordersOnSeparatePoint newRecorders = Algorithms.EndCreateRecordersOnSeparatePoint(ar);
                            // Context disposed while the recorders were made: they are stopped and
                            // not stored.
                            if (isDisposed)
                            {
                                newRecorders.StopAllRecorders();
                            }
                            else if (recorders == null)
                            {
                                recorders = newRecorders;
                            }
                            else
                            {
                                // A StartRecord that ran while the first creation was pending made
                                // its own point and recorders; they are merged here so
                                // StopAllRecorders on the field stops them too.
                                recorders.recorders.AddRange(newRecorders.recorders);
                            }
                        }
                        catch (Exception exc)
                        {
                            OnRecordFailed(exc, description);
                        }
                    });
                }
            }, new Operation(delegate(IAsyncResult ar)
            {
                try
                {
                    Operation.End(ar);
                }
                catch (Exception exc)
                {
                    OnRecordFailed(exc, description);
                }
            }));
        }

        /// <summary>
        /// The failure goes to the log and to the recorder description's callback.
        /// </summary>
        private void OnRecordFailed(Exception exc, RecorderDescription description)
        {
            Logs.OnException(exc, this, "starting record in context", false);
            // The description's callback is optional; a failure without one is only logged.
            if (description.cb != null)
            {
                description.cb(exc);
            }
        }

        public void StopRecord()
        {
            try
            {
                // The recorders stay stored, so a later StartRecord adds a new recorder on the
                // same point.
                if (recorders != null)
                {
                    recorders.StopAllRecorders();
                }
            }
            catch (Exception exc)
            {
                Logs.OnException(exc, this, "stopping record in context", true);
            }
        }

        #endregion
    }
}
