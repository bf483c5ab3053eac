using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceModel;
using System.Xml.Linq;

using System.Text;
using System.Threading;

namespace CYNOVIA.Softswitch
{
    public abstract class Point
    {
        public delegate void ReceivedRfc2833DtmfEventHandler(string digit);

        #region point info & creation
        public readonly string name;
		/// <summary>
		/// Keyed by peer point, with at most one entry per peer. OnConnectedPoint fills both this
		/// map and the peer's map, so a link A to B appears in A's map and also in B's map with the
		/// opposite direction.
		/// </summary>
		public readonly Dictionary<Point, PointConnectionInfo> connectedPoints = new Dictionary<Point, PointConnectionInfo>();

        /// <summary>
        /// The counter goes from 0 to 1 here, so a new point is owned by initialReferenceHolder
        /// from the start. A null holder is rejected before the name is stored.
        /// </summary>
        public Point(string name, ReferenceHolder initialReferenceHolder)
        {
            if (initialReferenceHolder == null)
            {
                throw new ArgumentNullException("initialReferenceHolder");
            }
            this.name = name;
            initialReferenceHolder.AddRef(this);
        }
        public override string ToString()
        {
            return name;
        }
        /// <summary>
        /// One minute, shared by all derived point types.
        /// </summary>
        protected static readonly TimeSpan idleMediaMinTime = new TimeSpan(0, 1, 0);

        public class ReferenceHolder
        {
            /// <summary>
            /// The same point may appear here more than once. Each entry stands for one increment
            /// of that point's counter, and List.Remove drops only one entry per release.
            /// </summary>
            private readonly List<Point> references = new List<Point>();
            /// <summary>
            /// Once set, AddRef throws ObjectDisposedException. Release(point) then throws as well,
            /// because the list is empty.
            /// </summary>
            private bool isDisposed;

            public string name;
            public bool IsDisposed { get { return isDisposed; } }

            public ReferenceHolder(string name)
            {
                this.name = name;
            }

            public void AddRef(Point point)
            {
                // The limit is checked before the disposed flag. A new reference is refused only
                // once the list already holds more than 1000 entries, so up to 1001 can be added.
                if (references.Count > 1000)
                {
                    throw new Exception(string.Format("reference holder {0} has too many references", this));
                }
                if (isDisposed)
                {
                    throw new ObjectDisposedException(name, "reference holder is disposed");
                }
                references.Add(point);
                point.AddRef();
            }

            /// <summary>
            /// Each entry is released once, so a point held twice here loses two references. Any
            /// point whose count reaches zero runs its OnRelease inside this loop. A second call
            /// finds the list empty and only sets the flag again.
            /// </summary>
            public void DisposeAndReleaseAll()
            {
                Logs.WriteToLog(LogModule.points, this, LogLevel.Debug, ">> ReferenceHolder.ReleaseAll()");
                foreach (Point point in references)
                {
                    point.Release();
                }
                references.Clear();
                isDisposed = true;
            }

            public void Release(Point point)
            {
                if (!references.Contains(point))
                {
                    throw new Exception(string.Format("point {0} was not referenced by {1}", point, this));
                }
                // The point is released before its entry is removed. If Release throws because the
                // counter went negative, the entry stays in the list.
                point.Release();
                references.Remove(point);
            }

            public override string ToString()
            {
                return name;
            }
        }
        #region point life cycle
        /// <summary>
        /// Changed only through Interlocked, so increments and decrements from different threads
        /// are not lost.
        /// </summary>
        private long referenceCounter;

        /// 
        /// The only way to add reference to the point is to give new reference holder for existing point.
        /// This is because AddRef()/Release() methods are private.
        /// 
        private void AddRef()
        {
            Interlocked.Increment(ref referenceCounter);
        }

        private void Release()
        {
            // Interlocked.Decrement returns the new value, so exactly one caller sees 0 and runs
            // OnRelease. Example: a counter of 2 goes to 1 with no action, then to 0 and the point
            // is released; a further call gives -1 and throws.
            long value = Interlocked.Decrement(ref referenceCounter);
            if (value == 0)
            {
                Logs.WriteToLog(LogModule.points, this, LogLevel.Debug, "releasing point {0}", GetType().Name);
                OnRelease();
            }
            else if (value < 0)
            {
                throw new InvalidOperationException("reference counter is less than zero");
            }
        }
        /// <summary>
        /// Runs on the thread that drops the last reference; the base version does nothing.
        /// </summary>
        protected virtual void OnRelease()
        {
        }
        #endregion
        #endregion
            
        #region media connection/disconnection methods

        public abstract IMediaProcessorLocation MediaProcessorLocation { get; }
        public abstract bool CanConnectWithMultiplePoints { get; }
        public abstract bool DoesSomethingBesidesProxy { get; }
        /// <summary>
        /// A type that does not override this check and the Begin/End pair stays unable to connect.
        /// The check returns false, and the pair throws InvalidOperationException.
        /// </summary>
        public virtual bool CanCreateConnection(Type peerPointType, MediaDirection mediaDirection) { return false; }
        /// <summary>
        /// Returns no IAsyncResult, unlike BeginDestroyConnection, so completion reaches the caller
        /// only through userCallback.
        /// </summary>
        public virtual void BeginCreateOrModifyConnection(Point peerPoint, MediaDirection mediaDirection, AsyncCallback userCallback) { throw new InvalidOperationException(); }
        public virtual void EndCreateOrModifyConnection(IAsyncResult ar) { throw new InvalidOperationException(); }
        /// <summary>
        /// Defaults to true, while the base BeginDestroyConnection still throws.
        /// </summary>
        public virtual bool CanDestroyConnection(Point peerPoint) { return true; }
        public virtual IAsyncResult BeginDestroyConnection(Point peerPoint, AsyncCallback userCallback) { throw new InvalidOperationException(); }
        public virtual void EndDestroyConnection(IAsyncResult ar) { throw new InvalidOperationException(); }

        public virtual bool IsOperable { get { return true; } }
        public virtual RTPTermMediaStatistics RtpStatistics { get { return null; } }
        public virtual string RxDebugRecorderFileName { get { return null; } }
        public virtual string TxDebugRecorderFileName { get { return null; } }
        /// <summary>
        /// Checks run in order: the peer is already in this map, the peer is this point, the peer
        /// already maps this point. Any hit throws before either map changes. The peer then gets a
        /// mirrored entry whose direction is GetOppositeDirection of connection.direction.
        /// </summary>
        protected void OnConnectedPoint(PointConnectionInfo connection)/* CALLBACK*/
        {
            Logs.WriteToLog(LogModule.points, this, LogLevel.Debug, ">> Point.OnConnectedPoint() peer point = {0}, this point {1}, direction = {2}",   connection.peerPoint, this, connection.direction);
            
            if (connectedPoints.ContainsKey(connection.peerPoint))
            {
                throw new ArgumentException(string.Format("point {0} already has media connection with peer point {1}",
                    this, connection.peerPoint), "peerPoint");
            }
            if (connection.peerPoint == this)
            {
                throw new ArgumentException(string.Format("point {0} cannot be connected with itself", this), "peerPoint");
            }
            if (connection.peerPoint.connectedPoints.ContainsKey(this))
            {
                throw new Exception(string.Format("peer point {0} already has media connection with point {1}",
                    connection.peerPoint, this));
            }

            // fill lists
            connectedPoints.Add(connection.peerPoint, connection);
            connection.peerPoint.connectedPoints.Add(this, new PointConnectionInfo(this, MediaDirectionProcedures.GetOppositeDirection(connection.direction)));

            // dump
            DumpConnectedPoints();
            connection.peerPoint.DumpConnectedPoints();
        }

        /// <summary>
        /// An unknown peer is ignored without error. Only this point's map is changed here, unlike
        /// OnConnectedPoint, which fills both sides.
        /// </summary>
        protected void OnDisconnectedPoint(Point peerPoint)/*CALLBACK*/
        {
            Logs.WriteToLog(LogModule.points, this, LogLevel.Debug, ">> Point.OnDisconnectedPoint() peer point = {0}, this point {1}",   peerPoint, this);
            if (!connectedPoints.ContainsKey(peerPoint))
            {
                return;
            }

            // clear lists
            connectedPoints.Remove(peerPoint);
            DumpConnectedPoints();
            peerPoint.DumpConnectedPoints();
        }

        /// <summary>
        /// Logs the map as peer:direction pairs, each followed by a space. For example, one peer
        /// "p1" gives "[p1:&lt;direction&gt; ]", and an empty map gives "[]".
        /// </summary>
        private void DumpConnectedPoints()
        {
            StringBuilder sb = new StringBuilder("[");
            foreach (PointConnectionInfo info in connectedPoints.Values)
            {
                sb.AppendFormat("{0}:{1} ", info.peerPoint, info.direction);
            }
            sb.Append("]");
            Logs.WriteToLog(LogModule.dump, this, LogLevel.Debug, "point {0} connected points: {1}", this, sb);
        }
        #endregion

        #region media processing methods
        /// <summary>
        /// The same pattern repeats for each media feature: a Can* check that returns false, and
        /// Begin/End methods that throw. The ForPeerPoint variants throw NotImplementedException
        /// instead of InvalidOperationException.
        /// </summary>
        public virtual bool CanCreatePlayer(PlayerDescription description) { return false; }
        public virtual bool CanCreateTtsPlayer(PlayerDescription description) { return false; }
        public virtual IAsyncResult BeginCreatePlayer(PlayerDescription description, AsyncCallback userCallback, OperationCompletedEventHandler stoppedHandler) { throw new InvalidOperationException(); }
        public virtual IAsyncResult BeginCreatePlayerForPeerPoint(Point peerPoint, PlayerDescription description, AsyncCallback userCallback, OperationCompletedEventHandler stoppedHandler) { throw new NotImplementedException(); }
        public virtual IPlayer EndCreatePlayer(IAsyncResult ar) { throw new InvalidOperationException(); }
        /// tts
        public virtual IAsyncResult BeginCreateTtsPlayer(PlayerDescription description, AsyncCallback userCallback, OperationCompletedEventHandler stoppedHandler, Action<string> ttsNotificationsEventHandler) { throw new InvalidOperationException(); }
        public virtual IPlayer EndCreateTtsPlayer(IAsyncResult ar) { throw new InvalidOperationException(); }

        /// recorders
        public virtual bool CanCreateRecorder(RecorderDescription description) { return false; }
        public virtual IAsyncResult BeginCreateRecorder(RecorderDescription description, AsyncCallback userCallback) { throw new InvalidOperationException(); }
        public virtual IAsyncResult BeginCreateRecorderForPeerPoint(Point peerPoint, RecorderDescription description, AsyncCallback userCallback) { throw new NotImplementedException(); }
        public virtual IDisposable EndCreateRecorder(IAsyncResult ar) { throw new InvalidOperationException(); }

        /// speech recognizer
        public virtual bool CanCreateSpeechRecognizer(string commandListName) { return false; }
        public virtual IAsyncResult BeginCreateSpeechRecognizer(string commandListName, string sourceDescriptor, SpeechRecognitionEventHandler eventHandler, AsyncCallback userCallback) { throw new NotImplementedException(); }
        public virtual IDisposable EndCreateSpeechRecognizer(IAsyncResult ar) { throw new NotImplementedException(); }

        /// fax
        public virtual bool CanCreateFaxOperation() { return false; }
        public virtual void BeginFaxOperation(Operation operation, Point peerPoint, string faxFileName, bool sendOrReceive) { throw new NotImplementedException(); }

        /// voice processor
        public virtual bool CanCreateVoiceProcessor() { return false; }
        public virtual void BeginCreateVoiceProcessorForPeerPoint(Point peerPoint, bool rxOrTxStream, double expandRatio, string callDescriptor) { throw new NotImplementedException(); }
        public virtual void BeginDestroyVoiceProcessorForPeerPoint(Point peerPoint) { throw new NotImplementedException(); }

        public event ReceivedRfc2833DtmfEventHandler ReceivedRfc2833Dtmf;
        public virtual void BeginSendRfc2833Dtmf(string digit) { throw new NotImplementedException(); }
        /// <summary>
        /// Handlers run synchronously on the caller's thread, and any exception they throw
        /// propagates to the caller.
        /// </summary>
        protected void RaiseReceivedRfc2833Dtmf(string digit)
        {
            if (ReceivedRfc2833Dtmf != null)
            {
                ReceivedRfc2833Dtmf(digit);
            }
        }
        public event Action<Point/*connectedPoint*/, TimeSpan/*idleMediaTime*/> IdleMediaEvent;
        /// <summary>
        /// Unlike the DTMF event, exceptions from handlers are caught here and passed to
        /// Logs.OnException with needRestart set. The raising code is not interrupted.
        /// </summary>
        protected void RaiseIdleMediaEvent(Point connectedPoint, TimeSpan idleMediaTime)
        {
            Logs.WriteToLog(LogModule.points, this, LogLevel.Debug, ">> Point.RaiseIdleMediaEvent() connectedPoint = '{0}', idleMediaTime = {1}", connectedPoint, idleMediaTime);
            if (IdleMediaEvent != null)
            {
                try
                {
                    IdleMediaEvent(connectedPoint, idleMediaTime);
                }
                catch (Exception ex) { Logs.OnException(ex, this, "handling idle media event", needRestart: true); }
            }

        }
        #endregion
        internal void BeginSendRfc2833Dtmf(char digit)
        {
            throw new NotImplementedException();
        }
    }
}
