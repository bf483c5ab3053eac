/*
 * Represents one media session with a remote media server, held over a SIP INVITE session that
 * this point starts as the calling side. The point keeps the full SDP offer it last sent and the
 * answer it last received; a stream's index in both is the identity of one connection to a peer
 * point. Connecting to calls, in-process points, other media server points or MGCP points works by
 * renegotiating that offer so a free or new stream is bound to the peer. Media commands such as
 * announcements, recording, speech recognition, fax, DTMF and voice processing go out as INFO
 * bodies, and their results come back through OnReceivedInfo. Waits in AsyncWaiting keep SDP
 * exchanges and connection changes from overlapping, through the pending-operation fields that
 * those wait tests read.
 */
#region referenced namespaces

using System;
using System.Collections.Generic;
using CYNOVIA.Softswitch.RMS;
using System.Xml;

using System.Threading;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using CYNOVIA.RFC2327;
using CYNOVIA.Mgcp;
using CYNOVIA.Mgcp.Implementation;
using CYNOVIA.RFC4028;

#endregion

namespace CYNOVIA.Softswitch
{
  /// <summary>
  /// The point passes itself to the SIP stack as the session manager and as the initial SDP
  /// offerer, so session state, INFO, UPDATE and the first SDP answer are all reported to members
  /// of this class.
  /// </summary>
  public class RemoteMediaServerPoint : Point, ISIPUserAgentManager, ISDPAgent, ISDPOfferer
  {
    #region fields

    /// <summary>
    ///  максимальное кол-во потоков, которое предоставляется под использование точке. если точке нужно больше потоков, они не выделяются
    /// </summary>
    const int maxStreamsCountForOnePoint = 8;
    /// <summary>
    /// Set only at the end of a Dispose that did not throw; IsOperable, the SDP waits and the
    /// helper classes read it to skip work on a dead point.
    /// </summary>
    bool isDisposed = false;
    /// <summary>
    /// Becomes true when OnStateChanged sees the Confirmed state. IsOperable needs it, and Dispose
    /// uses it to end the session with OK rather than Declined.
    /// </summary>
    bool sessionIsConfirmed = false;
    /// <summary>
    /// Completed once from OnStateChanged: with this point on confirmation, or with a
    /// SessionInitiationFailedException when the session disconnects before confirmation.
    /// </summary>
    Operation creationOperation;
    /// <summary>
    /// One handler slot shared by both recorder kinds; emailOperationCompleted calls it once and
    /// then clears it.
    /// </summary>
    OperationCompletedEventHandler currentMailSentEventHandler;

    /// <summary>
    /// Used only to give each modification operation a distinct log name, for example mod_sdp_p1_0
    /// and then mod_sdp_p1_1 for a point named p1.
    /// </summary>
    int sessionModificationsCounter = 0;
    /// <summary>
    /// The offer that was accepted by the SDP agent. Every change is made on a new
    /// SessionDescription built from it, and it is replaced only after Offer returns, so a failed
    /// Offer leaves it as it was.
    /// </summary>
    SessionDescription lastSdpOfferToMediaServer;
    /// <summary>
    /// Null until the first answer arrives; the stream searches throw InvalidOperationException
    /// while it is null. Set by ISDPOfferer.Answer for the initial answer and by EndModifySession
    /// for later ones.
    /// </summary>
    SessionDescription lastSdpAnswerFromMediaServer;
    /// <summary>
    /// Non-null from the moment Offer returns until EndModifySession runs; TestIfSdpIsNotModifying
    /// reads it to hold back further offers on this session.
    /// </summary>
    SessionModificationOperation currentSessionModificationOperation;

    /// <summary>
    /// Wraps the media server URI; it is what MediaProcessorLocation returns, and its URI is the
    /// one named in media server disconnect events.
    /// </summary>
    readonly Location location;
    /// <summary>
    /// Every INFO, UPDATE and session end goes through this user agent. It is null after Dispose or
    /// after a Disconnected state, which makes IsOperable false.
    /// </summary>
    ISIPUserAgent sipUA;
    /// <summary>
    /// Filled by the out parameter of CreateInviteSessionUAC; every later SDP offer to the media
    /// server is made through it.
    /// </summary>
    ISDPAgent remoteSDPAgent;
    readonly SoftswitchKernel ssk;
    /// <summary>
    /// BeginCreate always passes true, and the DoesSomethingBesidesProxy override returns it.
    /// </summary>
    readonly bool doesSomethingBesidesProxy;
    /// <summary>
    /// Called with null or with an exception built from the error text when the media server
    /// reports that an announcement stopped; a newer player replaces it.
    /// </summary>
    OperationCompletedEventHandler playerStoppedHandler;
    /// <summary>
    /// Called with the recognized text each time a recognizedText element arrives;
    /// BeginCreateSpeechRecognizer replaces it.
    /// </summary>
    SpeechRecognitionEventHandler speechRecognitionEventHandler;
    /// <summary>
    /// Non-null while a fax runs. BeginFaxOperation refuses a second fax while it is set, and
    /// faxOperationCompleted completes it and clears it.
    /// </summary>
    Operation faxOperation;

    readonly AbstractCallUri mediaServerUri;
    /// <summary>
    /// Driven by the kernel's one-second tick; set to null on disconnect, and each use checks it
    /// for null.
    /// </summary>
    SessionTimer sessionTimer;

    /// <summary>
    /// The clock source for every AsyncWaiting wait on this point except the follow-up wait for UAC
    /// calls, which passes the kernel itself.
    /// </summary>
    readonly AsyncWaiting.IClockSource asyncWaitingClockSource;

    /// <summary>
    /// The peer whose connection to this point is being changed now, or null. Other connection
    /// changes involving this point wait while it and this point are both operable. Code on another
    /// media server point reads and sets it as well.
    /// </summary>
    Point modifyingConnectionsNowWithPoint;
    /// <summary>
    /// The operation that set the field above; it appears only in the wait-test reason text.
    /// </summary>
    Operation currentConnectionModificationOperation;

    public bool IsDisposed
    {
      get
      {
        return this.isDisposed;
      }
    }

    /// <summary>
    /// Null until the media server has answered the first offer.
    /// </summary>
    public SessionDescription LastSdpAnswerMediaServer
    {
      get
      {
        return this.lastSdpAnswerFromMediaServer;
      }
    }

    /// <summary>
    /// Callers walk stream indexes from zero and take the first one this returns false for. For
    /// example, with streamUsedForRtpStream = 2 and an operable peer on stream 0, indexes 0 and 2
    /// count as used and 1 is free.
    /// </summary>
    bool IsStreamUsed (int streamIndex)
    {
      Logs.WriteToLog (LogModule.points, this, LogLevel.Debug, ">> RemoteMediaServerPoint.IsStreamUsed(streamIndex = {0})", streamIndex);
      bool used = false;
      // Comparing an int with a null int? gives false, so the order of the two conditions does not
      // change the result. A stream counts as used when it carries the G.711a RTP stream or
      // belongs to a connected peer that is still operable.
      if (streamIndex == this.streamUsedForRtpStream && this.streamUsedForRtpStream != null)
      {
        used = true;
      }
      else
      {
        // The loop does not stop at a match, so every connected peer is logged on each call.
        foreach (PointConnectionInfo connInfo in this.connectedPoints.Values)
        {
          Logs.WriteToLog (LogModule.points, this, LogLevel.Debug, "   RemoteMediaServerPoint.IsStreamUsed() enumerating connected point {0} stream index = {1}, IsOperable = {2}",
                          connInfo.peerPoint, connInfo.StreamIndex, connInfo.peerPoint.IsOperable);
          // Streams whose peer is no longer operable count as free, so they can be reused without
          // waiting for an explicit disconnect.
          if (connInfo.StreamIndex == streamIndex && connInfo.peerPoint.IsOperable)
            used = true;
        }
      }
      Logs.WriteToLog (LogModule.points, this, LogLevel.Debug, "<< RemoteMediaServerPoint.IsStreamUsed(streamIndex = {0}) returns {1}", streamIndex, used);
      return used;
    }

    /// <summary>
    /// Throws when no connected peer uses the stream. GetConnectionInfoNullable below is the
    /// variant that returns null instead.
    /// </summary>
    PointConnectionInfo GetConnectionInfo (int streamIndex)
    {
      // Returns the first connection entry with that stream index; the order of a match among
      // several entries depends on the order of connectedPoints.Values.
      foreach (PointConnectionInfo pcinfo in this.connectedPoints.Values)
      {
        if (pcinfo.StreamIndex == streamIndex)
          return pcinfo;
      }
      throw new System.Exception (String.Format ("point {0} connection not found by index {1}", this, streamIndex));
    }


    /// <summary>
    /// Used where a stream with no peer is a normal case, as in idle media handling, which then
    /// raises no event.
    /// </summary>
    PointConnectionInfo GetConnectionInfoNullable (int streamIndex)
    {
      foreach (PointConnectionInfo pcinfo in this.connectedPoints.Values)
      {
        if (pcinfo.StreamIndex == streamIndex)
          return pcinfo;
      }
      return null;
    }

    /// <summary>
    /// Two points on the same media server return equal locations, because Location.Equals compares
    /// only the URIs.
    /// </summary>
    public override IMediaProcessorLocation MediaProcessorLocation
    {
      get { return this.location; }
    }

    public AbstractCallUri MediaServerUri
    {
      get
      {
        return this.mediaServerUri;
      }
    }

    #endregion

    #region creation & destruction

    /// <summary>
    /// The point is returned at once. The creation operation completes only when the INVITE session
    /// is confirmed or disconnected, in OnStateChanged.
    /// </summary>
    public static RemoteMediaServerPoint BeginCreate (SoftswitchKernel ssk, Point.ReferenceHolder initialReferenceHolder, AsyncWaiting.IClockSource asyncWaitingClockSource, string name, AbstractCallUri targetUri, SessionDescription offerToMediaServer, AsyncCallback userCallback)
     {
     StaticObjects.ReportMainThreadIsAlive ();
      // The creation operation goes into the constructor so OnStateChanged can complete it later;
      // the user callback runs only then.
      Operation creationOperation = new Operation (userCallback, "creating_rmsp_{0}", name);
      // A point created here always reports that it does more than proxy media.
      RemoteMediaServerPoint point = new RemoteMediaServerPoint (name, initialReferenceHolder, asyncWaitingClockSource, ssk, targetUri, true, offerToMediaServer, creationOperation);
      // Only a User-Agent header is set here; its value includes the assembly version.
      MessageHeaders headers = new MessageHeaders ("User-Agent", String.Format("SeldaLix.SIP v.{0}", StaticObjects.AssemblyVersion));
      // The session timer adds its own headers to the initial INVITE before the user agent is
      // created.
      point.sessionTimer.OnSendingInviteRequestAtUAC (headers);
    StaticObjects.ReportMainThreadIsAlive ();
      string sessionCallId;
      // This also sets remoteSDPAgent through the out parameter. The initial offer is
      // lastSdpOfferToMediaServer as it was given to the constructor.
      point.sipUA = ssk.sipModule.MG.CreateInviteSessionUAC (name, point, StaticObjects.DefaultSettings, point, point.lastSdpOfferToMediaServer, point, null,
                                             name, targetUri.FromToHeaderValue, targetUri.ToString(), targetUri.Host, null, null, null, headers,
                                             null, out point.remoteSDPAgent, out sessionCallId);
      // The log line is written after the INVITE session has been requested, against the creation
      // operation.
      point.creationOperation.WriteMessageToLog (LogModule.ms_i, "initiating session with media server at '{0}'", targetUri);
    StaticObjects.ReportMainThreadIsAlive ();
      // The point is not operable yet: AssertIsOperable throws InvalidOperationException until the
      // session is confirmed.
      return point;
     }

    /// <summary>
    /// Returns the value the creation operation was completed with, which OnStateChanged sets to
    /// this point on confirmation.
    /// </summary>
    public static RemoteMediaServerPoint EndCreate (IAsyncResult ar)
    {
      return (RemoteMediaServerPoint) Operation.End (ar);
    }

    /// <summary>
    /// Index of the stream bound to an external G.711a RTP endpoint, or null when there is none.
    /// IsStreamUsed treats that index as taken, and idle media on it is not reported.
    /// </summary>
    public int? streamUsedForRtpStream = null;

    #endregion

    

    /// <summary>
    /// Called only from BeginCreate. It stores the initial offer so the INVITE sent right after
    /// carries it, and wires the session timer's expiry and refresh to this point's handlers.
    /// </summary>
    private RemoteMediaServerPoint (
     string name,
     Point.ReferenceHolder initialReferenceHolder,
     AsyncWaiting.IClockSource asyncWaitingClockSource,
     SoftswitchKernel ssk,
     AbstractCallUri sipUri,
     bool doesSomethingBesidesProxy,
     SessionDescription offerToMediaServer,
     Operation creationOperation
     )
      : base (name, initialReferenceHolder)
    {
      this.ssk = ssk;
      this.mediaServerUri = sipUri;
      this.doesSomethingBesidesProxy = doesSomethingBesidesProxy;
      this.creationOperation = creationOperation;
      this.asyncWaitingClockSource = asyncWaitingClockSource;
      this.lastSdpOfferToMediaServer = offerToMediaServer;
      this.location = new Location (sipUri);
      // The session timer gets this point's expiry and refresh handlers; its headers are added to
      // the INVITE in BeginCreate and it is started from the 2xx response in OnStateChanged.
      this.sessionTimer = new SessionTimer (name + ".timer", StaticObjects.DefaultSettings, true, sessionTimer_Expired, sessionTimer_Refresh);
      // This subscription keeps the point reachable from the kernel until Dispose removes it.
      this.ssk.TimerOn1s += ssk_TimerOn1s;
    }

    #region methods

    /// <summary>
    /// The name is also what log lines and operation names show for this point.
    /// </summary>
    public override string ToString ()
    {
      return this.name;
    }

    /// <summary>
    /// Releasing the last reference disposes the point and ends its SIP session.
    /// </summary>
    protected override void OnRelease ()
    {
      this.Dispose ();
    }

    /// <summary>
    /// Dispose may run after the user agent has already disconnected, so both COM objects are
    /// checked for null before release. A confirmed session is ended with 200 OK; one that was
    /// never confirmed is declined.
    /// </summary>
    public void Dispose ()
    {
      try
      {
        Logs.WriteToLog (LogModule.ms_i, this, LogLevel.Info, ">> RemoteMediaServerPoint.Dispose()");
        // Unsubscribing first stops further ticks from reaching a session timer that belongs to a
        // session being ended.
        this.ssk.TimerOn1s -= ssk_TimerOn1s;
        if (this.sipUA != null)
        {
          if (this.sessionIsConfirmed)
            this.sipUA.EndSession (StatusCode.OK, null, null);
          else
            this.sipUA.EndSession (StatusCode.Declined, null, null);
          // ReleaseComObject is called only when the user agent is a COM object; in both cases the
          // field is cleared so later code sees the session as gone.
          if (this.sipUA != null && Marshal.IsComObject (this.sipUA)) Marshal.ReleaseComObject (this.sipUA);
          this.sipUA = null;
        }
        if (this.remoteSDPAgent != null)
        {
          // The same release rule applies to the SDP agent, so later offers cannot reach it after
          // Dispose.
          if (this.remoteSDPAgent != null && Marshal.IsComObject (this.remoteSDPAgent)) Marshal.ReleaseComObject (this.remoteSDPAgent);
          this.remoteSDPAgent = null;
        }
        // Reached only when nothing above threw; if something did, the catch below reports a
        // disconnect and isDisposed stays false.
        this.isDisposed = true;
        Logs.WriteToLog (LogModule.ms_i, this, LogLevel.Info, "<< RemoteMediaServerPoint.Dispose()");
      }
      catch (Exception e)
      {
        Logs.OnException (e, this, "disposing", true);
        // A failure while disposing is reported as a media server disconnect.
        this.ssk.RaiseMediaServerDisconnectedEvent (this.location.URI);
      }
    }

    /// <summary>
    /// The checks run in a fixed order: disposed gives ObjectDisposedException, not yet confirmed
    /// gives InvalidOperationException, and a disconnected user agent gives a plain Exception.
    /// </summary>
    public void AssertIsOperable ()
    {
      if (this.isDisposed)
        throw new ObjectDisposedException (this.name);
      if (!this.sessionIsConfirmed)
        throw new InvalidOperationException (string.Format ("{0} invite session is not confirmed", this));
      if (this.sipUA == null)
        throw new Exception (string.Format ("{0} invite session is disconnected", this));
    }

    /// <summary>
    /// Tests the same three conditions as AssertIsOperable but returns false instead of throwing;
    /// the wait tests use it so a dead point never blocks others.
    /// </summary>
    public override bool IsOperable
    {
      get
      {
        if (this.isDisposed)
          return false;
        if (!this.sessionIsConfirmed)
          return false;
        if (this.sipUA == null)
          return false;
        return true;
      }
    }

    /// <summary>
    /// Sends one SDP offer to the media server once no other offer on this session is pending. Each
    /// caller must call EndModifySession from its callback, since that clears the pending operation
    /// and stores the answer.
    /// </summary>
    public IAsyncResult BeginModifySession (SessionDescription newSdpOffer, AsyncCallback userCallback)
    {
      // A disposed point gets a new operation back that this method does not complete.
      if (this.isDisposed)
        return new Operation (userCallback);
      // Throws synchronously for an unconfirmed or disconnected session, before anything is
      // queued.
      this.AssertIsOperable ();

      // SDP offers to the media server can only gain streams, never lose them, because stream
      // indexes identify connections for the whole life of the session. The count is checked again
      // after the wait, since the last offer may have changed in the meantime.
      if (newSdpOffer.streams.Count < this.lastSdpOfferToMediaServer.streams.Count)
      {
        throw new ArgumentException ("SDP offer streams count cannot decrement 1", "newSdpOffer");
      }

      // The counter goes up by one on every call that gets this far, whether or not the offer is
      // sent later.
      SessionModificationOperation op = new SessionModificationOperation (userCallback, String.Format ("mod_sdp_{0}_{1}", this, (this.sessionModificationsCounter++)));
      op.WriteMessageToLog (LogModule.points, "waiting to modify SDP..");
      // The offer runs only when TestIfSdpIsNotModifying allows it, which means at most one SDP
      // offer-answer exchange is outstanding on this session at a time.
      AsyncWaiting.BeginExecute (this.asyncWaitingClockSource,
                                 delegate
                                 {
                                   op.WriteMessageToLog (LogModule.points, "..waiting complete");

                                   // The last offer can grow while this call waits its turn, so
                                   // this check repeats the one done before the wait against the
                                   // offer that is current now.
                                   if (newSdpOffer.streams.Count < this.lastSdpOfferToMediaServer.streams.Count)
                                   {
                                     op.WriteMessageToLog (LogModule.points, "SDP offer streams count cannot decrement 2");
                                     op.DoCallbackWithException (new ApplicationException ("SDP offer streams count cannot decrement 2"));
                                     return;
                                   }
                                   if (this.isDisposed)
                                   {
                                     op.WriteMessageToLog (LogModule.ms_i, "cannot modify session: point is disposed");
                                     // When the point is disposed, op is never completed and its
                                     // callback never runs.
                                     return;
                                   }
                                   // The waiting test should already rule this out, so reaching
                                   // here with an operation still pending points to a re-entrancy
                                   // path.
                                   if (this.currentSessionModificationOperation != null)
                                     throw new InvalidOperationException ("another session modification operation is in progress");
                                   // The full offer text is logged at trace level before it is
                                   // sent.
                                   Logs.WriteToLog (LogModule.ms_i, op, LogLevel.Trace, "modifying media session with offer = \r\n{0}", newSdpOffer.GetText ());
                                   // The pending operation and the stored offer are recorded only
                                   // after Offer returns. If Offer throws, neither the pending
                                   // operation nor lastSdpOfferToMediaServer is changed.
                                   this.remoteSDPAgent.Offer (newSdpOffer, op);
                                   // op is what the wait test of the next queued offer sees, so
                                   // the next offer waits until EndModifySession clears it.
                                   this.currentSessionModificationOperation = op;
                                   this.lastSdpOfferToMediaServer = newSdpOffer;
                                 },
                                 new AsyncWaiting.TestDelegate (this.TestIfSdpIsNotModifying),
                                 op
                                 );
      // Returned at once; the answer reaches op later through the SDP agent.
      return op;
    }

    /// <summary>
    /// Used as a waiting test: an SDP change in progress blocks new work only while this point is
    /// still operable, so a dead point never holds waiters back.
    /// </summary>
    public bool TestIfSdpIsNotModifying (ref string reason)
    {
      // Example: with an offer pending and the point operable, this returns false with the pending
      // operation's name in reason; once the point is disposed it returns true even though the
      // field is still set.
      if (this.currentSessionModificationOperation != null && this.IsOperable)
      {
        reason = String.Format ("this point is operable and another SDP modification ('{0}') is in progress", this.currentSessionModificationOperation);
        return false;
      }
      return true;
    }

    /// <summary>
    /// If a caller never calls this, currentSessionModificationOperation stays set and every later
    /// offer on this point waits for as long as the point stays operable.
    /// </summary>
    public void EndModifySession (IAsyncResult ar)
    {
      try
      {
        // The pending operation is cleared before the answer is read, so the next queued
        // modification can go ahead even if this one failed.
        this.currentSessionModificationOperation = null;
        // Operation.End runs before the type check, so a failure of the offer reaches the catch
        // below as well.
        Operation.End (ar);
        if (!(ar is SessionModificationOperation))
          throw new System.ArgumentException ("");
        SessionModificationOperation op = (ar as SessionModificationOperation);
        // A null answer leaves the previous answer in place and skips the stream-count check.
        SessionDescription answer = op.EndModifySession ();
        if (answer != null)
        {
          this.lastSdpAnswerFromMediaServer = answer;
          // For example, an offer with 3 streams answered with 2 throws here, and the catch then
          // reports a disconnect.
          this.CheckSdpAnswerFromMediaServer ();
        }
      }
      catch (Exception)
      {
        // Every failure, including a rejected offer or a stream-count mismatch, is reported as a
        // media server disconnect for this location's URI, and then rethrown to the caller.
        this.ssk.RaiseMediaServerDisconnectedEvent (this.location.URI);
        throw;
      }
    }

    /// <summary>
    /// Binds an external RTP endpoint at address and port to a PCMA audio stream on the media
    /// server. The result is the media server's answered stream at that index, which holds the
    /// media server's side of the RTP path.
    /// </summary>
    public IAsyncResult BeginConnectWithRtpStreamG711a (string address, int port, AsyncCallback userCallback)
    {
      // Only one G.711a RTP stream per point is allowed. The field is set before the renegotiation
      // finishes, so a second concurrent call is also rejected.
      if (this.streamUsedForRtpStream != null)
        throw new Exception ("point is already connected with RTP G711a stream");

      // op completes only after the SDP change, carrying the answered stream as its value.
      Operation op = new Operation (userCallback);
      AsyncWaiting.BeginExecute (this.asyncWaitingClockSource,
                                 delegate
                                 {
                                   int? streamIndex = null;
                                   if (this.lastSdpAnswerFromMediaServer == null)
                                     throw new InvalidOperationException ("SDP answer is unknown");
                                   // Example: with a 3-stream offer where stream 1 is free,
                                   // offered inactive and answered as audio, index 1 is chosen and
                                   // the loop stops.
                                   for (int i = 0; i < this.lastSdpOfferToMediaServer.streams.Count; i++)
                                   {
                                     if (!this.IsStreamUsed (i))
                                     {
                                       CYNOVIA.RFC2327.MediaStreamDescription offer = this.lastSdpOfferToMediaServer.streams[i];
                                       CYNOVIA.RFC2327.MediaStreamDescription answer = this.lastSdpAnswerFromMediaServer.streams[i];
                                       // A stream is reused only when it was offered inactive and
                                       // the answer says audio. Otherwise a new stream is appended
                                       // at the end.
                                       if (offer.IsInactive && answer.MediaType == MediaType.audio)
                                       {
                                         streamIndex = i;
                                         break;
                                       }
                                     }
                                   }

                                   // The stream offers only the PCMA payload at the given address
                                   // and port.
                                   CYNOVIA.RFC2327.MediaStreamDescription mstream = new MediaStreamDescription (MediaType.audio, new PayloadType[] { PayloadType.PCMA }, 
                                                                                                           address, port, true);
                                   // Changes go into a new SessionDescription built from the last
                                   // offer; the stored offer itself changes only when
                                   // BeginModifySession sends it.
                                   CYNOVIA.RFC2327.SessionDescription sdp = new SessionDescription (this.lastSdpOfferToMediaServer);
                                   if (!streamIndex.HasValue)
                                   {
                                     // Example: a 2-stream offer with no reusable stream gets the
                                     // new stream at index 2.
                                     streamIndex = sdp.streams.Count;
                                     sdp.streams.Add (mstream);
                                   }
                                   else
                                   {
                                     // The reused inactive stream is overwritten in place, so its
                                     // index stays the same.
                                     sdp.streams[streamIndex.Value].CopyFrom (mstream);
                                   }

                                   // The stream is reserved before the offer is sent, so
                                   // IsStreamUsed already treats it as taken.
                                   this.streamUsedForRtpStream = streamIndex;
                                   // This nested offer waits again for no pending SDP change,
                                   // because BeginModifySession has its own wait.
                                   this.BeginModifySession (sdp, delegate(IAsyncResult ar)
                                     {
                                       try
                                       {
                                         this.EndModifySession (ar);
                                         // The answered stream at the chosen index becomes the
                                         // operation's value, which EndConnectWithRtpStreamG711a
                                         // returns.
                                         op.returnedValue = this.lastSdpAnswerFromMediaServer.streams[streamIndex.Value];
                                       }
                                       catch (Exception e)
                                       {
                                         op.OnException (e);
                                       }
                                       // Runs on success and on failure; on failure the exception
                                       // was recorded on op just above.
                                       op.DoCallback ();
                                     }
                                     );
                                 },
                                 this.TestIfSdpIsNotModifying,
                                 op
                                 );
      return op;
    }

    /// <summary>
    /// Returns the media server's answered stream that BeginConnectWithRtpStreamG711a stored as the
    /// operation's value.
    /// </summary>
    public CYNOVIA.RFC2327.MediaStreamDescription EndConnectWithRtpStreamG711a (IAsyncResult ar)
    {
      return (CYNOVIA.RFC2327.MediaStreamDescription) Operation.End (ar);
    }

    void CheckSdpAnswerFromMediaServer ()
    {
      // The answer must have exactly as many streams as the offer, because all lookups index both
      // lists with the same stream index.
      if (this.lastSdpAnswerFromMediaServer.StreamsCount != this.lastSdpOfferToMediaServer.StreamsCount)
        throw new System.Exception (string.Format ("SDP answer from media server contains wrong number of media streams ({0}). SDP offer media streams count equals {1}", this.lastSdpAnswerFromMediaServer.streams.Count, this.lastSdpOfferToMediaServer.streams.Count));
    }

    /// <summary>
    /// Called after a fax completes. It turns the fax stream back into a blackhole audio stream and
    /// renegotiates the call, and its operation ends through EndCreateOrModifyConnection, which
    /// also clears the connection-change fields.
    /// </summary>
    void RestoreAudioSessionAfterFax (int streamIndex)
    {
      // On a point that is not operable the stream is left as it is and nothing is sent.
      if (!this.IsOperable)
        return;
      Operation op = new Operation (delegate(IAsyncResult ar){
        EndCreateOrModifyConnection (ar);
      }, "restore_audio_{0}_{1}", this, streamIndex);
      SessionDescription sdp = new SessionDescription (this.lastSdpOfferToMediaServer);
      // Puts the fax stream back to a blackhole audio stream and then renegotiates it with the
      // same call. Only SipCallPoint peers are supported here.
      sdp.streams[streamIndex].CopyFrom (MediaStreamDescription.BlackholeStream);
      // GetConnectionInfo throws when no peer holds this stream index.
      Point peer = this.GetConnectionInfo (streamIndex).peerPoint;
      if (!(peer is SipCallPoint))
        throw new InvalidOperationException ();
      // The restored stream is always set up in both directions.
      this.BeginCreateOrModifyConnectionWithCall (sdp, streamIndex, peer as SipCallPoint, MediaDirection.Both, op);
    }

    #endregion

    #region implementation of Point virtual methods

    public override bool DoesSomethingBesidesProxy
    {
      get { return this.doesSomethingBesidesProxy; }
    }

    /// <summary>
    /// Each peer gets its own stream index in the shared offer, which is why several peers can be
    /// connected at once.
    /// </summary>
    public override bool CanConnectWithMultiplePoints
    {
      get { return true; }
    }

    /// <summary>
    /// Accepts every peer type and direction; BeginCreateOrModifyConnection throws a plain
    /// Exception for a peer type it has no branch for.
    /// </summary>
    public override bool CanCreateConnection (Type peerPointType, MediaDirection mediaDirection)
    {
      return true;
    }

    /// <summary>
    /// First sends newSdpOffer to the media server, then passes the answered stream at
    /// mediaStreamIndex to the call in one of three ways chosen by the call's role and state. Each
    /// way registers the connection with that stream index and completes op.
    /// </summary>
    void BeginCreateOrModifyConnectionWithCall (SessionDescription newSdpOffer, int mediaStreamIndex, SipCallPoint peerCall, MediaDirection mediaDirection, Operation op)
    {
      this.BeginModifySession (newSdpOffer, delegate(IAsyncResult ar)
        {
          try
          {
            // A failed media server offer completes op with the error, and the call is not
            // touched.
            this.EndModifySession (ar);
          }
          catch (Exception e)
          {
            op.DoCallbackWithException (e);
            return;
          }
          // Only the media server's answered stream at this index is passed on to the call as a
          // one-stream SDP.
          SessionDescription sdpAnswerOfMediaServer = this.lastSdpAnswerFromMediaServer.streams[mediaStreamIndex].CreateCopy ().GetSessionDescription(this.name);  
          // The in-process payload type and its payload 113 rtpmap/fmtp lines are stripped before
          // the SDP is handed to the call. The loop iterates over a copy because it removes lines
          // while looping.
          sdpAnswerOfMediaServer.streams[0].payloadTypes.Remove (PayloadType.Inprocess);
          foreach (string x in new List<string> (sdpAnswerOfMediaServer.streams[0].AttributeLines))
          {
            // The check uses the numeric value of PayloadType.Inprocess, so it drops only rtpmap
            // and fmtp lines that name that payload number.
            if (x.StartsWith (String.Format ("a=rtpmap:{0}", (int) PayloadType.Inprocess)))
              sdpAnswerOfMediaServer.streams[0].AttributeLines.Remove (x);
            if (x.StartsWith (String.Format ("a=fmtp:{0}", (int) PayloadType.Inprocess)))
              sdpAnswerOfMediaServer.streams[0].AttributeLines.Remove (x);                    
          }

          // A call acting as UAS with a pending SDP offer gets the media server's stream as its
          // answer. The pending offer and its COM offerer are released whether or not that step
          // succeeds.
          if (peerCall.call.role == TransactionRole.UAS && peerCall.sdpOfferToCreateConnection != null && peerCall.sdpOffererToCreateConnection != null)
          {
            try
            {
              // The call's local SDP is set before Answer so the call holds the SDP it is
              // answering with.
              peerCall.localSessionDescription = sdpAnswerOfMediaServer;
              // Answers the call's pending offer with the status code the call stored along with
              // that offer.
              peerCall.sdpOffererToCreateConnection.Answer (this, sdpAnswerOfMediaServer, peerCall.statusCodeForSdpAnswerToCreateConnection, null);
              // Registering the connection with the stream index is what makes IsStreamUsed treat
              // this stream as taken.
              OnConnectedPoint (new PointConnectionInfo (peerCall, mediaDirection)
              {
                StreamIndex = mediaStreamIndex
              });
              // Runs only when Answer and OnConnectedPoint both succeed; the finally block runs in
              // either case.
              op.DoCallback ();
            }
            finally
            {
              // не забыванием освободить ресурсы
              peerCall.sdpOfferToCreateConnection = null;
              // The offerer is released only when it is a COM object; the field is cleared either
              // way so the pending offer is not answered twice.
              if (peerCall.sdpOffererToCreateConnection != null && Marshal.IsComObject (peerCall.sdpOffererToCreateConnection)) Marshal.ReleaseComObject (peerCall.sdpOffererToCreateConnection);
              peerCall.sdpOffererToCreateConnection = null;
            }
          }
          else if (peerCall.call.role == TransactionRole.UAC && peerCall.call.InviteSessionState == SessionState.Null)
          {
            // A UAC call in the Null state has not sent its INVITE yet, so the media server's
            // stream becomes both its local SDP and the offer it will send.
            peerCall.localSessionDescription = sdpAnswerOfMediaServer;
            peerCall.sdpOfferToCreateConnection = sdpAnswerOfMediaServer;
            OnConnectedPoint (new PointConnectionInfo (peerCall, mediaDirection)
            {
              StreamIndex = mediaStreamIndex
            });
            // op completes before the call has an answer; the rest of this branch runs later and
            // reports errors only to the log.
            op.DoCallback ();
            // The call's answer arrives later; it is then offered back to the media server at the
            // same stream index.
            peerCall.BeginGetRemoteSessionDescription_Audio (delegate(IAsyncResult ar2)
            {
              try
              {
                SessionDescription peerCallSDP = peerCall.EndGetRemoteSessionDescription_Audio (ar2);
                // Example: an answer with two audio streams is rejected, since only stream 0 is
                // ever copied.
                if (peerCallSDP.streams.Count != 1)
                  throw new Exception ("invalid media streams count in SDP answer");
                op.WriteMessageToLog (LogModule.points, "received SDP answer from call. wait before connecting this point to call..");
                // The wait keeps this follow-up renegotiation from overlapping any other
                // connection change on this point.
                AsyncWaiting.BeginExecute (this.ssk,
                              delegate
                              {
                                op.WriteMessageToLog (LogModule.points, "...waiting complete. {0}.modifyingConnectionsNow = {1}", this, peerCall);
                                // The connection-change fields are set inside the wait, so other
                                // connection changes on this point wait until the completion below
                                // clears them.
                                this.modifyingConnectionsNowWithPoint = peerCall;
                                this.currentConnectionModificationOperation = op;
                                SessionDescription newMediaServerSdp = new SessionDescription (this.lastSdpOfferToMediaServer);
                                // The call's answered stream replaces the stream at
                                // mediaStreamIndex; all other streams stay as in the last offer.
                                newMediaServerSdp.streams[mediaStreamIndex].CopyFrom (peerCallSDP.streams[0]);
                                this.BeginModifySession (newMediaServerSdp, (ar3 =>
                                  {
                                    try
                                    {
                                      // The fields are cleared before EndModifySession, so a
                                      // failed offer still lets waiting connection changes go
                                      // ahead.
                                      this.modifyingConnectionsNowWithPoint = null;
                                      this.currentConnectionModificationOperation = null;
                                      this.EndModifySession (ar3);
                                    }
                                    catch (Exception e)
                                    {
                                      // op was already completed above, so this failure only
                                      // reaches the log.
                                      Logs.OnException (e, this, "creating connection with call", false);
                                    }
                                  }
                                ));
                              },
                              delegate (ref string testResultText)
                              {
                                // Same condition as the main connection wait: it holds only while
                                // this point and the peer it is changing with are both operable.
                                if (this.modifyingConnectionsNowWithPoint != null && this.IsOperable && this.modifyingConnectionsNowWithPoint.IsOperable)
                                {
                                  testResultText = string.Format("point {0} is modifying connections and both connecting points ({1}, {2}) are operable. operation: {3}", this, this, this.modifyingConnectionsNowWithPoint, this.currentConnectionModificationOperation);
                                  return false;
                                }
                                op.WriteMessageToLog (LogModule.points, "waiting test is OK. thisPoint = {0}", this);
                                return true;
                              },
                              op);
              }
              catch (Exception e)
              {
                // Errors here, such as a wrong stream count, reach only the log because op has
                // already completed.
                Logs.OnException (e, this, "creating connection with call", false);
              }
            });
          }
          else
          {
            // In all other cases the call is reoffered with the media server's stream, and the
            // call's answer is then pushed back to the media server.
            peerCall.BeginModifySession (sdpAnswerOfMediaServer, delegate(IAsyncResult ar2)
              {
                try
                {
                  // The call's answer to the media server's stream must have exactly one stream.
                  SessionDescription peerCallSdpAnswerOnMediaServerOffer = peerCall.EndModifySession (ar2);
                  if (peerCallSdpAnswerOnMediaServerOffer.streams.Count != 1)
                    throw new Exception ("invalid media streams count in SDP answer");
                  SessionDescription newMsdp = new SessionDescription (this.lastSdpOfferToMediaServer);
                  // The call's answered stream replaces the stream at this index in a new offer
                  // built from the last one.
                  newMsdp.streams[mediaStreamIndex].CopyFrom (peerCallSdpAnswerOnMediaServerOffer.streams[0]);
                  this.BeginModifySession (newMsdp, delegate(IAsyncResult ar3)
                    {
                      try
                      {
                        this.EndModifySession (ar3);
                      }
                      catch (Exception e)
                      {
                        op.DoCallbackWithException (e);
                        return;
                      }
                      // When the call was already connected, as in a reoffer of an existing
                      // connection, the entry is not registered a second time.
                      if(!this.connectedPoints.ContainsKey(peerCall))
                      {
                        this.OnConnectedPoint (new PointConnectionInfo (peerCall, mediaDirection)
                        {
                          StreamIndex = mediaStreamIndex
                        });
                      }
                      op.DoCallback ();
                    }
                  );
                }
                catch (Exception e)
                {
                  // A call that was terminated during the reoffer is only logged. The operation is
                  // not completed in that case.
                  if (Logs.GetInnerException (e) is SdpOfferFailedException && ((SdpOfferFailedException) Logs.GetInnerException (e)).status == StatusCode.RequestTerminated)
                    Logs.WriteToLog (LogModule.ssk, peerCall, LogLevel.Debug, "failed to modify SDP of a call to create connection. sip session was terminated");
                  else
                    op.DoCallbackWithException (e);
                }
              }
            );
          }
        }
      );
    }

    /// <summary>
    /// Runs in its own wait for no pending SDP change. The in-process point makes a local RTP
    /// stream facing the other way, that stream is offered to the media server in a free inactive
    /// audio slot or a new slot, and the media server's answered stream is then given back to it.
    /// </summary>
    void BeginCreateOrModifyConnectionWithInprocessPoint (Operation op, InprocessPoint peerPoint, MediaDirection mediaDirection, AsyncCallback userCallback)
    {
      AsyncWaiting.BeginExecute (this.asyncWaitingClockSource,
                                 delegate
                                 {
                                   // Already-connected points complete immediately, with no SDP
                                   // change.
                                   if (this.connectedPoints.ContainsKey (peerPoint) || peerPoint.ContainsStreamAssociatedWithPeerPoint (this))
                                   {
                                     // Here op completes with no SDP change at all.
                                     op.WriteMessageToLog (LogModule.points, "points are already connected");
                                     op.DoCallback ();
                                     return;
                                   }

                                   op.WriteMessageToLog (LogModule.ms_i, "looking for inactive stream in SDP offer and active stream in SDP answer");
                                   // An unknown answer throws inside the wait body, before any
                                   // stream is searched.
                                   if (this.lastSdpAnswerFromMediaServer == null)
                                     throw new InvalidOperationException ("SDP answer is unknown");

                                   for (int i = 0; i < this.lastSdpOfferToMediaServer.streams.Count; i++)
                                   {
                                     if (!this.IsStreamUsed (i))
                                     {
                                       CYNOVIA.RFC2327.MediaStreamDescription offer = this.lastSdpOfferToMediaServer.streams[i];
                                       CYNOVIA.RFC2327.MediaStreamDescription answer = this.lastSdpAnswerFromMediaServer.streams[i];
                                       if (offer.IsInactive && answer.MediaType == MediaType.audio)
                                       {
                                         // The in-process stream takes the opposite direction to
                                         // the one requested, because it stands on the other end
                                         // of the media path.
                                         ILocalRTPTerm inprocessStream = peerPoint.BeginCreateStreamOnLocalOffer (this, new InprocessPoint.RFC2833EventHandler (peerPoint));
                                         inprocessStream.Direction = MediaDirectionProcedures.GetOppositeDirection (mediaDirection);
                                         // The COM session description is parsed into a managed
                                         // SessionDescription and then released, so only the
                                         // parsed copy is used afterwards.
                                         ISessionDescription sdpOffer = inprocessStream.GetMediaSessionDescription ();
                                         SessionDescription sdp = SessionDescription.Parse (sdpOffer);
                                         if (sdpOffer != null && Marshal.IsComObject (sdpOffer)) Marshal.ReleaseComObject (sdpOffer);
                                         // The in-process stream must describe exactly one media
                                         // stream, because only stream 0 is copied.
                                         if (sdp.streams.Count != 1)
                                           throw new Exception ("invalid media streams count in SDP");
                                         SessionDescription newMediaServerSdpOffer = new SessionDescription (this.lastSdpOfferToMediaServer);
                                         newMediaServerSdpOffer.streams[i].CopyFrom (sdp.streams[0]);
                                         // Because the return below leaves the loop at once, the
                                         // captured i still holds the matched index when this
                                         // callback runs.
                                         this.BeginModifySession (newMediaServerSdpOffer, delegate(IAsyncResult ar)
                                           {
                                             try
                                             {
                                               this.EndModifySession (ar);
                                             }
                                             catch (Exception e)
                                             {
                                               op.DoCallbackWithException (e);
                                               return;
                                             }
                                             // The in-process peer can go away during the
                                             // renegotiation, so it is checked again before its
                                             // remote SDP is set.
                                             if (!peerPoint.IsOperable)
                                             {
                                               op.DoCallbackWithException (new ApplicationException ("inprocess point became not operable"));
                                               return;
                                             }
                                             // Only the answered stream at index i is handed to
                                             // the in-process stream, as a one-stream SDP.
                                             SessionDescription sdpAnswerOfMediaServer = this.lastSdpAnswerFromMediaServer.streams[i].GetSessionDescription(this.name);
                                             inprocessStream.SetRemoteSDP (sdpAnswerOfMediaServer, MediaDirection.Both, 0, 0);
                                             // The entry records stream index i, which
                                             // IsStreamUsed then counts as taken.
                                             this.OnConnectedPoint (new PointConnectionInfo (peerPoint, mediaDirection)
                                             {
                                               StreamIndex = i
                                             });
                                             op.DoCallback ();
                                           }
                                           );
                                         // Returning here stops the search after the first
                                         // suitable inactive stream.
                                         return;
                                       }
                                     }
                                   }

                                   op.WriteMessageToLog (LogModule.ms_i, "not found inactive stream");
                                   // Checked again after the search, since no free stream was
                                   // found and a new stream would otherwise be added.
                                   if (peerPoint.ContainsStreamAssociatedWithPeerPoint (this))
                                   {
                                     op.WriteMessageToLog (LogModule.ms_i, "peer point already has media stream associated with this point");
                                     op.DoCallback ();
                                     return;
                                   }

                                   ILocalRTPTerm inprocessStream2 = peerPoint.BeginCreateStreamOnLocalOffer (this, new InprocessPoint.RFC2833EventHandler (peerPoint));
                                   inprocessStream2.Direction = MediaDirectionProcedures.GetOppositeDirection (mediaDirection);
                                   ISessionDescription sdpOffer2 = inprocessStream2.GetMediaSessionDescription ();
                                   SessionDescription sdp2 = SessionDescription.Parse(sdpOffer2);
                                   if (sdpOffer2 != null && Marshal.IsComObject (sdpOffer2)) Marshal.ReleaseComObject (sdpOffer2);
                                   if (sdp2.streams.Count != 1)
                                     throw new Exception ("invalid media streams count in SDP");
                                   SessionDescription msdso = new SessionDescription (this.lastSdpOfferToMediaServer);
                                   // When no inactive stream is free, the in-process stream's SDP
                                   // is appended as a new stream at the end of the offer.
                                   msdso.streams.Add (sdp2.streams[0]);
                                   // Example: a 3-stream offer grows to 4 streams, so the new
                                   // index is 3.
                                   int newStreamIndex = (msdso.streams.Count - 1);
                                   this.BeginModifySession (msdso, delegate(IAsyncResult ar)
                                     {
                                       try
                                       {
                                         this.EndModifySession (ar);
                                       }
                                       catch (Exception e)
                                       {
                                         op.DoCallbackWithException (e);
                                         return;
                                       }
                                       // The in-process point can go away during the
                                       // renegotiation; then op fails and no remote SDP is set.
                                       if (!peerPoint.IsOperable)
                                       {
                                         op.DoCallbackWithException (new ApplicationException ("inprocess point became not operable"));
                                         return;
                                       }
                                       SessionDescription sdpAnswerOfMediaServer = this.lastSdpAnswerFromMediaServer.streams[newStreamIndex].GetSessionDescription(this.name);
                                       inprocessStream2.SetRemoteSDP (sdpAnswerOfMediaServer, MediaDirection.Both, 0, 0);
                                       this.OnConnectedPoint (new PointConnectionInfo (peerPoint, mediaDirection)
                                       {
                                         StreamIndex = (newStreamIndex)
                                       });
                                       op.DoCallback ();
                                     }
                                     );
                                 },
                                 this.TestIfSdpIsNotModifying,
                                 op);
    }

    /// <summary>
    /// Chooses the work by peer type inside a wait that holds while this point, or a media server
    /// peer, is busy with another operable partner. The caller learns the result only through
    /// userCallback.
    /// </summary>
    public override void BeginCreateOrModifyConnection (Point peerPoint, MediaDirection mediaDirection, AsyncCallback userCallback)
    {
      Logs.WriteToLog (LogModule.points, this, LogLevel.Debug, ">> RemoteMediaServerPoint.BeginCreateOrModifyConnection(peerPoint = {0}, mediaDirection = {1})", peerPoint, mediaDirection);
      if (peerPoint == null)
        throw new System.ArgumentNullException ("peerPoint");
      if (peerPoint == this)
        throw new System.ArgumentException (String.Format ("point {0} cannot be connected with itself", this), "peerPoint");

      // The operation name holds both points, for example conn_a_b.
      Operation op = new Operation (userCallback, "conn_{0}_{1}", this, peerPoint);
      op.WriteMessageToLog (LogModule.points, "waiting to modify connections...");

      AsyncWaiting.BeginExecute (this.asyncWaitingClockSource,
                                 delegate
                                 {
                                   // When either point is not operable, the body returns without
                                   // completing op, so userCallback does not run.
                                   if (!this.IsOperable)
                                   {
                                     op.WriteMessageToLog (LogModule.points, "cannot create connection: point is not operable");
                                     return;
                                   }
                                   if (!peerPoint.IsOperable)
                                   {
                                     op.WriteMessageToLog (LogModule.points, "cannot create connection: peer point {0} is not operable", peerPoint);
                                     return;
                                   }
                                   // Marking the peer as in modification makes other connection
                                   // changes that involve either point wait until
                                   // EndCreateOrModifyConnection clears it.
                                   this.modifyingConnectionsNowWithPoint = peerPoint;
                                   // These fields stay set until EndCreateOrModifyConnection or
                                   // EndDestroyConnection clears them.
                                   this.currentConnectionModificationOperation = op;
                                   op.WriteMessageToLog (LogModule.points, "...waiting complete. {0}.modifyingConnectionsNow = {1}", this, peerPoint);
                    // An existing connection only gets its direction changed and keeps its stream
                    // index.
                    if (this.connectedPoints.ContainsKey (peerPoint))
                    {
                      op.WriteMessageToLog (LogModule.ms_i, "modifying existing connection, searching for stream associated with point");
                      PointConnectionInfo connInfo = this.connectedPoints[peerPoint];
                      // The log reads the current direction from the last offer at the
                      // connection's stream index.
                      op.WriteMessageToLog (LogModule.ms_i, "modifying media stream associated with peer point {0} (changing direction from {1} to {2})", peerPoint, this.lastSdpOfferToMediaServer.streams[connInfo.StreamIndex.Value].MediaDirection, mediaDirection);
                      SessionDescription newMediaServerSdp = new SessionDescription (this.lastSdpOfferToMediaServer);
                      // For an existing connection only the direction is changed, set to the
                      // opposite of the requested one, on this side.
                      newMediaServerSdp.streams[connInfo.StreamIndex.Value].MediaDirection = MediaDirectionProcedures.GetOppositeDirection (mediaDirection);
                      this.BeginModifySession (newMediaServerSdp, ar2 =>
                        {
                          try
                          {
                            this.EndModifySession (ar2);
                            op.WriteMessageToLog (LogModule.ms_i, "modified media stream associated with peer point");
                          }
                          catch (System.Exception e)
                          {
                            // A failure is recorded on op, and the peer media server point below
                            // is still updated before op completes.
                            op.OnException (e);
                          }
                          // When the peer is another media server point that is not itself
                          // changing this connection, its stream is updated too, with the
                          // requested direction.
                          if (peerPoint is RemoteMediaServerPoint && ((RemoteMediaServerPoint)peerPoint).modifyingConnectionsNowWithPoint != this)
                          {
                            // The indexer needs the peer to hold a reverse entry for this point.
                            PointConnectionInfo connInfo2 = ((RemoteMediaServerPoint)peerPoint).connectedPoints[this];
                            op.WriteMessageToLog (LogModule.ms_i, "modifying media stream of peer point that is associated with this point");
                            SessionDescription newMediaServerSdp2 = new SessionDescription (((RemoteMediaServerPoint)peerPoint).lastSdpOfferToMediaServer);
                            // The peer's stream gets the requested direction itself, the opposite
                            // of what this point's stream got.
                            newMediaServerSdp2.streams[connInfo2.StreamIndex.Value].MediaDirection = mediaDirection;
                            ((RemoteMediaServerPoint)peerPoint).BeginModifySession (newMediaServerSdp2, ar3 =>
                              {
                                try
                                {
                                  ((RemoteMediaServerPoint)peerPoint).EndModifySession (ar3);
                                  op.WriteMessageToLog (LogModule.ms_i, "modified peer point media stream that is associated with this point");
                                }
                                catch (System.Exception e)
                                {
                                  op.OnException (e);
                                }
                                // op completes after both sides have been changed, carrying any
                                // recorded failure.
                                op.DoCallback ();
                              }
                            );
                          }
                          else op.DoCallback ();
                        }
                      );
                  }
                    else if (peerPoint is InprocessPoint)
                    {
                      InprocessPoint inprocP = (peerPoint as InprocessPoint);
                      // The connection-change fields set above stay set while the in-process work
                      // runs.
                      this.BeginCreateOrModifyConnectionWithInprocessPoint (op, inprocP, mediaDirection, userCallback);                    
                    }
                    else if (peerPoint is SipCallPoint)
                    {
                      SipCallPoint call = (peerPoint as SipCallPoint);
                      // The stream search needs an answer from the media server.
                      if (this.lastSdpAnswerFromMediaServer == null)
                        throw new InvalidOperationException("remote SDP is unknown");
                      for (int i = 0; i < this.lastSdpOfferToMediaServer.streams.Count; i++)
                      {
                        if (!this.IsStreamUsed(i))
                        {
                          CYNOVIA.RFC2327.MediaStreamDescription offer = this.lastSdpOfferToMediaServer.streams[i];
                          CYNOVIA.RFC2327.MediaStreamDescription answer = this.lastSdpAnswerFromMediaServer.streams[i];
                          if (offer.IsInactive && answer.MediaType == MediaType.audio)
                          {
                            SessionDescription newMediaServerSdpOffer = new SessionDescription (this.lastSdpOfferToMediaServer);
                            // For a UAC call still in Trying, the stream's current contents are
                            // kept, because the call has no remote SDP yet.
                            if (!(call.call.role == TransactionRole.UAC && call.call.InviteSessionState == SessionState.Null))
                            {
                              op.WriteMessageToLog (LogModule.ms_i, "using existing media stream (stream index = {0}). offering SDP from call point to media server:\r\n{1}", i, 
                                               call.RemoteSessionDescription_Audio);
                              // Only the first stream of the call's remote audio SDP is copied
                              // into slot i.
                              newMediaServerSdpOffer.streams[i].CopyFromFirstStream (call.RemoteSessionDescription_Audio);
                            }
                            // Returns after the first suitable stream, so at most one stream is
                            // bound to the call.
                            this.BeginCreateOrModifyConnectionWithCall (newMediaServerSdpOffer, i, call, mediaDirection, op);
                            return;
                          }
                        }
                      }
                      CYNOVIA.RFC2327.MediaStreamDescription sdpOfferStream;
                      // The stream added at the end of the offer comes from the call's pending
                      // offer if it is a UAS, a blackhole stream if it is a UAC still in Trying,
                      // and otherwise a copy of the call's current remote audio SDP.
                      if (call.call.role == TransactionRole.UAS && call.sdpOfferToCreateConnection != null && call.sdpOffererToCreateConnection != null)
                      {
                        // The first stream of the call's pending offer is what the media server is
                        // offered.
                        sdpOfferStream = SessionDescription.Parse (call.sdpOfferToCreateConnection).streams[0];
                      }
                      else if (call.call.role == TransactionRole.UAC && call.call.InviteSessionState == SessionState.Null)
                      {
                        sdpOfferStream = MediaStreamDescription.BlackholeStream;
                      }
                      else
                      { 
                        // A new stream description is made from the call's current remote audio
                        // SDP.
                        sdpOfferStream = MediaStreamDescription.CreateCopyFrom (call.RemoteSessionDescription_Audio);
                      }
                      SessionDescription newMediaServerSdpOffer2 = new SessionDescription (this.lastSdpOfferToMediaServer);
                      newMediaServerSdpOffer2.streams.Add (sdpOfferStream);
                      // The new stream is last, so its index is the old count; for example 3
                      // streams before gives index 3.
                      int createdStreamIndex = (newMediaServerSdpOffer2.streams.Count - 1);
                      op.WriteMessageToLog (LogModule.ms_i, string.Format("created new media stream (stream index = {0})", createdStreamIndex));
                      this.BeginCreateOrModifyConnectionWithCall (newMediaServerSdpOffer2, createdStreamIndex, call, mediaDirection, op);
                      return;
                    }
                    else if (peerPoint is RemoteMediaServerPoint)
                    {
                      RemoteMediaServerPoint peer = (peerPoint as RemoteMediaServerPoint);
                      // The peer is marked as in modification before the connect begins, and the
                      // mark is cleared in the completion callback that follows.
                      peer.modifyingConnectionsNowWithPoint = this;
                      // The same operation is recorded on the peer, so the peer's other connection
                      // changes wait as well.
                      peer.currentConnectionModificationOperation = op;
                      op.WriteMessageToLog (LogModule.points, "(peer) {0}.modifyingConnectionsNowWithPoint = {1}", peer, this);
                      // userCallback is called with this connecting operation, so
                      // EndCreateOrModifyConnection ends opConn, not op. op serves here only for
                      // its log and as the peer's marker.
                      OperationOfConnectingWithPeerRemoteMediaServerPoint opConn = new OperationOfConnectingWithPeerRemoteMediaServerPoint (this, peer, mediaDirection, ar =>
                            {
                              try
                              {
                                // The peer's fields are cleared before userCallback, so the peer's
                                // waiting work can proceed even if the callback throws.
                                peer.modifyingConnectionsNowWithPoint = null;
                                peer.currentConnectionModificationOperation = null;
                                op.WriteMessageToLog (LogModule.points, "peer.modifyingConnectionsNowWithPoint = null. peer = {0}", peer);
                                userCallback (ar);
                              }
                              catch (System.Exception e)
                              {
                                Logs.OnException (e, this, "executing callback delegate", true);
                              }
                            }
                          );
                      // Begin runs two stream searches at once, one on each point, and then
                      // cross-offers the answered streams.
                      opConn.Begin ();
                    }
                    else if (peerPoint is MgcpCallPoint)
                    {
                      // The MGCP connection's audio stream is appended to a copy of the last offer,
                      // as in the other branches, since the offer may not lose streams.
                      SessionDescription mdcxSdp = new SessionDescription (this.lastSdpOfferToMediaServer);
                      // The MGCP point's audio stream from its CRCX response is added at the end
                      // of the offer.
                      mdcxSdp.streams.Add (((MgcpCallPoint)peerPoint).sdpResponseToCrcx.GetMediaStream (MediaType.audio));
                      // Example: a 2-stream offer makes the MGCP stream index 2.
                      int streamIndex = mdcxSdp.streams.Count - 1;
                      MgcpCallPoint mgcpPoint = peerPoint as MgcpCallPoint;
                      this.BeginModifySession (mdcxSdp, ar2 =>
                      {
                          try
                          {
                            this.EndModifySession (ar2);
                          }
                          catch (Exception e)
                          {
                            op.DoCallbackWithException (e);
                            return;
                          }
                          // The MDCX carries only the media server's answered stream at the new
                          // index, as a session named after this point.
                          SessionDescription offer = new SessionDescription (this.name, new List<MediaStreamDescription> (new MediaStreamDescription[] { lastSdpAnswerFromMediaServer.streams[streamIndex] }));
                          Dictionary<string, string> prmtrs = new Dictionary<string, string> ();
                          prmtrs.Add ("C", MgcpModule.CallID.ToString ());
                          prmtrs.Add ("I", mgcpPoint.ConnectionId.ToString ());
                          prmtrs.Add ("M", "sendrecv");
                          MgcpRequest request = MgcpCallPoint.GetMDCXRequest (mgcpPoint, offer.GetText (), prmtrs);
                          // The MDCX is sent to the MGCP point's endpoint through that point's
                          // MGCP module.
                          mgcpPoint.mgcpModule.BeginSendRequest (request, mgcpPoint.EndPoint, delegate (IAsyncResult iar)
                            {
                              try
                              {
                                MgcpResponse response = mgcpPoint.mgcpModule.EndSendRequest (iar);
                                // Only a 200 response connects the points; any other code fails op.
                                if (response.ResponseCode != 200)
                                  throw new Exception (string.Format ("MDCX request failed with response code {0}", response.ResponseCode));
                                Logs.WriteToLog (LogModule.ms, this, LogLevel.Info, "Mgcp point is connected to remote media server point");
                                // The connection is registered only after the MGCP endpoint
                                // accepts the MDCX.
                                this.OnConnectedPoint (new PointConnectionInfo (mgcpPoint, mediaDirection) { StreamIndex = streamIndex });
                              }                              
                              catch (Exception e)
                              {
                                Logs.WriteError (e.ToString ());
                                // The failure is logged and recorded on op; op still completes
                                // just below.
                                op.OnException (e);
                              }
                              op.DoCallback ();
                            }
                          );
                        }
                      );
                    }
                    else throw new Exception ();
                                 },
                                 delegate (ref string testResultText)
                                 {
                                   // Example: while this point is changing a connection with an
                                   // operable peer A, new work waits; once A or this point stops
                                   // being operable, the wait passes.
                                   if (this.modifyingConnectionsNowWithPoint != null && this.IsOperable && this.modifyingConnectionsNowWithPoint.IsOperable)
                                   {
                                     testResultText = String.Format ("point {0} is modifying connections and both connecting points ({1}, {2}) are operable. operation: {3}", this, this,
                                                                     this.modifyingConnectionsNowWithPoint, this.currentConnectionModificationOperation);
                                     return false;
                                   }
                                   // When the peer is also a media server point, the work also
                                   // waits while that peer is busy with its own connection change.
                                   if (( peerPoint is RemoteMediaServerPoint ) && ( ( peerPoint as RemoteMediaServerPoint ).modifyingConnectionsNowWithPoint != null &&
                                       ( peerPoint as RemoteMediaServerPoint ).IsOperable &&
                                       ( peerPoint as RemoteMediaServerPoint ).modifyingConnectionsNowWithPoint.IsOperable ))
                                   {
                                     testResultText = String.Format ("point {0} is modifying connections and both connecting points ({1}, {2}) are operable. operation: {3}", peerPoint,
                                                                       peerPoint, ( peerPoint as RemoteMediaServerPoint ).modifyingConnectionsNowWithPoint, 
                                                                       ( peerPoint as RemoteMediaServerPoint ).currentConnectionModificationOperation);
                                                                                                           return false;
                                   }
                                   op.WriteMessageToLog (LogModule.points, "waiting test is OK. thisPoint = {0}, peerPoint = {1}", this, peerPoint);
                                   return true;
                                 },
                                 op
                                 );
    }

    /// <summary>
    /// The fields are cleared before Operation.End, so a failure being rethrown still lets waiting
    /// connection changes go ahead.
    /// </summary>
    public override void EndCreateOrModifyConnection (IAsyncResult ar)
    {
      this.modifyingConnectionsNowWithPoint = null;
      this.currentConnectionModificationOperation = null;
      Logs.WriteToLog (LogModule.points, this, LogLevel.Debug, ">> RemoteMediaServerPoint.EndCreateOrModifyConnection({0}). modifyingConnectionsNowWithPoint = null", ar);
      Operation.End (ar);
    }

    /// <summary>
    /// Drops the local connection first, then sets the freed stream to no direction on this media
    /// server. When the peer is another media server point with a reverse entry, its stream is then
    /// set the same way.
    /// </summary>
    public override IAsyncResult BeginDestroyConnection (Point peerPoint, AsyncCallback userCallback)
    {
      Logs.WriteToLog (LogModule.points, this, LogLevel.Info, ">> RemoteMediaServerPoint.BeginDestroyConnection(peerPoint = {0})", peerPoint);
      if (peerPoint == null)
        throw new System.ArgumentNullException ("peerPoint");
      // The operation name holds both points, for example disconn_a_b.
      Operation op = new Operation (userCallback, "disconn_{0}_{1}", this, peerPoint);

      if (!this.IsOperable)
      {
        // On a point that is not operable, the connection is only dropped locally and no SDP
        // exchange takes place.
        this.OnDisconnectedPoint (peerPoint);
        // op completes at once with no error in this case.
        op.WriteMessageToLog (LogModule.points, "cannot destroy connection: point is not operable");
        op.DoCallback ();
        return op;
      }
      AsyncWaiting.BeginExecute (this.asyncWaitingClockSource,
                                 delegate
                                 {
                                   // A peer that is not connected completes op with no SDP change.
                                   if (!this.connectedPoints.ContainsKey (peerPoint))
                                   {
                                     op.WriteMessageToLog (LogModule.points, "this point is not connected with peer point {0}", peerPoint);
                                     op.DoCallback ();
                                     return;
                                   }
                                   // The stream index is read before OnDisconnectedPoint removes
                                   // the entry.
                                   PointConnectionInfo connInfo = this.connectedPoints[peerPoint];
                                   PointConnectionInfo connInfoBack;
                                   // The reverse entry is read before OnDisconnectedPoint, which
                                   // may remove it.
                                   peerPoint.connectedPoints.TryGetValue (this, out connInfoBack);
                                   // The local entry is removed before the SDP change, so
                                   // IsStreamUsed already treats this stream as free.
                                   this.OnDisconnectedPoint (peerPoint);

                                   op.WriteMessageToLog (LogModule.points, "{0}.modifyingConnectionsNowWithPoint = {1}", this, peerPoint);
                                   // These fields stay set until EndDestroyConnection clears them.
                                   this.modifyingConnectionsNowWithPoint = peerPoint;
                                   this.currentConnectionModificationOperation = op;
                                   SessionDescription newMediaServerSdpOffer = new SessionDescription (this.lastSdpOfferToMediaServer);
                                   // The freed stream is kept and set to no direction, since
                                   // stream indexes may never shrink. IsStreamUsed then lets it be
                                   // reused.
                                   newMediaServerSdpOffer.streams[connInfo.StreamIndex.Value].MediaDirection = MediaDirection.None;
                                   // A failure on this point is recorded on op, and the peer is
                                   // still updated.
                                   this.BeginModifySession (newMediaServerSdpOffer, delegate(IAsyncResult ar2)
                                     {
                                       try
                                       {
                                         this.EndModifySession (ar2);
                                       }
                                       catch (Exception e)
                                       {
                                         op.OnException (e);
                                       }
                                       // connInfoBack is null when the peer held no reverse entry,
                                       // and then op completes without touching the peer.
                                       if (peerPoint is RemoteMediaServerPoint && connInfoBack != null)
                                       {
                                         RemoteMediaServerPoint p = ((RemoteMediaServerPoint)peerPoint);
                                         op.WriteMessageToLog (LogModule.points, "sending inactive stream SDP offer to peer point {0}", peerPoint);
                                         
                                         try{
                                         op.WriteMessageToLog (LogModule.points, "accessing sdp of peer {0}", p);
                                         // The peer's own SDP is changed only after its pending
                                         // SDP exchange is over, in a separate wait on this
                                         // point's clock source.
                                         AsyncWaiting.BeginExecute(this.asyncWaitingClockSource,
                                         delegate{
                                          // A peer disposed in the meantime is skipped, and op
                                          // completes at once.
                                          if(!p.IsDisposed)
                                          {
                                             op.WriteMessageToLog (LogModule.points, "accessed sdp of peer {0}", p);
                                             SessionDescription newMediaServerSdpOffer2 = new SessionDescription (p.lastSdpOfferToMediaServer);
                                             // The peer's stream for this connection is set to no
                                             // direction as well, at the peer's own stream index.
                                             newMediaServerSdpOffer2.streams[connInfoBack.StreamIndex.Value].MediaDirection = MediaDirection.None;
                                             p.BeginModifySession (newMediaServerSdpOffer2, delegate(IAsyncResult ar3)
                                               {
                                                 try
                                                 {
                                                   p.EndModifySession (ar3);
                                                 }
                                                 catch (Exception e)
                                                 {
                                                   op.OnException (e);
                                                 }
                                                 // op completes once the peer's change has ended,
                                                 // whether it succeeded or failed.
                                                 op.DoCallback ();
                                               }
                                             );
                                            }
                                          else op.DoCallback ();
                                          },
                                          delegate(ref string reason)
                                          {
                                            // The test passes once the peer has no SDP change
                                            // pending or has been disposed. A disposed peer is
                                            // skipped, and op then completes at once.
                                            if (p.currentSessionModificationOperation != null && !p.IsDisposed)
                                            {
                                              reason = string.Format("point {0} is modifying SDP. operation: {1}", p, p.currentSessionModificationOperation);
                                              return false;
                                            }
                                            else if(p.IsDisposed)
                                            {
                                              op.WriteMessageToLog(LogModule.points, "waiting test is OK. p.IsDisposed = true");
                                              return true;
                                            }
                                            else
                                            {
                                              op.WriteMessageToLog (LogModule.points, "waiting test is OK. currentSessionModificationOperation = null");
                                              return true;
                                            }
                                          },
                                          op);
                                         }
                                         catch(Exception e)
                                         {
                                           // An exception while queuing the peer's wait completes
                                           // op with that error.
                                           op.DoCallbackWithException (e);
                                         }
                                       }
                                       else op.DoCallback ();
                                     });
                                 },
                                 delegate (ref string testResultText)
                                   {
                                     // Same rule as the connection wait: work waits while this
                                     // point, or a media server peer, is changing a connection
                                     // with an operable partner.
                                     if (this.modifyingConnectionsNowWithPoint != null && this.IsOperable && this.modifyingConnectionsNowWithPoint.IsOperable)
                                     {
                                       testResultText = String.Format ("point {0} is modifying connections and both connecting points ({1}, {2}) are operable H. operation: {3}", this, this,
                                                                       this.modifyingConnectionsNowWithPoint, this.currentConnectionModificationOperation);
                                       return false;
                                     }
                                     if (peerPoint is RemoteMediaServerPoint && ((peerPoint as RemoteMediaServerPoint).modifyingConnectionsNowWithPoint != null &&
                                         (peerPoint as RemoteMediaServerPoint).IsOperable &&
                                         (peerPoint as RemoteMediaServerPoint).modifyingConnectionsNowWithPoint.IsOperable))
                                     {
                                       testResultText = string.Format("point {0} is modifying connections and both connecting points ({1}, {2}) are operable G. operation: {3}", peerPoint,
                                                                       peerPoint, ((peerPoint as RemoteMediaServerPoint).modifyingConnectionsNowWithPoint), ((peerPoint as RemoteMediaServerPoint).currentConnectionModificationOperation));
                                       return false;
                                     }
                                     op.WriteMessageToLog (LogModule.points, "waiting test is OK H. thisPoint = {0}, peerPoint = {1}", this, peerPoint);
                                     return true;
                                   },
                                 op);
      return op;
    }

    /// <summary>
    /// Clears the fields before Operation.End, so waiting connection changes can proceed even when
    /// End rethrows.
    /// </summary>
    public override void EndDestroyConnection (IAsyncResult ar)
    {
      Logs.WriteToLog (LogModule.points, this, LogLevel.Info, ">> RemoteMediaServerPoint.EndDestroyConnection()");
      (ar as Operation).WriteMessageToLog (LogModule.points, "modifyingConnectionsNowWithPoint = null");
      this.modifyingConnectionsNowWithPoint = null;
      this.currentConnectionModificationOperation = null;
      Operation.End (ar);
    }

    #endregion

    #region Implementation of ISIPUserAgentManager

    /// <summary>
    /// Only Confirmed and Disconnected are handled; other states pass through without effect.
    /// </summary>
    void ISIPUserAgentManager.OnStateChanged (SessionState state, StatusCode status, string causeText, string remoteContact, IMessageHeaders headers)
    {
      try
      {
        switch (state)
        {
          case SessionState.Confirmed:
            // From here on the point can become operable, since the user agent is already set.
            this.sessionIsConfirmed = true;
            this.creationOperation.WriteMessageToLog (LogModule.ms_i, "invite session confirmed", this.name);
            // The session timer is started from the headers of the 2xx response.
            this.sessionTimer.OnReceived2xxResponseAtUAC (headers);            
            // The point itself is the value EndCreate returns.
            this.creationOperation.DoCallback (this);
            break;
          case SessionState.Disconnected:
            // Both COM references are released here, so a later Dispose finds them null and skips
            // EndSession.
            if (this.sipUA != null && Marshal.IsComObject (this.sipUA)) Marshal.ReleaseComObject (this.sipUA);
            this.sipUA = null;
            if (this.remoteSDPAgent != null && Marshal.IsComObject (this.remoteSDPAgent)) Marshal.ReleaseComObject (this.remoteSDPAgent);
            this.remoteSDPAgent = null;
            // Clearing the session timer stops the one-second tick from refreshing or expiring a
            // session that has already ended.
            this.sessionTimer = null;
            // Only a session that was never confirmed fails the creation operation. A later
            // disconnect is only logged.
            if (!this.sessionIsConfirmed)
            {
              // This assignment has no effect, since the flag is already false at this point.
              this.sessionIsConfirmed = false;
              // The status and cause text go into both the log and the
              // SessionInitiationFailedException, along with a copy of the headers.
              this.creationOperation.WriteMessageToLog (LogModule.ms_i, "invite session disconnected with status {0} {1}", status, causeText);
              this.creationOperation.DoCallbackWithException (new SessionInitiationFailedException (status, causeText, "failed to connect with media server " + this.mediaServerUri.ToString (), new MessageHeaders (headers)));
            }
            else
            {
              // A disconnect after confirmation only makes IsOperable false; nothing else is
              // notified here.
              Logs.WriteToLog (LogModule.ms_i, this.name, LogLevel.Debug, "media session terminated with status = {0} ({1})", status, causeText);
            }
            break;
        }
      }
      catch (Exception e)
      {
        // Exceptions are logged and not passed back to the SIP stack.
        Logs.OnException (e, this, null, true);
      }
    }

    /// <summary>
    /// Dispatches each element of an INFO body from the media server by element name; names with no
    /// branch are ignored.
    /// </summary>
    void ISIPUserAgentManager.OnReceivedInfo (string messageBody)
    {
      try
      {
        // One INFO body may hold several control elements, and each is dispatched in order.
        foreach (XmlElement element in XmlHelper.GetSubElements(MscmlProcedures.Parse (messageBody)))
        {
          // The handler gets an exception built from errorMessage when that attribute is
          // non-empty, and null otherwise.
          if (element.Name == MscmlCommandNames.announcementStopped.ToString ())
          {
            Exception e = null;
            if (!string.IsNullOrEmpty (element.GetAttribute (MscmlAttributeNames.errorMessage.ToString ())))
            {
              e = new Exception (element.GetAttribute (MscmlAttributeNames.errorMessage.ToString ()));
            }
            if (this.playerStoppedHandler != null)
              this.playerStoppedHandler (e);
          }
          else if (element.Name == MscmlCommandNames.recognizedText.ToString ())
          {
            if (this.speechRecognitionEventHandler != null)
              this.speechRecognitionEventHandler (element.GetAttribute (MscmlAttributeNames.text.ToString ()));
          }
          else if (element.Name == MscmlCommandNames.receivedDtmfRfc2833.ToString ())
          {
            // The reported digit is passed on through the base class's DTMF event.
            this.RaiseReceivedRfc2833Dtmf (element.GetAttribute (MscmlAttributeNames.digit.ToString ()));
          }
          else if (element.Name == MscmlCommandNames.faxOperationCompleted.ToString ())
          {
            // An unexpected fax completion throws, the outer catch logs it, and the remaining
            // elements of this body are skipped.
            if (this.faxOperation == null)
              throw new InvalidOperationException ();
            string statusText = element.GetAttribute(MscmlAttributeNames.statusText.ToString ());
            // int.Parse throws on a missing or non-numeric status, which also ends processing of
            // this body.
            int statusCode = int.Parse(element.GetAttribute(MscmlAttributeNames.statusCode.ToString ()));
            // A non-zero status means the fax failed. The callback still runs, and the audio
            // stream is then restored.
            if (statusCode != 0)
            {
              // Example: statusCode 3 records a FaxFailureException on the operation; statusCode 0
              // completes it with no error.
              this.faxOperation.OnException (new FaxFailureException (string.Format ("fax operation failed on point {0}. status = {1}. {2}", this, statusCode, statusText)));
            }
            this.faxOperation.WriteMessageToLog (LogModule.ms_i, "operation completed. status = {0}. {1}", statusCode, statusText);
            try
            {
              // A throwing callback is logged, and the audio stream is still restored below.
              this.faxOperation.DoCallback ();
            }
            catch (System.Exception e)
            {
              Logs.OnException (e, this, null, true);
            }
            // The fax slot is freed before the audio stream is restored, so a new fax can start
            // even if the restore throws.
            this.faxOperation = null;
            // The stream to restore comes from the same element's streamIndex attribute.
            int streamIndex = int.Parse (element.GetAttribute (MscmlAttributeNames.streamIndex.ToString ()));
            this.RestoreAudioSessionAfterFax (streamIndex);
          }
          else if (element.Name == MscmlCommandNames.emailOperationCompleted.ToString ())
          {
            Exception e = null;
            if (!string.IsNullOrEmpty (element.GetAttribute (MscmlAttributeNames.errorMessage.ToString ())))
            {
              e = new Exception (element.GetAttribute (MscmlAttributeNames.errorMessage.ToString ()));
            }
            // The error is passed the same way as for announcements: an exception when
            // errorMessage is non-empty, otherwise null.
            if (this.currentMailSentEventHandler != null)
              this.currentMailSentEventHandler (e);
            // The mail handler fires once per registration.
            this.currentMailSentEventHandler = null;
          }
          else if (element.Name == MscmlCommandNames.idleMediaDetected.ToString ())
          {
            int streamIndex = int.Parse (element.GetAttribute (MscmlAttributeNames.streamIndex.ToString ()));
            // Example: streamIndex 1 with 5000 ms raises an idle media event of 5 seconds for the
            // peer on stream 1, provided 5000 ms is more than idleMediaMinTime and stream 1 is not
            // the RTP G.711a stream.
            int timeMs = int.Parse (element.GetAttribute (MscmlAttributeNames.idleMediaTimeMs.ToString ()));
            // Idle media is reported only when it lasts longer than idleMediaMinTime, and never
            // for the RTP G.711a stream or a stream with no connected peer.
            if (timeMs > (int) Point.idleMediaMinTime.TotalMilliseconds)
            {
              PointConnectionInfo connInfo = this.GetConnectionInfoNullable (streamIndex);
              if (streamIndex != this.streamUsedForRtpStream && connInfo != null)
                this.RaiseIdleMediaEvent (connInfo.peerPoint, new TimeSpan(0, 0, 0, 0, timeMs));
            }
          }
        }
      }
      catch (Exception e)
      {
        Logs.OnException (e, this, "processing SIP INFO", true);
      }
    }

    /// <summary>
    /// An UPDATE from the media server counts as a session refresh.
    /// </summary>
    void ISIPUserAgentManager.OnReceivedUpdate ()
    {
      try
      {
        if (this.sessionTimer != null)
          this.sessionTimer.OnSessionRefreshed ();
      }
      catch (Exception e)
      {
        Logs.OnException (e, this, "processing UPDATE request", true);
      }
    }

    /// <summary>
    /// Example: a 200 reply gives 200 / 100 = 2 and refreshes the timer, and so do 405 and 500; a
    /// 481 reply does not.
    /// </summary>
    void ISIPUserAgentManager.OnUpdateTransactionEnded (StatusCode statusCode, string text)
    {
      try
      {
        // A 405 or 500 reply to UPDATE still counts as a refresh, as well as any 2xx reply, so the
        // session is not torn down when UPDATE is refused or fails.
        if ((int) statusCode / 100 == 2 || statusCode == StatusCode.MethodNotAllowed || statusCode == StatusCode.ServerInternalError)
        {
          if (this.sessionTimer != null)
            this.sessionTimer.OnSessionRefreshed ();
        }
      }
      catch (System.Exception e)
      {
        Logs.OnException (e, this, null, true);
      }
    }

    /// <summary>
    /// Transfer requests on this session are accepted and do nothing.
    /// </summary>
    void ISIPUserAgentManager.OnTransfer (string referTo, string referredBy, IReferee referee)
    {
    }

    #endregion

    #region implementation of ISDPAgent, ISDPOfferer

    void ISDPAgent.Offer (ISessionDescription offer, ISDPOfferer offerer)
    {
      throw new Exception ("The method or operation is not implemented.");
    }

    void ISDPAgent.CancelLastOffer ()
    {
      throw new Exception ("The method or operation is not implemented.");
    }

    /// <summary>
    /// This point was passed as the offerer only for the initial INVITE, so only the first answer
    /// arrives here; later answers go to each SessionModificationOperation.
    /// </summary>
    void ISDPOfferer.Answer (ISDPAgent answerer, ISessionDescription answer, StatusCode status, string statusText)
    {
      try
      {
        // This handles the answer to the initial offer. A parse error or a wrong stream count is
        // logged only, so lastSdpAnswerFromMediaServer may still hold the faulty answer.
        this.lastSdpAnswerFromMediaServer = SessionDescription.Parse (answer);
        Logs.WriteToLog (LogModule.ms_i, this, LogLevel.Trace, "remote media server point answered for initial SDP offer with\r\n{0}", this.lastSdpAnswerFromMediaServer);
        // A stream-count mismatch throws here and is only logged, like a parse error.
        this.CheckSdpAnswerFromMediaServer ();
      }
      catch (Exception e)
      {
        Logs.OnException (e, this, "processing initial SDP answer", true);
      }

      // Both COM references are released on every path, including after a parse failure.
      if (answer != null && Marshal.IsComObject (answer)) Marshal.ReleaseComObject (answer);
      if (answerer != null && Marshal.IsComObject (answerer)) Marshal.ReleaseComObject (answerer);
    }

    #endregion

    #region class Location

    /// <summary>
    /// Identifies a media server by its URI, so equal locations mean the same server, and creates
    /// new points on that server.
    /// </summary>
    public class Location : IMediaProcessorLocation
    {
      AbstractCallUri uri;

      List<string> IMediaProcessorLocation.HostNames
      {
        // A new one-item list is built on every read, holding the URI's host.
        get { return new List<string> (new string[] { this.uri.Host }); }
      }

      public AbstractCallUri URI
      {
        get { return uri; }
      }

      public Location (AbstractCallUri uri)
      {
        this.uri = uri;
      }

      /// <summary>
      /// Each point gets its own INVITE session, with a session name made of the point name plus
      /// ".lmd" in its blackhole SDP.
      /// </summary>
      public RemoteMediaServerPoint BeginCreatePointOnThisMediaServer (SoftswitchKernel ssk, Point.ReferenceHolder initialReferenceHolder, AsyncWaiting.IClockSource asyncWaitingClockSource, string name, PayloadType forcedCodec, PayloadType desiredCodec, AsyncCallback userCallback)
      {
        // Each new point starts with a blackhole SDP built from the forced and desired codecs.
        return RemoteMediaServerPoint.BeginCreate (ssk, initialReferenceHolder, asyncWaitingClockSource, name, new AbstractCallUri (this.uri, "mediaServer"), CYNOVIA.RFC2327.SessionDescription.CreateBlackholeSDP (name + ".lmd", forcedCodec, desiredCodec), userCallback);
      }

      /// <summary>
      /// Same result as RemoteMediaServerPoint.EndCreate.
      /// </summary>
      public RemoteMediaServerPoint EndCreatePointOnThisMediaServer (IAsyncResult ar)
      {
        return RemoteMediaServerPoint.EndCreate (ar);
      }

      public override string ToString ()
      {
        return uri.ToString ();
      }

      /// <summary>
      /// Two locations are equal when their media server URIs are equal, which matches GetHashCode.
      /// </summary>
      public override bool Equals (object obj)
      {
        // Any object that is not a Location, including null, is unequal.
        if (!(obj is RemoteMediaServerPoint.Location))
          return false;
        if (!(obj as RemoteMediaServerPoint.Location).uri.Equals (this.uri))
          return false;
        return true;
      }

      public override int GetHashCode ()
      {
        return this.uri.GetHashCode ();
      }
    }

    #endregion

    #region Implementation of IPlayer

    /// <summary>
    /// Sends announcement commands for one point. A null stream index targets the point as a whole,
    /// any other value one stream.
    /// </summary>
    class Player : IPlayer
    {
      readonly RemoteMediaServerPoint thisPoint;
      readonly int? streamIndex;

      public Player (RemoteMediaServerPoint thisPoint, int? streamIndex)
      {
        this.thisPoint = thisPoint;
        this.streamIndex = streamIndex;
      }

      public IAsyncResult BeginStart (PlayerDescription description, AsyncCallback userCallback, OperationCompletedEventHandler stoppedHandler)
      {
        // Throws before anything is sent when the point is not operable.
        this.thisPoint.AssertIsOperable ();
        Dictionary<MscmlAttributeNames, string> prmtrs = new Dictionary<MscmlAttributeNames, string> ();
        prmtrs.Add (MscmlAttributeNames.descriptor, description.Descriptor);
        prmtrs.Add (MscmlAttributeNames.repeatCount, description.RepeatCount.ToString ());
        // The streamIndex attribute is added only for a player made for a peer point.
        if(this.streamIndex != null)
          prmtrs.Add (MscmlAttributeNames.streamIndex, this.streamIndex.Value.ToString());

        this.thisPoint.sipUA.SendInfo (MscmlProcedures.Generate (MscmlCommandNames.startAnnouncement, prmtrs));
        // Only one stop handler is kept per point, so a newer player replaces the older one's
        // handler.
        this.thisPoint.playerStoppedHandler = stoppedHandler;
        // The operation completes synchronously, so the user callback runs before BeginStart
        // returns.
        Operation op = new Operation (userCallback);
        // Start completes as soon as the INFO is sent. The end of playback is reported through the
        // handler when the announcementStopped message arrives.
        op.DoCallback ();
        return op;
      } 

      public void EndStart (IAsyncResult ar)
      {
        Operation.End (ar);
      }

      /// <summary>
      /// A disposed point sends no stopAnnouncement, but the operation still completes.
      /// </summary>
      public IAsyncResult BeginStop (AsyncCallback userCallback)
      {
        if (!thisPoint.IsDisposed)
        {
          // This check still throws for a point that is not yet confirmed or whose user agent is
          // gone.
          this.thisPoint.AssertIsOperable ();
          this.thisPoint.sipUA.SendInfo (MscmlProcedures.Generate (MscmlCommandNames.stopAnnouncement));
        }
        Operation op = new Operation (userCallback);
        op.DoCallback ();
        return op;
      }

      public void EndStop (IAsyncResult ar)
      {
        Operation.End (ar);
      }

      /// <summary>
      /// Stopping goes through BeginStop with an empty callback, so its result is not observed.
      /// </summary>
      public void Dispose ()
      {
        if (!this.thisPoint.isDisposed)
        {
          this.BeginStop (delegate(IAsyncResult ar)
          {
          });
        }
      }

      #endregion
    }

    #region Recorder

    /// <summary>
    /// Records the point as a whole; disposing sends stopRecord with no stream index.
    /// </summary>
    class Recorder : IDisposable
    {
      private readonly RemoteMediaServerPoint thisPoint;

      public Recorder (RemoteMediaServerPoint thisPoint)
      {
        this.thisPoint = thisPoint;
      }

      #region IDisposable Members

      public void Dispose ()
      {
        // A disposed point sends nothing on Dispose.
        if (this.thisPoint.IsDisposed)
          return;
        this.thisPoint.AssertIsOperable ();
        this.thisPoint.sipUA.SendInfo (MscmlProcedures.Generate (MscmlCommandNames.stopRecord));
      }

      #endregion

      /// <summary>
      /// Throws before anything is sent when the point is not operable.
      /// </summary>
      public IAsyncResult BeginStart (RecorderDescription description, AsyncCallback userCallback)
      {
        this.thisPoint.AssertIsOperable ();
        Dictionary<MscmlAttributeNames, string> prmtrs = new Dictionary<MscmlAttributeNames, string> ();
        prmtrs.Add (MscmlAttributeNames.uri, description.uri.ToString ());
        // The recording result arrives later as emailOperationCompleted and goes to this handler,
        // which replaces any earlier one.
        this.thisPoint.currentMailSentEventHandler = description.cb;
        this.thisPoint.sipUA.SendInfo (MscmlProcedures.Generate (MscmlCommandNames.startRecord, prmtrs));
        Operation op = new Operation (userCallback);
        op.DoCallback ();
        return op;
      }

      /// <summary>
      /// Throws when the point stopped being operable before the operation is ended.
      /// </summary>
      public void EndStart (IAsyncResult ar)
      {
        this.thisPoint.AssertIsOperable ();
        Operation.End (ar);
      }
    }

    /// <summary>
    /// Records one stream, named by its index in both the start and stop commands.
    /// </summary>
    class RecorderForPeerPoint : IDisposable
    {
      private readonly RemoteMediaServerPoint thisPoint;
      private readonly int streamIndex;

      public RecorderForPeerPoint (RemoteMediaServerPoint thisPoint, int streamIndex)
      {
        this.thisPoint = thisPoint;
        this.streamIndex = streamIndex;
      }

      #region IDisposable Members

      /// <summary>
      /// A disposed point sends nothing; for an undisposed one AssertIsOperable can still throw.
      /// </summary>
      public void Dispose ()
      {
        if (!this.thisPoint.isDisposed)
        {
          this.thisPoint.AssertIsOperable ();
          this.thisPoint.sipUA.SendInfo(MscmlProcedures.Generate(MscmlCommandNames.stopRecord, MscmlAttributeNames.streamIndex, streamIndex.ToString ()));
        }
      }

      #endregion

      public IAsyncResult BeginStart (RecorderDescription description, AsyncCallback userCallback)
      {
          this.thisPoint.AssertIsOperable ();
          Dictionary<MscmlAttributeNames, string> prmtrs = new Dictionary<MscmlAttributeNames, string> ();
          // Shares the point's single handler slot with Recorder, so the newest recording's
          // handler is the one called.
          this.thisPoint.currentMailSentEventHandler = description.cb;
          prmtrs.Add (MscmlAttributeNames.uri, description.uri.ToString ());
          prmtrs.Add (MscmlAttributeNames.streamIndex, streamIndex.ToString ());           
          this.thisPoint.sipUA.SendInfo(MscmlProcedures.Generate(MscmlCommandNames.startRecord, prmtrs));
        Operation op = new Operation (userCallback);
        op.DoCallback ();
        return op;
      }

      public void EndStart (IAsyncResult ar)
      {
        this.thisPoint.AssertIsOperable ();
        Operation.End (ar);
      }
    }
    #endregion

    #region Player creation

    public override bool CanCreatePlayer (CYNOVIA.Softswitch.PlayerDescription description)
    {
      return true;
    }

    /// <summary>
    /// The player starts at once. Because Player.BeginStart completes synchronously, op is
    /// completed with the player before this method returns.
    /// </summary>
    public override IAsyncResult BeginCreatePlayer (PlayerDescription description, AsyncCallback userCallback, OperationCompletedEventHandler stoppedHandler)
    {
      AssertIsOperable ();
      Player player = new Player (this, null);
      Operation op = new Operation (userCallback);
      player.BeginStart (description, delegate(IAsyncResult ar)
        {
          player.EndStart (ar);
          op.DoCallback (player);
        },
        stoppedHandler);
      return op;
    }

    public override IAsyncResult BeginCreatePlayerForPeerPoint (Point peerPoint, PlayerDescription description, AsyncCallback userCallback, OperationCompletedEventHandler stoppedHandler)
    {
      AssertIsOperable ();
      // Unlike the per-point player, a peer that is not connected is refused with
      // ArgumentException.
      if (!this.connectedPoints.ContainsKey(peerPoint))
        throw new ArgumentException(string.Format("cannot start announcement: peer point {0} is not connected to remote media server point {1}", peerPoint, this));
      PointConnectionInfo connInfo = this.connectedPoints[peerPoint];
      // The player targets the stream recorded for this peer's connection.
      Player player = new Player (this, connInfo.StreamIndex);
      Operation op = new Operation (userCallback);
      player.BeginStart (description, delegate(IAsyncResult ar) 
        {
          player.EndStart (ar);
          op.DoCallback (player);
        },
        stoppedHandler);
      return op;
    }

    /// <summary>
    /// Returns the player that the creation operation was completed with.
    /// </summary>
    public override IPlayer EndCreatePlayer (IAsyncResult ar)
    {
      return (IPlayer) Operation.End (ar);
    }

    #endregion

    #region Recorder creation

    public override bool CanCreateRecorder (RecorderDescription description)
    {
      return true;
    }

    /// <summary>
    /// Like the player, the recorder starts at once, and op is completed with the recorder before
    /// this returns.
    /// </summary>
    public override IAsyncResult BeginCreateRecorder (RecorderDescription description, AsyncCallback userCallback)
    {
      this.AssertIsOperable ();
      Recorder recorder = new Recorder (this);
      Operation op = new Operation (userCallback);
      recorder.BeginStart (description, delegate(IAsyncResult ar) 
        {
          recorder.EndStart (ar);
          op.DoCallback (recorder);
        });
      return op;
    }

    /// <summary>
    /// Throws when the point is no longer operable, even if the recorder was created.
    /// </summary>
    public override IDisposable EndCreateRecorder (IAsyncResult ar)
    {
      this.AssertIsOperable ();
      return (IDisposable) Operation.End (ar);
    }

    public override IAsyncResult BeginCreateRecorderForPeerPoint (Point peerPoint, RecorderDescription description, AsyncCallback userCallback)
    {
      this.AssertIsOperable ();
      PointConnectionInfo connInfo = this.connectedPoints[peerPoint];
      // The connection must carry a stream index, or .Value throws.
      RecorderForPeerPoint recorder = new RecorderForPeerPoint (this, connInfo.StreamIndex.Value);
      Operation op = new Operation (userCallback);
      recorder.BeginStart (description, delegate(IAsyncResult ar) 
        {
          recorder.EndStart (ar);
          op.DoCallback (recorder);
        });
      return op;
    }

    #endregion

    #region Implementation of IFaxProcessor

    public override bool CanCreateFaxOperation ()
    {
      return true;
    }

    /// <summary>
    /// Only one fax operation can run per point. The call's stream is first sent to the media
    /// server as an image stream with no direction, carrying the fax attributes. The media server's
    /// answer is then offered to the call, and the call's answer is finally sent back to the media
    /// server.
    /// </summary>
    public override void BeginFaxOperation (Operation op, Point peerPoint, string faxFileName, bool sendOrReceive)
    {
      if (peerPoint == null)
        throw new ArgumentNullException ("peerPoint");
      if (!(peerPoint is SipCallPoint))
        throw new ArgumentException ("invalid peerPoint");
      // The fax slot is taken synchronously, so a second call made before the renegotiation starts
      // is rejected.
      if (this.faxOperation != null)
        throw new InvalidOperationException ("another fax operation is in progress");
      SipCallPoint callPoint = peerPoint as SipCallPoint;

      // The peer must already be connected, since its stream index picks the stream to change.
      PointConnectionInfo connInfo = this.connectedPoints[peerPoint];
      this.faxOperation = op;
      SessionDescription sdp = new SessionDescription (this.lastSdpOfferToMediaServer);
      MediaStreamDescription mstream = sdp.streams[connInfo.StreamIndex.Value];
      // Example: sendOrReceive true with faxFileName "in.tif" sets the stream to image with no
      // direction and the lines a=faxrequest, a=faxdirection:send and a=faxfilename:in.tif.
      mstream.MediaType = MediaType.image;
      mstream.AttributeLines.Clear ();
      mstream.MediaDirection = MediaDirection.None;
      mstream.AttributeLines.Add ("a=faxrequest");
      mstream.AttributeLines.Add (sendOrReceive ? "a=faxdirection:send" : "a=faxdirection:receive");
      mstream.AttributeLines.Add ("a=faxfilename:" + faxFileName);
      op.WriteMessageToLog (LogModule.ms_i, "sending blackhole fax reinvite to media server");
      this.BeginModifySession (sdp, delegate(IAsyncResult ar2)
        {
          try
          {
            this.EndModifySession (ar2);
          }
          catch (Exception e)
          {
            op.DoCallbackWithException (e);
            // The fax slot is cleared after the callback, so a new fax cannot start from within
            // that callback.
            this.faxOperation = null;
            return;
          }
          // A call disposed during the first exchange frees the fax slot and fails the operation.
          if (callPoint.IsDisposed)
          {
            this.faxOperation = null;
            op.DoCallbackWithException (new Exception ("call point is disposed"));
            return;
          }
          // The media server's answered image stream is what the call is offered.
          MediaStreamDescription offer = this.lastSdpAnswerFromMediaServer.streams[connInfo.StreamIndex.Value];
          op.WriteMessageToLog (LogModule.ms_i, "sending fax SDP offer to SIP-UA");
          callPoint.BeginModifySession (offer.GetSessionDescription (this.name), delegate(IAsyncResult ar3)
            {
              try
              {
                SessionDescription answer = callPoint.EndModifySession (ar3);
                op.WriteMessageToLog (LogModule.ms_i, "received fax SDP answer from SIP-UA");
                SessionDescription newMediaServerSdpOffer = new SessionDescription (this.lastSdpOfferToMediaServer);
                // Completion is not signalled here. It happens when the faxOperationCompleted INFO
                // arrives.
                newMediaServerSdpOffer.streams[connInfo.StreamIndex.Value].CopyFromFirstStream (answer, MediaType.image);
                op.WriteMessageToLog (LogModule.ms_i, "sending fax SDP to media server");
                this.BeginModifySession (newMediaServerSdpOffer, delegate(IAsyncResult ar4) 
                  {
                    try
                    {
                      this.EndModifySession (ar4);
                      op.WriteMessageToLog (LogModule.ms_i, "received fax SDP answer from media server");
                    }
                    catch (System.Exception e)
                    {
                      // A failure of this last exchange frees the fax slot; the fax operation
                      // completes with that error.
                      this.faxOperation = null;
                      op.DoCallbackWithException (e);
                    }
                  }
                  );                    
              }
              catch (System.Exception e)
              {
                this.faxOperation = null;
                op.DoCallbackWithException (e);
              }
            }
            );
        }
        );
    }

    #endregion

    #region Implementation of IRecognizer

    public override bool CanCreateSpeechRecognizer (string commandListName)
    {
      return true;
    }

    /// <summary>
    /// The handler is replaced before the start command is sent, and the operation completes before
    /// this method returns.
    /// </summary>
    public override IAsyncResult BeginCreateSpeechRecognizer (string commandListName, string callDescriptor, SpeechRecognitionEventHandler eventHandler, AsyncCallback userCallback)
    {
      this.AssertIsOperable ();
      this.speechRecognitionEventHandler = eventHandler;
      Dictionary<MscmlAttributeNames, string> prmtrs = new Dictionary<MscmlAttributeNames, string> ();
      prmtrs.Add (MscmlAttributeNames.callDescriptor, callDescriptor);
      prmtrs.Add (MscmlAttributeNames.commandListName, commandListName);
      this.sipUA.SendInfo (MscmlProcedures.Generate (MscmlCommandNames.startSR, prmtrs));
      Operation op = new Operation (userCallback);
      op.DoCallback ();
      return op;
    }

    /// <summary>
    /// Returned by EndCreateSpeechRecognizer; disposing it sends stopSR while the point is not
    /// disposed.
    /// </summary>
    class SpeechRecognizerDisposable : IDisposable
    {
      RemoteMediaServerPoint rmsp;

      public SpeechRecognizerDisposable (RemoteMediaServerPoint rmsp)
      {
        this.rmsp = rmsp;
      }

      #region IDisposable Members

      public void Dispose ()
      {
        if (!this.rmsp.isDisposed)
        {
          this.rmsp.sipUA.SendInfo (MscmlProcedures.Generate (MscmlCommandNames.stopSR));
        }
      }

      #endregion
    }

    /// <summary>
    /// Every call returns a new disposable that refers to this point.
    /// </summary>
    public override IDisposable EndCreateSpeechRecognizer (IAsyncResult ar)
    {
      Operation.End (ar);
      return new SpeechRecognizerDisposable (this);
    }

    #endregion

    #region Implementation of IVoiceProcessor

    public override bool CanCreateVoiceProcessor ()
    {
      return true;
    }

    /// <summary>
    /// Sends one createVoiceProcessor command for the peer's stream and returns with no operation
    /// to wait for. rxOrTxStream true selects RX and false selects TX.
    /// </summary>
    public override void BeginCreateVoiceProcessorForPeerPoint (Point peerPoint, bool rxOrTxStream, double expandRatio, string callDescriptor)
    {
      this.AssertIsOperable ();
      PointConnectionInfo connInfo = this.connectedPoints[peerPoint];
      Dictionary<MscmlAttributeNames, string> prmtrs = new Dictionary<MscmlAttributeNames, string> ();
      prmtrs.Add (MscmlAttributeNames.expandRatio, expandRatio.ToString ());
      prmtrs.Add (MscmlAttributeNames.callDescriptor, callDescriptor);
      prmtrs.Add (MscmlAttributeNames.streamDirection, rxOrTxStream ? "RX" : "TX");
      prmtrs.Add (MscmlAttributeNames.streamIndex, connInfo.StreamIndex.Value.ToString ());
      sipUA.SendInfo(MscmlProcedures.Generate (MscmlCommandNames.createVoiceProcessor, prmtrs));
    }
    #endregion

    #region session timer and DTMF

    /// <summary>
    /// Each tick passes one second to the session timer; after a disconnect the timer is null and
    /// ticks do nothing.
    /// </summary>
    void ssk_TimerOn1s (object sender, EventArgs e)
    {
      if (this.sessionTimer != null)
        this.sessionTimer.OnTimer (new TimeSpan (0, 0, 1));
    }

    /// <summary>
    /// An expired timer ends the session through Dispose, which sends a BYE, or a decline when the
    /// session was never confirmed.
    /// </summary>
    void sessionTimer_Expired (StatusCode statusCode, string text)
    {
      try
      {
        // When the point is not operable, the throw is logged and Dispose is not called.
        this.AssertIsOperable ();
        Logs.WriteToLog (LogModule.ms_i, this, LogLevel.Warning, "session timer is expired");
        this.Dispose ();
      }
      catch (Exception e)
      {
        Logs.OnException (e, this, "processing session expiry", true);
      }
    }

    /// <summary>
    /// Refreshes the session with an UPDATE; its reply is handled in OnUpdateTransactionEnded.
    /// </summary>
    void sessionTimer_Refresh ()
    {
      try
      {
        this.AssertIsOperable ();
        this.sipUA.SendUpdateRequest ();
      }
      catch (Exception e)
      {
        Logs.OnException (e, this, "refreshing call", true);
      }
    }

    /// <summary>
    /// Throws when the point is not operable; the digit goes out in one sendDtmfRfc2833 command.
    /// </summary>
    public override void BeginSendRfc2833Dtmf (string digit)
    {
      this.AssertIsOperable ();
      this.sipUA.SendInfo (MscmlProcedures.Generate (MscmlCommandNames.sendDtmfRfc2833, MscmlAttributeNames.digit, digit));
    }

    #endregion

    #region Class OperationOfConnectingWithPeerRemoteMediaServerPoint

    /// <summary>
    /// Connects two media server points. A free or new stream is found on each point at the same
    /// time, then each server is offered the other's answered stream, and the connection is
    /// registered once both exchanges are done.
    /// </summary>
    class OperationOfConnectingWithPeerRemoteMediaServerPoint : Operation
    {
      public readonly RemoteMediaServerPoint point1;
      public readonly RemoteMediaServerPoint point2;
      private readonly MediaDirection mediaDirection;

      public OperationOfConnectingWithPeerRemoteMediaServerPoint (RemoteMediaServerPoint point1, RemoteMediaServerPoint point2, MediaDirection mediaDirection, AsyncCallback userCallback)
        : base (userCallback, "conn_rmsp_{0}_{1}", point1, point2)
      {
        this.point1 = point1;
        this.point2 = point2;
        this.mediaDirection = mediaDirection;
      }

      /// <summary>
      /// Completes with the index of a stream on one point that can carry a new connection; each
      /// search runs in its own wait for no pending SDP change on that point.
      /// </summary>
      IAsyncResult BeginCreateOrFindUnusedStream (RemoteMediaServerPoint point, AsyncCallback userCallback)
      {
        Logs.WriteToLog (LogModule.points, point, LogLevel.Debug, ">> BeginCreateOrFindUnusedStream()");
        point.AssertIsOperable ();
        Operation op = new Operation (userCallback, String.Format ("finding_stream_for_{0}", point));
        // The tag lets EndCreateOrFindUnusedStream log against the point.
        op.tag = point;
        op.WriteMessageToLog (LogModule.points, "waiting to acess point SDP..");
        AsyncWaiting.BeginExecute (point.asyncWaitingClockSource,
                                   delegate
                                   {
                                     op.WriteMessageToLog (LogModule.points, "..waiting to access point SDP complete");
                                     // The point can stop being operable while the search waits;
                                     // then the search fails.
                                     if (!point.IsOperable)
                                     {
                                       op.WriteMessageToLog (LogModule.points, "..point became not operable");
                                       op.DoCallbackWithException (new InvalidOperationException (string.Format ("point {0} became not operable", point))); return;
                                     }
                                     // The stream counts are checked first, so indexes in the
                                     // offer are also valid in the answer.
                                     point.CheckSdpAnswerFromMediaServer ();
                                     if (point.lastSdpAnswerFromMediaServer == null)
                                       throw new InvalidOperationException ("remote SDP is unknown");
                                     for (int i = 0; i < point.lastSdpOfferToMediaServer.streams.Count; i++)
                                     {
                                       if (!point.IsStreamUsed (i))
                                       {
                                         CYNOVIA.RFC2327.MediaStreamDescription offer = point.lastSdpOfferToMediaServer.streams[i];
                                         CYNOVIA.RFC2327.MediaStreamDescription answer = point.lastSdpAnswerFromMediaServer.streams[i];
                                         // A stream that is free but was answered as inactive is
                                         // first re-offered unchanged before its index is
                                         // returned. A free stream that is already active is
                                         // returned at once with no renegotiation.
                                         if (answer.IsInactive)
                                         {
                                           point.BeginModifySession (new CYNOVIA.RFC2327.SessionDescription (point.lastSdpOfferToMediaServer), delegate(IAsyncResult ar)
                                             {
                                               try
                                               {
                                                 point.EndModifySession (ar);
                                               }
                                               catch (Exception e)
                                               {
                                                 op.OnException (e);
                                               }
                                               // The captured i stays valid because the loop is
                                               // left right after this call by the return below.
                                               op.DoCallback (i);
                                             }
                                             );
                                           return;
                                         }
                                         else
                                         {
                                           op.DoCallback (i); return;
                                         }
                                       }
                                     }
                                     // No single point ever grows past maxStreamsCountForOnePoint
                                     // streams. For example, with 8 streams that are all in use,
                                     // the call fails with NotEnoughStreamsException instead of
                                     // adding a ninth.
                                     if (point.lastSdpOfferToMediaServer.streams.Count < maxStreamsCountForOnePoint)
                                     {
                                       // The new stream is a blackhole stream until
                                       // ConnectUnusedStreams fills it.
                                       CYNOVIA.RFC2327.MediaStreamDescription newStream = CYNOVIA.RFC2327.MediaStreamDescription.BlackholeStream;

                                       CYNOVIA.RFC2327.SessionDescription newMediaServerSdpOffer = new SessionDescription (point.lastSdpOfferToMediaServer);
                                       newMediaServerSdpOffer.streams.Add (newStream);
                                       int newStreamIndex = (newMediaServerSdpOffer.streams.Count - 1);
                                       point.BeginModifySession (newMediaServerSdpOffer, delegate(IAsyncResult ar) 
                                       {
                                         try
                                         {
                                           point.EndModifySession(ar);
                                           point.CheckSdpAnswerFromMediaServer ();
                                         }
                                         catch (Exception e)
                                         {
                                           op.OnException (e);
                                         }
                                         // The new index is reported even when the modification
                                         // threw. The exception is recorded on op first, so
                                         // Operation.End at the caller is what surfaces it.
                                         op.DoCallback (newStreamIndex);
                                       }
                                       );
                                     }
                                     else
                                     {
                                       this.WriteMessageToLog (LogModule.points, "remote media server point {0} has too many media streams ({1})", point, point.lastSdpOfferToMediaServer.streams.Count);
                                       op.DoCallbackWithException (new NotEnoughStreamsException (String.Format ("remote media server point {0} has too many media streams ({1})", point, point.lastSdpOfferToMediaServer.streams.Count)));
                                     }
                                   },
                                   point.TestIfSdpIsNotModifying,
                                   op);
        return op;
      }

      int EndCreateOrFindUnusedStream (IAsyncResult ar)
      {
        // Operation.End gives the stream index the search was completed with.
        int index = (int) Operation.End (ar);
        Logs.WriteToLog (LogModule.points, (ar as Operation).tag, LogLevel.Debug, "<< EndCreateOrFindUnusedStream() returns {0}", index);
        return index;
      }

      public void Begin ()
      {
        // Here the connection completes at once with no SDP change.
        if (this.point1.connectedPoints.ContainsKey (this.point2))
        {
          this.WriteMessageToLog (LogModule.points, "points are already connected");
          this.DoCallback ();
          return;
        }
        // When either point is already disposed, the method returns without ever calling the
        // callback, so the caller is not notified.
        if (this.point1.isDisposed)
        {
          this.WriteMessageToLog (LogModule.points, "point {0} is disposed. no callback will be executed", this.point1);
          return;
        }
        if (this.point2.isDisposed)
        {
          this.WriteMessageToLog (LogModule.points, "point {0} is disposed. no callback will be executed", this.point2);
          return;
        }
        this.WriteMessageToLog (LogModule.points, "creating/finding unused stream in point1 {0}", this.point1);
        // -1 marks an index not found yet; both are final by the time the counter below reaches 2.
        int point1UnusedStreamIndex = -1;
        int point2UnusedStreamIndex = -1;
        long x = 0;
        this.BeginCreateOrFindUnusedStream (this.point1, delegate(IAsyncResult ar1)
          {
            try
            {
              // An error from the search is passed on by the catch below and completes the
              // connecting operation.
              point1UnusedStreamIndex = this.EndCreateOrFindUnusedStream (ar1);
              WriteMessageToLog (LogModule.points, "created/found unused stream (index {0}) in point1 {1}", point1UnusedStreamIndex, this.point1);

              // Both unused-stream lookups run concurrently and either can finish first; the
              // shared counter makes ConnectUnusedStreams start exactly once, from whichever
              // callback is the second to complete.
              if (Interlocked.Increment (ref x) == 2)
                this.ConnectUnusedStreams (point1UnusedStreamIndex, point2UnusedStreamIndex);
            }
            catch (Exception e)
            {
              this.DoCallbackWithException (e);
            }
          }
        );
        WriteMessageToLog (LogModule.points, "creating/finding unused stream in point2 {0}", this.point2);
        this.BeginCreateOrFindUnusedStream (this.point2, delegate(IAsyncResult ar2)
          {
            try
            {
              point2UnusedStreamIndex = this.EndCreateOrFindUnusedStream (ar2);
              WriteMessageToLog (LogModule.points, "created/found unused stream (index {0}) in point2 {1}", point2UnusedStreamIndex, this.point2);
              if (Interlocked.Increment (ref x) == 2)
                this.ConnectUnusedStreams (point1UnusedStreamIndex, point2UnusedStreamIndex);
            }
            catch (Exception e)
            {
              this.DoCallbackWithException (e);
            }
          }
        );
      }

      /// <summary>
      /// Fills each point's chosen stream with the other point's answered stream and sends both
      /// offers at once.
      /// </summary>
      void ConnectUnusedStreams (int point1UnusedStreamIndex, int point2UnusedStreamIndex)
      {
        this.WriteMessageToLog (LogModule.ms_i, "created/found unused streams: point1UnusedStreamIndex={0}, point2UnusedStreamIndex={1}    1st SDP =\r\n {2}\r\n ; 2nd SDP =\r\n {3}", point1UnusedStreamIndex, point2UnusedStreamIndex, this.point1.lastSdpAnswerFromMediaServer.streams[point1UnusedStreamIndex].GetSessionDescription(""), this.point2.lastSdpAnswerFromMediaServer.streams[point2UnusedStreamIndex].GetSessionDescription(""));
        // Another connection between these two points may have been made while the searches ran;
        // then nothing is changed.
        if (this.point1.connectedPoints.ContainsKey (this.point2) || this.point2.connectedPoints.ContainsKey (this.point1))
        {
          this.WriteMessageToLog (LogModule.points, "points are already connected");
          this.DoCallback ();
          return;
        }
        // Example: index 3 on a point whose answer has 3 streams throws, since valid indexes run
        // from 0 to 2.
        if (point1UnusedStreamIndex >= this.point1.lastSdpAnswerFromMediaServer.StreamsCount)
          throw new Exception (String.Format ("point1UnusedStreamIndex = {0} >= point1.remoteSessionDescription.StreamsCount = {1}", point1UnusedStreamIndex, this.point1.lastSdpAnswerFromMediaServer.StreamsCount));
        if (point2UnusedStreamIndex >= this.point2.lastSdpAnswerFromMediaServer.StreamsCount)
          throw new Exception (String.Format ("point2UnusedStreamIndex = {0} >= point2.remoteSessionDescription.StreamsCount = {1}", point2UnusedStreamIndex, this.point2.lastSdpAnswerFromMediaServer.StreamsCount));
        SessionDescription sdp2 = new SessionDescription (this.point2.lastSdpOfferToMediaServer);
        // The two sides are cross-wired: each media server gets the other server's answered stream
        // as the remote end. Point2 takes the requested direction and point1 takes the opposite
        // one.
        sdp2.streams[point2UnusedStreamIndex].CopyFrom (this.point1.lastSdpAnswerFromMediaServer.streams[point1UnusedStreamIndex]);
        sdp2.streams[point2UnusedStreamIndex].MediaDirection = mediaDirection;
        SessionDescription sdp1 = new SessionDescription (this.point1.lastSdpOfferToMediaServer);
        sdp1.streams[point1UnusedStreamIndex].CopyFrom (this.point2.lastSdpAnswerFromMediaServer.streams[point2UnusedStreamIndex]);
        // Example: with Send requested, point2's stream gets Send and point1's gets the direction
        // GetOppositeDirection returns for Send.
        sdp1.streams[point1UnusedStreamIndex].MediaDirection = MediaDirectionProcedures.GetOppositeDirection (mediaDirection);
        // A second counter is used in the same way, so Callback runs once, after both SDP
        // modifications have completed, whether they succeeded or failed.
        long x = 0;
        this.point1.BeginModifySession (sdp1, delegate(IAsyncResult ar1)
          {
            try
            {
              // A failure is recorded on this operation, and Callback then skips registering the
              // connection.
              this.point1.EndModifySession (ar1); this.WriteMessageToLog (LogModule.ms_i, "point1 session modified");
            }
            catch (System.Exception e)
            {
              this.OnException (e);
            }
            // Only the second of the two completions calls Callback.
            if (Interlocked.Increment (ref x) == 2)
            {
              try
              {
                this.Callback (point1UnusedStreamIndex, point2UnusedStreamIndex);
              }
              catch (Exception e)
              {
                Logs.OnException (e, this, "executing callback delegate", true);
              }
            }
          }
        );
        this.point2.BeginModifySession (sdp2, delegate(IAsyncResult ar2)
          {
            try
            {
              this.point2.EndModifySession (ar2); this.WriteMessageToLog (LogModule.ms_i, "point2 session modified");
            }
            catch (System.Exception e)
            {
              this.OnException (e);
            }
            if (Interlocked.Increment (ref x) == 2)
            {
              try
              {
                this.Callback (point1UnusedStreamIndex, point2UnusedStreamIndex);
              }
              catch (Exception e)
              {
                Logs.OnException (e, this, "executing callback delegate", true);
              }
            }
          }
        );
      }

      void Callback (int streamIndex1, int streamIndex2)
      {
        this.WriteMessageToLog (LogModule.ms_i, "points are successfully connected. used stream #{0} of point1 and stream#{1} in point2", streamIndex1, streamIndex2);
        // HasException is true when any OnException call recorded an error during the searches or
        // exchanges.
        if (!this.HasException)
        {
          this.WriteMessageToLog (LogModule.ms_i, "points are successfully connected");
          try
          {
            // The entry is first made without stream indexes, and then each side's index is set on
            // its own entry.
            this.point1.OnConnectedPoint (new PointConnectionInfo (point2, this.mediaDirection));
            // OnConnectedPoint is given no stream index here, so both directions of the connection
            // are patched afterwards. The lookups assume OnConnectedPoint registered the entry on
            // both points.
            this.point1.connectedPoints[point2].StreamIndex = streamIndex1;
            this.point2.connectedPoints[point1].StreamIndex = streamIndex2;
          }
          catch (Exception e)
          {
            // A registration failure is logged, and the operation still completes below.
            Logs.OnException (e, this, "connecting points", true);
          }
        }
        // The operation completes here whether or not the connection was registered.
        this.DoCallback ();
      }
    }

    #endregion
  }
}
