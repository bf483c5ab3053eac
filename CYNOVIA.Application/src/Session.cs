/*
 * Runs one CallXML script against a call. ExecuteNodes walks sibling elements in order, creates an
 * action object for each known tag and moves on when that action's asynchronous callback fires,
 * while include tags splice in other files. Call events such as DTMF digits, SIP INFO, provisional
 * responses, hangups and errors become named events. FindEventHandlerNode resolves each one to the
 * nearest <on> element, and the handler interrupts the current action and runs on the shared
 * processor queue. Attribute values pass through ProcessAttributeValue, which expands session,
 * user, global and parameter variables plus random, time and routing helpers. Sessions created
 * from a parent share its cluster and CDR sink and copy its user variables, and conference
 * contexts live in a process-wide map keyed by conference id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using CYNOVIA.Softswitch;
using RegisterClient = CYNOVIA.RegisterClients.RegisterClient;

namespace CYNOVIA.Application
{
    /// <summary>
    /// Holds the per-script state: the call, the node and action being executed, three variable
    /// scopes and the CDR sink. Dispose releases the call and raises Disposed, and repeat calls to
    /// Dispose return at once because of the isDisposed flag.
    /// </summary>
    public class Session: IDisposable
    {
        /// <summary>
        /// Process-wide map from conference id to its media context, shared by every session. An
        /// entry is added by the first JoinConference for an id and removed when that context
        /// raises Disposed.
        /// </summary>
        public static readonly Dictionary<String, Context> conferences =
            new Dictionary<string, Context>();

        /// <summary>
        /// Shared by a root session and every session created from it, so FindSessionById can reach
        /// sibling and ancestor sessions.
        /// </summary>
        private readonly SessionsCluster cluster;
        public readonly ApplicationServer applicationServer;
        public readonly Session parentSession;

        /// <summary>
        /// Null for sessions without a call. The Call property throws in that case, while code that
        /// tolerates a missing call reads this field directly.
        /// </summary>
        public AbstractCall call;
        public readonly ClientRuntimeData crd;
        public readonly Int32 id;
        /// <summary>
        /// The action and node currently executing. currentNode is the starting point for event
        /// handler lookup and for $param. substitution, and RaiseEvent interrupts currentAction
        /// before it runs a handler.
        /// </summary>
        public Action currentAction;
        public XElement currentNode, currentRootNode;
        /// <summary>
        /// Taken from the parent session when there is one, so all sessions in a tree report into
        /// one CDR sink.
        /// </summary>
        public readonly CdrEventSink cdr;
		private Boolean isDisposed;

        /// <summary>
        /// Static, so $global. values set by any session are seen by every other session in the
        /// process. SetGlobalVariable stores the keys lower-cased.
        /// </summary>
        private static readonly Dictionary<String, String> globalVariables = new Dictionary<string, string>();
        /// <summary>
        /// Holds values set by the runtime itself, such as eventType and eventSubType from
        /// RaiseEvent. Keys are lower-cased, so lookups ignore case.
        /// </summary>
        private readonly Dictionary<String, String> sessionVariables = new Dictionary<string, string>();
        /// <summary>
        /// Copied into child sessions at construction. Later changes on either side are not seen by
        /// the other session.
        /// </summary>
        private readonly Dictionary<String, String> userVariables = new Dictionary<string, string>();

        #region Regular expressions
        /// <summary>
        /// Matches "'a' = 'b'". Because \W* can also swallow a "!", this pattern would match an
        /// inequality too, which is why Test tries regExInEquality first.
        /// </summary>
        private static readonly Regex regExEquality =
            new Regex(@"'(?<str1>.*)'\W*=\W*'(?<str2>.*)'", RegexOptions.Compiled);
        private static readonly Regex regExInEquality =
            new Regex(@"'(?<str1>.*)'\W*!=\W*'(?<str2>.*)'", RegexOptions.Compiled);
        /// <summary>
        /// The right operand must be non-empty. Test uses it as a .NET regular expression pattern
        /// and applies it to the left operand.
        /// </summary>
        private static readonly Regex regExMatches =
            new Regex(@"'(?<str1>.*)'\W*matches\W*'(?<str2>.+)'", RegexOptions.Compiled);
        #endregion

        public AbstractCall Call
        {
            get
            {
                if (call == null)
                    throw new InvalidOperationException("no call in session");
                return call;
            }
        }

        public String BaseMediaPath
        {
            get
            {
                // Builds a relative path under "users". With storage folder "media" and client id
                // "42" the result is users/media/42, and without the setting it is users/42.
                String baseDirectory = StaticObjects.GetSettingsStringValue(SettingsNames.MediaStorageFolder);
                if (baseDirectory == null)
                    baseDirectory = ClientData.stringId;
                else
                    baseDirectory = Path.Combine(baseDirectory, ClientData.stringId);
                return Path.Combine("users", baseDirectory);
            }
        }

        public static String GetBaseMediaPath(String userId)
        {
            // Unlike BaseMediaPath, this falls back to the application base directory and puts
            // "users" after the storage folder, not before it.
            String baseDirectory = StaticObjects.GetSettingsStringValue(SettingsNames.MediaStorageFolder);
            if (baseDirectory == null)
                baseDirectory = StaticObjects.BaseDirectory;
            // Example: with storage folder "media" and user "42" the result is media/users/42.
            // Without the setting it is the application base directory followed by users/42.
            baseDirectory = Path.Combine(baseDirectory, "users");
            return Path.Combine(baseDirectory, userId);
        }

        /// <summary>
        /// Linear search over this cluster's sessions only. Returns null when no session in the
        /// tree has the id.
        /// </summary>
        public Session FindSessionById(Int32 id)
        {
            foreach (Session session in cluster.sessions)
                if (session.id == id)
                    return session;
            return null;
        }

        /// <summary>
        /// Moves this session's call into the named conference asynchronously, creating the
        /// conference context on first use of the id.
        /// </summary>
        public void JoinConference(String conferenceId, MediaDirection direction)
        {
            // Throws InvalidOperationException when the session has no call, before any conference
            // state is touched.
            AbstractCall call = Call;
            Context conferenceContext;
            if (!conferences.TryGetValue(conferenceId, out conferenceContext))
            {
                // The first call to join creates the context. Every joiner registers cleanup, so
                // whichever call is the last member disposes it.
                conferenceContext = applicationServer.ssk.CreateContextInternal(false);
                conferences.Add(conferenceId, conferenceContext);
                // Removing the map entry on dispose lets a later JoinConference with the same id
                // create a fresh context.
                conferenceContext.Disposed += delegate
                                                  {
                                                      if (conferences.ContainsKey(conferenceId))
                                                          conferences.Remove(conferenceId);
                                                  };
            }
            // When this call is disposed, the context is disposed only if the call's termination
            // is its only member. A call disposed while other members remain leaves the context in
            // place.
            call.Disposed += delegate
                                 {
                                     if (conferenceContext.Members.Contains(call.TermWithPoint) && conferenceContext.Members.Count == 1)
                                         conferenceContext.Dispose();
                                 };

            call.BeginMoveToContext(conferenceContext, direction, true);
        }

        /// <summary>
        /// Does nothing when the id is unknown or its context is already disposed. A failed removal
        /// is only logged, and the context stays in the map.
        /// </summary>
        public void LeaveConference(String conferenceId)
        {
            AbstractCall call = Call;

            Context conferenceContext;
            if (conferences.TryGetValue(conferenceId, out conferenceContext))
                if (!conferenceContext.IsDisposed)
                    call.BeginRemoveFromContext(conferenceContext, true, (exc => {
                        if (exc != null)
                            Logs.OnException(exc, this, "removing call from conference context " + conferenceContext);
                    }));
        }

        /// <summary>
        /// Unlike JoinConference, this never creates a context: an unknown id throws
        /// CallXmlException.
        /// </summary>
        public Context GetConferenceContext(String conferenceId)
        {
            Context conferenceContext = null;
            if (!conferences.TryGetValue(conferenceId, out conferenceContext))
                throw new CallXmlException($"conference '{conferenceId}' was not found");
            return conferenceContext;
        }

        /// <summary>
        /// Base location of the script being run. Include tags and $seq_sip_uri_from_csv( resolve
        /// file names against it, and ExecuteIncludedCallXml replaces it with the included file's
        /// directory while that file runs.
        /// </summary>
        public Uri CurrentRootNodeCallXmlLocation { get; set; }

        #region Events

        /// <summary>
        /// Raised once, on the first Dispose call, after the call has been released.
        /// </summary>
        public event CYNOVIA.Action Disposed;

        /// <summary>
        /// Raised only through RaiseCallAnswered.
        /// </summary>
        public event Action<AbstractCall> CallAnswered;

        #endregion

        /// <summary>
        /// Gets client data.
        /// </summary>
        public AbstractClientDataForCallXmlRuntime ClientData
        {
            get { return crd.data; }
        }

        #region Constructor

        /// <summary>
        /// A child session copies its parent's user variables and joins the parent's cluster and
        /// CDR sink. A root session starts a new cluster and creates its own CdrEventSink from the
        /// client data.
        /// </summary>
        public Session(ApplicationServer applicationServer, Session parentSession, Int32 id, ClientRuntimeData crd, AbstractCall call)
        {
            this.applicationServer = applicationServer;
            this.id = id;
            this.crd = crd;
            this.call = call;
            this.parentSession = parentSession;

            if (parentSession != null)
            {
                CopyUserVariablesFrom(parentSession);
                cluster = parentSession.cluster;
            }

            // Root sessions start a new cluster. Each session adds itself, so the cluster lists
            // every session of the tree.
            if (cluster == null)
                cluster = new SessionsCluster();
            cluster.sessions.Add(this);

            if (call != null)
                SetCallEventHandlers();

            if (parentSession != null)
                cdr = parentSession.cdr;
            else
                cdr = new CdrEventSink(applicationServer, ClientData, applicationServer.cdrWriter);

            // Reports the caller and called number to the CDR only when the call's
            // outgoingOrIncoming flag is false. call_OnDisposed pairs this with OnDestroyedA under
            // the same condition.
            if (call != null && !call.outgoingOrIncoming)
                cdr.OnServicingA(call.CallerId, call.CalledId.CalledNumber);
        }

        #endregion

        #region Dispose procedure

        /// <summary>
        /// Releases the call only if it is still alive, then marks the session disposed and
        /// notifies Disposed subscribers. A second call returns immediately.
        /// </summary>
        public void Dispose()
        {
            if (isDisposed)
                return;
            if (call != null && !call.IsDisposed)
                call.ReleaseAndDispose();
            isDisposed = true;
            if (Disposed != null)
                Disposed();
        }

        #endregion

        /// <summary>
        /// Example: session 3 with a call gives "session3:" followed by the call's own text.
        /// </summary>
        public override String ToString()
        {
            if (call != null)
                return String.Format("session{0}:{1}", id, call);
            return String.Format("session{0}", id);
        }

        /// <summary>
        /// Turns call events into CallXML events. Each DTMF digit becomes "dtmf", SIP INFO bodies
        /// become "sipinfo", provisional responses become "pr", and disposal runs call_OnDisposed.
        /// The constructor calls this when a call is present.
        /// </summary>
        public void SetCallEventHandlers()
        {
            call.DtmfEventHandlers.Add(CallDtmfHandler);
            if (call is SipCall)
            {
                SipCall sipCall = (SipCall)call;
                sipCall.SipInfoReceived += call_SipInfoReceived;
                sipCall.ReceivedProvisionalResponse += SipCallOnReceivedProvisionalResponse;
            }

            call.Disposed += call_OnDisposed;
        }

        private void SipCallOnReceivedProvisionalResponse(StatusCode statusCode)
        {
            // The subtype is the numeric status code. For example, a 180 response raises event
            // "pr" with subtype "180", which <on event="pr:180"> matches.
            RaiseEvent("pr", ((Int32) statusCode).ToString());
        }

        void call_SipInfoReceived(String info)
        {
            RaiseEvent("sipinfo", info);
        }

        /// <summary>
        /// Throws if the call field was cleared before disposal. A "hangup" event is raised only
        /// when the remote side ended a call that had been answered, so local releases and
        /// unanswered calls raise none.
        /// </summary>
        private void call_OnDisposed()
        {
            if (call == null)
                throw new InvalidOperationException();
            call.DtmfEventHandlers.Remove(CallDtmfHandler);
            if (call.IsDisposedByRemoteSide && call.CallIsAnswered)
                RaiseEvent("hangup", null);
            if (!call.outgoingOrIncoming)
                cdr.OnDestroyedA();
        }

        /// <summary>
        /// Copies every user variable from src and overwrites entries with the same key. The result
        /// is a snapshot, so later changes in either session are not shared.
        /// </summary>
        public void CopyUserVariablesFrom(Session src)
        {
            foreach (KeyValuePair<String, String> kvp in src.userVariables)
            {
                if (!userVariables.ContainsKey(kvp.Key))
                    userVariables.Add(kvp.Key, kvp.Value);
                else
                    userVariables[kvp.Key] = kvp.Value;
                Logs.WriteToLog(LogModule.CallXML, src, LogLevel.Debug, "copied variable '{0}' = '{1}' from {2} to {3}", kvp.Key, kvp.Value, src, this);
            }
        }

        /// <summary>
        /// Builds an outgoing call from a CallXML element. callerId defaults to the parent
        /// session's caller id, and maxcurrentcalls must parse as an Int32 because Int32.Parse
        /// throws otherwise. The codec, header and limit options are passed on only for the sip
        /// scheme.
        /// </summary>
        public AbstractCall BeginCreateOutgoingCall(AbstractCallUri calledId, XElement e, Action<Exception> callback)
        {
            String callerId = GetOptionalAttribute(e, "callerId");
            if (callerId == null)
            {
                if (parentSession != null && parentSession.call != null)
                    callerId = parentSession.Call.CallerId;
            }

            Int32? maxUACCurrentCalls = null;
            String sMaxCurrentCalls = GetOptionalAttribute(e, "maxcurrentcalls");
            if (sMaxCurrentCalls != null)
                maxUACCurrentCalls = Int32.Parse(sMaxCurrentCalls);

            String to = GetOptionalAttribute(e, "to");
            AbstractCallUri? sipUri = null;
            if (to != null)
                sipUri = AbstractCallUri.ParseUri(to);

            // The flag passed on below is true only for the exact lowercase value "no". Any other
            // value, or a missing attribute, passes false.
            String sendSdpInInitialInvite = GetOptionalAttribute(e, "sendSdpInInitialInvite");

            if (calledId.scheme == AbstractCallUriScheme.sip)
                return SipCall.BeginCreateOutgoingCall(applicationServer.ssk, callerId,
                                              calledId, sipUri,
                                              PayloadTypeConverter.StringToPayloadType(GetOptionalAttribute(e, "codec")),
                                              PayloadTypeConverter.StringToPayloadType(GetOptionalAttribute(e, "desiredCodec")),
                                              CallXmlParameterConvertor.ToHeaders(GetOptionalAttribute(e, "headers")),
                                              maxUACCurrentCalls,
                                              sendSdpInInitialInvite == "no",
                                              calledId.Transport,
                                              callback);
            // Non-SIP schemes use only the caller and called ids. The "to" attribute is still
            // parsed above, so a malformed value throws even here.
            return applicationServer.ssk.BeginCreateCall(callerId, calledId, callback);
        }

        /// <summary>
        /// Sets the root node and its location before constructing the operation, because the
        /// ExecuteNodesOperation constructor starts running the first node immediately. The
        /// returned IAsyncResult completes after the last sibling has run and is passed to
        /// EndExecuteNodes.
        /// </summary>
        public IAsyncResult ExecuteNodes(XElement rootNode, Uri rootNodeCallXmlLocation, AsyncCallback userCallback)
        {
            currentRootNode = rootNode;
            CurrentRootNodeCallXmlLocation = rootNodeCallXmlLocation;
            return new ExecuteNodesOperation(this, rootNode, userCallback);
        }

        public void EndExecuteNodes(IAsyncResult ar)
        {
            Operation.End(ar);
        }

        /// <summary>
        /// Logs the exception, forwards it to the client and then raises an "error" event. Passing
        /// raiseEvent as false skips both the event and the possible disposal.
        /// </summary>
        public void OnException(Exception exc, String action)
        {
            OnException(exc, action, true);
        }

        public void OnException(Exception exc, String action, Boolean raiseEvent)
        {
            Logs.OnException(exc, this, action + $" [client {crd} session {this}]", false);
            crd.PostExceptionToClient(this, exc, action);
            // When no <on event="error"> handler is found, the session is disposed, which also
            // releases its call.
            if (raiseEvent && !RaiseEvent("error", null))
                OnUnhandledException();
        }

        private void OnUnhandledException()
        {
            crd.WriteToLog(this, "disposing session on unhandled exception");
            Dispose();
        }

        /// <summary>
        /// Finds &lt;on event=&quot;...&quot;&gt; node containing by specified eventType and eventSubtype.
        /// Event types become case insensitive as well as event subtypes and node name itself.
        /// If parent nodes does not contain that handler node then node lookup is repeated for
        /// grand-parent node. If there are no nodes in the tree with event handler by specified
        /// event type and event subtype then null is returned.
        /// </summary>
        /// <param name="currentNode">Node hierarchy root for searching event handler node</param>
        /// <param name="eventType">Type of event for which event handler must be searched</param>
        /// <param name="eventSubtype">Subtype of event for which event handler must be searched</param>
        /// <returns>found event handler node or null if nothing was found</returns>
        private XElement FindEventHandlerNode(XElement currentNode, String eventType, String eventSubtype)
        {
            if (currentNode == null || currentNode.Parent == null)
                return null;
            // Only siblings of currentNode are examined at each level, never the node itself or
            // its children. Example: event="DTMF:5;hangup" matches RaiseEvent("dtmf", "5") and
            // RaiseEvent("hangup", null), but not ("dtmf", "4").
            foreach (XElement node in currentNode.Parent.Elements())
                if (node != currentNode)
                    if (node.Name == "on")
                    {
                        // Read through GetAttribute, so the event list may contain variables, and
                        // an <on> element without an event attribute throws CallXmlException.
                        String eventTypeAndSubtype = GetAttribute(node, "event");
                        foreach (String s in eventTypeAndSubtype.Split(';'))
                            if (String.Equals(s, eventType, StringComparison.OrdinalIgnoreCase) || String.Equals(s, eventType + ":" + eventSubtype, StringComparison.OrdinalIgnoreCase))
                                return node;
                    }
            // The climb stops below an element whose parent is "run", or at the document root
            // where Parent is null.
            if (currentNode.Parent.Name == "run")
                return null;
            return FindEventHandlerNode(currentNode.Parent, eventType, eventSubtype);
        }

        /// <summary>
        /// Returns true as soon as a handler is found; the handler itself runs later on the
        /// processor queue. Before that, eventType and eventSubType are stored so the handler can
        /// read $session.eventtype; and $session.eventsubtype;.
        /// </summary>
        public Boolean RaiseEvent(String eventType, String eventSubtype)
        {
            Logs.WriteToLog(LogModule.CallXML, this, LogLevel.Debug, ">> Session.RaiseEvent('{0}', '{1}'). current node = '{2}'", eventType, eventSubtype, currentNode);
            XElement handlerNode = FindEventHandlerNode(currentNode, eventType, eventSubtype);
            if (handlerNode != null)
            {
                SetSessionVariable("eventType", eventType);
                SetSessionVariable("eventSubType", eventSubtype);
                RaiseEvent(handlerNode);
                return true;
            }
            else
            {
                // Without a matching handler, UnhandledEventRaised subscribers are notified. An
                // exception from a subscriber is logged and not propagated, and false is returned
                // either way.
                if (UnhandledEventRaised != null)
                {
                    Logs.WriteToLog(LogModule.CallXML, this, LogLevel.Debug, ">> UnhandledEventRaised('{0}', '{1}')", eventType, eventSubtype);
                    try
                    {
                        UnhandledEventRaised(eventType, eventSubtype);
                    }
                    catch (Exception exc)
                    {
                        Logs.OnException(exc, this, "executing UnhandledEventRaised event handlers");
                    }
                }
                else
                    Logs.WriteToLog(LogModule.CallXML, this, LogLevel.Debug, "event of type '{0}' is unhandled. current node = '{1}'", eventType, currentNode);
                return false;
            }
        }

        public event Action<String/*eventType*/, String/*eventSubType*/> UnhandledEventRaised;

        /// <summary>
        /// Queued so the handler runs on the processor. It interrupts and disposes the current
        /// action, clears currentAction and currentNode, and then runs the handler's children.
        /// Errors while interrupting are reported but do not stop the handler.
        /// </summary>
        private void RaiseEvent(XElement handlerNode)
        {
            StaticObjects.Processor.Enqueue(delegate
                 {
                     try
                     {
                         // A handler <on> with no child elements throws here. The exception is
                         // caught below and reported to the client, and nothing runs.
                         if (!handlerNode.HasElements)
                             throw new CallXmlException("handler node has no children");

                         if (currentAction != null)
                         {
                             try
                             {
                                 currentAction.BeginInterrupt();
                                 currentAction.Dispose();
                             }
                             catch (Exception exc)
                             {
                                 Logs.OnException(exc, this, "interrupting and disposing current action");
                                 crd.PostExceptionToClient(this, exc, "interrupting current action");
                             }
                         }

                         // Restored only after the handler completes without error, so later
                         // events are searched from where the interrupted script stood. While the
                         // handler runs, currentNode follows the handler's own children.
                         XElement previousNode = currentNode;
                         currentAction = null;
                         currentNode = null;

                         new ExecuteNodesOperation(this, handlerNode, ar =>
                         {
                             try
                             {
                                 Operation.End(ar);
                                 currentNode = previousNode;
                             }
                             catch (Exception exc)
                             {
                                 Logs.OnException(exc, this, "executing event handler");
                                 crd.PostExceptionToClient(this, exc, "executing event handler");
                             }
                         });
                     }
                     catch (Exception exc)
                     {
                         Logs.OnException(exc, this, "raising event");
                         crd.PostExceptionToClient(this, exc, "raising event");
                     }
                 });
        }

        /// <summary>
        /// Uses the event type "externalevent". Unlike RaiseEvent, it neither sets the eventType
        /// variables nor notifies UnhandledEventRaised. Example: RaiseExternalEvent("x") matches
        /// &lt;on event="externalevent:x"&gt;.
        /// </summary>
        public Boolean RaiseExternalEvent(String eventSubtype)
        {
            XElement handlerNode = FindEventHandlerNode(currentNode, "externalevent", eventSubtype);
            if (handlerNode != null)
            {
                RaiseEvent(handlerNode);
                return true;
            }
            Logs.WriteToLog(LogModule.CallXML, this, LogLevel.Debug, "external event '{0}' is unhandled", eventSubtype);
            return false;
        }

        /// <summary>
        /// Each digit raises a "dtmf" event with the digit as its subtype, and false is returned to
        /// the call's handler list every time.
        /// </summary>
        private Boolean CallDtmfHandler(String dtmf)
        {
            RaiseEvent("dtmf", dtmf);
            return false;
        }

        /// <summary>
        /// Evaluates the "test" attribute after variable substitution and returns null when it is
        /// absent. Checks run in order: the literal empty comparisons, then !=, then =, then
        /// matches. Example: "'abc' matches 'a.c'" and "'5' != '6'" both return true.
        /// </summary>
        public Boolean? Test(XElement e)
        {
            String expression = GetOptionalAttribute(e, "test");
            if (expression == null)
                return null;
            // These two cases need string comparison with spaces removed, because the regex
            // branches below treat two empty groups as no match.
            if (expression.Replace(" ", "") == "''=''")
                return true;
            if (expression.Replace(" ", "") == "''!=''")
                return false;
            Match match = regExInEquality.Match(expression);
            String str1 = match.Groups["str1"].Value;
            String str2 = match.Groups["str2"].Value;
            // A failed match leaves both groups empty, which counts as no match. An expression
            // with one empty side, such as "'' != 'x'", still counts and returns true.
            if (!(String.IsNullOrEmpty(str1) && String.IsNullOrEmpty(str2)))
                return str1 != str2;
            match = regExEquality.Match(expression);
            str1 = match.Groups["str1"].Value;
            str2 = match.Groups["str2"].Value;
            if (!(String.IsNullOrEmpty(str1) && String.IsNullOrEmpty(str2)))
                return str1 == str2;
            match = regExMatches.Match(expression);
            str1 = match.Groups["str1"].Value;
            str2 = match.Groups["str2"].Value;
            // For matches, only the pattern side must be non-empty, so "'' matches '^$'" tests the
            // empty string and returns true.
            if (!String.IsNullOrEmpty(str2))
                return new Regex(str2).IsMatch(str1);
            // Reached for any expression none of the three forms could read.
            throw new CallXmlException($"invalid test string '{expression}'");
        }

        /// <summary>
        /// Stored lower-cased so that $session.EventType; and $session.eventtype; read the same
        /// entry. An existing entry is overwritten.
        /// </summary>
        public void SetSessionVariable(String name, String value)
        {
            if (!sessionVariables.ContainsKey(name.ToLower()))
                sessionVariables.Add(name.ToLower(), value);
            else
                sessionVariables[name.ToLower()] = value;
        }

        /// <summary>
        /// Same lower-casing and overwrite rules as session variables. These values are also
        /// inherited by child sessions.
        /// </summary>
        public void SetUserVariable(String name, String value)
        {
            Logs.WriteToLog(LogModule.CallXML, this, LogLevel.Debug, ">> Session.SetUserVariable('{0}', '{1}')", name, value);
            if (!userVariables.ContainsKey(name.ToLower()))
                userVariables.Add(name.ToLower(), value);
            else
                userVariables[name.ToLower()] = value;
        }

        /// <summary>
        /// Writes to the static map, so the value becomes visible to every session in the process.
        /// </summary>
        public void SetGlobalVariable(String name, String value)
        {
            if (!globalVariables.ContainsKey(name.ToLower()))
                globalVariables.Add(name.ToLower(), value);
            else
                globalVariables[name.ToLower()] = value;
        }

        /// <summary>
        /// Static generator shared by every session. It feeds $rand(, the least-busy registration
        /// pick and the public helpers below.
        /// </summary>
        static Random rnd = new Random();

        /// <summary>
        /// Expands references in up to ten passes and stops after a pass in which no substitution
        /// delegate ran. A value that itself contains a reference, such as user variable a = "$b;",
        /// is expanded on the next pass. Within a pass, specific prefixes are replaced before the
        /// catch-all "$" ... ";" form.
        /// </summary>
        public String ProcessAttributeValue(String str)
        {
            // Returned verbatim so that none of the substitutions below rewrite it.
            if (str == "$rand_from_options;")
                return str;
            for (Int32 i = 0; i < 10; ++i)
            {
                Boolean substituted = false;
                // Unset session variables expand to an empty string.
                str = SubstitutionProcedures.Substitute(str, "$session.", ";", name => {
                    substituted = true;
                    String value;
                    if (!sessionVariables.TryGetValue(name.ToLower(), out value))
                        value = "";
                    return value;
                });

                str = SubstitutionProcedures.Substitute(str, "$param.", ";", name => {
                    substituted = true;
                    // Throws CallXmlException when the parameter is not declared in any enclosing
                    // params element.
                    return GetParameterValue(currentNode, name);
                });

                str = SubstitutionProcedures.Substitute(str, "$random_least_busy_uac_registration", ";", name => {
                    substituted = true;
                    return GetRandomLeastBusyUacRegistrationUri();
                });

                // Everything between "$rand(" and ");" goes to GetRandom, as in "$rand(1,6);".
                str = SubstitutionProcedures.Substitute(str, "$rand(", ");", randParams => {
                    substituted = true;
                    return GetRandom(randParams);
                });

                str = SubstitutionProcedures.Substitute(str, "$seq_sip_uri_from_csv(", ");", csvFileName => {
                    substituted = true;
                    if (String.IsNullOrEmpty(csvFileName))
                    {
                        Logs.WriteToLog(LogModule.CallXML, this, LogLevel.Debug, "got empty csvFileName in substitution procedure. using 'destinations.csv' instead of empty string");
                        csvFileName = "destinations.csv";
                    }
                    // An empty file name falls back to destinations.csv, resolved with the current
                    // script location. ExecuteCurrentNode disposes the session quietly on a
                    // CsvEofException instead of reporting an error.
                    return applicationServer.ReadNextSipUriFromCsv(CurrentRootNodeCallXmlLocation, csvFileName).ToString();
                });

                str = SubstitutionProcedures.Substitute(str, "$time(", ");", timeParams => {
                    substituted = true;
                    // The parameters are ignored. The local time is formatted with the current
                    // culture's default format.
                    return DateTime.Now.ToString();
                });

                str = SubstitutionProcedures.Substitute(str, "$user.", ";", name => {
                    substituted = true;
                    // Only "email" is a known user setting here; any other $user. name throws
                    // CallXmlException.
                    if (name == "email")
                        return ClientData.emailAddress;
                    throw new CallXmlException($"unknown user setting name '{name}'");
                });

                str = SubstitutionProcedures.Substitute(str, "$global.", ";", name => {
                    substituted = true;
                    String value;
                    if (!globalVariables.TryGetValue(name.ToLower(), out value))
                        value = "";
                    return value;
                });

                SubstitutionProcedures.SubstitutionDelegate substituteUser = name => {
                    substituted = true;
                    String value;
                    if (!userVariables.TryGetValue(name.ToLower(), out value))
                        value = "";
                    return value;
                };
                str = SubstitutionProcedures.Substitute(str, "$user.", ";", substituteUser);
                // Catch-all: any remaining "$name;" is read as a user variable, and unset names
                // expand to an empty string.
                str = SubstitutionProcedures.Substitute(str, "$", ";", substituteUser);

                // A pass with no delegate call means nothing is left to expand.
                if (!substituted)
                    break;
            }

            return str;
        }

        public static Int32 GetRandomInteger(int maxExclusive)
        {
            return rnd.Next(maxExclusive);
        }

        public static Double GetRandomDouble()
        {
            return rnd.NextDouble();
        }

        /// <summary>
        /// Inverse-transform sampling: -ln(U) times scale is exponentially distributed with mean
        /// equal to scale. Example: scale 10 and U = 0.5 give about 6.93. U = 0 returns 0, so
        /// Log(0) is never taken.
        /// </summary>
        private static Double GenerateExponentiallyDistributedRandomValue(Double scaleParameter)
        {
            if (scaleParameter == 0)
                return 0;
            Double d = rnd.NextDouble();
            if (d == 0)
                return 0;
            return -Math.Log(d) * scaleParameter;
        }

        /// <summary>
        /// Counts live SIP calls whose called host, port and auth user match each registration,
        /// then picks randomly among the least used. Example: counts [2, 0, 0] choose the second or
        /// third registration with equal chance.
        /// </summary>
        private String GetRandomLeastBusyUacRegistrationUri()
        {
            List<SipCall> calls = applicationServer.ssk.Calls;

            List<RegisterClient> registrations = applicationServer.ssk.sipModule.RegisterClients.Clients;
            Int32[] usedRegistrationsCounters = new Int32[registrations.Count];

            foreach (SipCall call in calls)
                for (Int32 i = 0; i < registrations.Count; ++i)
                {
                    RegisterClient registrationData = registrations[i];
                    if (call.CalledId.Host == registrationData.RegistrationInfo.serverUri.Host)
                        if (call.CalledId.Port == registrationData.RegistrationInfo.serverUri.Port)
                            if (call.CalledId.AuthUser == registrationData.RegistrationInfo.user)
                                ++usedRegistrationsCounters[i];
                }

            // With no registrations minCount is 0, but no entry can match, so the exception below
            // fires.
            Int32 minCount = usedRegistrationsCounters.Length == 0 ? 0 : usedRegistrationsCounters.Min();
            List<RegisterClient> registrationsWithMinCount = new List<RegisterClient>();
            for (Int32 i = 0; i < registrations.Count; ++i)
                if (usedRegistrationsCounters[i] == minCount)
                    registrationsWithMinCount.Add(registrations[i]);
            if (registrationsWithMinCount.Count == 0)
                throw new ApplicationException("no UAC registrations found");
            RegisterClient randomLeastBusyRegisterClient =
                registrationsWithMinCount[rnd.Next(registrationsWithMinCount.Count)];

            // The user part is drawn at random from all registrations on the same server host and
            // port, while the credentials come from the chosen registration.
            List<String> users = registrations.Where(x => x.RegistrationInfo.serverUri.Host == randomLeastBusyRegisterClient.RegistrationInfo.serverUri.Host
                                                           && x.RegistrationInfo.serverUri.Port == randomLeastBusyRegisterClient.RegistrationInfo.serverUri.Port).
                                               Select(x => x.RegistrationInfo.user).ToList();
            String userName = users[rnd.Next(users.Count)];
            AbstractCallUri registrationUri = new AbstractCallUri(AbstractCallUriScheme.sip, userName,
                randomLeastBusyRegisterClient.RegistrationInfo.serverUri.Host, randomLeastBusyRegisterClient.RegistrationInfo.serverUri.Port,
                new Dictionary<String, String>());
            registrationUri = new AbstractCallUri(registrationUri, randomLeastBusyRegisterClient.RegistrationInfo.user, randomLeastBusyRegisterClient.RegistrationInfo.password);
            return registrationUri.ToString();
        }

        /// <summary>
        /// Accepts digits only. An empty string passes, and a leading sign fails, which sends "-5"
        /// into the prefix-splitting branch of GetRandom.
        /// </summary>
        private static Boolean IsInteger(String s)
        {
            return s.All(delegate(Char c) { return '0' <= c && c <= '9'; });
        }

        private String GetRandom(String randParams)
        {
            // Space, comma and semicolon all separate the arguments, so "$rand(1 6);" and
            // "$rand(1,6);" are read alike.
            String[] figures = randParams.Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);

            Int32 figure;
            if (figures.Length == 1)
            {
                // syntax:  $rand(<scale_parameter>)
                if (Int32.TryParse(figures[0], out figure))
                    return ((Int32)GenerateExponentiallyDistributedRandomValue(figure)).ToString();
            }
            else if (figures.Length == 2)
            {
                // syntax:  $rand(<min(inclusive)>,<max(inclusive)>)
                String minLimit = figures[0], maxLimit = figures[1];
                Int64 minValue, maxValue;
                if (IsInteger(minLimit) && IsInteger(maxLimit) && Int64.TryParse(minLimit, out minValue) && Int64.TryParse(maxLimit, out maxValue))
                {
                    if (maxValue < minValue)
                    {
                        Int64 t = maxValue;
                        maxValue = minValue;
                        minValue = t;
                    }

                    // Multiplying two non-negative Int32 values in Int64 spans a far wider range
                    // than one Next() call, and the modulo maps it into [min, max]. Example:
                    // "$rand(5,10);" takes the value modulo 6 and adds 5, giving 5 to 10.
                    return ((rnd.Next() * (Int64)rnd.Next()) % (maxValue - minValue + 1) + minValue).ToString();
                }

                // Non-numeric bounds keep their common leading part verbatim. Example: for
                // "sip1200,sip1299" the prefix is "sip12", the tails 00 and 99 give a value in
                // 0..99, and a draw of 37 yields "sip1237".
                Int32 equalPos;
                for (equalPos = 0; equalPos < minLimit.Length && equalPos < maxLimit.Length; ++equalPos)
                    if (minLimit[equalPos] != maxLimit[equalPos])
                        break;
                String staticPart = minLimit.Substring(0, equalPos);
                minLimit = minLimit.Substring(equalPos);
                maxLimit = maxLimit.Substring(equalPos);
                
                if (Int64.TryParse(minLimit, out minValue) && Int64.TryParse(maxLimit, out maxValue))
                {
                    if (maxValue < minValue)
                    {
                        Int64 t = maxValue;
                        maxValue = minValue;
                        minValue = t;
                    }
                    return staticPart + (((rnd.Next() * (Int64)rnd.Next()) % (maxValue - minValue + 1) + minValue)).ToString();
                }
            }

            // Reached for zero or more than two arguments, or for bounds that cannot be parsed.
            throw new CallXmlException($"invalid random parameter '{randParams}'");
        }

        /// <summary>
        /// At each level it checks param entries in sibling params elements, comparing names
        /// exactly and with case. A name not found anywhere throws CallXmlException, because the
        /// level just below the root gets null back. Null is returned only when currentNode itself
        /// is null or has no parent.
        /// </summary>
        private static String GetParameterValue(XElement currentNode, String parameterName)
        {
            if (currentNode == null || currentNode.Parent == null)
                return null;
            foreach(XElement node in currentNode.Parent.Elements())
                if (node != currentNode)
                    if (node.Name == "params")
                        foreach(XElement param in node.Elements())
                            if (param.Name == "param")
                                if (param.Attribute("name").Value == parameterName)
                                    return param.Attribute("value").Value;
            String value = GetParameterValue(currentNode.Parent, parameterName);
            if (value != null)
                return value;
            throw new CallXmlException($"parameter not found by name '{parameterName}'");
        }

        /// <summary>
        /// This method is shortcut for GetOptionalAttribute(). The only difference is that
        /// it will throw CallXmlException in case the specified attribute is not found.
        /// </summary>
        public String GetAttribute(XElement e, String attributeName)
        {
            XAttribute attribute = e.Attribute(attributeName);
            if (attribute == null)
                throw new CallXmlException($"attribute '{attributeName}' not found in node '{e.Name}'");
            // Substitution may itself throw, for example for an unknown $user. setting or a
            // missing $param. name.
            String res = ProcessAttributeValue(attribute.Value);
            Logs.WriteToLog(LogModule.CallXML, this, LogLevel.FullDebug, "<< Session.GetAttribute({0}) returns '{1}'", attributeName, res);
            return res;
        }

        /// <summary>
        /// This method is shortcut for XElement.Attribute(...). It simply extract attribute
        /// value if attribute is present in node, otherwise it returns null. Returned attribute
        /// value goes through default variables substitution.
        /// </summary>
        public String GetOptionalAttribute(XElement e, String attributeName)
        {
            XAttribute attribute = e.Attribute(attributeName);
            String res = null;
            if (attribute != null)
                res = ProcessAttributeValue(attribute.Value);
            Logs.WriteToLog(LogModule.CallXML, this, LogLevel.FullDebug, "<< Session.GetOptionalAttribute({0}) returns '{1}'", attributeName, res);
            return res;
        }

        /// <summary>
        /// Resolves a number or URI to a call URI. The direct forms complete the operation before
        /// this method returns; other numbers go through the client's router.
        /// </summary>
        public IAsyncResult BeginGetRoute(String numberToCallAttribute, AsyncCallback cb)
        {
            Operation op = new Operation(cb);
            // An empty string also throws here, before any callback runs.
            if (String.IsNullOrEmpty(numberToCallAttribute))
                throw new ArgumentNullException("value", "numberToCallAttribute is null");
            if (numberToCallAttribute.StartsWith("sip:") ||
                numberToCallAttribute.StartsWith("il:") ||
                numberToCallAttribute.StartsWith("isup:"))
            {
                op.DoCallback(AbstractCallUri.ParseUri(numberToCallAttribute));
                return op;
            }
            if (numberToCallAttribute.StartsWith("skype:"))
            {
                // Example: "skype:user1" becomes a URI for callee "user1" at the client's
                // SkypeGateway.
                String callee = numberToCallAttribute.Substring("skype:".Length);
                op.DoCallback(new AbstractCallUri(ClientData.SkypeGateway, callee));
                return op;
            }
            if (ClientData.Router == null)
                throw new CallXmlException("no router available for CallXML session");
            // When the router returns no route, the client's default outbound proxy is used. With
            // neither, NoRouteException reaches the caller through the callback, not as a throw
            // from this method.
            ClientData.Router.BeginGetRoute(numberToCallAttribute, ar => {
                try {
                    AbstractCallUri? sipServerUri = ClientData.Router.EndGetRoute(ar);
                    if (sipServerUri == null) {
                        if (ClientData.DefaultOutboundProxy == null)
                            throw new NoRouteException(numberToCallAttribute);
                        sipServerUri = new AbstractCallUri(ClientData.DefaultOutboundProxy.Value, numberToCallAttribute);
                    }
            
                    op.DoCallback(sipServerUri);
                }
                catch(Exception exc) {
                    op.DoCallbackWithException(exc);
                }
            });
            return op;
        }

        /// <summary>
        /// Returns the URI delivered to DoCallback.
        /// </summary>
        public AbstractCallUri EndGetRoute(IAsyncResult ar)
        {
            return (AbstractCallUri)Operation.End(ar);
        }

        public void RaiseCallAnswered(AbstractCall call)
        {
            if (CallAnswered != null)
                CallAnswered(call);
        }

        /// <summary>
        /// Runs the child elements of one root element one after another and completes after the
        /// last sibling. Event handlers and include tags start nested operations of this same type.
        /// </summary>
        private class ExecuteNodesOperation : Operation
        {
            private Session session;
            private XNode currentNode;

            #region Constructor
            public ExecuteNodesOperation(Session session, XElement rootNode, AsyncCallback userCallback)
                : base(userCallback, "{0}", session)
            {
                // The first element among the descendants, in document order, is the first child
                // element, because text or comment nodes before it have no descendants.
                foreach (XNode node in rootNode.DescendantNodes())
                    if (node is XElement)
                    {
                        currentNode = node;
                        break;
                    }
                if (currentNode == null)
                    throw new CallXmlException("root callxml node does not have child nodes");
                this.session = session;
                ExecuteCurrentNode();
            }
            #endregion

            private void ExecuteCurrentNode()
            {
                if (currentNode is XElement)
                {
                    XElement currentNode = (XElement)this.currentNode;
                    Action action = null;
                    try
                    {
                        Type actionType;
                        if (Actions.actionsByTag.TryGetValue(currentNode.Name.LocalName, out actionType))
                        {
                            action = (Action)Activator.CreateInstance(actionType);
                            // Published before BeginExecute, so events raised while the action
                            // runs are searched from this node and can interrupt it.
                            session.currentAction = action;
                            session.currentNode = currentNode;
                            String parameters = "";
                            // Used only for the debug log line below.
                            foreach (XAttribute attribute in currentNode.Attributes())
                                parameters += String.Format("'{0}' = '{1}'; ", attribute.Name, attribute.Value);
                            Logs.WriteToLog(LogModule.CallXML, session, LogLevel.Debug, ">> Action.BeginExecute({0}, {1}) params: {2}", this, action, parameters);
                            action.BeginExecute(session, currentNode, delegate(IAsyncResult ar)
                            {
                                session.currentAction = null;
                                try
                                {
                                    Logs.WriteToLog(LogModule.CallXML, session, LogLevel.Debug, ">> Action.EndExecute({0}, {1})", this, action);
                                    action.EndExecute(ar);
                                }
                                catch (Exception exc)
                                {
                                    // On failure the exception is reported and the operation stops
                                    // here without advancing, so later siblings do not run and
                                    // this operation's callback is not called.
                                    session.OnException(exc, "executing " + action);
                                    return;
                                }
                                try
                                {
                                    action.Dispose();
                                }
                                catch (Exception exc)
                                {
                                    session.OnException(exc, "disposing " + action);
                                }

                                // An action that finished asynchronously continues through the
                                // processor queue, while a synchronous one continues on the
                                // current stack.
                                Boolean enqueue = !ar.CompletedSynchronously;
                                GotoNextNode(enqueue);
                            });
                        }
                        else
                            switch (currentNode.Name.LocalName)
                            {
                                // Declarations read elsewhere, such as <on> by
                                // FindEventHandlerNode and <params> by GetParameterValue, are
                                // skipped during sequential execution, as is callgroups.
                                case "on":
                                case "params":
                                case "callgroups":
                                    GotoNextNode(false);
                                    break;
                                case "include":
                                    String includeFileName = session.GetAttribute(currentNode, "value");
                                    // Candidates are tried relative to the current script location
                                    // first, then under each CachedCallXmlDirectories entry,
                                    // joined with ';'. An empty setting still splits into one
                                    // entry, which adds a candidate resolved against the process's
                                    // current directory.
                                    String includeFilePaths = Path.GetFullPath(Path.Combine(session.CurrentRootNodeCallXmlLocation.LocalPath, includeFileName));
                                    foreach (String path in StaticObjects.GetSettingsStringValue(SettingsNames.CachedCallXmlDirectories, "").Split(new[] { ';' }))
                                        includeFilePaths += ";" + Path.GetFullPath(Path.Combine(path, includeFileName));
                                    session.applicationServer.callXmlFileCache.BeginGetCachedFile(includeFilePaths, delegate(IAsyncResult ar)
                                    {
                                        // A cached file arrives synchronously and runs inline.
                                        // Otherwise loading continues on the processor queue with
                                        // its own error handling, since the outer catch no longer
                                        // applies there.
                                        if (ar.CompletedSynchronously)
                                        {
                                            FileCache.CachedFile callXmlFile = session.applicationServer.callXmlFileCache.EndGetCachedFile(ar);
                                            ExecuteIncludedCallXml(callXmlFile);
                                        }
                                        else
                                            StaticObjects.Processor.Enqueue(delegate
                                            {
                                                try
                                                {
                                                    FileCache.CachedFile callXmlFile = session.applicationServer.callXmlFileCache.EndGetCachedFile(ar);
                                                    ExecuteIncludedCallXml(callXmlFile);
                                                }
                                                catch (Exception exc)
                                                {
                                                    session.OnException(exc, String.Format("loading included callxml file at '{0}'", includeFilePaths));
                                                }
                                            });
                                    });
                                    break;
                                default:
                                    throw new CallXmlException($"invalid tag '{currentNode.Name}'");
                            }
                    }
                    catch (Exception exc)
                    {
                        // Running out of CSV data ends the session quietly. Other errors go to
                        // OnException, which may raise "error" or dispose the session.
                        if (exc is CsvEofException)
                        {
                            Logs.WriteToLog(LogModule.CallXML, session, LogLevel.FullDebug, "disposing session because there is nothing else to read from CSV");
                            session.Dispose();
                        }
                        else
                            session.OnException(exc, $"executing action {action}");
                    }
                }
                else
                    GotoNextNode(false);
            }

            /// <summary>
            /// Decodes the data as UTF-16 little-endian after skipping the first two bytes, the
            /// size of a byte-order mark. The included file's directory becomes the location for
            /// its own includes while it runs, and afterwards the previous location is restored and
            /// the including script moves on.
            /// </summary>
            private void ExecuteIncludedCallXml(FileCache.CachedFile cf)
            {
                XDocument callXmlDocument = XDocument.Parse(Encoding.Unicode.GetString(cf.Data, 2, cf.Data.Length - 2));
                Uri oldRootNodeCallXmlLocation = session.CurrentRootNodeCallXmlLocation;
                session.CurrentRootNodeCallXmlLocation = new Uri(Path.GetDirectoryName(cf.OpenedFileName));
                session.ExecuteNodes(callXmlDocument.Root, session.CurrentRootNodeCallXmlLocation, delegate(IAsyncResult ar2)
                {
                    session.EndExecuteNodes(ar2);
                    session.CurrentRootNodeCallXmlLocation = oldRootNodeCallXmlLocation;
                    GotoNextNode(false);
                });
            }

            /// <summary>
            /// Advances to the next sibling node of any kind, since ExecuteCurrentNode skips
            /// non-elements. After the last sibling it completes the operation, so the caller's
            /// callback runs. With enqueue set, the step runs later on the processor queue.
            /// </summary>
            private void GotoNextNode(bool enqueue)
            {
                if (enqueue)
                    StaticObjects.Processor.Enqueue(delegate
                        {
                            if (currentNode.NextNode == null)
                                DoCallback();
                            else
                            {
                                currentNode = currentNode.NextNode;
                                ExecuteCurrentNode();
                            }
                        });
                else
                {
                    if (currentNode.NextNode == null)
                        DoCallback();
                    else
                    {
                        currentNode = currentNode.NextNode;
                        ExecuteCurrentNode();
                    }
                }
            }
        }
    }
}
