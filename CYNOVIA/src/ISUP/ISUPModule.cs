/*
 * Connects to a signaling gateway over SCTP and configures the ISUP driver from the linkset and
 * host elements of the settings XML. It then configures M3UA routing for the host point codes and
 * starts a thread that reads from the socket. That thread passes each payload M3UA has parsed into
 * ISUP. Outgoing ISUP and M3UA messages reach the socket through static driver OnSend events.
 * Driver call events are queued to the shared processor and surface as ISUPCall objects. Every
 * member that uses isup needs BeginInitialize to have run first, since isup stays null until then.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using CYNOVIA.Mgcp;
using CYNOVIA.Mgcp.Implementation;
using CYNOVIA.Softswitch;
using M3uaDrv;
using ISUPdrv;
using System.Xml;
using System.Threading;
using CYNOVIA.Media.Base;
using CYNOVIA.SctpSocket;
using System.Net.Sockets;
using System.Net;
using CYNOVIA.Rating.RMS.Interconnection.map;
using CYNOVIA.Signaling;

namespace CYNOVIA.ISUP
{
    /// <summary>
    /// Acts both as the softswitch call module for the isup URI scheme and as the MGCP module user
    /// that answers gateway requests.
    /// </summary>
    public class ISUPModule : IAbstractCallModule, IMgcpModuleUser
    {
        /// <summary>
        /// Backing delegate of IncomingCallCreated; it is changed only through CompareExchange in
        /// the event accessors.
        /// </summary>
        Action<AbstractCall> incomingCallCreated;

        SoftswitchKernel ssk;
        ISUPdrv.ISUP isup;
        /// <summary>
        /// Read when the object is constructed; SetSGP can replace it, but only the value present
        /// when BeginInitialize connects is used.
        /// </summary>
        IPAddress remoteAddress = IPAddress.Parse(StaticObjects.GetSettingsStringValue(SettingsNames.IsupSgpAddress, "192.168.0.17"));
        int remotePort = StaticObjects.GetSettingsIntValue(SettingsNames.IsupSgpPort, 2905);
        /// <summary>
        /// Created and connected in BeginInitialize. It is shared by the M3UA send handler and the
        /// receive thread, and Dispose closes it and sets it to null.
        /// </summary>
        SctpSocket2 socket;
        /// <summary>
        /// Shared by the receive thread, which parses with it, and by the ISUP send handler, which
        /// encodes with it.
        /// </summary>
        M3UA m3ua;
        /// <summary>
        /// Polled by the receive thread on each pass; clearing it in Dispose stops the loop after
        /// the current Receive returns or fails on the closed socket.
        /// </summary>
        bool DoRecieve;
        /// <summary>
        /// The handlers of the drivers' static send events, kept so that Dispose can remove them.
        /// </summary>
        EventHandler<M3uaDrv.OnSendEventArgs> m3uaOnSend;
        EventHandler<ISUPdrv.OnSendEventArgs> isupOnSend;
        /// <summary>
        /// Only stores the kernel; no socket or driver exists until BeginInitialize.
        /// </summary>
        public ISUPModule(SoftswitchKernel ssk)
        {
            this.ssk = ssk;
        }
        #region IMgcpModuleUser Members
        ILog IMgcpModuleUser.Log { get { return Logs.Log; } }
        /// <summary>
        /// Answers every MGCP request with 200 OK and the request's transaction id. The callback
        /// runs before this method returns, so EndProcessRequest can be called at once.
        /// </summary>
        IAsyncResult IMgcpModuleUser.BeginProcessRequest(MgcpRequest request, AsyncCallback cb)
        {
            var asyncResult = new Operation(cb);

            var response = new MgcpResponse
            {
                ResponseCode = 200,
                TransactionId = request.TransactionId,
                ResponseString = "OK",
            };

            asyncResult.returnedValue = response;
            asyncResult.DoCallback();

            return asyncResult;
        }

        MgcpResponse IMgcpModuleUser.EndProcessRequest(IAsyncResult ar)
        {
            return (MgcpResponse)Operation.End(ar);
        }
        #endregion
        /// <summary>
        /// Null until BeginInitialize has applied the XML setup; DLCX_Callback passes it when
        /// sending DLCX.
        /// </summary>
        public IMgcpModule mgcpModule { get; private set; }

        /// <summary>
        /// Clears the receive flag before closing the socket so the loop does not start another
        /// pass on a closed socket. The static OnSend and call event handlers added in
        /// BeginInitialize are removed; the M3UA OnResume handler stays and does nothing once isup
        /// is cleared.
        /// </summary>
        public void Dispose()
        {
            DoRecieve = false;
            M3UA.OnSend -= m3uaOnSend;
            ISUPdrv.ISUP.OnSend -= isupOnSend;
            ISUPdrv.ISUP.CallAnswered -= CallAnsweredHandler;
            ISUPdrv.ISUP.CallDestroyed -= CallDestroyedHandler;
            ISUPdrv.ISUP.IncomingCreated -= ISUPModule_IncomingCreated;
            if (socket != null)
            {
                socket.Close();
                socket = null;
            }
            if (isup != null)
            {
                isup.Destroy();
                isup = null;
            }
        }
        /// <summary>
        /// Only affects a later BeginInitialize, because the connect reads these fields there.
        /// </summary>
        public void SetSGP(IPAddress remoteAddress, int remotePort)
        {
            this.remoteAddress = remoteAddress;
            this.remotePort = remotePort;
        }
        /// <summary>
        /// Returns the driver's result code unchanged; isup must already exist.
        /// </summary>
        public int ActivateIncoming(ISUPCall incoming)
        {
            return isup.AnswerIncoming(incoming.Id);
        }
        public int DestroyCall(ISUPCall call)
        {
            return isup.DestroyCall(call.Id);
        }
        /// <summary>
        /// Same as the overload above, but also passes a release cause to the driver.
        /// </summary>
        public int DestroyCall(ISUPCall call, int cause)
        {
            return isup.DestroyCall(call.Id, cause);
        }

        /// <summary>
        /// Runs synchronously despite its name. The steps in order are: connect, create M3UA and
        /// ISUP, apply the XML, create the MGCP module, invoke the callback, send DLCX, initialize
        /// ISUP, attach the M3UA send handler, then configure M3UA and attach the call events. A
        /// failed connect throws out of this method, since it is not wrapped in a try.
        /// </summary>
        public void BeginInitialize(Action initializedSuccessfullyCallback)
        {

            ISUPLog.WriteLine("init", "Connecting to SCTP SGP at {0}:{1}", remoteAddress, remotePort);
            socket = new SctpSocket2(AddressFamily.InterNetwork, SocketType.Stream);
            socket.Connect(new IPEndPoint(remoteAddress, remotePort));
            ISUPLog.WriteLine("init", "SCTP initialized and connected to: {0}:{1}", remoteAddress, remotePort);
            // These buffers and innerLength are captured by the receive thread and used only
            // there. buffer takes raw SCTP reads of up to 4096 bytes, and innerBuffer takes the
            // payload that ParseMessage extracts.
            byte[] buffer = new byte[4096];
            byte[] innerBuffer = new byte[1536];
            int innerLength = 0;

            DoRecieve = true;

            // Always true, so the ISUP constructor receives false and SetupConfigCS and Init
            // always run.
            bool HasAttSupp = true;

            // Filled by reference in ParseMessage; its OPC, DPC and SI are passed to ISUP with
            // each payload.
            var routeDataForRecievingThread = new RouteData();


            //инициализирование m3ua

            m3ua = new M3UA(m3ua_log_printer);

            //инициализирование ISUP
            isup = new ISUPdrv.ISUP(new Printer(isup_printer), new BytePrinter(ISUP_Send_Byte), !HasAttSupp, 0x20000000);

            // The dpc point codes of every host; empty if there is no host element or the setup
            // block throws before reaching one.
            var routePointCodes = new HashSet<int>();

            // Holds one entry per link, including links without a trunk name (an empty string).
            // Each "%d" in a trunk name becomes "*", so "trunk%d" becomes "trunk*". After the
            // callback, a DLCX is sent for each entry.
            var mepnames = new List<string>();

            // The first exception, such as a non-numeric attribute, ends all remaining linkset and
            // host setup. It is only logged, and initialization goes on with whatever was already
            // added.
            try
            {
                var ee = StaticObjects.IsupXElement;

                var linksets = ee.GetSubElements("linkset");
                foreach (XmlElement linkset in linksets)
                {
                    var context = linkset.GetAttributeValueNullable("context");
                    var language = linkset.GetAttributeValueNullable("language");
                    var name = linkset.GetAttributeValueNullable("name");
                    var variant = linkset.GetAttributeValueNullable("variant");
                    var hunting_policy = linkset.GetAttributeValueNullable("hunting_policy");
                    var subservice = linkset.GetAttributeValueNullable("subservice");
                    var enabled = linkset.GetAttributeValueNullable("enabled");
                    var useconnect = linkset.GetAttributeValueNullable("useconnect");
                    var enable_st = linkset.GetAttributeValueNullable("enable_st");
                    var t35_value = linkset.GetAttributeValueNullable("t35_value");
                    var t35_action = linkset.GetAttributeValueNullable("t35_action");
                    var dpc = linkset.GetAttributeValueNullable("dpc");
                    var opc = linkset.GetAttributeValueNullable("opc");
                    // Missing attributes default to context "ss7", language "da", t35_value 1000
                    // and t35_action 1; the rest default to 0 or "". The driver's result is only
                    // logged.
                    ISUPLog.WriteLine("ISUP", "AddLinkset {1}, result = {0}", isup.AddLinksetCS(context ?? "ss7", language ?? "da", name ?? "", (ISUPdrv.Variant)Convert.ToInt32(variant ?? "0"), (ISUPdrv.HuntingPolicy)Convert.ToInt32(hunting_policy ?? "0"), (ISUPdrv.Subservice)Convert.ToInt32(subservice ?? "0"), Convert.ToInt32(enabled ?? "0"), Convert.ToInt32(useconnect ?? "0"), Convert.ToInt32(enable_st ?? "0"), Convert.ToInt32(t35_value ?? "1000"), Convert.ToInt32(t35_action ?? "1"), Convert.ToInt32(dpc ?? "0"), Convert.ToInt32(opc ?? "0")), name);

                    var links = linkset.GetSubElements();
                    foreach (XmlElement link in links)
                    {
                        var name1 = link.GetAttributeValueNullable("name");
                        var trunkname1 = link.GetAttributeValueNullable("trunkname");
                        mepnames.Add((trunkname1 ?? "").Replace("%d", "*"));
                        var enabled1 = link.GetAttributeValueNullable("enabled");
                        var relaxdtmf = link.GetAttributeValueNullable("relaxdtmf");
                        var sendsltm = link.GetAttributeValueNullable("sendsltm");
                        var autoblock = link.GetAttributeValueNullable("autoblock");

                        var sls = link.GetAttributeValueNullable("sls");

                        var slss = new List<int>();
                        if (sls != null)
                        {
                            // The added comma together with RemoveEmptyEntries makes a trailing
                            // comma harmless: "1,2" and "1,2," both give [1, 2].
                            sls += ',';
                            foreach (var i in sls.Split(new[] { ",", }, StringSplitOptions.RemoveEmptyEntries))
                            {
                                slss.Add(Convert.ToInt32(i));
                            }
                        }
                        var channels = link.GetAttributeValueNullable("channels");
                        var chnss = new List<KeyValuePair<int, int>>();
                        if (channels != null)
                        {
                            channels += ',';
                            foreach (var i in channels.Split(new[] { ",", }, StringSplitOptions.RemoveEmptyEntries))
                            {
                                // Each entry becomes an inclusive pair: "1-15,17" gives (1,15) and
                                // (17,17).
                                if (i.Contains("-"))
                                {
                                    // Устанавливаем диапазон
                                    int f = Convert.ToInt32(i.Substring(0, i.IndexOf('-')));
                                    int s = Convert.ToInt32(i.Substring(i.IndexOf('-') + 1));
                                    chnss.Add(new KeyValuePair<int, int>(f, s));
                                }
                                else
                                {
                                    int f = Convert.ToInt32(i);
                                    chnss.Add(new KeyValuePair<int, int>(f, f));
                                }
                            }
                        }
                        var schannel = link.GetAttributeValueNullable("schannel");
                        // Both schannel and firstcic default to 0 when absent.
                        int schn = schannel != null ? Convert.ToInt32(schannel) : 0;
                        var firstcic = link.GetAttributeValueNullable("firstcic");
                        int fircic = firstcic != null ? Convert.ToInt32(firstcic) : 0;
                        // The link is tied to its linkset through the enclosing linkset's name.
                        ISUPLog.WriteLine("ISUP", "AddLink {1}:{2}, result = {0}", isup.AddLinkCS(name1 ?? "", trunkname1 ?? "", name ?? "", Convert.ToInt32(enabled1 ?? "0"), Convert.ToInt32(relaxdtmf ?? "0"), Convert.ToInt32(sendsltm ?? "0"), Convert.ToInt32(autoblock ?? "0"), slss, chnss, schn, fircic), name, name1);
                    }
                }
                var hosts = ee.GetSubElements("host");
                foreach (XmlElement host in hosts)
                {
                    var name = host.GetAttributeValueNullable("name");
                    var default_linkset = host.GetAttributeValueNullable("default_linkset");
                    var enabled = host.GetAttributeValueNullable("enabled");
                    var opc = host.GetAttributeValueNullable("opc");
                    var dpc = host.GetAttributeValueNullable("dpc");
                    // Made fresh for each host; its point codes are added to the route point codes
                    // below.
                    var mteps = new Dictionary<string, int>();
                    if (dpc != null)
                    {
                        dpc += ',';
                        // Entries take the form key:code, so "a:100,b:200" gives {a:100, b:200}.
                        // An entry without a colon makes Substring throw, and a repeated key makes
                        // Dictionary.Add throw; either way the outer catch ends setup.
                        foreach (var i in dpc.Split(new[] { ",", }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            var str = i.Substring(0, i.IndexOf(':'));
                            var num = i.Substring(i.IndexOf(':') + 1);
                            mteps.Add(str, Convert.ToInt32(num));
                        }
                    }
                    var links = host.GetAttributeValueNullable("links");
                    var linkss = new Dictionary<string, int>();
                    if (links != null)
                    {
                        links += ',';
                        foreach (var i in links.Split(new[] { ",", }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            var str = i.Substring(0, i.IndexOf(':'));
                            var num = i.Substring(i.IndexOf(':') + 1);
                            linkss.Add(str, Convert.ToInt32(num));
                        }
                    }
                    // Convert.ToInt32 of a null string returns 0, so a missing opc or enabled
                    // becomes 0.
                    ISUPLog.WriteLine("AddHost", "AddHost() Result = {0}", isup.AddHostCS(name ?? "", default_linkset ?? "", Convert.ToInt32(opc), mteps, linkss, Convert.ToInt32(enabled)));
                    // Collected as a set, so a point code shared by several hosts is routed only
                    // once.
                    routePointCodes.UnionWith(mteps.Values);
                }
            }
            catch (Exception ex)
            {
                ISUPLog.WriteError("An error has occured during setup: {0}", ex.Message);
            }

            mgcpModule = new MgcpModule();
            mgcpModule.Initialize(this);

            // Invoked even if the setup catch logged an error, and before ISUP Init and the M3UA
            // configuration run.
            initializedSuccessfullyCallback();
            try
            {
                // An exception from one endpoint, such as an unparsable gateway address setting,
                // stops the remaining DLCX sends.
                mepnames.ForEach(DLCX_Callback);
            }
            catch (Exception ex)
            {
                ISUPLog.WriteError("Exception has been occured while sending DLCX: {0}", ex.Message);
            }



            try
            {
                if (HasAttSupp)
                {
                    // SetupConfigCS runs before Init; errors in either are logged, and the M3UA
                    // setup goes on.
                    isup.SetupConfigCS();

                    isup.Init();
                }
            }
            catch (Exception ex)
            {
                ISUPLog.WriteError("An error has occured during the initializing: {0}", ex.Message);
            }
            object m3uaOnSendLocker = new object();
            // A static event: Dispose removes the handler again. The lock keeps SCTP sends from
            // interleaving when several threads emit messages.
            m3uaOnSend = new EventHandler<M3uaDrv.OnSendEventArgs>((s, a) =>
            {
                lock (m3uaOnSendLocker)
                {
                    ISUPLog.WriteLine("m3ua.OnSend", "M3ua on send: messageLength = {0}", a.messageLength);
                    socket.Send(a.message, a.messageLength, 0x03000000, 0x0000, (short)a.stream, 0, 0);
                }
            });
            M3UA.OnSend += m3uaOnSend;

            M3UA.OnResume += (s, a) =>
            {
                if (isup != null)
                    isup.ProcessLinkStateResume(a.ptcode);
            };

            // The thread is created with the default IsBackground false, so it keeps the process
            // alive until DoRecieve is cleared. It starts only after the ISUP send handler is
            // attached.
            var m = new Thread
            (
                delegate ()
                {
                    while (DoRecieve)
                    {
                        int j;
                        try
                        {
                            j = socket.Receive(buffer, 4096);
                        }
                        catch (Exception) when (!DoRecieve)
                        {
                            // Dispose closed the socket (or cleared the field) under this Receive
                            break;
                        }
                        // A non-positive count skips parsing, and the loop tries again after the
                        // sleep.
                        if (j > 0)
                        {

                            // Returns true only once a complete payload for ISUP is in innerBuffer
                            // and innerLength. The route data is updated to match that payload.
                            var m2uaDataParsedAndCanBeSentToISUP = m3ua.ParseMessage(buffer, j, 0x0U, 0x0U, ref routeDataForRecievingThread, ref innerBuffer, ref innerLength);
                            if (m2uaDataParsedAndCanBeSentToISUP && isup != null)
                            {
                                isup.ProcessTransfer((int)routeDataForRecievingThread.OPC, (int)routeDataForRecievingThread.DPC, (int)routeDataForRecievingThread.SI, innerBuffer, innerLength);
                            }
                            // Notifications are processed after every read with data, whether or
                            // not a payload was produced.
                            m3ua.ProcessMgmtNotify(0x10000);
                            m3ua.ProcessUserNotify();
                        }
                        Thread.Sleep(1);
                    }
                }
            );

            // Captured by the ISUP send handler and filled by SetM3UAInfo under its lock; each
            // call overwrites the previous contents.
            byte[] messageToSend = new byte[4096];
            int messageLength = 0;

            object onSendLocker = new object();
            isupOnSend = new EventHandler<ISUPdrv.OnSendEventArgs>((s, a) =>
            {
                int info = 0;
                lock (onSendLocker)
                {
                    ISUPLog.WriteLine("isup.OnSend", "Before ISUP: messageLength = {0}", a.messageLength);
                    // MP is fixed at 0 and SI at 5; the other routing fields come from the
                    // driver's event.
                    var outRouteData = new RouteData
                    {
                        DPC = a.dpc,
                        OPC = a.opc,
                        NI = a.ni,
                        MP = 0,
                        SLS = a.sls,
                        SI = 5,
                    };

                    m3ua.SetM3UAInfo(0, a.crn_id, a.nw_app, outRouteData, a.messageBytes, ref messageToSend, ref messageLength, ref info);
                }
            });
            ISUPdrv.ISUP.OnSend += isupOnSend;

            m.Start();

            // Configures the M3UA driver in sequence: init, trace map, network application, remote
            // SGP, SG, AS, ASP, user, one route per point code, connection, and finally the
            // connection and ASP state indications.
            m3ua.InitM3UA();
            m3ua.InitTraceMap();
            m3ua.NWApp(MO_Operation.REQ, 1u, false);
            m3ua.R_SGP(MO_Operation.REQ, 0x10000, 1);
            m3ua.SG(MO_Operation.REQ, 0x10000u, false, 0x10000u, 0, 0, 0);
            // Copied out of the set for the route parameter; the array is empty when no host
            // supplied a dpc.
            var ptcodes = new uint[routePointCodes.Count];
            {
                var cnt = 0;
                foreach (var mm2 in routePointCodes)
                {
                    ptcodes[cnt++] = (uint)mm2;
                }
            }
            var routperm = new RT_Info(
                                1U,
                                1U,
                                new RT_Param[] { new RT_Param(154U, new byte[] { 0x05, }, ptcodes, new CKT[] { }) }
                            );
            m3ua.AS(0, MO_Operation.REQ, 0, routperm, AS_Confname.SGP);
            m3ua.ASP(MO_Operation.REQ, ASP_Confname.ASP, 0, 0xABCD, 0, 1, 1, 4, 2);
            m3ua.User(MO_Operation.REQ, 0, 3, 0);
            // One route is registered for each point code collected from the hosts.
            foreach (var mm2 in routePointCodes)
            {
                m3ua.Route(MO_Operation.REQ, 0x10000u, 1, 1, (uint)mm2);
            }
            m3ua.Conn(MO_Operation.REQ, 0, 0x10000u, 0);
            m3ua.Conn_State(MO_Operation.IND, ConnState.ESTABLISHED, 0, 0x10000u);
            m3ua.Asp_State(MO_Operation.IND, ASP_States.ASP_INACTIVE, 0, 0, 1, 0, 0x10000u);
            ISUPLog.WriteLine("init", "M3UA initialized");


            // Subscribed last, after M3UA is configured. These are static events, from which
            // Dispose removes the handlers.
            ISUPdrv.ISUP.CallAnswered += CallAnsweredHandler;
            ISUPdrv.ISUP.CallDestroyed += CallDestroyedHandler;
            ISUPdrv.ISUP.IncomingCreated += ISUPModule_IncomingCreated;
            ISUPLog.WriteLine("init", "ISUP module initialized");
        }

        AbstractCallUriScheme IAbstractCallModule.AbstractCallUriScheme
        {
            get { return AbstractCallUriScheme.isup; }
        }




        /// <summary>
        /// Delegates to the driver; needs isup to exist.
        /// </summary>
        public string GetCallName(int uid)
        {
            return isup.GetCallName(uid);
        }



        /// <summary>
        /// The driver returns -1 when it has no circuit to give. In that case the callback gets a
        /// TemporarilyUnavailable failure and null is returned. Otherwise the new call is stored
        /// with SetCallObject, and the driver's answer and destroy events hand it back later as
        /// callObject.
        /// </summary>
        public ISUPCall CreateCall(string callerId, AbstractCallUri calledId, Action<Exception> callback)
        {
            int uid = -1;

            uid = isup.CreateOutgoing(callerId, calledId.User, "ss7");

            ISUPLog.WriteLine("Create call", "Outgoing call uid = {0}", uid);


            var endPoint = isup.GetMediantEndpointCS(uid);

            ISUPLog.WriteLine("Create Call", endPoint);


            if (uid != -1)
            {
                var call = new ISUPCall(this, ssk, uid, callerId, calledId, endPoint, true, callback);
                isup.SetCallObject(uid, call);
                return call;
            }
            else
            {
                callback(new SessionInitiationFailedException(StatusCode.TemporarilyUnavailable, "Free cic was not found", "Too many calls", new MessageHeaders()));
                return null;
            }
        }

        AbstractCall IAbstractCallModule.BeginCreateOutgoingCall(string callerId, AbstractCallUri calledId, Action<Exception> callback)
        {
            return CreateCall(callerId, calledId, callback);
        }
        /// <summary>
        /// Casts whatever object the driver has stored for the id; returns false when there is
        /// none.
        /// </summary>
        public bool TryGetCall(int id, out AbstractCall call)
        {
            call = (AbstractCall)isup.GetCall(id);
            return call != null;
        }

        /// <summary>
        /// Subscriptions are ignored, and this event is never raised.
        /// </summary>
        event Action<bool> IAbstractCallModule.AvailabilityChanged
        {
            add { }
            remove { }
        }

        #region IAbstractCallModule Members


        /// <summary>
        /// Lock-free add and remove: the delegate is combined again and retried until
        /// CompareExchange finds incomingCallCreated unchanged, so concurrent subscribers do not lose each other's
        /// handlers.
        /// </summary>
        public event Action<AbstractCall> IncomingCallCreated
        {
            add
            {
                var handler2 = incomingCallCreated;
                Action<AbstractCall> handler3;
                do
                {
                    handler3 = handler2;
                    var handler = (Action<AbstractCall>)Delegate.Combine(handler3, value);
                    handler2 = Interlocked.CompareExchange(ref incomingCallCreated, handler, handler3);
                } while (handler2 != handler3);
            }
            remove
            {
                var handler2 = incomingCallCreated;
                Action<AbstractCall> handler3;
                do
                {
                    handler3 = handler2;
                    var handler = (Action<AbstractCall>)Delegate.Remove(handler3, value);
                    handler2 = Interlocked.CompareExchange(ref incomingCallCreated, handler, handler3);
                } while (handler2 != handler3);
            }
        }



        #endregion
        /// <summary>
        /// Does nothing.
        /// </summary>
        public void LoadProfile()
        {
        }


        #region ISUPModule EventHandlers
        static void m3ua_log_printer(string s)
        {
            ISUPLog.WriteLine("m3ua", "m3ua_log_printer", LogLevel.Debug, s);
        }
        static void isup_printer(string s)
        {
            ISUPLog.WriteLine("isup.printer", "InnerISUP: {0}", s);
        }
        /// <summary>
        /// Writes each byte as two hex digits plus a space, so 10 becomes "0A ".
        /// </summary>
        static void ISUP_Send_Byte(byte s)
        {
            ISUPLog.Write("{0} ", s.ToString("X2"));
        }
        /// <summary>
        /// The gateway address and port are read from settings on each call, with the port
        /// defaulting to 2427. A failure when ending the send is logged with the endpoint name and
        /// not rethrown.
        /// </summary>
        void DLCX_Callback(string endPointName)
        {
            MgcpCallPoint.BeginSendDlcxCommand(
                endPointName,
                mgcpModule,
                new IPEndPoint(IPAddress.Parse(StaticObjects.GetSettingsStringValue(SettingsNames.MgcpGatewayAddress)), StaticObjects.GetSettingsIntValue(SettingsNames.MgcpGatewayPort, 2427)),
                (cb) =>
                {
                    try { MgcpCallPoint.EndSendDLCXCommand(cb); }
                    catch (Exception ex) { ISUPLog.WriteError("DLCX to {0} failed: {1}", endPointName, ex.Message); }
                });
        }

        void ISUPModule_IncomingCreated(object sender, IncomingCreatedEventArgs e)
        {
            // Driver events are moved onto the shared processor queue so call objects are built
            // and raised off the driver's thread. incomingCallCreated is called with no null check, so a subscriber
            // must be attached before incoming calls arrive.
            StaticObjects.Processor.Enqueue(new Processor.Action(() =>
            {
                var uid = e.UID;
                var caller = e.Caller;
                var called = e.Called;
                // The endpoint is looked up inside the queued action, on the processor thread.
                var endPoint = isup.GetMediantEndpointCS(uid);

                // Builds the call as incoming (false) with no creation callback, and uses the
                // driver uid as the route of the called URI.
                var incCall = new ISUPCall(this, ssk, uid, caller, new AbstractCallUri(AbstractCallUriScheme.isup, called) { Route = e.UID.ToString() }, endPoint, false, null);
                isup.SetCallObject(uid, incCall);
                incomingCallCreated(incCall);
            }));
        }
        /// <summary>
        /// Static because it finds the call through the callObject set by SetCallObject. It raises
        /// the answer event first and then reports success to the creation callback.
        /// </summary>
        static void CallAnsweredHandler(object sender, CallAnsweredEventArgs e)
        {
            StaticObjects.Processor.Enqueue(new Processor.Action(() =>
                {
                    var call = (ISUPCall)e.callObject;
                    ISUPLog.WriteLine("ISUP.CallAnsweredHandler", "Call answered");
                    call.RaiseCallAnswered();
                    call.creationOperationCallback(null);
                }));
        }

        /// <summary>
        /// Raises the remote disposal first. An unanswered call with a creation callback gets an
        /// exception carrying the driver's reason; otherwise any creation callback is completed
        /// with null.
        /// </summary>
        static void CallDestroyedHandler(object sender, CallDestroyedEventArgs e)
        {
            StaticObjects.Processor.Enqueue(new Processor.Action(() =>
                {
                    var call = (ISUPCall)e.callObject;

                    ISUPLog.WriteLine("Call destroyed; Reason: {0}", e.reason);
                    call.RaiseDisposedByRemoteSideEvent();
                    if (!call.CallIsAnswered && call.creationOperationCallback != null)
                    {
                        call.creationOperationCallback(new Exception(string.Format("ISUP call is rejected with reason = {0}", e.reason)));
                        return;
                    }
                    if (call.creationOperationCallback != null)
                    {
                        call.creationOperationCallback(null);
                    }
                }));
        }

        #endregion
    }
}
