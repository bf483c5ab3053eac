using System;
using System.Collections.Generic;
using System.Text;
using CYNOVIA.KernelAbstractionLayer;

namespace CYNOVIA.Softswitch
{
    /// <summary>
    /// The softswitch: owns the SIP module, the points creator, the terms (calls, headsets) and the
    /// contexts, the timers and the delayed events, and the queue of events to the COM client. It
    /// is created and used on the processor thread.
    /// </summary>
    public partial class SoftswitchKernel : AsyncWaiting.IClockSource, IDisposable
    {
        #region creation

        private readonly IMediaEventSink eventSink;
        private readonly Processor callbackProcessor;
        private readonly IGui gui;

        public readonly SipModule sipModule;
        public readonly IPointsCreator pointsCreator;
        private readonly List<IAbstractCallModule> callModules = new List<IAbstractCallModule>();

        /// <summary>
        /// The terms by id; it is also the lock of the terms.
        /// </summary>
        public readonly Dictionary<int, ITermWithPoint> terms = new Dictionary<int, ITermWithPoint>();
        private readonly Dictionary<int, Context> contexts = new Dictionary<int, Context>();
        public readonly DelayedEvents delayedEvents = new DelayedEvents();

        private int lastOutgoingTermNumber;
        private int lastIncomingTermNumber;
        private int lastContextId;
        private bool isDisposed;

        /// <summary>
        /// The callback runs once the SIP module has created the media gateway. With
        /// enableCallbackQueue the events to the event sink are called on a thread of their own, so
        /// the COM client never holds up the processor thread; otherwise they are called at once.
        /// </summary>
        public SoftswitchKernel(IMediaEventSink eventSink, IMediaGatewayController optionalMgc, bool createAudioDevice, bool enableCallbackQueue, IGui gui, Action<SoftswitchKernel> initializedCallback)
        {
            Logs.WriteToLog(LogModule.ssk, this, LogLevel.Info, ">> SoftswitchKernel() createAudioDevice = {0}, enableCallbackQueue = {1}", createAudioDevice, enableCallbackQueue);
            this.eventSink = eventSink;
            this.gui = gui;
            if (enableCallbackQueue)
            {
                callbackProcessor = new Processor();
                callbackProcessor.OnException += (exc, action) => Logs.OnException(exc, this, "calling event sink", false);
            }

            // The per-host profiles of CallSettings come from the settings file.
            ProfileSettings.LoadProfiles(StaticObjects.xmlSettings.DocumentElement);

            pointsCreator = new PointsCreator(this);
            sipModule = new SipModule(this, optionalMgc, createAudioDevice, gui);
            callModules.Add(sipModule);
            StartAdminService();

            StaticObjects.Processor.TimerOn1s += OnTimer1s;

            sipModule.BeginInitialize(delegate
            {
                Logs.WriteToLog(LogModule.ssk, this, LogLevel.Info, "SoftswitchKernel is initialized");
                if (initializedCallback != null)
                {
                    initializedCallback(this);
                }
            });
        }

        public override string ToString()
        {
            return "ssk";
        }

        public IGui GUI
        {
            get { return gui; }
        }

        #endregion

        #region terms

        /// <summary>
        /// The SIP calls among the terms.
        /// </summary>
        public List<SipCall> Calls
        {
            get
            {
                var calls = new List<SipCall>();
                lock (terms)
                {
                    foreach (ITermWithPoint term in terms.Values)
                    {
                        if (term is SipCall)
                        {
                            calls.Add((SipCall)term);
                        }
                    }
                }
                return calls;
            }
        }

        /// <summary>
        /// A new id of an outgoing term: bit 0x8000 is set, the lower bits count 1..0x7FFF.
        /// </summary>
        public int NewOutgoingTermId
        {
            get { return NewTermId(ref lastOutgoingTermNumber, 0x8000); }
        }

        /// <summary>
        /// A new id of an incoming term: bit 0x8000 is clear, the lower bits count 1..0x7FFF.
        /// </summary>
        public int NewIncomingTermId
        {
            get { return NewTermId(ref lastIncomingTermNumber, 0); }
        }

        /// <summary>
        /// The count wraps after 0x7FFF and skips the ids of terms that still exist.
        /// </summary>
        private int NewTermId(ref int lastNumber, int directionBit)
        {
            lock (terms)
            {
                for (int i = 0; i < 0x7FFF; i++)
                {
                    lastNumber = lastNumber % 0x7FFF + 1;
                    int id = lastNumber | directionBit;
                    if (!terms.ContainsKey(id))
                    {
                        return id;
                    }
                }
            }
            throw new InsufficientResourcesException("no free term id");
        }

        public void LogTerms()
        {
            var sb = new StringBuilder();
            lock (terms)
            {
                foreach (ITermWithPoint term in terms.Values)
                {
                    sb.AppendFormat("{0} ", term.ObjectName);
                }
                Logs.WriteToLog(LogModule.dump, this, LogLevel.Debug, "terms ({0}): [{1}]", terms.Count, sb);
            }
        }

        public event Action<SipCall> SipCallCreated;

        public void RaiseSipCallCreated(SipCall call)
        {
            if (SipCallCreated == null)
            {
                return;
            }
            try
            {
                SipCallCreated(call);
            }
            catch (Exception exc)
            {
                Logs.OnException(exc, this, "raising SipCallCreated event", true);
            }
        }

        /// <summary>
        /// Makes an outgoing call through the module of the URI's scheme.
        /// </summary>
        public AbstractCall BeginCreateCall(string callerId, AbstractCallUri calledId, Action<Exception> callback)
        {
            foreach (IAbstractCallModule module in callModules)
            {
                if (module.AbstractCallUriScheme == calledId.scheme)
                {
                    return module.BeginCreateOutgoingCall(callerId, calledId, callback);
                }
            }
            throw new NotSupportedException(string.Format("no call module for the '{0}' scheme of '{1}'", calledId.scheme, calledId));
        }

        #endregion

        #region contexts

        public Context CreateContextInternal(bool proxyDtmf)
        {
            Context context;
            lock (contexts)
            {
                lastContextId++;
                context = new Context(this, lastContextId);
                contexts.Add(context.id, context);
            }
            context.proxyDtmf = proxyDtmf;
            context.Disposed += delegate
            {
                lock (contexts)
                {
                    contexts.Remove(context.id);
                }
            };
            Logs.WriteToLog(LogModule.ssk, this, LogLevel.Debug, "created context {0}", context);
            return context;
        }

        public Context GetContextInternal(int contextId)
        {
            lock (contexts)
            {
                Context context;
                if (!contexts.TryGetValue(contextId, out context))
                {
                    throw new ArgumentException(string.Format("context {0} is not found", contextId), "contextId");
                }
                return context;
            }
        }

        #endregion

        #region timers

        /// <summary>
        /// Raised by OnTimer10ms, that is on every pass of the SIP module's event pump.
        /// </summary>
        public event EventHandler TimerOn10ms;

        /// <summary>
        /// Raised every second by the processor.
        /// </summary>
        public event EventHandler TimerOn1s;

        public void OnTimer10ms()
        {
            try
            {
                EventHandler handler = TimerOn10ms;
                if (handler != null)
                {
                    handler(this, EventArgs.Empty);
                }
            }
            catch (Exception exc)
            {
                Logs.OnException(exc, this, "processing 10 ms timer", true);
            }
            delayedEvents.OnTimer();
        }

        private void OnTimer1s()
        {
            try
            {
                EventHandler handler = TimerOn1s;
                if (handler != null)
                {
                    handler(this, EventArgs.Empty);
                }
            }
            catch (Exception exc)
            {
                Logs.OnException(exc, this, "processing 1 s timer", true);
            }
        }

        #endregion

        #region media server, developer messages, event sink

        public event EventHandler MediaServerDisconnected;

        public void RaiseMediaServerDisconnectedEvent(AbstractCallUri mediaServerUri)
        {
            Logs.WriteToLog(LogModule.ssk, this, LogLevel.Warning, "media server '{0}' is disconnected", mediaServerUri);
            try
            {
                EventHandler handler = MediaServerDisconnected;
                if (handler != null)
                {
                    handler(this, EventArgs.Empty);
                }
            }
            catch (Exception exc)
            {
                Logs.OnException(exc, this, "raising MediaServerDisconnected event", true);
            }
        }

        /// <summary>
        /// There is no developer service: the message goes to the log.
        /// </summary>
        public void PostMessageToDeveloper(string subject, string body)
        {
            Logs.WriteToLog(LogModule.ssk, this, LogLevel.Info, "{0} ({1})", subject, body);
        }

        /// <summary>
        /// There is no developer service: the error goes to the log.
        /// </summary>
        public void PostErrorToDeveloper(string message)
        {
            Logs.WriteToLog(LogModule.ssk, this, LogLevel.Error, "media gateway error: {0}", message);
        }

        /// <summary>
        /// Calls the event sink (nothing without one): queued, or at once when the kernel has no
        /// callback queue. A failure of the sink is logged.
        /// </summary>
        public void InvokeCallbackAction(Action<IMediaEventSink> action)
        {
            if (eventSink == null)
            {
                return;
            }
            if (callbackProcessor != null)
            {
                callbackProcessor.Enqueue(delegate
                {
                    action(eventSink);
                });
            }
            else
            {
                try
                {
                    action(eventSink);
                }
                catch (Exception exc)
                {
                    Logs.OnException(exc, this, "calling event sink", false);
                }
            }
        }

        #endregion

        #region Dispose

        /// <summary>
        /// Releases the calls that are left and disposes the contexts, then the SIP module (and with
        /// it the media gateway) and the callback queue.
        /// </summary>
        public void Dispose()
        {
            if (isDisposed)
            {
                return;
            }
            isDisposed = true;
            Logs.WriteToLog(LogModule.ssk, this, LogLevel.Info, ">> SoftswitchKernel.Dispose()");

            StaticObjects.Processor.TimerOn1s -= OnTimer1s;
            delayedEvents.Clear();

            foreach (SipCall call in Calls)
            {
                try
                {
                    if (!call.IsDisposed)
                    {
                        call.ReleaseAndDispose();
                    }
                }
                catch (Exception exc)
                {
                    Logs.OnException(exc, this, "releasing call", false);
                }
            }

            List<Context> contextsLeft;
            lock (contexts)
            {
                contextsLeft = new List<Context>(contexts.Values);
            }
            foreach (Context context in contextsLeft)
            {
                try
                {
                    context.Dispose();
                }
                catch (Exception exc)
                {
                    Logs.OnException(exc, this, "disposing context", false);
                }
            }

            StopAdminService();
            try
            {
                sipModule.Dispose();
            }
            catch (Exception exc)
            {
                Logs.OnException(exc, this, "disposing SIP module", false);
            }

            if (callbackProcessor != null)
            {
                callbackProcessor.Dispose();
            }
            Logs.WriteToLog(LogModule.ssk, this, LogLevel.Info, "<< SoftswitchKernel.Dispose()");
        }

        #endregion
    }
}
