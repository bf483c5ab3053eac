/*
 * Represents a softswitch Point backed by a connection on an MGCP media gateway. Creation is
 * asynchronous: BeginCreateMgcpCallPoint sends a DLCX for the gateway endpoint, then a CRCX from
 * inside the DLCX callback. On a 200 answer that carries an "I" parameter, it stores the
 * connection id, endpoint, gateway address and parsed SDP on the point and completes the Operation
 * that EndCreateMgcpCallPoint reads. BeginCreateAndConnectProxyPoint then builds a proxy point
 * through the kernel's points creator and connects to it. Dispose sends a DLCX for the stored
 * connection, so it needs a point that finished creation.
 */
using System.Net;
using System;
using CYNOVIA.Softswitch;
using System.Collections.Generic;
using CYNOVIA.Mgcp.Implementation;
using CYNOVIA.RFC2327;

namespace CYNOVIA.Mgcp
{
    public class MgcpCallPoint : Point 
    {
        readonly AsyncWaiting.IClockSource asyncWaitingClockSource;
        Point modifyingConnectionsNowWithPoint = null;
        /// <summary>
        /// Kernel whose pointsCreator builds the proxy point in BeginCreateAndConnectProxyPoint.
        /// </summary>
        readonly SoftswitchKernel ssk;
        /// <summary>
        /// Holder owned by this point, separate from the one given to the base constructor; the
        /// proxy is created under it, and Dispose releases everything in it.
        /// </summary>
        readonly Point.ReferenceHolder referenceHolder;
        readonly PayloadType forcedCodec;
        readonly PayloadType desiredCodec;

        /// <summary>
        /// Transport for every MGCP request this class sends, used as
        /// BeginSendRequest/EndSendRequest pairs.
        /// </summary>
        public readonly IMgcpModule mgcpModule;
        /// <summary>
        /// Taken from the first "I" value of the CRCX answer; Dispose sends it back as "I" so the
        /// gateway deletes exactly this connection.
        /// </summary>
        public string ConnectionId { get; set; }
        /// <summary>
        /// Gateway endpoint name, put in the Endpoint field of the MDCX and DLCX requests built
        /// from this point.
        /// </summary>
        public string MediantEndpoint { get; set; }
        /// <summary>
        /// Gateway address and port, set only when CRCX succeeds; Dispose sends its DLCX here.
        /// </summary>
        public EndPoint EndPoint;
        public SessionDescription sdpResponseToCrcx;
        /// <summary>
        /// Set to "mgcpCallPoint" in BeginCreateAndConnectProxyPoint before it is used to name the
        /// proxy; it is separate from the name passed to the base class.
        /// </summary>
        private string name = "";

        /// <summary>
        /// Private, so points come only from BeginCreateMgcpCallPoint, which fills the connection
        /// fields after CRCX succeeds.
        /// </summary>
        MgcpCallPoint(SoftswitchKernel ssk, string name, ReferenceHolder initialReferenceHolder, IMgcpModule mgcpModule)
            : base(name, initialReferenceHolder)
        {
            
            this.ssk = ssk;

            this.mgcpModule = mgcpModule;
            this.referenceHolder = new Point.ReferenceHolder("MgcpCallPoint");
        }

        public ISessionDescription GetSDPFromRemoteMediaServerPoint(RemoteMediaServerPoint rmsPoint)
        {
            return null;
        }

        public override IMediaProcessorLocation MediaProcessorLocation
        {
            get { throw new NotImplementedException(); }
        }

        public override bool CanConnectWithMultiplePoints
        {
            get { throw new NotImplementedException(); }
        }

        public override bool DoesSomethingBesidesProxy
        {
            get { throw new NotImplementedException(); }
        }

        /// <summary>
        /// A null media-server URI from settings means media is processed in process; otherwise the
        /// proxy lives on the remote media server at that URI.
        /// </summary>
        static IMediaProcessorLocation GetLocationForNewProxyPoint()
        {
            AbstractCallUri? remoteMediaServerSipUri = StaticObjects.GetMediaServerSipUriForNewPoint(null);
            if (remoteMediaServerSipUri == null)
                return new InprocessMediaProcessorLocation();
            else return new RemoteMediaServerPoint.Location(remoteMediaServerSipUri.Value);
        }

        public static IAsyncResult BeginCreateMgcpCallPoint(SoftswitchKernel ssk, string name, ReferenceHolder initialReferenceHolder, IMgcpModule mgcpModule, 
            string mediantEndPoint, AsyncCallback cb)
        {
            Operation op = new Operation(cb);

            MgcpCallPoint mgcpPoint = new MgcpCallPoint(ssk, name, initialReferenceHolder, mgcpModule);
            // IPAddress.Parse accepts only a literal address, not a host name. A bad or missing
            // setting throws here, before any request is sent, so the caller sees the exception
            // directly rather than through the callback.
            string gatewayAddress = StaticObjects.GetSettingsStringValue(SettingsNames.MgcpGatewayAddress);
            // Falls back to 2427, the standard MGCP gateway port, when the setting is absent.
            int port = StaticObjects.GetSettingsIntValue(SettingsNames.MgcpGatewayPort, 2427);
            EndPoint remoteEndPoint = new IPEndPoint(IPAddress.Parse(gatewayAddress), port);

            //Send a DLCX command in order to delete every connection that remained in Mediant
            MgcpRequest dlcxRequest = GetDLCXRequest(mediantEndPoint);
            mgcpModule.BeginSendRequest(dlcxRequest, remoteEndPoint, (cb2) => { 
                try
                {
                    // The DLCX answer is read only so transport errors surface; its response code
                    // is not checked, so CRCX goes ahead whatever the gateway replied.
                    MgcpResponse response = mgcpModule.EndSendRequest(cb2);
                    //Send a CRCX command in order to generate a CallPoint in Mediant
                    Dictionary<string, string> parameters = new Dictionary<string, string>();
                    // C is the MGCP call id, shared by every point through MgcpModule.CallID;
                    // Dispose sends the same value.
                    parameters.Add("C", MgcpModule.CallID);
                    parameters.Add("L", "e:on");
                    // Mode recvonly: the new gateway connection starts out only receiving media.
                    parameters.Add("M", "recvonly");
                    parameters.Add("X", "587858");
                    parameters.Add("R", "G/ft(N),G/mt(N)");
                    // Parameters are copied into the request in the dictionary's enumeration
                    // order.
                    MgcpRequest crcxRequest = GetCRCXRequest(mediantEndPoint, parameters);
                    mgcpModule.BeginSendRequest(crcxRequest, remoteEndPoint, (ar) =>
                        {
                            try
                            {
                                response = mgcpModule.EndSendRequest(ar);
                                // Both conditions must hold. For example, a 200 answer without
                                // "I", or a 400 answer, ends the operation with "no connection
                                // created on <endpoint>: CRCX answered 400".
                                if (response.ResponseCode == 200 && response.Parameters.ContainsKey("I"))
                                {
                                    List<string> isValues;
                                    // The TryGetValue result can be ignored because ContainsKey
                                    // was checked just above; only the first of possibly several
                                    // values is used.
                                    response.Parameters.TryGetValue("I",out isValues);
                                    string connectionId = isValues[0];
                                    mgcpPoint.ConnectionId = connectionId;
                                    mgcpPoint.MediantEndpoint = mediantEndPoint;
                                    mgcpPoint.EndPoint = remoteEndPoint;
                                    Logs.WriteToLog(LogModule.mgcp_cp, mgcpPoint, LogLevel.Info, "Response for the CRCX request received with connectionID={0}", mgcpPoint.ConnectionId);
                                    // If parsing throws, the catch below fails the operation, even
                                    // though the connection fields are already set on the point.
                                    mgcpPoint.sdpResponseToCrcx = SessionDescription.Parse(response.SessionDescription);
                                    // Set before DoCallback so the completed operation carries the
                                    // point when the user callback calls EndCreateMgcpCallPoint.
                                    op.returnedValue = mgcpPoint;
                                    op.DoCallback();
                                }
                                else
                                {
                                    op.DoCallbackWithException(new Exception(string.Format("no connection created on {0}: CRCX answered {1}", mediantEndPoint, response.ResponseCode)));
                                }
                            }
                            catch (Exception er)
                            {
                                Logs.WriteError(er.Message);
                                op.DoCallbackWithException(er);
                            }
                        });
                }
                catch (Exception er)
                {
                    Logs.WriteError(er.Message);
                    op.DoCallbackWithException(er);
                }
            });

            
            // Returned at once, while DLCX and CRCX are still in flight; completion arrives only
            // through cb.
            return op;
        }

        public static MgcpCallPoint EndCreateMgcpCallPoint(IAsyncResult ar)
        {
            return (MgcpCallPoint)Operation.End(ar);
        }

        /// <summary>
        /// Creates a proxy point named "mgcpCallPoint.proxy" on the processor queue, then connects
        /// this point to it in both directions. The user callback receives the proxy only after the
        /// connection finishes, or the failure to create or connect it as the operation's exception.
        /// </summary>
        public void BeginCreateAndConnectProxyPoint(AsyncCallback userCallback)
        {
            name = "mgcpCallPoint";
            // Captured so the innermost callback can hand the proxy to the user.
            Point proxyPoint = null;
            Operation op = new Operation(userCallback);
            // The method returns void, so the caller reaches the Operation only as the argument of
            // userCallback. All work starts when the processor queue runs this delegate.
            StaticObjects.Processor.Enqueue(delegate()
            {
                // The proxy location is chosen from settings when the queued delegate runs, not
                // when this method is called.
                ssk.pointsCreator.BeginCreatePoint(string.Format("{0}.proxy", name), referenceHolder, ssk, GetLocationForNewProxyPoint(), null, null, forcedCodec, desiredCodec,
                    delegate(IAsyncResult ar)
                    {
                        try
                        {
                            proxyPoint = ssk.pointsCreator.EndCreatePoint(ar);

                            this.BeginCreateOrModifyConnection(proxyPoint, MediaDirection.Both,
                                delegate(IAsyncResult cb)
                                {
                                    // DoCallback runs whether or not the connect failed, so the
                                    // user callback fires once in either case, with any failure
                                    // recorded by OnException.
                                    try { this.EndCreateOrModifyConnection(cb); }
                                    catch (Exception ex) { op.OnException(ex); }
                                    op.DoCallback(proxyPoint);
                                });
                        }
                        catch (Exception ex)
                        {
                            op.DoCallbackWithException(ex);
                        }
                    });
            });
        }

        public Point EndCreateAndConnectProxyPoint(IAsyncResult ar)
        {
            return (Point)Operation.End(ar);
        }

        /// <summary>
        /// ConnectionId and EndPoint must already be set by a successful creation; with a null
        /// ConnectionId, ToString throws before anything is sent.
        /// </summary>
        public void Dispose()
        {
            // SEND DLCX command

            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("C", MgcpModule.CallID);
            parameters.Add("I", ConnectionId.ToString());
            MgcpRequest dlcxRequest = GetDLCXRequest(this, parameters);

            mgcpModule.BeginSendRequest(dlcxRequest, EndPoint, (ar) =>
            {
                try
                {
                    MgcpResponse response = mgcpModule.EndSendRequest(ar);
                    // 250 is MGCP's "connection deleted" code. With 250, connected points are
                    // cleared and the holder is released. With any other code, only the holder is
                    // released. If EndSendRequest throws, the error is only logged and neither
                    // step runs.
                    if (response.ResponseCode == 250)
                    {
                        connectedPoints.Clear();
                    }
                    // Release is queued on the processor rather than run on the thread that
                    // delivered the MGCP answer.
                    StaticObjects.Processor.Enqueue(() =>
                        {
                            referenceHolder.DisposeAndReleaseAll();
                        });
                }
                catch (Exception er)
                {
                    Logs.WriteError(er.Message);
                }
            });


            
        }

        /// <summary>
        /// Only a RemoteMediaServerPoint peer is handled: the request goes to the peer with the
        /// direction reversed, so this side's send becomes the peer's receive. Any other peer type,
        /// such as an in-process point, throws ArgumentException.
        /// </summary>
        public override void BeginCreateOrModifyConnection(Point peerPoint, MediaDirection mediaDirection, AsyncCallback userCallback)
        {
            Logs.WriteToLog(LogModule.points, this, LogLevel.Info, ">> InprocessPoint.BeginCreateOrModifyConnection(peerPoint = {0}, mediaDirection = {1})", peerPoint, mediaDirection);

            if (peerPoint == null)
                throw new ArgumentNullException("peerPoint");
            // A point cannot be its own peer; this check runs before the peer's type is looked at.
            if (ReferenceEquals(peerPoint, this))
                throw new ArgumentException(string.Format("point {0} cannot be connected with itself", this), "peerPoint");

            if (peerPoint is RemoteMediaServerPoint)
            {
                Operation op = new Operation(userCallback);
                Point originalPeerPoint = peerPoint;
                // The whole job is delegated to the peer, which drives the connection from its
                // side.
                peerPoint.BeginCreateOrModifyConnection(this, MediaDirectionProcedures.GetOppositeDirection(mediaDirection),
                    delegate(IAsyncResult ar)
                    {
                        // As in the proxy path, the user callback runs once even when the peer
                        // reports a failure.
                        try { originalPeerPoint.EndCreateOrModifyConnection(ar); }
                        catch (Exception ex) { op.OnException(ex); }
                        op.DoCallback();
                    });
            }
            else
                throw new ArgumentException(@"unknown type of peer point", @"peerPoint");
        }

        public override void EndCreateOrModifyConnection(IAsyncResult ar)
        {
            Operation.End(ar);
        }

        /// <summary>
        /// Takes a new TransactionId from MgcpModule.GetId on each call and fixes the version to
        /// "MGCP 1.0"; callers supply every other parameter.
        /// </summary>
        public static MgcpRequest GetCRCXRequest(string mediantEndpoint, Dictionary<string, string> parameters)
        {
            MgcpRequest request = new MgcpRequest()
            {
                Comand = "CRCX",
                TransactionId = MgcpModule.GetId(),
                Endpoint = mediantEndpoint,
                MgcpVersion = "MGCP 1.0"
            };
            foreach (KeyValuePair<string, string> kvp in parameters)
            {
                request.Parameters.Add(kvp.Key, kvp.Value);
            }
            return request;
        }

        /// <summary>
        /// Carries the SDP text as the request body; the endpoint comes from the point's
        /// MediantEndpoint, so the point must have finished creation.
        /// </summary>
        public static MgcpRequest GetMDCXRequest(MgcpCallPoint mgcpPoint, string sdpString, Dictionary<string, string> parameters)
        {
            MgcpRequest request = new MgcpRequest()
            {
                Comand = "MDCX",
                TransactionId = MgcpModule.GetId(),
                Endpoint = mgcpPoint.MediantEndpoint,
                MgcpVersion = "MGCP 1.0",
                SessionDescription = sdpString
            };
            foreach (KeyValuePair<string, string> kvp in parameters)
            {
                request.Parameters.Add(kvp.Key, kvp.Value);
            }
            return request;
        }

        public static MgcpRequest GetDLCXRequest(MgcpCallPoint mgcpPoint, Dictionary<string, string> parameters)
        {
            MgcpRequest request = new MgcpRequest()
            {
                Comand = "DLCX",
                TransactionId = MgcpModule.GetId(),
                Endpoint = mgcpPoint.MediantEndpoint,
                MgcpVersion = "MGCP 1.0"
            };
            foreach (KeyValuePair<string, string> kvp in parameters)
            {
                request.Parameters.Add(kvp.Key, kvp.Value);
            }
            return request;
        }

        /// <summary>
        /// Carries no parameters and names only the endpoint, so the delete applies to the endpoint
        /// as a whole. Used at creation and by BeginSendDlcxCommand.
        /// </summary>
        public static MgcpRequest GetDLCXRequest(string configurationEndpoint)
        {
            MgcpRequest request = new MgcpRequest()
            {
                Comand = "DLCX",
                Endpoint = configurationEndpoint,
                TransactionId = MgcpModule.GetId(),
                MgcpVersion = "MGCP 1.0"
            };
            return request;
        }
        /// <summary>
        /// Sends a stand-alone DLCX and returns the raw answer. On failure the error is logged and
        /// the callback gets it as the operation's exception.
        /// </summary>
        public static IAsyncResult BeginSendDlcxCommand(string configurationEndpoint, IMgcpModule mgcpModule, EndPoint remoteEndPoint, AsyncCallback cb)
        {
            Operation op = new Operation(cb);
            MgcpRequest dlcxRequest = GetDLCXRequest(configurationEndpoint);
            mgcpModule.BeginSendRequest(dlcxRequest, remoteEndPoint, (ar) =>
            {
                try
                {
                    MgcpResponse response = mgcpModule.EndSendRequest(ar);
                    // The answer is returned whatever its response code; callers of
                    // EndSendDLCXCommand must check ResponseCode themselves.
                    op.returnedValue = response;
                    op.DoCallback();
                }
                catch (Exception er)
                {
                    Logs.WriteError(er.ToString());
                    op.DoCallbackWithException(er);
                }
            });
            return op;
        }

        public static MgcpResponse EndSendDLCXCommand(IAsyncResult ar)
        {
            return (MgcpResponse)Operation.End(ar);
        }
    }
}
