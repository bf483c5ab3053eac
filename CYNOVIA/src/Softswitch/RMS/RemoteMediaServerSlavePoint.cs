/*
 * Serves one SIP session on the media-server side. It answers SDP offers by building one nested
 * Stream per media line, and each Stream owns an RTP term or fax state. It runs MSCML commands
 * that arrive in SIP INFO bodies: announcements, recording, speech recognition, voice processors
 * and RFC 2833 digits. To wire media, BeginAddConnectedTerms walks this point's own terms and
 * follows in-process links from its streams into other points. The source and destination lists it
 * collects are joined with CreateConnection while rms.MG.LockMedia is held. OnTimer1s drives the
 * session timer and the idle checks, and Disconnected, timer expiry or Dispose tears down the SIP
 * agent and every media object.
 */
using System;
using System.Collections.Generic;
using System.Text;
using CYNOVIA.SIP;
using CYNOVIA.Softswitch.Stack;
using CYNOVIA.RFC2327;
using CYNOVIA.SIP.MSCML;
using CYNOVIA.InProcessMediaResources;
using System.Globalization;
using System.Xml;
using System.Threading;
using System.IO;
using System.Runtime.InteropServices;
using CYNOVIA.RFC4028;

namespace CYNOVIA.Softswitch.RMS
{
  /// <summary>
  /// Takes SIP dialog callbacks as the user-agent manager, answers offers as the SDP agent, and
  /// receives results from the recognizer that StartSR creates.
  /// </summary>
  public class RemoteMediaServerSlavePoint : ISIPUserAgentManager, IDisposable, ISDPAgent, ISpeechRecognitionEventHandler
  {
    /// <summary>
    /// The only identity used by Equals and GetHashCode; it is also written into the fmtp line of
    /// every answer so another point's offer can name this point as its in-process peer.
    /// </summary>
    public readonly Guid id;
    /// <summary>
    /// COM-backed user agent; Dispose and the Disconnected handler release it and set it to null,
    /// so callbacks that can run later test it for null before sending INFO.
    /// </summary>
    protected ISIPUserAgent sipUA;
    public readonly SessionTimer sessionTimer;

    /// <summary>
    /// Point-level media objects, as opposed to the per-stream ones inside Stream;
    /// BeginGetAdditionalTerms puts them into every graph walk through this point.
    /// </summary>
    private LocalPlayer player;
    private readonly List<LocalRecorder> recorders = new List<LocalRecorder>();
    private LocalMediaTermDisposable recognizer;

    protected RemoteMediaServer rms;
    protected readonly string name;
    private bool isDisposed;
    /// <summary>
    /// False until the first offer; that offer creates the first Stream, and every later offer is
    /// matched to streams by index.
    /// </summary>
    private bool receivedInitialOffer;

    /// <summary>
    /// Builds the list of this point's own terms and hands it back through an Operation: every
    /// recorder term, then the recognizer if any, then the player term, which has to be fetched
    /// asynchronously. The callback fires only after the player term is in the list, or at once
    /// when there is no player. Disposed recorder terms are still added; the code that makes
    /// connections checks IsDisposed before using any term.
    /// </summary>
    protected virtual IAsyncResult BeginGetAdditionalTerms(AsyncCallback cb)
    {
      Operation op = new Operation(cb);
      List<LocalMediaTermDisposable> terms = new List<LocalMediaTermDisposable>();
      op.returnedValue = terms;
      foreach (LocalRecorder recorder in this.recorders)
        terms.Add(recorder.LocalMediaTerm);

      if (recognizer != null)
        terms.Add(recognizer);

      if (player != null)
        player.BeginGetLocalMediaTerm(delegate(IAsyncResult ar)
        {
          terms.Add(player.EndGetLocalMediaTerm(ar));
          op.DoCallback();
        });
      else
        op.DoCallback();
      return op;
    }

    protected virtual List<LocalMediaTermDisposable> EndGetAdditionalTerms(IAsyncResult ar)
    {
      // Returns the list built by BeginGetAdditionalTerms; only the log text skips disposed terms,
      // the returned list keeps them.
      List<LocalMediaTermDisposable> terms = (List<LocalMediaTermDisposable>)Operation.End(ar);
      StringBuilder sb = new StringBuilder("<< RemoteMediaServerSlavePoint.EndGetAdditionalTerms() returns terms: < ");
      foreach (var t in terms)
        if (!t.IsDisposed)
          sb.AppendFormat("{0}; ", (t != null) ? t.Term.Name : "!!null");
      sb.Append(">");
      Logs.WriteToLog(LogModule.ms, this, LogLevel.Debug, "{0}", sb);
      return terms;
    }

    public string PlayerStr
    {
      get
      {
        if (player != null)
          return player.ToString();
        return "none";
      }
    }

    /// <summary>
    /// Joins the names of recorders that are not disposed, each followed by a space; when recorders
    /// exist but all are disposed the result is an empty string, not "none".
    /// </summary>
    public string RecordersStr
    {
      get
      {
        if (recorders.Count != 0)
        {
          string res = "";
          foreach (LocalRecorder recorder in this.recorders)
            if (!recorder.IsDisposed)
              res += recorder.LocalMediaTerm.Term.Name + " ";
          return res;
        }
        return "none";
      }
    }

    /// <summary>
    /// One entry per SDP media line in offer order; the position in this list is the streamIndex
    /// that MSCML commands use and that idleMediaDetected and faxOperationCompleted report.
    /// </summary>
    public readonly List<Stream> streams = new List<Stream>();

    /// <summary>
    /// rms is required because every media operation goes through rms.MG; the session timer is
    /// named after the point and reports back through sessionTimer_Expired and
    /// sessionTimer_Refresh.
    /// </summary>
    public RemoteMediaServerSlavePoint(RemoteMediaServer rms, ISIPUserAgent sipUA,Guid id, string name)
    {
      if (rms == null) throw new ArgumentNullException("rms");

      this.rms = rms;
      this.id = id;
      this.sipUA = sipUA;
      this.name = name;
      this.sessionTimer = new SessionTimer(name+".timer",StaticObjects.DefaultSettings, false,sessionTimer_Expired,sessionTimer_Refresh);
     
      Logs.WriteToLog(LogModule.ms, this, LogLevel.Debug, ">> RemoteMediaServerSlavePoint..ctor()");
    }

    public override string ToString()
    {
      return name;
    }

    /// <summary>
    /// Points are equal when their ids match; the exceptPoints.Contains check in
    /// BeginAddConnectedTerms depends on this.
    /// </summary>
    public override bool Equals(object obj)
    {
      return ((RemoteMediaServerSlavePoint)obj).id.Equals(id);
    }

    public override int GetHashCode()
    {
      return id.GetHashCode();
    }

    #region IDisposable Members

    /// <summary>
    /// Notifies rms, then ends the SIP session with 200 OK and releases the agent, then disposes
    /// the point player, all recorders, the recognizer and every Stream. isDisposed is set last, so
    /// the AssertIsNotDisposed calls made during teardown (StopSR has none, but nested calls may)
    /// still pass.
    /// </summary>
    public void Dispose()
    {
      Logs.WriteToLog(LogModule.ms, this, LogLevel.Debug, ">> RemoteMediaServerSlavePoint.Dispose()");
      rms.OnDestroyedPoint(this);

      if (sipUA != null)
      {
        sipUA.EndSession(StatusCode.OK, null, null);
        Marshal.ReleaseComObject(sipUA);
        sipUA = null;
      }
      if (player != null)
      {
        player.Dispose();
        player = null;
      }

      foreach (LocalRecorder recorder in this.recorders)
        recorder.Dispose();

      recorders.Clear();

      StopSR();
      
      foreach (Stream stream in this.streams)
        stream.Dispose();

      streams.Clear();


      isDisposed = true;
    }

    /// <summary>
    /// Called at the start of command handlers; throws ObjectDisposedException carrying the point
    /// name once Dispose has finished.
    /// </summary>
    private void AssertIsNotDisposed()
    {
      if (isDisposed)
        throw new ObjectDisposedException(name);
    }

    #endregion

    #region connection management

    /// <summary>
    /// Sources are collected with the ReceiveOnly mask and destinations with the SendOnly mask; the
    /// mask decides which in-process links the walk may follow.
    /// </summary>
    private void BeginAddConnectedSourceTerms(List<LocalMediaTermDisposable> connectedTerms, List<RemoteMediaServerSlavePoint> exceptPoints, Action cb)
    {
      BeginAddConnectedTerms(connectedTerms, exceptPoints, MediaDirection.ReceiveOnly, cb);
    }

    private void BeginAddConnectedDestinationTerms(List<LocalMediaTermDisposable> connectedTerms, List<RemoteMediaServerSlavePoint> exceptPoints, Action cb)
    {
      BeginAddConnectedTerms(connectedTerms, exceptPoints, MediaDirection.SendOnly, cb);
    }

    /// <summary>
    /// Depth-first walk that appends to connectedTerms every term reachable from this point in the
    /// given direction. exceptPoints is the visited set: a point already in it calls back at once.
    /// Example: A links to B and B links back to A. A adds its terms and recurses into B, B adds
    /// its terms and recurses into A, that call finds A in the set and returns, B's counter reaches
    /// zero, and then A's cb fires.
    /// </summary>
    private void BeginAddConnectedTerms(List<LocalMediaTermDisposable> connectedTerms, List<RemoteMediaServerSlavePoint> exceptPoints,
      MediaDirection direction, Action cb)
    {
      Logs.WriteToLog(LogModule.ms, this, LogLevel.Debug, ">> RemoteMediaServerSlavePoint.BeginAddConnectedTerms(direction = {0})", direction);
      if (exceptPoints.Contains(this))
      {
        cb.Invoke();
        return;
      }
      // Marked visited before the asynchronous term fetch, so a cycle that comes back here during
      // the walk stops instead of recursing again.
      exceptPoints.Add(this);

      BeginGetAdditionalTerms
        (
        delegate(IAsyncResult ar)
        {
          List<LocalMediaTermDisposable> additionalTerms = EndGetAdditionalTerms(ar);
          Logs.WriteToLog(LogModule.ms, this, LogLevel.Debug, "   RemoteMediaServerSlavePoint.BeginAddConnectedTerms() additionalTerms.Count = {0}", additionalTerms.Count);
          foreach (LocalMediaTermDisposable temp in additionalTerms)
            if (temp != null)
              connectedTerms.Add(temp);

          // Counts every pending recursion before starting any of them. If a recursion completes
          // synchronously, it then decrements from the full total and cannot reach zero and fire
          // cb while other links are still unstarted.
          int numberOfCallbacksWaiting = 0;
          foreach (Stream stream in streams)
          {
            if (stream.inprocessConnectedPoint != null)
              if ((stream.DirectionFromThisPointToInprocessPoint & direction) != 0)
                numberOfCallbacksWaiting++;
          }
          // An RTP term takes part only when the stream has no in-process peer, its direction is
          // not None, and the last offer was not inactive.
          foreach (Stream stream in streams)
          {
            if (stream.RtpIsEnabled)
              if (stream.lastOfferedDirection != MediaDirection.None)
                connectedTerms.Add(stream.optionalRtpStream);
          }

          // Stays true when no stream leads to another point in this direction; in that case cb is
          // called here, since no recursion will call it.
          bool noCallbackWaiting = true;

          foreach (Stream stream in streams)
          {
            if (stream.inprocessConnectedPoint != null)
              if ((stream.DirectionFromThisPointToInprocessPoint & direction) != 0)
              {
                noCallbackWaiting = false;
                stream.inprocessConnectedPoint.BeginAddConnectedTerms(connectedTerms, exceptPoints,
                  direction,
                  delegate()
                  {
                    numberOfCallbacksWaiting--;
                    if (numberOfCallbacksWaiting == 0)
                      cb.Invoke();
                  });
              }
          }
          if (noCallbackWaiting)
            cb.Invoke();

        }
      );
    }

    /// <summary>
    /// Runs the source walk twice with fresh lists and keeps only terms found in both passes.
    /// Example: pass one finds {rtp0, player} and pass two finds {rtp0}, so the result is {rtp0}. A
    /// non-null exceptPoint is pre-seeded into both visited lists, so neither walk enters that
    /// point.
    /// </summary>
    private IAsyncResult BeginGetConnectedSourceTerms(RemoteMediaServerSlavePoint exceptPoint, AsyncCallback cb)
    {
      Logs.WriteToLog(LogModule.ms, this, LogLevel.Debug, ">> RemoteMediaServerSlavePoint.BeginGetConnectedSourceTerms(exceptPoint = '{0}')", exceptPoint);
      List<LocalMediaTermDisposable> connectedTerms1 = new List<LocalMediaTermDisposable>();
      List<LocalMediaTermDisposable> connectedTerms2 = new List<LocalMediaTermDisposable>();
      List<RemoteMediaServerSlavePoint> exceptPoints1 = new List<RemoteMediaServerSlavePoint>();
      List<RemoteMediaServerSlavePoint> exceptPoints2 = new List<RemoteMediaServerSlavePoint>();
      if (exceptPoint != null) { exceptPoints1.Add(exceptPoint); exceptPoints2.Add(exceptPoint); }

      Operation op = new Operation(cb);

      this.BeginAddConnectedSourceTerms(connectedTerms1, exceptPoints1,
        delegate()
        {
          this.BeginAddConnectedSourceTerms(connectedTerms2, exceptPoints2,
  delegate()
  {
    // Loops over a copy because terms are removed from connectedTerms1 inside the loop.
    foreach (var term in new List<LocalMediaTermDisposable>(connectedTerms1))
    {
      if (!connectedTerms2.Contains(term))
      {
        Logs.WriteToLog(LogModule.ms, this, LogLevel.Debug, "   RemoteMediaServerSlavePoint.BeginGetConnectedSourceTerms() !connectedTerms2.Contains({0})", term);
        connectedTerms1.Remove(term);
      }
    }

    op.DoCallback(connectedTerms1);
  }
  );
        }
        );

      return op;
    }

    private List<LocalMediaTermDisposable> EndGetConnectedSourceTerms(IAsyncResult ar)
    {
      // Each term is logged inside its own try, so an exception while reading one name is logged
      // and the remaining terms are still listed.
      List<LocalMediaTermDisposable> terms = (List<LocalMediaTermDisposable>)Operation.End(ar);
      StringBuilder sb = new StringBuilder("<< RemoteMediaServerSlavePoint.EndGetConnectedSourceTerms() returns terms: < ");
      foreach (var t in terms)
        try
        {
          if (!t.IsDisposed)
            sb.AppendFormat("{0}; ", (t != null) ? t.Term.Name : "!!null");
        }
        catch (Exception ex)
        {
          Logs.OnException(ex, this, "logging connected source terms",true);
        }
      sb.Append(">");
      Logs.WriteToLog(LogModule.ms, this, LogLevel.Debug, "{0}", sb);
      return terms;
    }

    /// <summary>
    /// Same two-pass intersection as BeginGetConnectedSourceTerms, but it walks with the SendOnly
    /// mask to collect destination terms.
    /// </summary>
    private IAsyncResult BeginGetConnectedDestinationTerms(RemoteMediaServerSlavePoint exceptPoint, AsyncCallback cb)
    {
      Logs.WriteToLog(LogModule.ms, this, LogLevel.Debug, ">> RemoteMediaServerSlavePoint.BeginGetConnectedDestinationTerms(exceptPoint = '{0}')", exceptPoint);
      List<LocalMediaTermDisposable> connectedTerms1 = new List<LocalMediaTermDisposable>();
      List<LocalMediaTermDisposable> connectedTerms2 = new List<LocalMediaTermDisposable>();
      List<RemoteMediaServerSlavePoint> exceptPoints1 = new List<RemoteMediaServerSlavePoint>();
      List<RemoteMediaServerSlavePoint> exceptPoints2 = new List<RemoteMediaServerSlavePoint>();
      if (exceptPoint != null) { exceptPoints1.Add(exceptPoint); exceptPoints2.Add(exceptPoint); }

      Operation op = new Operation(cb);

      this.BeginAddConnectedDestinationTerms(connectedTerms1, exceptPoints1,
        delegate()
        {
          this.BeginAddConnectedDestinationTerms(connectedTerms2, exceptPoints2,
  delegate()
  {
    foreach (var term in new List<LocalMediaTermDisposable>(connectedTerms1))
    {
      if (!connectedTerms2.Contains(term))
      {
        Logs.WriteToLog(LogModule.ms, this, LogLevel.Debug, "   RemoteMediaServerSlavePoint.BeginGetConnectedDestinationTerms() !connectedTerms2.Contains({0})", term);
        connectedTerms1.Remove(term);
      }
    }

    op.DoCallback(connectedTerms1);
  }
  );
        }
        );

      return op;
    }

    private List<LocalMediaTermDisposable> EndGetConnectedDestinationTerms(IAsyncResult ar)
    {
      List<LocalMediaTermDisposable> terms = (List<LocalMediaTermDisposable>)Operation.End(ar);
      StringBuilder sb = new StringBuilder("<< RemoteMediaServerSlavePoint.EndGetConnectedDestinationTerms() returns terms: < ");
      foreach (var t in terms)
        if (!t.IsDisposed)
          sb.AppendFormat("{0}; ", (t != null) ? t.Term.Name : "!!null");
      sb.Append(">");
      Logs.WriteToLog(LogModule.ms, this, LogLevel.Debug, "{0}", sb);
      return terms;
    }
    #endregion

    #region player and recorder

    /// <summary>
    /// Replaces any running announcement, point-level or on any stream, with a new point-level
    /// player that plays PCMA. The media lock covers stopping the old player and starting the new
    /// one, and the finally block releases it even if construction throws. The new player is
    /// connected to destinations in OnPlayerStarted.
    /// </summary>
    private void StartAnnouncement(string descriptor, int repeatCount)
    {
      AssertIsNotDisposed();
      string ident = string.Format("{0}.StartAnnouncement",this);
      try
      {
        rms.MG.LockMedia(ident);
        StopAnnouncement();

        player = new LocalPlayer(descriptor, repeatCount, name + ".player",rms.MG, StaticObjects.DefaultSettings);
        player.Play(PayloadType.PCMA, OnPlayerStarted, player_Stopped);
      }
      finally
      {
        rms.MG.UnlockMedia(ident);
      }
    }

    private void StartAnnouncementOfStream(string descriptor, int repeatCount, int streamIndex)
    {
      AssertIsNotDisposed();
      string ident = string.Format("{0}.StartAnnouncementOfStream", this);
      try
      {
        rms.MG.LockMedia(ident);
        // StopAnnouncement runs before the index check, so an invalid index still stops the
        // current announcements before the ArgumentException.
        StopAnnouncement();
        if (streamIndex < 0 || streamIndex >= streams.Count)
          throw new ArgumentException(string.Format("invalid stream index {0}", streamIndex));
        streams[streamIndex].StartAnnouncement(descriptor, repeatCount,
          delegate(Exception exc)
          {
            // A null sipUA means the session has ended, so the stop notification is dropped.
            if (sipUA == null)
              return;
            if (exc == null)
              sipUA.SendInfo(MscmlProcedures.Generate(MscmlCommandNames.announcementStopped));
            else
              sipUA.SendInfo(MscmlProcedures.Generate(MscmlCommandNames.announcementStopped, MscmlAttributeNames.errorMessage, exc.Message));
          }
        );
      }
      finally
      {
        rms.MG.UnlockMedia(ident);
      }
    }

    /// <summary>
    /// Connects the started player to every live destination term except itself and any term whose
    /// name ends in ".recognizer", so the announcement reaches RTP and recorders but not the speech
    /// recognizer. The lock spans the callback only if the walk completes synchronously.
    /// </summary>
    private void OnPlayerStarted(LocalMediaTermDisposable src)
    {
      AssertIsNotDisposed();
      string ident = string.Format("{0}.OnPlayerStarted", this);
      try
      {
        rms.MG.LockMedia(ident);
        BeginGetConnectedDestinationTerms(null,
          delegate(IAsyncResult ar)
          {
            List<LocalMediaTermDisposable> dstTerms = EndGetConnectedDestinationTerms(ar);
            foreach (LocalMediaTermDisposable dstTerm in dstTerms)
              if (!src.IsDisposed && !dstTerm.IsDisposed && (src.Term != dstTerm.Term))
                if (!dstTerm.Term.Name.EndsWith(".recognizer"))
                  src.Term.CreateConnection(dstTerm.Term, true);
          }
        );
      }
      finally
      {
        rms.MG.UnlockMedia(ident);
      }
    }

    /// <summary>
    /// Clears the point player, then reports announcementStopped, adding errorMessage when the
    /// player stopped with an exception.
    /// </summary>
    private void player_Stopped(Exception exc)
    {
      if (sipUA == null)
        return;

      player = null;
      if (exc == null)
        sipUA.SendInfo(MscmlProcedures.Generate(MscmlCommandNames.announcementStopped));
      else
        sipUA.SendInfo(MscmlProcedures.Generate(MscmlCommandNames.announcementStopped, MscmlAttributeNames.errorMessage, exc.Message));
    }

    /// <summary>
    /// Stops the point-level player and the player of every stream.
    /// </summary>
    private void StopAnnouncement()
    {
      AssertIsNotDisposed();
      if (player != null)
      {
        player.Dispose();
        player = null;
      }
      foreach (Stream stream in this.streams)
        stream.StopAnnouncement();
    }

    /// <summary>
    /// Adds a new point-level recorder without stopping earlier ones, so several recorders can run
    /// at once until StopRecord. The recorder becomes a destination of every live source term found
    /// by the walk. If StopRecord disposes it before the walk completes, the IsDisposed check skips
    /// the wiring.
    /// </summary>
    private void StartRecord(Uri uri, OperationCompletedEventHandler cb)
    {
      AssertIsNotDisposed();
      string ident = string.Format("{0}.StartRecord", this);
      try
      {
        rms.MG.LockMedia(ident);

        LocalRecorder recorder = new LocalRecorder(name + ".recorder", rms.MG, StaticObjects.DefaultSettings, uri, null, null, cb);
        recorders.Add(recorder);
        Logs.WriteToLog(LogModule.ms, this, LogLevel.Debug, "point created recorder {0}", recorder);
        this.BeginGetConnectedSourceTerms(null,
          delegate(IAsyncResult ar)
          {
            if (recorder.IsDisposed)
              return;

            List<LocalMediaTermDisposable> srcTerms = EndGetConnectedSourceTerms(ar);
            foreach (LocalMediaTermDisposable srcTerm in srcTerms)
              if (srcTerm != recorder.LocalMediaTerm)
                if (!srcTerm.IsDisposed)
                  srcTerm.Term.CreateConnection(recorder.LocalMediaTerm.Term, true);
          }
        );
      }
      finally
      {
        rms.MG.UnlockMedia(ident);
      }
    }

    private void StopRecord()
    {
      AssertIsNotDisposed();
      foreach (LocalRecorder recorder in this.recorders)
        recorder.Dispose();

      recorders.Clear();
    }

    /// <summary>
    /// Per-stream recording; the index is checked while the media lock is held, and
    /// Stream.StartRecord replaces any recorder that stream already has.
    /// </summary>
    private void StartRecordForStream(int streamIndex, Uri uri, OperationCompletedEventHandler cb)
    {
      string ident = string.Format("{0}.StartRecordForStream", this);
      try
      {
        rms.MG.LockMedia(ident);
        AssertIsNotDisposed();
        if (streamIndex < 0 || streamIndex >= streams.Count)
          throw new ArgumentException(string.Format("invalid stream index {0}", streamIndex));
        streams[streamIndex].StartRecord(uri, cb);
      }
      finally
      {
        rms.MG.UnlockMedia(ident);
      }
    }

    private void StopRecordForStream(int streamIndex)
    {
      AssertIsNotDisposed();
      if (streamIndex < 0 || streamIndex >= streams.Count)
        throw new ArgumentException(string.Format("invalid stream index {0}", streamIndex));
      streams[streamIndex].StopRecord();
    }

    /// <summary>
    /// Passes through to the stream's RTP term; the stream must have a live RTP term or
    /// Stream.CreateVoiceProcessor throws.
    /// </summary>
    private void CreateVoiceProcessorForStream(int streamIndex, double expandRatio, string callDescriptor, string streamDirection)
    {
      AssertIsNotDisposed();
      if (streamIndex < 0 || streamIndex >= streams.Count)
        throw new ArgumentException(string.Format("invalid stream index {0}", streamIndex));
      streams[streamIndex].CreateVoiceProcessor(expandRatio, callDescriptor, streamDirection);
    }

    /// <summary>
    /// Keeps at most one recognizer, so the previous one is disposed first. Recognized text comes
    /// back through ISpeechRecognitionEventHandler. Only live source terms that are RTP terms feed
    /// it, so players and recorders never reach it.
    /// </summary>
    private void StartSR(string commandListName, string sourceDescriptor)
    {
      AssertIsNotDisposed();
      StopSR();
      recognizer = new LocalMediaTermDisposable(this.rms.MG.CreateLocalSpeechRecognizer(name + ".recognizer", StaticObjects.DefaultSettings, commandListName, sourceDescriptor, this));
      // the callback connects the recognizer started here: none once it is stopped, never a newer one
      LocalMediaTermDisposable startedRecognizer = recognizer;
      BeginGetConnectedSourceTerms(null,
          delegate(IAsyncResult ar)
          {
            if (startedRecognizer.IsDisposed)
              return;

            List<LocalMediaTermDisposable> srcTerms = EndGetConnectedSourceTerms(ar);
            foreach (LocalMediaTermDisposable srcTerm in srcTerms)
              if (srcTerm != startedRecognizer)
                if ((!srcTerm.IsDisposed) && (srcTerm.Term is ILocalRTPTerm))
                  srcTerm.Term.CreateConnection(startedRecognizer.Term, true);
          }
        );
    }

    private void StopSR()
    {
      if (recognizer != null)
      {
        recognizer.Dispose();
        recognizer = null;
      }
    }
    #endregion

    /// <summary>
    /// Sends the digit on every stream whose RTP term supports RFC 2833; other streams are skipped,
    /// and a point with no streams sends nothing.
    /// </summary>
    private void SendRfc2833Dtmf(string digit)
    {
      foreach (Stream stream in this.streams)
        if (stream.optionalRtpStream != null && stream.optionalRtpStream.RTPTerm.CanSendDTMFWithRFC2833)
          stream.optionalRtpStream.RTPTerm.SendRFC2833Digit(digit);
    }

    #region ISpeechRecognitionEventHandler Members

    /// <summary>
    /// Forwards the text as a recognizedText INFO; exceptions are logged here and do not reach the
    /// recognizer.
    /// </summary>
    void ISpeechRecognitionEventHandler.OnSpeechCommandRecognized(string text)
    {
      try
      {
        AssertIsNotDisposed();
        Logs.WriteToLog(LogModule.ms, this, LogLevel.Debug, "point recognized text '{0}'", text);
        sipUA.SendInfo(MscmlProcedures.Generate(MscmlCommandNames.recognizedText, MscmlAttributeNames.text, text));
      }
      catch (Exception e)
      {
        Logs.OnException(e, this, "processing recognized command",true);
      }
    }
    #endregion

    #region ISIPUserAgentManager Members

    /// <summary>
    /// Only Disconnected is acted on. The agent is released and nulled before Dispose, so Dispose
    /// skips EndSession on a session that has already ended.
    /// </summary>
    void ISIPUserAgentManager.OnStateChanged(SessionState state, StatusCode status, string causeText, string remoteContact, IMessageHeaders headers)
    {
      try
      {
        switch (state)
        {
          case SessionState.Disconnected:
            Marshal.ReleaseComObject(sipUA);
            sipUA = null;
            Dispose();
            break;
        }
      }
      catch (Exception ex)
      {
        Logs.OnException(ex, this, null,true);
      }
    }

    /// <summary>
    /// The body is parsed as MSCML, and each child element is one command run in document order.
    /// Enum.Parse maps the element name without ignoring case, so an unknown name throws. Any
    /// exception ends processing of the remaining commands and is logged with the whole body. Known
    /// names that have no case below are ignored.
    /// </summary>
    void ISIPUserAgentManager.OnReceivedInfo(string messageBody)
    {
      Logs.WriteToLog(LogModule.debug, this, LogLevel.Debug, "===   >>RMS.OnReceivedInfo()");
      try
      {
        XmlElement mscmlConfirmation = MscmlProcedures.Parse(messageBody);
        XmlElement[] commands = XmlHelper.GetSubElements(mscmlConfirmation);
        foreach (XmlElement command in commands)
        {
          MscmlCommandNames commandName = (MscmlCommandNames)Enum.Parse(typeof(MscmlCommandNames), command.Name);
          switch (commandName)
          {
            case MscmlCommandNames.startAnnouncement:
              {
                string descriptor =  command.GetAttribute(MscmlAttributeNames.descriptor.ToString());
                // XmlElement.GetAttribute returns an empty string for a missing attribute, so a
                // missing repeatCount makes Int32.Parse throw.
                int repeatCount = Int32.Parse(command.GetAttribute(MscmlAttributeNames.repeatCount.ToString()));
                // A non-empty streamIndex sends the announcement to that stream's RTP term;
                // without one the point-level player is used.
                if (!string.IsNullOrEmpty(command.GetAttribute(MscmlAttributeNames.streamIndex.ToString())))
                {
                  int streamIndex = Int32.Parse(command.GetAttribute(MscmlAttributeNames.streamIndex.ToString()));
                  Logs.WriteToLog(LogModule.ms, this, LogLevel.Info, "point starting announcement for stream {0} on MSCML request (descriptor = '{1}')", streamIndex, descriptor);
                  StartAnnouncementOfStream(descriptor, repeatCount, streamIndex);
                }
                else
                {
                  Logs.WriteToLog(LogModule.ms, this, LogLevel.Info, "point starting announcement on MSCML request (descriptor = '{0}')", descriptor);
                  StartAnnouncement(descriptor, repeatCount);
                }
              }
              break;
            case MscmlCommandNames.stopAnnouncement:
              {
                Logs.WriteToLog(LogModule.ms, this, LogLevel.Info, "point stoping announcement on MSCML request");
                StopAnnouncement();
                break;
              }
            case MscmlCommandNames.startRecord:
              {
                Uri uri = new Uri(XmlHelper.GetAttributeValue(command, MscmlAttributeNames.uri.ToString()));
                // Completion is queued to StaticObjects.Processor instead of being sent inline,
                // and it is dropped if the point has been disposed by the time it runs.
                OperationCompletedEventHandler cb =
                  delegate(Exception exc)
                  {
                    StaticObjects.Processor.Enqueue(
                      delegate()
                      {
                        if (isDisposed)
                          return;
                        if (exc == null)
                          sipUA.SendInfo(MscmlProcedures.Generate(MscmlCommandNames.emailOperationCompleted));
                        else
                          sipUA.SendInfo(MscmlProcedures.Generate(MscmlCommandNames.emailOperationCompleted, MscmlAttributeNames.errorMessage, exc.Message));
                      }
                      );
                  };
                if (!string.IsNullOrEmpty(command.GetAttribute(MscmlAttributeNames.streamIndex.ToString())))
                {
                  int streamIndex = Int32.Parse(command.GetAttribute(MscmlAttributeNames.streamIndex.ToString()));
                  Logs.WriteToLog(LogModule.ms, this, LogLevel.Info, "point starting record for stream index = {0} on MSCML request '{1}')", streamIndex, uri);
                  StartRecordForStream(streamIndex, uri, cb);
                }
                else
                {
                  Logs.WriteToLog(LogModule.ms, this, LogLevel.Info, "point starting record on MSCML request (uri = '{0}')", uri);
                  StartRecord(uri, cb);
                }
              }
              break;
            case MscmlCommandNames.stopRecord:
              {
                if (!string.IsNullOrEmpty(command.GetAttribute(MscmlAttributeNames.streamIndex.ToString())))
                {
                  int streamIndex = Int32.Parse(command.GetAttribute(MscmlAttributeNames.streamIndex.ToString()));
                  Logs.WriteToLog(LogModule.ms, this, LogLevel.Info, "point stoping record for stream index = {0} on MSCML request", streamIndex);
                  StopRecordForStream(streamIndex);
                }
                else
                {
                  Logs.WriteToLog(LogModule.ms, this, LogLevel.Info, "point stoping record on MSCML request");
                  StopRecord();
                }
              }
              break;
            case MscmlCommandNames.startSR:
              {
                // The callDescriptor attribute is passed to StartSR as its sourceDescriptor.
                string commandListName = command.GetAttribute(MscmlAttributeNames.commandListName.ToString());
                string callDescriptor = command.GetAttribute(MscmlAttributeNames.callDescriptor.ToString());
                Logs.WriteToLog(LogModule.ms, this, LogLevel.Info, "point starting record on MSCML request (commandListName = '{0}')", commandListName);
                StartSR(commandListName, callDescriptor);
              } break;
            case MscmlCommandNames.stopSR:
              {
                Logs.WriteToLog(LogModule.ms, this, LogLevel.Info, "point stoping SR on MSCML request");
                StopSR();
              }
              break;
            case MscmlCommandNames.createVoiceProcessor:
              {
                // Commas become dots and the text is parsed with en-US culture, so "1,5" and "1.5"
                // both give 1.5.
                double expandRatio = double.Parse(command.GetAttribute(MscmlAttributeNames.expandRatio.ToString()).Replace(',', '.'), new System.Globalization.CultureInfo("en-US"));
                Logs.WriteToLog(LogModule.ms, this, LogLevel.Info, "point creating voice processor on MSCML request (expandRatio = '{0}')", expandRatio);
                // Here streamIndex is required; a missing attribute parses an empty string and
                // throws.
                CreateVoiceProcessorForStream(
                                  Int32.Parse(command.GetAttribute(MscmlAttributeNames.streamIndex.ToString())),
                                  expandRatio,
                                  command.GetAttribute(MscmlAttributeNames.callDescriptor.ToString()),
                                  command.GetAttribute(MscmlAttributeNames.streamDirection.ToString())
                                  );
              } break;
            case MscmlCommandNames.sendDtmfRfc2833:
              {
                string digit = command.GetAttribute(MscmlAttributeNames.digit.ToString());
                Logs.WriteToLog(LogModule.ms, this, LogLevel.Info, "point sending RFC2833 DTMF on MSCML request (digit = '{0}')", digit);
                SendRfc2833Dtmf(digit);
              } break;
          }
        }
      }
      catch (Exception exc)
      {
        Logs.OnException(exc, this, "processing SIP INFO:\r\n" + messageBody,false);
      }

      Logs.WriteToLog(LogModule.debug, this, LogLevel.Debug, "===   <<RMS.OnReceivedInfo()");
    }

    /// <summary>
    /// An incoming UPDATE counts as a session refresh.
    /// </summary>
    void ISIPUserAgentManager.OnReceivedUpdate()
    {
      try
      {
        if (sessionTimer != null)
          sessionTimer.OnSessionRefreshed();
      }
      catch (Exception exc)
      {
        Logs.OnException(exc, this, "processing UPDATE request",true);
      }
    }

    void ISIPUserAgentManager.OnUpdateTransactionEnded(StatusCode statusCode, string text)
    {
      try
      {
        // Any 2xx response, or 405 Method Not Allowed, counts as a refresh; for example 200 / 100
        // and 299 / 100 both give 2.
        if (((int)statusCode / 100 == 2) || (statusCode == StatusCode.MethodNotAllowed))
          sessionTimer.OnSessionRefreshed();
      }
      catch (Exception exc)
      {
        Logs.OnException(exc, this, null,true);
      }
    }

    void ISIPUserAgentManager.OnTransfer(string referTo, string referredBy, IReferee referee)
    {
    }

    #endregion

    #region ISDPAgent Members

    void ISDPAgent.Offer(ISessionDescription _offer, ISDPOfferer offerer)
    {
      try
      {
        int delayMs = StaticObjects.GetSettingsIntValue(SettingsNames.MediaServerDelayEmulationTimeMs, 0);
        if (delayMs != 0)
        {
          // The mean delay equals the setting; with delayMs 200 and a random draw of 0.5, -ln(0.5)
          // × 200 ≈ 138.6, so the thread sleeps 138 ms.
          int randomDelayMs = (int)GenerateExponentiallyDistributedRandomValue(delayMs);
          Logs.WriteToLog(LogModule.ms, this, LogLevel.Debug, "emulating delay {0}ms", randomDelayMs);
          System.Threading.Thread.Sleep(randomDelayMs);
        }

        SessionDescription offer = SessionDescription.Parse(_offer);
        // The COM offer is released as soon as it has been parsed into a managed
        // SessionDescription.
        Marshal.ReleaseComObject(_offer);

        if (!receivedInitialOffer)
        {
          receivedInitialOffer = true;
          // The Stream constructor starts its own offer processing; the stream is added to streams
          // after the constructor returns, so its name uses index 0.
          Stream stream = new Stream(rms, this, offer.streams[0],
            delegate(IAsyncResult ar)
            {
              MediaStreamDescription answer = Stream.EndSdpOffer(ar);
              offerer.Answer(this, answer.GetSessionDescription(name), (StatusCode)StaticObjects.GetSettingsIntValue(SettingsNames.InitialResponseStatusCode, (int)StatusCode.SessionProgress),null);
              Marshal.ReleaseComObject(offerer);

              // The Server header carries the assembly version; the session timer adds its headers
              // before the agent moves to 200 OK.
              MessageHeaders additionalHeaders = new MessageHeaders("Server", string.Format("SeldaLix.SIP v.{0}", StaticObjects.AssemblyVersion));
              sessionTimer.OnSending2xxResponseAtUAS(additionalHeaders);
              sipUA.ChangeEarlyStatusUAS(StatusCode.OK, null,  additionalHeaders);
            }
          );
          streams.Add(stream);
        }
        else
        {
          // Each answer fills the slot of its own index, and answersCount is increased with
          // Interlocked, so whichever callback finishes last sends the combined answer. Example:
          // with three media lines the counter goes 1, 2, 3, and the callback that makes it 3
          // calls AnswerToOffer.
          MediaStreamDescription[] answerStreamsDescriptions = new MediaStreamDescription[offer.streams.Count];
          long answersCount = 0;

          for (int i = 0; i < offer.streams.Count; i++)
            if (i >= streams.Count)
            {
              // A `for` loop shares i across iterations, so the callback captures a per-iteration
              // copy.
              int newStreamIndex = i;
              Stream stream = new Stream(rms, this, offer.streams[i],
                delegate(IAsyncResult ar)
                {
                  try
                  {
                    answerStreamsDescriptions[newStreamIndex] = Stream.EndSdpOffer(ar);
                  }
                  catch (Exception exc)
                  {
                    Logs.OnException(exc, this, "processing SDP offer",true);
                    // A failed stream answers 500 at once and never increments answersCount, so
                    // AnswerToOffer is not reached for this offer.
                    offerer.Answer(this, null, StatusCode.ServerInternalError, exc.Message);
                    Marshal.ReleaseComObject(offerer);
                    return;
                  }
                  if (Interlocked.Increment(ref answersCount) >= offer.streams.Count)
                    AnswerToOffer(offerer, answerStreamsDescriptions);
                }
              );
              streams.Add(stream);
            }
            else
            {
              int streamIndex = i;
              Stream stream = streams[streamIndex];
              MediaStreamDescription msd = offer.streams[streamIndex];
              stream.BeginSdpOffer(msd,
                delegate(IAsyncResult ar)
                {
                  try
                  {
                    answerStreamsDescriptions[streamIndex] = Stream.EndSdpOffer(ar);
                  }
                  catch (Exception exc)
                  {
                    Logs.OnException(exc, this, "processing SDP offer",true);
                    offerer.Answer(this, null, StatusCode.ServerInternalError, exc.Message);
                    Marshal.ReleaseComObject(offerer);
                    return;
                  }

                  if (Interlocked.Increment(ref answersCount) >= offer.streams.Count)
                    AnswerToOffer(offerer, answerStreamsDescriptions);
                }
              );
            }
        }
        rms.DumpPoints();
      }
      catch (Exception exc)
      {
        // Synchronous failures are answered from the StaticObjects.Processor queue. A COMException
        // with TooManyObjects gives 503 "no free RTP terms"; any other exception gives 500.
        StaticObjects.Processor.Enqueue(
          delegate()
          {
            if (exc is COMException && ((COMException)exc).ErrorCode == (int)HResultCodes.TooManyObjects)
            {
              Logs.WriteToLog(LogModule.ms, this, LogLevel.Warning, "cannot process SDP offer: no free RTP terms");
              offerer.Answer(this, null, StatusCode.ServiceUnavailable, "no free RTP terms");
            }
            else
            {
              Logs.OnException(exc, this, "processing SDP offer",true);
              offerer.Answer(this, null, StatusCode.ServerInternalError, null);
            }
            Marshal.ReleaseComObject(offerer);
          }
        );
      }
    }

    /// <summary>
    /// Inverse-transform sampling: -ln(U) × scale with U from NextDouble in [0, 1). The U == 0
    /// check avoids ln(0), which is infinite.
    /// </summary>
    private static double GenerateExponentiallyDistributedRandomValue(double scaleParameter)
    {
      if (scaleParameter == 0)
        return 0;
      double rnd = new Random().NextDouble();
      if (rnd == 0)
        return 0;
      return -Math.Log(rnd) * scaleParameter;
    }

    /// <summary>
    /// Joins the per-stream answers in index order into one description and answers 200 OK, then
    /// releases the offerer.
    /// </summary>
    private void AnswerToOffer(ISDPOfferer offerer, MediaStreamDescription[] answerStreamsDescriptions)
    {
      SessionDescription answer = new SessionDescription(name, new List<MediaStreamDescription>(answerStreamsDescriptions));
      offerer.Answer(this, answer, StatusCode.OK, null);
      Marshal.ReleaseComObject(offerer);
    }

    void ISDPAgent.CancelLastOffer()
    {
      throw new Exception("The method or operation is not implemented.");
    }

    #endregion

    /// <summary>
    /// Advertises in-process connection: the Inprocess payload type goes first, an rtpmap names it
    /// "inprocessconnection", and an fmtp carries this point's id. Stream.BeginSdpOffer reads that
    /// value back with GetEncodingParameter and resolves it as a Guid in rms.points.
    /// </summary>
    private void AddInprocessConnectionCapabilityToStreamDescription(MediaStreamDescription ms)
    {
      ms.payloadTypes.Insert(0, PayloadType.Inprocess);
      ms.AttributeLines.Add(string.Format("a=rtpmap:{0} {1}", (int)PayloadType.Inprocess, "inprocessconnection"));
      ms.AttributeLines.Add(string.Format("a=fmtp:{0} {1}", (int)PayloadType.Inprocess, id));
    }

    /// <summary>
    /// Each call moves the session timer forward by one second and runs every stream's idle check,
    /// so the timer only measures time correctly if this is called once per second.
    /// </summary>
    public void OnTimer1s()
    {
      this.sessionTimer.OnTimer(new TimeSpan(0, 0, 1));
      foreach (Stream stream in this.streams)
        stream.OnTimer1s();
    }


    #region sessionTimer event handlers

    /// <summary>
    /// Dispose ends the SIP session with 200 OK because sipUA is still set at this point.
    /// </summary>
    private void sessionTimer_Expired(StatusCode statusCode, string text)
    {
      try
      {
        AssertIsNotDisposed();
        Logs.WriteToLog(LogModule.ms, this, LogLevel.Warning, "session timer is expired");
        this.Dispose();
      }
      catch (Exception exc)
      {
        Logs.OnException(exc, this, "processing session expiry",true);
      }
    }

    /// <summary>
    /// Sends an UPDATE; its result comes back through OnUpdateTransactionEnded, which refreshes the
    /// timer on 2xx or 405.
    /// </summary>
    private void sessionTimer_Refresh()
    {
      try
      {
        AssertIsNotDisposed();
        this.sipUA.SendUpdateRequest();
      }
      catch (Exception exc)
      {
        Logs.OnException(exc, this, "refreshing call",true);
      }
    }

    #endregion


    #region Stream

    /// <summary>
    /// One media line of the point. It holds either an RTP term (created on the first non-fax
    /// offer) or fax state, plus its own player, recorder and optional debug recorders, and it can
    /// link in-process to another point named in the offer.
    /// </summary>
    public class Stream : IDisposable, IRFC2833EventHandler
    {
      private readonly string name;
      /// <summary>
      /// Null until the first offer that is not handled as fax; while an in-process peer is set it
      /// is kept but its direction is set to None and its connections are dropped.
      /// </summary>
      public LocalRTPTermDisposable optionalRtpStream;
      private ILocalMediaTerm debugRecorderRX;
      private ILocalMediaTerm debugRecorderTX;
      private LocalPlayer player;

      public MediaDirection lastOfferedDirection;
      /// <summary>
      /// Opposite of the offer's direction attribute. Its ReceiveOnly and SendOnly bits decide
      /// which connections the walks and UpdateConnectionsWithInprocessPoints create or destroy.
      /// </summary>
      private MediaDirection directionFromThisPointToInprocessPoint;
      public MediaDirection DirectionFromThisPointToInprocessPoint
      {
        get
        {
          return directionFromThisPointToInprocessPoint;
        }
      }
      /// <summary>
      /// False whenever an in-process peer is set; otherwise true only if an RTP term exists and
      /// the direction is not None.
      /// </summary>
      public bool RtpIsEnabled
      {
        get
        {
          if (inprocessConnectedPoint != null)
            return false;
          return optionalRtpStream != null && (directionFromThisPointToInprocessPoint != MediaDirection.None);
        }
      }
      private readonly RemoteMediaServerSlavePoint thisPoint;
      private readonly RemoteMediaServer rms;
      private readonly List<LocalRecorder> recorders = new List<LocalRecorder>();
      /// <summary>
      /// Set from the offer's inprocessconnection parameter;
      /// BeginDestroyConnectionsWithInprocessPoints clears it.
      /// </summary>
      public RemoteMediaServerSlavePoint inprocessConnectedPoint;

      #region creation

      public Stream(RemoteMediaServer rms, RemoteMediaServerSlavePoint thisPoint, MediaStreamDescription initialSdpOffer, AsyncCallback userCallback)
      {
        // The name uses the stream count before this stream is added, which is its future index.
        this.name = string.Format("{0}.stream{1}", thisPoint, thisPoint.streams.Count);
        this.thisPoint = thisPoint;
        this.rms = rms;
        BeginSdpOffer(initialSdpOffer,
          delegate(IAsyncResult ar)
          {
            MediaStreamDescription answer = EndSdpOffer(ar);
            Logs.WriteToLog(LogModule.ms_i, this, LogLevel.Trace, "created stream on sdp offer\r\n{0}\r\nanswer = \r\n{1}", initialSdpOffer.GetSessionDescription(""), answer.GetSessionDescription(""));
            userCallback(ar);
          }
        );
      }

      /// <summary>
      /// Records the received and sent audio of the RTP term into WAV files under the
      /// DebugMediaPath setting. The files go in a year_month_day folder, then an hour folder, with
      /// hour_minute_second and the stream name in the file name. Any error is logged and the
      /// stream still works.
      /// </summary>
      private void CreateDebugRecorders(ILocalMediaTerm rtp)
      {
        StaticObjects.ReportMainThreadIsAlive();
        try
        {
          DateTime now = DateTime.Now;
          string debugMediaPath = StaticObjects.GetSettingsStringValue(SettingsNames.DebugMediaPath, @"c:\debug_media");
          string dir = Path.Combine(debugMediaPath, string.Format("{0}_{1:D2}_{2:D2}", now.Year, now.Month, now.Day));
          dir = Path.Combine(dir, string.Format("{0:D2}", now.Hour));
          string fileNameRX = Path.Combine(dir, string.Format("{0:D2}_{1:D2}_{2:D2}_{3}_RX.wav", now.Hour, now.Minute, now.Second, this.name));
          string fileNameTX = Path.Combine(dir, string.Format("{0:D2}_{1:D2}_{2:D2}_{3}_TX.wav", now.Hour, now.Minute, now.Second, this.name));

          // Each recorder is created at most once per stream, so later offers keep the files
          // already open.
          if (debugRecorderRX == null)
          {
            debugRecorderRX = this.rms.MG.CreateLocalRecorderWAVPCMA(string.Format("{0}_debug_recorder_RX", this.name), StaticObjects.DefaultSettings, fileNameRX);
            rtp.CreateConnection(debugRecorderRX, true);
          }
          if (debugRecorderTX == null)
          {
            debugRecorderTX = this.rms.MG.CreateLocalRecorderWAVPCMA(string.Format("{0}_debug_recorder_TX", this.name), StaticObjects.DefaultSettings, fileNameTX);
            // The boolean chooses the side of the RTP term that is connected, matching the RX and
            // TX file names.
            rtp.CreateConnection(debugRecorderTX, false);
          }
        }
        catch (Exception exc)
        {
          Logs.OnException(exc, this, "creating debug recorders",true);
        }

        StaticObjects.ReportMainThreadIsAlive();
      }

      /// <summary>
      /// Each recorder is destroyed and its COM object released; both fields end up null even if
      /// they were never created.
      /// </summary>
      private void DestroyDebugRecorders()
      {
        if (debugRecorderTX != null)
        {
          debugRecorderTX.Destroy();
          Marshal.ReleaseComObject(debugRecorderTX);
        }
        debugRecorderTX = null;

        if (debugRecorderRX != null)
        {
          debugRecorderRX.Destroy();
          Marshal.ReleaseComObject(debugRecorderRX);
        }
        debugRecorderRX = null;
      }

      #endregion

      public override string ToString()
      {
        return name;
      }

      /// <summary>
      /// For a receiving RTP stream with no fax session, an idle time over 10000 ms sends
      /// idleMediaDetected with the idle time and this stream's index. The INFO is sent again on
      /// every later tick while IdleTime stays above the limit and the point is not disposed.
      /// </summary>
      public void OnTimer1s()
      {
        if (RtpIsEnabled)
          if ((directionFromThisPointToInprocessPoint & MediaDirection.ReceiveOnly) != 0 && faxSession == null)
          {
            int idleTime = this.optionalRtpStream.RTPTerm.IdleTime;
            if (idleTime > 10000)
              if (!this.thisPoint.isDisposed)
              {
                int index = thisPoint.streams.IndexOf(this);
                Logs.WriteToLog(LogModule.ms_i, this, LogLevel.Debug, ">> ISIPUserAgent.SendInfo(idleMediaDetected) idleTime = {0}ms, index = {1}", idleTime, index);
                Dictionary<MscmlAttributeNames, string> parameters = new Dictionary<MscmlAttributeNames, string>();
                parameters.Add(MscmlAttributeNames.idleMediaTimeMs, idleTime.ToString());
                parameters.Add(MscmlAttributeNames.streamIndex, index.ToString());
                this.thisPoint.sipUA.SendInfo(MscmlProcedures.Generate(MscmlCommandNames.idleMediaDetected, parameters, null));
              }
          }
      }

      /// <summary>
      /// Compared with each new offer so that an identical repeat only re-sends the answer.
      /// </summary>
      private MediaStreamDescription lastOffer;

      /// <summary>
      /// Records the offered direction. For a changed offer it removes the old in-process links,
      /// then either takes the fax path or resolves the in-process peer, creates the RTP term if
      /// needed, and wires it. With a peer, RTP is muted; otherwise the remote SDP is applied and
      /// local sources and destinations are connected. The answer comes from AnswerToSdpOffer. An
      /// unchanged offer is answered at once.
      /// </summary>
      public IAsyncResult BeginSdpOffer(MediaStreamDescription offer, AsyncCallback userCallback)
      {
        Logs.WriteToLog(LogModule.ms_i, this, LogLevel.Trace, ">> Stream.BeginSdpOffer() offer = \r\n{0}", offer);

        // Updated even for repeated offers; BeginAddConnectedTerms leaves the RTP term out while
        // this is None.
        lastOfferedDirection = offer.MediaDirection;
        Operation op = new Operation(userCallback);
        if (lastOffer == null || !lastOffer.Equals(offer))
        {
          lastOffer = offer;
          directionFromThisPointToInprocessPoint = MediaDirectionProcedures.GetOppositeDirection(offer.MediaDirectionAttributeLine);
          // Old in-process links go first, so the peer named by this offer starts from a clean
          // state.
          BeginDestroyConnectionsWithInprocessPoints(
            delegate()
            {
              // When the fax path takes the offer it completes op itself, and AnswerToSdpOffer is
              // not called.
              if (!BeginProcessFaxOffer(offer, op))
              {
              string inprocessConnectedPointStr = offer.GetEncodingParameter("inprocessconnection");
              // An id that is not in rms.points leaves inprocessConnectedPoint null, because
              // TryGetValue writes the default on a miss; text that is not a Guid makes new Guid
              // throw.
              if (inprocessConnectedPointStr != null)
                if (this.rms.points.TryGetValue(new Guid(inprocessConnectedPointStr), out this.inprocessConnectedPoint))
                {
                  Logs.WriteToLog(LogModule.ms, this, LogLevel.Debug, "   Stream.BeginSdpOffer() offer specifies inprocessConnectedPoint = {0}", inprocessConnectedPoint);
                  Logs.WriteToLog(LogModule.ms, this, LogLevel.Debug, "   Stream.BeginSdpOffer()  modifying connections from this point = {0} to inprocessConnectedPoint = {1}", thisPoint, inprocessConnectedPoint);
                  this.UpdateConnectionsWithInprocessPoints();
                }
              if (optionalRtpStream == null)
              {
                Logs.WriteToLog(LogModule.ms, this, LogLevel.Debug, "   Stream.BeginSdpOffer() creating RTP stream and debug recorders");
                // The RTP term always starts with direction Both and the codecs from the
                // ForcedAudioCodec and DesiredAudioCodec settings; the offer's direction is
                // applied by the wiring below.
                this.optionalRtpStream = new LocalRTPTermDisposable(
                  this.rms.MG.CreateLocalRTPTermOnRemoteSDPOffer(
                      string.Format("{0}.rtp.{1}", thisPoint, thisPoint.streams.Count),
                      StaticObjects.DefaultSettings,
                      this,
                      offer.GetSessionDescription(this.name),
                      MediaDirection.Both, 0, 0,
                      PayloadTypeConverter.StringToPayloadType(StaticObjects.GetSettingsStringValue(SettingsNames.ForcedAudioCodec)),
                      PayloadTypeConverter.StringToPayloadType(StaticObjects.GetSettingsStringValue(SettingsNames.DesiredAudioCodec))
                      )
                 );
                if (StaticObjects.GetSettingsIntValue(SettingsNames.DebugMedia, 0) != 0)
                  this.CreateDebugRecorders(this.optionalRtpStream.RTPTerm);
              }

              if (inprocessConnectedPoint != null)
              {
                // With an in-process peer the RTP term is kept but muted, and all its connections
                // are dropped, so media flows only through the peer.
                if (optionalRtpStream != null)
                  if (!optionalRtpStream.IsDisposed)
                  {
                    Logs.WriteToLog(LogModule.ms, this, LogLevel.Debug, "   Stream.BeginSdpOffer() disabling RTP stream since there is inprocessConnectedPoint = {0}", inprocessConnectedPoint);
                    optionalRtpStream.RTPTerm.Direction = MediaDirection.None;
                    Logs.WriteToLog(LogModule.ms, this, LogLevel.Debug, "   Stream.BeginSdpOffer() disconnecting RTP term");
                    optionalRtpStream.RTPTerm.DestroyAllConnections();
                  }
              }
              else
              {
                Logs.WriteToLog(LogModule.ms, this, LogLevel.Info, "   Stream.BeginSdpOffer()  RTP stream connected to {0}:{1}", offer.ConnectionData.Address, offer.port);
                // The remote SDP is applied on every changed offer, so a new address or port takes
                // effect here.
                optionalRtpStream.RTPTerm.SetRemoteSDP(offer.GetSessionDescription(name), MediaDirection.Both, 0, 0);

                // An inactive offer leaves the RTP term without any connections.
                if (offer.MediaDirection == MediaDirection.None)
                {
                  Logs.WriteToLog(LogModule.ms, this, LogLevel.Debug, "   Stream.BeginSdpOffer() disconnecting RTP term");
                  optionalRtpStream.RTPTerm.DestroyAllConnections();
                  Logs.WriteToLog(LogModule.ms, this, LogLevel.Debug, "   Stream.BeginSdpOffer() disconnected RTP term");
                }
                else
                {
                  Logs.WriteToLog(LogModule.ms, this, LogLevel.Info, "   Stream.BeginSdpOffer()  creating connections from this point = {0} to RTP stream", thisPoint);
                  // Local sources feed the RTP term only when the ReceiveOnly bit is set, and the
                  // RTP term feeds local destinations only when the SendOnly bit is set; each list
                  // is joined while the media lock is held.
                  thisPoint.BeginGetConnectedSourceTerms(null,
                    delegate(IAsyncResult ar)
                    {
                      string ident = string.Format("{0} connecting with source local terms", this);
                      try
                      {
                        rms.MG.LockMedia(ident);
                        List<LocalMediaTermDisposable> srcTerms = thisPoint.EndGetConnectedSourceTerms(ar);
                        foreach (LocalMediaTermDisposable srcTerm in srcTerms)
                          if (srcTerm != this.optionalRtpStream)
                            if ((!srcTerm.IsDisposed) && ((directionFromThisPointToInprocessPoint & MediaDirection.ReceiveOnly) != 0))
                              srcTerm.Term.CreateConnection(optionalRtpStream.Term, true);
                      }
                      finally
                      {
                        rms.MG.UnlockMedia(ident);
                      }
                    }
                   );

                  thisPoint.BeginGetConnectedDestinationTerms(null,
                    delegate(IAsyncResult ar)
                    {
                      string ident = string.Format("{0} connecting with destination local terms", this);
                      try
                      {
                        rms.MG.LockMedia(ident);
                        List<LocalMediaTermDisposable> dstTerms = thisPoint.EndGetConnectedDestinationTerms(ar);
                        foreach (LocalMediaTermDisposable dstTerm in dstTerms)
                          if (dstTerm != this.optionalRtpStream)
                            if (!dstTerm.IsDisposed && ((directionFromThisPointToInprocessPoint & MediaDirection.SendOnly) != 0))
                              optionalRtpStream.Term.CreateConnection(dstTerm.Term, true);
                      }
                      finally
                      {
                        rms.MG.UnlockMedia(ident);
                      }
                    }
                   );
                }
              }
              }
              AnswerToSdpOffer(op);
            }
          );
        }
        else
        {
          Logs.WriteToLog(LogModule.ms, this, LogLevel.Debug, "   Stream.BeginSdpOffer()  offer remains the same as last one");
          AnswerToSdpOffer(op);
        }
        return op;
      }

      /// <summary>
      /// With a live RTP term the answer is that term's local SDP with direction forced to Both;
      /// otherwise it is a blackhole description with Unknown payload types. The point name and the
      /// in-process capability are added, and the single media line becomes the operation's result.
      /// </summary>
      private void AnswerToSdpOffer(Operation sdpOfferOperation)
      {
        SessionDescription sdpAnswer;
        if (optionalRtpStream != null && !optionalRtpStream.IsDisposed)
        {
          ISessionDescription tempSD = optionalRtpStream.RTPTerm.GetMediaSessionDescription();
          try
          {
            sdpAnswer = SessionDescription.Parse(tempSD);
            sdpAnswer.streams[0].MediaDirection = MediaDirection.Both;
          }
          finally
          {
            Marshal.ReleaseComObject(tempSD);
          }
        }
        else
        {
          sdpAnswer = SessionDescription.CreateBlackholeSDP(PayloadType.Unknown, PayloadType.Unknown);
          sdpAnswer.streams[0].MediaDirectionAttributeLine = MediaDirection.Both;
        }

        // The answer must hold exactly one media line; any other count throws.
        if (sdpAnswer.streams.Count != 1) throw new Exception();
        sdpAnswer.streams[0].AttributeLines.Add("a=pointName: " + thisPoint.name);
        thisPoint.AddInprocessConnectionCapabilityToStreamDescription(sdpAnswer.streams[0]);
        sdpOfferOperation.returnedValue = sdpAnswer.streams[0];

        Logs.WriteToLog(LogModule.ms_i, this, LogLevel.Trace, "<< Stream.BeginSdpOffer() returns SDP answer \r\n{0}", sdpAnswer);
        sdpOfferOperation.DoCallback();
      }

      public static MediaStreamDescription EndSdpOffer(IAsyncResult ar)
      {
        return (MediaStreamDescription)Operation.End(ar);
      }


      /// <summary>
      /// Returns false when the offer is not fax. An inactive "m=image" offer prepares the fax: it
      /// reads the file name and direction, asks the fax server for a local T.38 description and
      /// answers with it. A later "m=image" offer then starts the session, replacing any running
      /// one. Example: "a=faxfilename:in.tif" and "a=faxdirection:send" give file "in.tif" with
      /// sending on.
      /// </summary>
      private bool BeginProcessFaxOffer(MediaStreamDescription offer, Operation op)
      {
        if (offer.MediaLine.StartsWith("m=image") && (offer.MediaDirection == MediaDirection.None))
        {
          faxParams_sendOrReceive = false; // receive unless this offer asks to send
          foreach (string attributeLine in offer.AttributeLines)
          {
            if (attributeLine.StartsWith("a=faxfilename:"))
              faxParams_fileName = attributeLine.Substring("a=faxfilename:".Length);
            if (attributeLine == "a=faxdirection:send")
              faxParams_sendOrReceive = true;
          }
          rms.SSK.sipModule.FaxServer.BeginGetLocalSdpOfferOrAnswer(
            string.Format("{0}.fax", this),
            delegate(IAsyncResult ar)
            {
              FaxServerWrapperNew.T38OfferOrAnswer SDPAnswerFromFax;
              try
              {
                SDPAnswerFromFax = this.rms.SSK.sipModule.FaxServer.EndGetLocalSdpOfferOrAnswer(ar);
              }
              catch (Exception exc)
              {
                op.DoCallbackWithException(exc);
                return;
              }
              // Storing the fax server's description enables the session-start branch for the next
              // image offer.
              lastT38LocalOffer = SDPAnswerFromFax;
              faxParams_sdpAnswerForSipUa = SDPAnswerFromFax.streams[0];
              op.DoCallback(faxParams_sdpAnswerForSipUa);
            }
          );
          return true;
        }

        if (offer.MediaLine.StartsWith("m=image") && lastT38LocalOffer != null)
        {
          if (faxParams_fileName == null)
            throw new InvalidOperationException("no fax file name was specified");
          // A running fax session is disposed before a new one starts, so at most one runs per
          // stream.
          if (faxSession != null)
          {
            Logs.WriteToLog(LogModule.ms, this, LogLevel.Info, "destroying existing fax session {0}", faxSession);
            faxSession.Dispose();
            faxSession = null;
          }

          Logs.WriteToLog(LogModule.ms, this, LogLevel.Info, "starting {0} fax on SDP offer. fileName = '{1}'", faxParams_sendOrReceive ? "send" : "receive", faxParams_fileName);
          this.faxSession = this.rms.SSK.sipModule.FaxServer.BeginFaxSession(
            lastT38LocalOffer,
            faxParams_sendOrReceive,
            faxParams_fileName,
            offer.GetSessionDescription(""),
            delegate(bool suceeded, string statusText)
            {
              Logs.WriteToLog(LogModule.ms, this, LogLevel.Info, "fax session finished. {0}", statusText);
              Dictionary<MscmlAttributeNames, string> attributes = new Dictionary<MscmlAttributeNames, string>();
              attributes.Add(MscmlAttributeNames.statusCode, suceeded ? "0" : "13");
              attributes.Add(MscmlAttributeNames.statusText, statusText != null ? statusText : "");
              // The index is the stream's position when the session ends; the INFO is queued to
              // StaticObjects.Processor and skipped if the point's agent is gone by then.
              attributes.Add(MscmlAttributeNames.streamIndex, this.thisPoint.streams.IndexOf(this).ToString());
              StaticObjects.Processor.Enqueue(
                delegate()
                {
                  if (this.thisPoint.sipUA != null)
                    this.thisPoint.sipUA.SendInfo(MscmlProcedures.Generate(MscmlCommandNames.faxOperationCompleted, attributes));
                }
              );
            }
          );
          // Answers with the same description that the preparing offer returned.
          op.DoCallback(faxParams_sdpAnswerForSipUa);
          return true;
        }
        return false;
      }

      /// <summary>
      /// Makes two cross-products. This point's sources go to the peer's destinations, connected
      /// when the SendOnly bit is set and disconnected otherwise. The peer's sources go to this
      /// point's destinations, connected when the ReceiveOnly bit is set and disconnected
      /// otherwise. Each walk excludes the other point, so each side only collects its own terms.
      /// Example: with SendOnly only, the first product connects and the second disconnects.
      /// </summary>
      private void UpdateConnectionsWithInprocessPoints()
      {
        if (inprocessConnectedPoint == null)
          throw new InvalidOperationException();

        Logs.WriteToLog(LogModule.ms, this, LogLevel.Info, "creating inprocess connection from point {0} to {1} (stream {2})  directionFromThisPointToInprocessPoint = {3} ",
          thisPoint, inprocessConnectedPoint, this, directionFromThisPointToInprocessPoint);

        string ident = string.Format("{0}.UpdateConnectionsWithInprocessPoints", this);
        try
        {
          rms.MG.LockMedia(ident);

        // The callbacks use this local copy, so a later change to the field does not redirect
        // walks that are still running.
        RemoteMediaServerSlavePoint localInprocessConnectedPoint = this.inprocessConnectedPoint;

        localInprocessConnectedPoint.BeginGetConnectedDestinationTerms(thisPoint,
          delegate(IAsyncResult ar)
          {
            List<LocalMediaTermDisposable> dstTerms = localInprocessConnectedPoint.EndGetConnectedDestinationTerms(ar);

            this.thisPoint.BeginGetConnectedSourceTerms(localInprocessConnectedPoint,
              delegate(IAsyncResult ar2)
              {
                List<LocalMediaTermDisposable> srcTerms = this.thisPoint.EndGetConnectedSourceTerms(ar2);

                foreach (LocalMediaTermDisposable srcTerm in srcTerms)
                  foreach (LocalMediaTermDisposable dstTerm in dstTerms)
                    if (!srcTerm.IsDisposed && !dstTerm.IsDisposed && (srcTerm.Term != dstTerm.Term))
                    {
                      if ((directionFromThisPointToInprocessPoint & MediaDirection.SendOnly) != 0)
                        srcTerm.Term.CreateConnection(dstTerm.Term, true);
                      else
                        srcTerm.Term.DestroyConnection(dstTerm.Term, true);
                      Logs.WriteToLog(LogModule.ms, this, LogLevel.Info, "updated connection from {0} to {1}",
                        srcTerm.Term.Name, dstTerm.Term.Name);
                    }
              }
            );
          }
        );

        thisPoint.BeginGetConnectedDestinationTerms(localInprocessConnectedPoint,
          delegate(IAsyncResult ar)
          {
            List<LocalMediaTermDisposable> dstTerms = thisPoint.EndGetConnectedDestinationTerms(ar);
            localInprocessConnectedPoint.BeginGetConnectedSourceTerms(thisPoint,
              delegate(IAsyncResult ar2)
              {
                List<LocalMediaTermDisposable> srcTerms = localInprocessConnectedPoint.EndGetConnectedSourceTerms(ar2);
                foreach (LocalMediaTermDisposable srcTerm in srcTerms)
                  foreach (LocalMediaTermDisposable dstTerm in dstTerms)
                    if (!srcTerm.IsDisposed && !dstTerm.IsDisposed && (srcTerm.Term != dstTerm.Term))
                    {
                      if ((directionFromThisPointToInprocessPoint & MediaDirection.ReceiveOnly) != 0)
                        srcTerm.Term.CreateConnection(dstTerm.Term, true);
                      else
                        srcTerm.Term.DestroyConnection(dstTerm.Term, true);
                      Logs.WriteToLog(LogModule.ms, this, LogLevel.Info, "updated connection from {0} to {1}",
                        srcTerm.Term.Name, dstTerm.Term.Name);
                    }
              }
            );
          }
        );
        }
        finally
        {
            rms.MG.UnlockMedia(ident);
        }
      }

      /// <summary>
      /// With no peer it calls back at once. Otherwise it collects the peer's destinations and this
      /// point's sources, each walk excluding the other point, and removes the connections between
      /// every pair in both directions. Then it clears the peer and calls back.
      /// </summary>
      private void BeginDestroyConnectionsWithInprocessPoints(Action callback)
      {
        if (inprocessConnectedPoint == null)
        {
          callback.Invoke();
          return;
        }
        RemoteMediaServerSlavePoint local_inprocessConnectedPoint = inprocessConnectedPoint;
        local_inprocessConnectedPoint.BeginGetConnectedDestinationTerms(thisPoint,
          delegate(IAsyncResult ar)
          {
            List<LocalMediaTermDisposable> dstTerms = local_inprocessConnectedPoint.EndGetConnectedDestinationTerms(ar);

            this.thisPoint.BeginGetConnectedSourceTerms(local_inprocessConnectedPoint,
              delegate(IAsyncResult ar2)
              {
                string ident = string.Format("{0}.DestroyConnectionsWithInprocessPoints", this);
                try
                {
                  rms.MG.LockMedia(ident);

                  List<LocalMediaTermDisposable> srcTerms = this.thisPoint.EndGetConnectedSourceTerms(ar2);
                  foreach (LocalMediaTermDisposable srcTerm in srcTerms)
                    foreach (LocalMediaTermDisposable dstTerm in dstTerms)
                      if (!srcTerm.IsDisposed && !dstTerm.IsDisposed && (srcTerm.Term != dstTerm.Term))
                      {
                        srcTerm.Term.DestroyConnection(dstTerm.Term, true);
                        dstTerm.Term.DestroyConnection(srcTerm.Term, true);
                      }
                }
                finally
                {
                  rms.MG.UnlockMedia(ident);
                }
                Logs.WriteToLog(LogModule.ms, this, LogLevel.Debug, "destroyed inprocess connection from point {0} to {1} (stream {2})", thisPoint, inprocessConnectedPoint,  this);
                this.inprocessConnectedPoint = null;
                callback.Invoke();
              }
            );
          }
        );
      }

      #region IDisposable Members

      /// <summary>
      /// Releases the RTP term, the debug recorders, the recorder, the player and any fax session.
      /// </summary>
      public void Dispose()
      {
        if (optionalRtpStream != null)
        {
          optionalRtpStream.Dispose();
          optionalRtpStream = null;
        }
        DestroyDebugRecorders();
        StopRecord();
        StopAnnouncement();

        if (faxSession != null)
        {
          Logs.WriteToLog(LogModule.ms, this, LogLevel.Debug, "destroying fax session {0} on disposing this stream", faxSession);
          faxSession.Dispose();
          faxSession = null;
        }
      }

      /// <summary>
      /// Needs a live RTP term. Any previous recorder on this stream is stopped first, so one
      /// recorder runs per stream, and it gets both sides of the RTP term.
      /// </summary>
      public void StartRecord(Uri uri, OperationCompletedEventHandler cb)
      {
        if (optionalRtpStream == null || optionalRtpStream.IsDisposed)
          throw new InvalidOperationException();

        StopRecord();

        LocalRecorder recorder = new LocalRecorder(name + ".recorder", rms.MG, StaticObjects.DefaultSettings, uri, null, null, cb);
        recorders.Add(recorder);
        optionalRtpStream.Term.CreateConnection(recorder.LocalMediaTerm.Term, true);
        optionalRtpStream.Term.CreateConnection(recorder.LocalMediaTerm.Term, false); //  rx & tx
      }

      public void StopRecord()
      {
        foreach (LocalRecorder recorder in this.recorders)
          recorder.Dispose();

        recorders.Clear();
      }

      /// <summary>
      /// Needs an RTP term. Any previous player is replaced, and when playback stops the field is
      /// cleared before stopedHandler runs.
      /// </summary>
      public void StartAnnouncement(string descriptor, int repeatCount, OperationCompletedEventHandler stopedHandler)
      {
        if (this.optionalRtpStream == null) throw new InvalidOperationException();

        StopAnnouncement();

        this.player = new LocalPlayer(descriptor, repeatCount, this.name + ".player", rms.MG, StaticObjects.DefaultSettings);
        player.Play(PayloadType.PCMA, OnPlayerStarted,
          delegate(Exception exc)
          {
            this.player = null;
            stopedHandler(exc);
          }
        );
      }

      /// <summary>
      /// Plays only into this stream's own RTP term and skips the connection if that term has been
      /// disposed.
      /// </summary>
      private void OnPlayerStarted(LocalMediaTermDisposable src)
      {
        if (optionalRtpStream != null && !optionalRtpStream.IsDisposed)
          src.Term.CreateConnection(optionalRtpStream.Term, true);
      }

      public void StopAnnouncement()
      {
        if (player != null)
        {
          player.Dispose();
          player = null;
        }
      }

      /// <summary>
      /// The direction is compared after ToUpper, so "rx" or "RX" selects receive; anything else,
      /// including the empty string that a missing attribute gives, selects the other side.
      /// </summary>
      public void CreateVoiceProcessor(double expandRatio, string callDescriptor, string streamDirection)
      {
        if (optionalRtpStream == null || optionalRtpStream.IsDisposed)
          throw new InvalidOperationException();
        optionalRtpStream.RTPTerm.CreateVoiceProcessor(streamDirection.ToUpper() == "RX", expandRatio, callDescriptor);
      }

      /// <summary>
      /// The digit is reported from the StaticObjects.Processor queue as receivedDtmfRfc2833 and
      /// dropped if the point has been disposed.
      /// </summary>
      void IRFC2833EventHandler.OnReceivedDigit(string digit)
      {
        StaticObjects.Processor.Enqueue(
          delegate()
          {
            try
            {
              if (!thisPoint.isDisposed)
                thisPoint.sipUA.SendInfo(MscmlProcedures.Generate(MscmlCommandNames.receivedDtmfRfc2833, MscmlAttributeNames.digit, digit));
            }
            catch (Exception e)
            {
              Logs.OnException(e, this, "processing RFC2833 digit",true);
            }
          }
        );
      }

      void IRFC2833EventHandler.OnReceivedFirstRtpPacket(string remoteIpAddress, int remotePort)
      {
      }

      #endregion

      #region fax
      /// <summary>
      /// Fax parameters: the inactive image offer fills them, and the next image offer reads them
      /// to start the session.
      /// </summary>
      private string faxParams_fileName;
      private bool faxParams_sendOrReceive;
      private MediaStreamDescription faxParams_sdpAnswerForSipUa;
      private FaxServerWrapperNew.T38OfferOrAnswer lastT38LocalOffer;
      private IDisposable faxSession;

      #endregion

    }
    #endregion
  }
}
