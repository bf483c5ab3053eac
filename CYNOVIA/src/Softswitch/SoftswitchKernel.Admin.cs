/*
 * Serves an HTML admin interface from inside the kernel: pages for status, contexts, media
 * processors and settings, plus links that release a call, dispose a context or save settings.
 * Each request handler reads its query on the WCF request thread, hands the page body to
 * OnProcessor, which queues it on the processor and waits up to ten seconds, and AdminPage wraps
 * the result or the error in a common HTML frame. A bounded queue of formatted SIP messages is
 * filled from the SIP module's event once StartAdminService has found a port, and
 * GetRecentSipMessages reads it on the processor thread. The kernel also registers itself as a
 * service behavior so that it becomes the error handler of every channel dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using System.Text;
using System.Threading;
using System.Web;

namespace CYNOVIA.Softswitch
{
    /// <summary>
    /// The admin pages: the kernel hosts ISoftswitchForAdmin with WebServiceHost on
    /// http://AdminHttpAddress:AdminHttpPort/ (127.0.0.1 by default; no pages without the port).
    /// Each page is made on the processor thread, like all the kernel's work.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public partial class SoftswitchKernel : ISoftswitchForAdmin, IServiceBehavior, IErrorHandler
    {
        #region admin service

        /// <summary>
        /// Keeps the message queue bounded: when the 201st message arrives the oldest is dropped,
        /// so the queue holds at most 200.
        /// </summary>
        private const int recentSipMessagesMaxCount = 200;
        /// <summary>
        /// When the processor has not run the body within this time, OnProcessor throws
        /// TimeoutException and AdminPage shows it as a 500 page; the queued body still runs later,
        /// and its result is ignored.
        /// </summary>
        private static readonly TimeSpan adminPageTimeout = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Formatted SIP messages, oldest first; filled by OnReceivedOrTransmittedSipMessage and
        /// trimmed to recentSipMessagesMaxCount.
        /// </summary>
        private readonly Queue<string> recentSipMessages = new Queue<string>();
        private WebServiceHost adminHost;

        /// <summary>
        /// Opens the admin service when the settings give its port; a failure is logged and the
        /// kernel runs without it.
        /// </summary>
        private void StartAdminService()
        {
            // A missing setting gives the default 0, which means no admin pages and no message
            // collection.
            int port = StaticObjects.GetSettingsIntValue(SettingsNames.AdminHttpPort, 0);
            if (port == 0)
            {
                return;
            }
            sipModule.ReceivedOrTransmittedSipMessage += OnReceivedOrTransmittedSipMessage;
            string address = StaticObjects.GetSettingsStringValue(SettingsNames.AdminHttpAddress, "127.0.0.1");
            Uri uri = new Uri(string.Format("http://{0}:{1}/", address, port));
            try
            {
                adminHost = new WebServiceHost(this, uri);
                // Exact: the listener is bound to the address given, not to every address.
                adminHost.AddServiceEndpoint(typeof(ISoftswitchForAdmin), new WebHttpBinding { HostNameComparisonMode = HostNameComparisonMode.Exact }, "");
                // The kernel implements IServiceBehavior and is the singleton instance, so the
                // host may already list it; adding it only when it is absent keeps it from being
                // added twice, and its ApplyDispatchBehavior installs the error handler.
                if (adminHost.Description.Behaviors.Find<SoftswitchKernel>() == null)
                {
                    adminHost.Description.Behaviors.Add(this);
                }
                // Binding the listener can fail, for example when the port is in use; the catch
                // then logs the error and the kernel goes on without pages.
                adminHost.Open();
                Logs.WriteToLog(LogModule.ssk, this, LogLevel.Info, "admin pages at {0}", uri);
            }
            catch (Exception exc)
            {
                Logs.OnException(exc, this, string.Format("opening admin pages at {0}", uri), false);
                // A null host makes StopAdminService return at once.
                adminHost = null;
            }
        }

        /// <summary>
        /// Abort, not Close: a page may be waiting for the processor thread, which is disposing
        /// the kernel.
        /// </summary>
        private void StopAdminService()
        {
            if (adminHost == null)
            {
                return;
            }
            // Unsubscribing before the abort stops the queue from growing once the pages are gone.
            sipModule.ReceivedOrTransmittedSipMessage -= OnReceivedOrTransmittedSipMessage;
            adminHost.Abort();
            adminHost = null;
        }

        private void OnReceivedOrTransmittedSipMessage(SipModule.Message message)
        {
            // One entry per message: the time to milliseconds, "RX from" or "TX to", remote
            // host:port, method and Call-ID, then the raw message on the following lines.
            recentSipMessages.Enqueue(string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}:{3} {4} {5}\r\n{6}",
                message.time, message.rxOrTx ? "RX from" : "TX to", message.remoteHost, message.remotePort, message.method, message.callId, message.message));
            if (recentSipMessages.Count > recentSipMessagesMaxCount)
            {
                recentSipMessages.Dequeue();
            }
        }

        /// <summary>
        /// Runs the function on the processor thread and returns its result or throws its exception.
        /// </summary>
        private static T OnProcessor<T>(Func<T> function)
        {
            // Stays default when the function throws or the wait times out; in those cases it is
            // never returned.
            T result = default(T);
            Exception error = null;
            // Set by the queued delegate, whether the function returns or throws, so the caller
            // wakes in either case.
            var done = new ManualResetEvent(false);
            StaticObjects.Processor.Enqueue(delegate
            {
                try
                {
                    // The exception is caught and stored instead of escaping into the processor's
                    // loop, and it is rethrown on the waiting thread.
                    result = function();
                }
                catch (Exception exc)
                {
                    error = exc;
                }
                done.Set();
            });
            // WaitOne returns false once adminPageTimeout has passed without done being set.
            if (!done.WaitOne(adminPageTimeout))
            {
                throw new TimeoutException(string.Format("the processor has not answered in {0}", adminPageTimeout));
            }
            if (error != null)
            {
                throw error;
            }
            return result;
        }

        /// <summary>
        /// An HTML page with the links to the other pages; the body is made on the processor
        /// thread. An error is shown on the page, with status 500.
        /// </summary>
        private static Stream AdminPage(string title, Func<string> makeBody)
        {
            string body;
            HttpStatusCode status = HttpStatusCode.OK;
            try
            {
                // The body is the only part made on the processor; the headers below must be set
                // on the request thread, because WebOperationContext.Current belongs to the thread
                // of the request.
                body = OnProcessor(makeBody);
            }
            catch (Exception exc)
            {
                Logs.OnException(exc, "admin", "making page " + title, false);
                status = HttpStatusCode.InternalServerError;
                // The exception message is HTML-encoded, so markup in it is shown as text and not
                // interpreted.
                body = string.Format("<p>error: {0}</p>", Html(exc.Message));
            }
            var sb = new StringBuilder();
            sb.AppendFormat("<html><head><title>CYNOVIA: {0}</title></head><body>", Html(title));
            // The navigation bar is the same on every page; each link is a path that GetStatus
            // dispatches.
            sb.Append("<p><a href=\"/\">status</a> | <a href=\"/contexts\">contexts</a> | <a href=\"/mediaprocessorinfo\">media processors</a> | <a href=\"/settings\">settings</a> | <a href=\"/editsettings\">edit settings</a></p>");
            sb.AppendFormat("<h1>{0}</h1>", Html(title));
            sb.Append(body);
            sb.Append("</body></html>");
            // The status is 500 only when making the body failed or timed out; every other page
            // answers 200.
            WebOperationContext.Current.OutgoingResponse.StatusCode = status;
            WebOperationContext.Current.OutgoingResponse.ContentType = "text/html; charset=utf-8";
            return new MemoryStream(Encoding.UTF8.GetBytes(sb.ToString()));
        }

        private static string Html(object value)
        {
            // Every dynamic value put into a page goes through here; null becomes the empty
            // string.
            return value == null ? "" : WebUtility.HtmlEncode(value.ToString());
        }

        private static NameValueCollection QueryParameters
        {
            // Reads WebOperationContext.Current, so it works only on the request thread; the
            // handlers read it before calling AdminPage.
            get { return HttpUtility.ParseQueryString(WebOperationContext.Current.IncomingRequest.UriTemplateMatch.RequestUri.Query); }
        }

        /// <summary>
        /// The id given in the query string (?id=N).
        /// </summary>
        private static int ParseId(string id)
        {
            int rv;
            // TryParse also fails on null, so a missing id gives this ArgumentException, which
            // AdminPage shows as a 500 page.
            if (!int.TryParse(id, out rv))
            {
                throw new ArgumentException("give the id in the query string: ?id=N");
            }
            return rv;
        }

        #endregion

        #region ISoftswitchForAdmin

        List<string> ISoftswitchForAdmin.GetRecentSipMessages(int count)
        {
            return OnProcessor(delegate
            {
                // Copies the queue and returns its last count entries: with 200 stored, count 50
                // gives indexes 150 to 199, and count 500 gives all 200.
                var messages = new List<string>(recentSipMessages);
                return messages.GetRange(Math.Max(0, messages.Count - count), Math.Min(Math.Max(0, count), messages.Count));
            });
        }

        Stream ISoftswitchForAdmin.GetStatus()
        {
            // Mono's dispatcher gives a GET to the first template that matches, and "*" comes first
            // in the contract: the other pages are found here by their path.
            ISoftswitchForAdmin admin = this;
            // Lower-casing makes the paths case-insensitive: /Settings and /settings give the same
            // page. A path not listed here, "/" included, falls through to the status page.
            switch (WebOperationContext.Current.IncomingRequest.UriTemplateMatch.RequestUri.AbsolutePath.ToLowerInvariant())
            {
                case "/destroycall":
                    return admin.DestroyCall();
                case "/destroycontext":
                    return admin.DestroyContext();
                case "/settings":
                    return admin.GetSettings();
                case "/contexts":
                    return admin.GetContexts();
                case "/mediaprocessorinfo":
                    return admin.GetMediaProcessorInfo();
                case "/editsettings":
                    return admin.EditSettings();
                case "/savesettings":
                    return admin.SaveSettings();
            }

            return AdminPage("status", delegate
            {
                var sb = new StringBuilder();
                Processor processor = StaticObjects.Processor;
                sb.AppendFormat("<p>version {0}, {1:yyyy-MM-dd HH:mm:ss}</p>", Html(StaticObjects.AssemblyVersion), DateTime.Now);
                sb.AppendFormat("<h2>Processor</h2><p>queue count = {0}, last action delay = {1} ms, last action execution time = {2} ms</p>",
                    processor.QueueCount, processor.LastActionDelayTime.TotalMilliseconds, processor.LastActionExecutionTime.TotalMilliseconds);
                sb.AppendFormat("<h2>Call counters</h2><p>incoming calls: {0}<br/>outgoing calls: {1}<br/>limits: {2} parallel calls, {3} received and created calls</p>",
                    Html(sipModule.incomingCallsCounter.Report), Html(sipModule.outgoingCallsCounter.Report), sipModule.MaxParallelCallsCount, sipModule.MaxCreatedAndReceivedCallsCount);

                sb.Append("<h2>Registrations</h2><table border=\"1\"><tr><th>server</th><th>user</th><th>Call-ID</th><th>status</th></tr>");
                foreach (RegisterClients.RegisterClient client in sipModule.RegisterClients.Clients)
                {
                    sb.AppendFormat("<tr><td>{0}</td><td>{1}</td><td>{2}</td><td>{3}</td></tr>",
                        Html(client.RegistrationInfo.serverUri), Html(client.RegistrationInfo.user), Html(client.CallId), Html(client.Status));
                }
                sb.Append("</table>");

                List<SipCall> calls = Calls;
                // The trailing empty header cell is the column of each row's destroy link.
                sb.AppendFormat("<h2>Calls ({0})</h2><table border=\"1\"><tr><th>id</th><th>name</th><th>description</th><th>created</th><th>Call-ID</th><th>state</th><th>RTP</th><th>debug recordings</th><th></th></tr>", calls.Count);
                foreach (SipCall call in calls)
                {
                    RTPTermMediaStatistics rtp = call.RtpStatistics;
                    // The destroy link passes call.id as ?id=, the form that ParseId in
                    // DestroyCall reads.
                    sb.AppendFormat("<tr><td>{0}</td><td>{1}</td><td>{2}</td><td>{3:yyyy-MM-dd HH:mm:ss}</td><td>{4}</td><td>{5}</td><td>{6}</td><td>{7} {8}</td><td><a href=\"/destroycall?id={0}\">destroy</a></td></tr>",
                        call.id, Html(call.name), Html(call.Description), call.DateCreated, Html(call.SipCallId), call.InviteSessionState,
                        rtp == null ? "" : Html(rtp.AdressesAndPorts), Html(call.RxDebugRecorderFileName), Html(call.TxDebugRecorderFileName));
                }
                sb.Append("</table>");
                return sb.ToString();
            });
        }

        Stream ISoftswitchForAdmin.DestroyCall()
        {
            // The query is read here on the request thread; the delegate runs on the processor,
            // where WebOperationContext.Current is not set.
            string idString = QueryParameters["id"];
            return AdminPage("destroy call", delegate
            {
                int id = ParseId(idString);
                ITermWithPoint term;
                lock (terms)
                {
                    // An unknown id leaves term null, and a term that is not an AbstractCall also
                    // ends as null below; both give the "not found" error page.
                    terms.TryGetValue(id, out term);
                }
                AbstractCall call = term as AbstractCall;
                if (call == null)
                {
                    throw new ArgumentException(string.Format("call {0} is not found", id));
                }
                Logs.WriteToLog(LogModule.ssk, this, LogLevel.Info, "admin: releasing call {0}", call);
                // The description is read after the release, so the page shows what the call
                // reports once disposed.
                call.ReleaseAndDispose();
                return string.Format("<p>call {0} ({1}) is released</p>", Html(call), Html(call.Description));
            });
        }

        Stream ISoftswitchForAdmin.DestroyContext()
        {
            string idString = QueryParameters["id"];
            return AdminPage("destroy context", delegate
            {
                // The id is parsed inside the delegate, so a bad id becomes an error page like any
                // other failure.
                Context context = GetContextInternal(ParseId(idString));
                Logs.WriteToLog(LogModule.ssk, this, LogLevel.Info, "admin: disposing context {0}", context);
                context.Dispose();
                return string.Format("<p>context {0} is disposed</p>", Html(context));
            });
        }

        Stream ISoftswitchForAdmin.GetSettings()
        {
            return AdminPage("settings", delegate
            {
                var sb = new StringBuilder("<table border=\"1\"><tr><th>name</th><th>value</th></tr>");
                // Lists every SettingsNames value, including those with no value set.
                foreach (SettingsNames name in Enum.GetValues(typeof(SettingsNames)))
                {
                    string value = StaticObjects.GetSettingsStringValue(name);
                    // The "(not set)" markup is appended as is and not encoded; real values are
                    // encoded.
                    sb.AppendFormat("<tr><td>{0}</td><td>{1}</td></tr>", name, value == null ? "<i>(not set)</i>" : Html(value));
                }
                sb.Append("</table>");
                return sb.ToString();
            });
        }

        Stream ISoftswitchForAdmin.GetContexts()
        {
            return AdminPage("contexts", delegate
            {
                List<Context> list;
                lock (contexts)
                {
                    // The contexts are copied under the lock, and the HTML is built from the copy
                    // outside it.
                    list = new List<Context>(contexts.Values);
                }
                var sb = new StringBuilder();
                sb.AppendFormat("<p>{0} contexts</p>", list.Count);
                foreach (Context context in list)
                {
                    Point central = context.centralPoint;
                    // The context's id is used both in the heading and in the destroy link that
                    // DestroyContext parses.
                    sb.AppendFormat("<h2>{0} (id {1})</h2><p>central point: {2}{3}; proxy DTMF: {4}; <a href=\"/destroycontext?id={1}\">destroy</a></p>",
                        Html(context), context.id, central == null ? "(not created)" : Html(central.name),
                        central == null ? "" : " at " + Html(central.MediaProcessorLocation), context.proxyDtmf ? "yes" : "no");
                    sb.Append("<table border=\"1\"><tr><th>member</th><th>description</th></tr>");
                    foreach (ITermWithPoint member in context.Members)
                    {
                        AbstractCall call = member as AbstractCall;
                        sb.AppendFormat("<tr><td>{0}</td><td>{1}</td></tr>", Html(member.ObjectName), call == null ? "" : Html(call.Description));
                    }
                    sb.Append("</table>");
                    if (central != null)
                    {
                        sb.Append("<p>connections of the central point:");
                        foreach (PointConnectionInfo connection in central.connectedPoints.Values)
                        {
                            sb.AppendFormat(" {0} ({1})", Html(connection.peerPoint.name), connection.direction);
                        }
                        sb.Append("</p>");
                    }
                }
                return sb.ToString();
            });
        }

        Stream ISoftswitchForAdmin.GetMediaProcessorInfo()
        {
            return AdminPage("media processors", delegate
            {
                var sb = new StringBuilder();
                string mediaServer = StaticObjects.GetSettingsStringValue(SettingsNames.MediaServerSipUri);
                sb.AppendFormat("<p>media server: {0}</p>", string.IsNullOrEmpty(mediaServer) ? "none, media points are in this process" : Html(mediaServer));
                sb.Append("<table border=\"1\"><tr><th>point</th><th>of</th><th>location</th><th>hosts</th><th>RTP</th><th>codec</th><th>duration</th><th>received</th><th>transmitted</th><th>lost</th></tr>");
                foreach (SipCall call in Calls)
                {
                    // Only calls with a proxy point get rows here.
                    if (call.proxyPoint == null)
                    {
                        continue;
                    }
                    // Each such call gives two rows: its far end, without RTP figures, and its
                    // proxy point, with the call's RTP statistics.
                    AppendMediaProcessorRow(sb, "far end", call.name, call.MediaProcessorLocation, null);
                    AppendMediaProcessorRow(sb, call.proxyPoint.name, call.name, call.proxyPoint.MediaProcessorLocation, call.RtpStatistics);
                }
                List<Context> list;
                lock (contexts)
                {
                    list = new List<Context>(contexts.Values);
                }
                foreach (Context context in list)
                {
                    // A context whose central point has not been created gets no row.
                    if (context.centralPoint != null)
                    {
                        AppendMediaProcessorRow(sb, context.centralPoint.name, context.ToString(), context.centralPoint.MediaProcessorLocation, context.centralPoint.RtpStatistics);
                    }
                }
                sb.Append("</table>");
                return sb.ToString();
            });
        }

        private static void AppendMediaProcessorRow(StringBuilder sb, string point, string owner, IMediaProcessorLocation location, RTPTermMediaStatistics rtp)
        {
            // The location is shown through its ToString, followed by its host names joined with
            // commas.
            sb.AppendFormat("<tr><td>{0}</td><td>{1}</td><td>{2}</td><td>{3}</td>", Html(point), Html(owner), Html(location), Html(string.Join(", ", location.HostNames)));
            if (rtp == null)
            {
                // Six empty cells fill the RTP, codec, duration, received, transmitted and lost
                // columns, so a row without statistics still has all ten cells.
                sb.Append("<td></td><td></td><td></td><td></td><td></td><td></td></tr>");
                return;
            }
            sb.AppendFormat("<td>{0}</td><td>{1}</td><td>{2}</td><td>{3}</td><td>{4}</td><td>{5}</td></tr>",
                Html(rtp.AdressesAndPorts), rtp.PayloadType, Html(rtp.DurationString), Html(rtp.ReceivedFramesDurationNonSilenceString),
                Html(rtp.TransmittedFramesDurationNonSilenceString), Html(rtp.LostPacketsPercentageString));
        }

        Stream ISoftswitchForAdmin.EditSettings()
        {
            return AdminPage("edit settings", delegate
            {
                // The form uses GET, so the submitted values arrive in the query string that
                // SaveSettings parses; each input is named after its enum value.
                var sb = new StringBuilder("<form action=\"/savesettings\" method=\"get\"><table border=\"1\"><tr><th>name</th><th>value</th></tr>");
                foreach (SettingsNames name in Enum.GetValues(typeof(SettingsNames)))
                {
                    // An unset setting appears as an empty field, because Html turns null into "".
                    sb.AppendFormat("<tr><td>{0}</td><td><input type=\"text\" size=\"60\" name=\"{0}\" value=\"{1}\"/></td></tr>", name, Html(StaticObjects.GetSettingsStringValue(name)));
                }
                sb.Append("</table><p><input type=\"submit\" value=\"save\"/></p></form>");
                return sb.ToString();
            });
        }

        /// <summary>
        /// Saves the settings given in the query string (?Name=value&amp;...) whose values differ
        /// from the current ones; an unknown name saves nothing.
        /// </summary>
        Stream ISoftswitchForAdmin.SaveSettings()
        {
            // Read on the request thread for the same reason as in DestroyCall; the collection is
            // then used inside the delegate.
            NameValueCollection query = QueryParameters;
            return AdminPage("save settings", delegate
            {
                var changes = new List<KeyValuePair<SettingsNames, string>>();
                foreach (string key in query.AllKeys)
                {
                    SettingsNames name;
                    // All keys are checked before anything is saved, so a single unknown name
                    // aborts the save with nothing changed. The parse ignores case and accepts
                    // numbers, and IsDefined rejects a number that is not an enum value. A query
                    // item without '=' is listed under a null key and is rejected here.
                    if (key == null || !Enum.TryParse(key, true, out name) || !Enum.IsDefined(typeof(SettingsNames), name))
                    {
                        throw new ArgumentException(string.Format("unknown setting '{0}'", key));
                    }
                    string value = query[key];
                    // An unset setting counts as "", so submitting an empty field for it is not a
                    // change; submitting an empty field for a set value is a change to "".
                    if (value != (StaticObjects.GetSettingsStringValue(name) ?? ""))
                    {
                        changes.Add(new KeyValuePair<SettingsNames, string>(name, value));
                    }
                }
                var sb = new StringBuilder();
                foreach (KeyValuePair<SettingsNames, string> change in changes)
                {
                    // The changes are saved and applied one by one, in the order of the query.
                    StaticObjects.SetSettingsValueAndSaveAndAply(change.Key, change.Value);
                    sb.AppendFormat("<p>{0} = {1} is saved</p>", change.Key, Html(change.Value));
                }
                // When every value is unchanged, the built text is empty, and a fixed message is
                // shown instead.
                return changes.Count == 0 ? "<p>nothing has changed</p>" : sb.ToString();
            });
        }

        #endregion

        #region IServiceBehavior, IErrorHandler

        void IServiceBehavior.AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        void IServiceBehavior.ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (ChannelDispatcher dispatcher in serviceHostBase.ChannelDispatchers)
            {
                // Every channel dispatcher of the host gets the kernel as an error handler.
                dispatcher.ErrorHandlers.Add(this);
            }
        }

        void IServiceBehavior.Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }

        /// <summary>
        /// The error is handled here: Mono fails writing the fault of a request it can't read (a
        /// POST with a body it can't parse) and ends the process.
        /// </summary>
        bool IErrorHandler.HandleError(Exception error)
        {
            Logs.OnException(error, this, "admin service", false);
            // Returning true tells WCF the error has been handled.
            return true;
        }

        /// <summary>
        /// The fault WCF made is left as it is.
        /// </summary>
        void IErrorHandler.ProvideFault(Exception error, MessageVersion version, ref Message fault)
        {
        }

        #endregion
    }
}
