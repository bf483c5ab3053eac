/*
 * Represents one ISUP-signalled call in the softswitch as an AbstractCall whose media runs through
 * an MGCP call point and a proxy point made from it. The constructor starts both creations
 * asynchronously: once the call point exists the proxy point is begun. On success,
 * proxyPointCreated is raised on the processor queue. On failure, the exception is recorded and
 * the call is released on that queue. BeginGetPoint lets callers such as EnqueueSendDtmf wait for
 * the point. RFC 2833 digits received on the proxy point go to the registered DTMF handlers in
 * order. Release goes through the parent module's DestroyCall and then Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CYNOVIA.DirectumLib;
using CYNOVIA.Mgcp;
using CYNOVIA.Softswitch;

namespace CYNOVIA.ISUP
{
    public class ISUPCall : AbstractCall, ITermWithPoint
    {
        #region Fields
        int _id;
        string _caller;
        AbstractCallUri _called;
        string _description;
        bool _isDisposed;
        bool _isDisposedByRemoteSide;
        bool _isAnswered;

        ISUPModule parent;
        MgcpCallPoint callpoint;
        Point proxyPoint;
        /// <summary>
        /// Why the call point or the proxy point could not be made; the call then has no media.
        /// </summary>
        Exception pointCreationException;
        /// <summary>
        /// Raised on the processor queue after the proxy point is made or its creation fails;
        /// BeginGetPoint adds its pending completions here.
        /// </summary>
        event Action proxyPointCreated;

        /// <summary>
        /// Handed to the call point creation under the same name; Dispose releases it last, after
        /// the call point itself is disposed.
        /// </summary>
        Point.ReferenceHolder referenceHolder = new Point.ReferenceHolder("ISUPcallpoint");

        /// <summary>
        /// For each received digit, the handlers are tried in list order, and the first one that
        /// returns true stops the rest.
        /// </summary>
        readonly List<DtmfEventHandler> dtmfEventHandlers = new List<DtmfEventHandler>();
        public readonly Action<System.Exception> creationOperationCallback;
        #endregion  //Fields

        #region Constructor

        public ISUPCall(ISUPModule parent, SoftswitchKernel ssk, int id, string caller, AbstractCallUri called, string mgcpEndPoint, bool outgoingOrIncoming, Action<System.Exception> creationOperationCallback)
            : base(ssk, outgoingOrIncoming)
        {
            this.parent = parent;
            _id = id;
            _caller = caller;
            _called = called;
            _isAnswered = false;
            this.creationOperationCallback = creationOperationCallback;

            try
            {
                // A failure thrown synchronously by this call is caught by the outer handler,
                // while failures reported through the callback are caught inside it, so
                // OnPointCreationFailed runs on either path.
                MgcpCallPoint.BeginCreateMgcpCallPoint(ssk, "ISUPcallpoint", referenceHolder, parent.mgcpModule, mgcpEndPoint, (ar) =>
                {
                    try
                    {
                        callpoint = MgcpCallPoint.EndCreateMgcpCallPoint(ar);
                        // The proxy point is begun only here, because it is made from the call
                        // point that has just been obtained.
                        callpoint.BeginCreateAndConnectProxyPoint((ar2) =>
                        {
                            try
                            {
                                proxyPoint = callpoint.EndCreateAndConnectProxyPoint(ar2);
                                proxyPoint.ReceivedRfc2833Dtmf += new Point.ReceivedRfc2833DtmfEventHandler(proxyPoint_ReceivedRfc2833Dtmf);
                            }
                            catch (Exception exc)
                            {
                                ISUPLog.WriteError("An exception has occured in proxy point creating;\nException message = {0}", exc.Message);
                                OnPointCreationFailed(exc);
                                // Returning skips raising the event below, since
                                // OnPointCreationFailed raises it itself after releasing the call.
                                return;
                            }

                            // The event is raised on the processor queue rather than on the
                            // creation callback's thread, so the waiting BeginGetPoint completions
                            // run there.
                            StaticObjects.Processor.Enqueue(new Processor.Action(delegate()
                            {
                                if (proxyPointCreated != null)
                                    proxyPointCreated();
                            }));
                        });
                    }
                    catch (Exception exc)
                    {
                        ISUPLog.WriteError("An exception has occured in mgcp CallPoint creating;\nException message = {0}", exc.Message);
                        OnPointCreationFailed(exc);
                    }
                });
            }
            catch (Exception ex)
            {
                ISUPLog.WriteError("Error has been occured during creating mgcp callpoint;\nException.Message={0}", ex.Message);
                OnPointCreationFailed(ex);
            }
        }
        #endregion  //Constructor

        /// <summary>
        /// The call point or the proxy point could not be made: on the processor queue the call,
        /// which has no media, is released, and pending BeginGetPoint callers get the exception.
        /// </summary>
        void OnPointCreationFailed(Exception exc)
        {
            // Set before anything is queued, so a BeginGetPoint made in the meantime completes
            // with the exception instead of subscribing.
            pointCreationException = exc;
            StaticObjects.Processor.Enqueue(new Processor.Action(delegate()
            {
                // Skips a second release when the call was already disposed, for example after the
                // switch released it before creation failed.
                if (!_isDisposed)
                    ReleaseAndDispose();
                if (proxyPointCreated != null)
                    proxyPointCreated();
            }));
        }

        void proxyPoint_ReceivedRfc2833Dtmf(string digit)
        {
            Logs.WriteToLog(LogModule.isup, this, LogLevel.Debug, "call received DTMF '{0}'", digit);
            // With handlers A and B, if A returns true for '5', B never sees that digit; if A
            // throws, the exception is logged and B still gets the digit.
            foreach (DtmfEventHandler dtmfEvHandler in dtmfEventHandlers)
                try
                {
                    if (dtmfEvHandler(digit))
                        break;
                }
                catch (Exception exc)
                {
                    Logs.OnException(exc, this, "processing dtmf", true);
                }
        }

        #region Methods

        public void Dispose()
        {
            // Set first, so IsDisposed is already true for the queued failure path and for code
            // reacting to the disposed event.
            _isDisposed = true;
            if (callpoint != null)
            {
                callpoint.Dispose();
                // Cleared so that a later Dispose does not dispose the call point twice, and so
                // that CallPoint then returns null.
                callpoint = null;
            }
            DisposeAndRaiseDisposedEvent();
            referenceHolder.DisposeAndReleaseAll();
        }

        public override string ToString()
        {
            return parent.GetCallName(Id);
        }
        public void RaiseDisposedByRemoteSideEvent()
        {
            // Marks the remote side as the releaser before the call point is disposed and the base
            // event is raised.
            _isDisposedByRemoteSide = true;
            if (callpoint != null)
                callpoint.Dispose();
            base.RaiseDisposedByRemoteSideEvent();
        }
        public void RaiseCallAnswered()
        {
            _isAnswered = true;
            RaiseCallAnsweredEvent();
        }
        #endregion  //Methods

        #region Properties

        public override int Id { get { return _id; } }

        public override bool IsDisposed { get { return _isDisposed; } }

        public override bool IsDisposedByRemoteSide { get { return _isDisposedByRemoteSide; } }

        public override SipCall SipCallInstance { get { throw new NotImplementedException(); } }

        public override ITermWithPoint TermWithPoint { get { return this; } }
        #endregion //Properties

        #region AbstractCall interfaces

        public override void ReleaseAndDispose()
        {
            // The parent module is told to release the call before the local points and references
            // are disposed.
            parent.DestroyCall(this);
            Dispose();
        }

        public override void ReleaseAndDispose(StatusCode sipStatusCode)
        {
            // The SIP status is mapped to an ISUP cause value, which the parent module uses for
            // the release.
            int ISUPCauseValue = TermAbortCauseTranslator.TranslateFromSIP(sipStatusCode);
            parent.DestroyCall(this, ISUPCauseValue);
            Dispose();
        }

        #endregion  //IAbstractCall

        #region Public properties

        public override string CallerId { get { return _caller; } }

        public override AbstractCallUri CalledId { get { return _called; } }

        public override string Description { get { return _description; } }

        public override List<DtmfEventHandler> DtmfEventHandlers { get { return dtmfEventHandlers; } }

        public override bool CallIsAnswered { get { return _isAnswered; } }

        public override string IncomingCallRedirectedNumber
        {
            get { throw new NotImplementedException(); }
        }
        #endregion //Public properties

        #region Public methods

        /// <summary>
        /// Completes synchronously: the call is marked answered, the parent activates the incoming
        /// call, and the callback runs before the operation is returned.
        /// </summary>
        public override System.IAsyncResult BeginActivate(AsyncCallback userCallback)
        {
            var op = new Operation(userCallback);
            _isAnswered = true;
            parent.ActivateIncoming(this);
            op.DoCallback();
            return op;
        }

        public override void EndActivate(IAsyncResult ar)
        {
            Operation.End(ar);
        }


        public override IAsyncResult BeginFaxOperation(string fileName, bool sendOrReceive, AsyncCallback userCallback)
        {
            throw new NotImplementedException();
        }

        public override void EndFaxOperation(IAsyncResult ar)
        {
            throw new NotImplementedException();
        }

        #endregion

        public override Point CallPoint
        {
            get { return callpoint; }
        }

        public override void EnqueueSendDtmf(string dtmf)
        {
            // The digits are sent only once the proxy point is available; if its creation failed,
            // the exception is logged instead.
            BeginGetPoint((ar) =>
            {
                try
                {
                    var p = EndGetPoint(ar);
                    // Each character is sent as its own RFC 2833 digit, so "12#" gives three sends
                    // on the proxy point.
                    foreach (var d in dtmf)
                        p.BeginSendRfc2833Dtmf(d);
                }
                catch (Exception exc)
                {
                    Logs.OnException(exc, this, "sending dtmf", false);
                }
            });
        }

        bool ITermWithPoint.IsDisposed { get { return IsDisposed; } }

        /// <summary>
        /// If the proxy point is ready, or its creation failed, this completes immediately.
        /// Otherwise the operation completes when proxyPointCreated is raised, with the point or
        /// with the creation's exception.
        /// </summary>
        public IAsyncResult BeginGetPoint(AsyncCallback userCallback)
        {
            // The point is checked before the failure, so a ready point always wins over waiting.
            var op = new Operation(userCallback);
            if (proxyPoint != null)
                op.DoCallback(proxyPoint);
            else if (pointCreationException != null)
                op.DoCallbackWithException(pointCreationException);
            else
            {
                // RTP proxy may be created from another thread
                Action f = () =>
                {
                    // This is checked again when the event is raised, because a failure raises the
                    // same event with no proxy point.
                    if (pointCreationException != null)
                        op.DoCallbackWithException(pointCreationException);
                    else
                        op.DoCallback(proxyPoint);
                };
                // The completion waits here until the processor queue raises proxyPointCreated.
                proxyPointCreated += f;
            }
            return op;
        }

        public Point EndGetPoint(IAsyncResult ar)
        {
            // Casts the result to the proxy point that BeginGetPoint passed to DoCallback.
            return (Point)Operation.End(ar);
        }

        string ITermWithPoint.ObjectName
        {
            get { return "isupCall"; }
        }
    }
}
