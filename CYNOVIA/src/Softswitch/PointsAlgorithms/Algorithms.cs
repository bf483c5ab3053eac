/*
 * Builds asynchronous media operations between Point objects out of Begin/End pairs. Each Begin
 * method creates an Operation, returns it as the IAsyncResult, and completes it through DoCallback
 * or DoCallbackWithException from inside the callbacks of the points or creator. Errors raised in
 * a callback are either stored with op.OnException before the callback fires, or passed with
 * DoCallbackWithException. Each End method hands its IAsyncResult to Operation.End and casts the
 * returned value where there is one. Several operations are built from simpler ones. Disconnecting
 * runs a list of destroy tasks one after another. Creating a player or recorder first creates and
 * connects a new point, then asks that point to build the player or recorder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace CYNOVIA.Softswitch.PointsAlgorithms
{
	public static class Algorithms
	{
		#region BeginCreateOrModifyConnection

		public static IAsyncResult BeginCreateOrModifyConnection(Point point, Point peerPoint, MediaDirection direction, AsyncCallback userCallback)
		{
			var oppositeDirection = MediaDirectionProcedures.GetOppositeDirection(direction);
			var op = new Operation(userCallback);

			// The point must accept the connection in the requested direction, and the peer must
			// accept it in the opposite direction. When either refuses, the method throws at once
			// and starts no work. Otherwise only the first point is asked to connect.
			if (point.CanCreateConnection(peerPoint.GetType(), direction) &&
				peerPoint.CanCreateConnection(point.GetType(), oppositeDirection)) {
				point.BeginCreateOrModifyConnection(peerPoint, direction,
					delegate(IAsyncResult ar1) {
						// A failed End call is stored on op rather than thrown, so the user
						// callback always runs.
						try {
							point.EndCreateOrModifyConnection(ar1);
						} catch (Exception ex) {
							op.OnException(ex);
						}
						op.DoCallback();
					}
				);
				return op;
			}

			throw new Exception(String.Format("cannot connect points {0} and {1}", point, peerPoint));
		}

		public static void EndCreateOrModifyConnection(IAsyncResult ar)
		{
			Operation.End(ar);
		}

		#endregion





		#region BeginDestroyConnection

		public static IAsyncResult BeginDestroyConnection(Point point, Point peerPoint, AsyncCallback userCallback)
		{
			var op = new Operation(userCallback, "PointsAlgorithms.DestroyConnection({0}, {1})", point, peerPoint);

			// Both points are checked before either destroy starts, so a refusal throws without
			// changing any connection.
			if (!point.CanDestroyConnection(peerPoint)) {
				throw new Exception(String.Format("point {0} is unable to destroy connection with peer point {1}", point, peerPoint));
			}
			if (!peerPoint.CanDestroyConnection(point)) {
				throw new Exception(String.Format("point {0} is unable to destroy connection with peer point {1}", peerPoint, point));
			}

			// The two callbacks below share t. The two destroys run at the same time and may
			// finish in either order. Interlocked.Increment lets exactly one callback see 2, so
			// DoCallback runs once, after both halves are done.
			long t = 0;
			op.WriteMessageToLog(LogModule.points, "destroying connection for point1");
			point.BeginDestroyConnection(peerPoint,
				delegate(IAsyncResult ar1) {
					try {
						point.EndDestroyConnection(ar1);
						op.WriteMessageToLog(LogModule.points, "destroyed connection for point1");
					} catch (Exception ex) {
						op.OnException(ex);
					}
					if (Interlocked.Increment(ref t) == 2) {
						op.DoCallback();
					}
				}
			);

			op.WriteMessageToLog(LogModule.points, "destroying connection for point2");
			peerPoint.BeginDestroyConnection(point,
				delegate(IAsyncResult ar2) {
					try {
						peerPoint.EndDestroyConnection(ar2);
						op.WriteMessageToLog(LogModule.points, "destroyed connection for point2");
					} catch (Exception ex) {
						op.OnException(ex);
					}
					if (Interlocked.Increment(ref t) == 2) {
						op.DoCallback();
					}
				}
			);

			return op;
		}

		public static void EndDestroyConnection(IAsyncResult ar)
		{
			Operation.End(ar);
		}

		#endregion






		#region GeneralizedConnections

		public class ConnectionTask
		{
			public Point point;
			public Point peerPoint;
			public readonly MediaDirection direction;

			public ConnectionTask(Point point, Point peerPoint, MediaDirection direction)
			{
				if (point == null)
					throw new ArgumentNullException("point");
				if (peerPoint == null)
					throw new ArgumentNullException("peerPoint");

				this.point = point;
				this.peerPoint = peerPoint;
				this.direction = direction;
			}
		}

		public static IAsyncResult BeginExecuteConnectionTask(ConnectionTask task, AsyncCallback userCallback)
		{
			Logs.WriteToLog(LogModule.points, task.point, LogLevel.Debug, "modifying connection for {0} with {1} direction = {2}", task.point, task.peerPoint, task.direction);
			// A task with MediaDirection.None means destroy the connection; any other direction
			// creates or changes it.
			if (task.direction == MediaDirection.None) {
				return BeginDestroyConnection(task.point, task.peerPoint, userCallback);
			} else {
				return BeginCreateOrModifyConnection(task.point, task.peerPoint, task.direction, userCallback);
			}
		}

		public static void EndExecuteConnectionTask(IAsyncResult ar)
		{
			Operation.End(ar);
		}

		/// <summary>
		/// Runs the tasks strictly in order: each task starts only from the completion callback of
		/// the one before it. For three tasks the index goes 0, 1, 2, then reaches 3, which is at
		/// least Count, and the operation completes. The first failure completes op with that
		/// exception, and the later tasks never run.
		/// </summary>
		private static void BeginExecuteConnectionTasksInternal(int taskIndex, Operation op, List<ConnectionTask> tasks)
		{
			if (taskIndex >= tasks.Count) {
				op.DoCallback();
				return;
			}
			BeginExecuteConnectionTask(tasks[taskIndex], delegate(IAsyncResult ar) {
				try {
					EndExecuteConnectionTask(ar);
					taskIndex++;
					BeginExecuteConnectionTasksInternal(taskIndex, op, tasks);
				} catch (Exception ex) {
					op.DoCallbackWithException(ex);
				}
			});
		}

		public static IAsyncResult BeginExecuteConnectionTasks(List<ConnectionTask> tasks, AsyncCallback userCallback)
		{
			Operation op = new Operation(userCallback);
			// When the list is empty, the user callback runs synchronously, before this method has
			// returned op.
			BeginExecuteConnectionTasksInternal(0, op, tasks);
			return op;
		}

		public static void EndExecuteConnectionTasks(IAsyncResult ar)
		{
			Operation.End(ar);
		}

		public static void EndDestroyConnections(IAsyncResult ar)
		{
			EndExecuteConnectionTasks(ar);
		}

		#endregion






		#region disconnection

		public static IAsyncResult BeginDisconnectPoint(Point point, AsyncCallback userCallback)
		{
			var connectionTasks = new List<ConnectionTask>();
			// The peers are copied into a task list before any destroy starts, so later changes to
			// connectedPoints do not disturb this loop. Each connection is then destroyed one at a
			// time.
			foreach (var conn in point.connectedPoints.Values) {
				connectionTasks.Add(new ConnectionTask(point, conn.peerPoint, MediaDirection.None));
			}
			return BeginExecuteConnectionTasks(connectionTasks, userCallback);
		}

		public static void EndDisconnectPoint(IAsyncResult ar)
		{
			EndExecuteConnectionTasks(ar);
		}

		#endregion






		#region player

		public static IAsyncResult BeginCreateAndConnectPoint(
			string newPointName, Point.ReferenceHolder newPointReferenceHolder,
			AsyncWaiting.IClockSource asyncWaitingClockSource,
			Point point, IPointsCreator creator, MediaDirection mediaDirection,
			PlayerDescription playerDescription, RecorderDescription recorderDescription,
			AsyncCallback userCallback)
		{
			if (point == null)
				throw new ArgumentNullException("point");

			var op = new Operation(userCallback);

			// Without a given name, the point name plus its current connection count is used; for
			// example, "p1" with two connections gives "p1.2".
			creator.BeginCreatePoint(newPointName == null ? String.Format("{0}.{1}", point, point.connectedPoints.Count) : newPointName, newPointReferenceHolder, asyncWaitingClockSource,
				point.MediaProcessorLocation, playerDescription, recorderDescription,
				PayloadType.Unknown, PayloadType.Unknown,
				delegate(IAsyncResult ar) {
					try {
						Point newPoint = creator.EndCreatePoint(ar);
						// The point is stored before the capability checks, so it is already on op
						// even when a later step records an exception.
						op.returnedValue = newPoint;
						if (playerDescription != null &&
							!newPoint.CanCreatePlayer(playerDescription)) {
							// Thrown into the outer catch below, which completes op with the
							// exception; no connection is attempted.
							throw new Exception(String.Format("new point {0} cannot create player", newPoint));
						}
						if (recorderDescription != null && !newPoint.CanCreateRecorder(recorderDescription)) {
							throw new Exception(String.Format("new point {0} cannot create recorder", newPoint));
						}
						// The new point comes first, so mediaDirection applies from the new
						// point's side, and the existing point gets the opposite direction.
						BeginCreateOrModifyConnection(newPoint, point, mediaDirection,
							delegate(IAsyncResult ar2) {
								try {
									EndCreateOrModifyConnection(ar2);
								} catch (Exception ex) {
									op.OnException(ex);
								}
								op.DoCallback();
							}
						);
					} catch (Exception ex) {
						op.DoCallbackWithException(ex);
					}
				});

			return op;
		}

		public static Point EndCreateAndConnectPoint(IAsyncResult ar)
		{
			return (Point)Operation.End(ar);
		}

		/// <summary>
		/// Resolves to the player, not the point. op.returnedValue is replaced once the player
		/// exists. stoppedHandler is passed to BeginCreatePlayer.
		/// </summary>
		public static IAsyncResult BeginCreatePlayerWithNewPoint(Point.ReferenceHolder newPointReferenceHolder, AsyncWaiting.IClockSource asyncWaitingClockSource, Point point, PlayerDescription description, IPointsCreator creator, AsyncCallback userCallback, OperationCompletedEventHandler stoppedHandler)
		{
			if (point == null)
				throw new ArgumentNullException("point");

			var op = new Operation(userCallback, "pl_{0}", point);

			op.WriteMessageToLog(LogModule.points, ">> BeginCreatePlayerWithNewPoint() (descriptor = '{0}')", description.Descriptor);

			// The new point is connected in both directions and has only a player description.
			Algorithms.BeginCreateAndConnectPoint(string.Format("{0}.player", point), newPointReferenceHolder, asyncWaitingClockSource,
				point, creator, MediaDirection.Both, description, null, delegate(IAsyncResult ar) {
					try {
						var newPoint = Algorithms.EndCreateAndConnectPoint(ar);

						op.WriteMessageToLog(LogModule.points, "created and connected new point {0}. creating player...", newPoint);

						newPoint.BeginCreatePlayer(description, delegate(IAsyncResult ar2) {
							try {
								// Overwrites the point returned by the inner operation with the
								// player, which is what EndCreatePlayerWithNewPoint casts to. If
								// creating the player fails, nothing is stored.
								op.returnedValue = newPoint.EndCreatePlayer(ar2);
								Logs.WriteToLog(LogModule.points, newPoint, LogLevel.Debug, "created player on new point");
							} catch (Exception ex) {
								op.OnException(ex);
							}
							op.DoCallback();
						}, stoppedHandler);
					} catch (Exception ex) {
						op.DoCallbackWithException(ex);
					}
				});
			return op;
		}

		public static IPlayer EndCreatePlayerWithNewPoint(IAsyncResult ar)
		{
			return (IPlayer)Operation.End(ar);
		}
		#endregion



		#region recorder

		/// <summary>
		/// Keeps the extra point that carries the recorders and the recorders it produced.
		/// StopAllRecorders disposes each recorder and empties the list. More recorders can be
		/// added through BeginStartNewRecorder and EndStartNewRecorder.
		/// </summary>
		public class RecordersOnSeparatePoint
		{
			private readonly Point recorderPoint;
			public List<IDisposable> recorders = new List<IDisposable>();

			public RecordersOnSeparatePoint(Point recorderPoint)
			{
				this.recorderPoint = recorderPoint;
			}

			public void StopAllRecorders()
			{
				foreach (var r in recorders) {
					r.Dispose();
				}
				recorders.Clear();
			}

			public IAsyncResult BeginStartNewRecorder(RecorderDescription description, AsyncCallback cb)
			{
				return recorderPoint.BeginCreateRecorder(description, cb);
			}
			public void EndStartNewRecorder(IAsyncResult ar)
			{
				recorders.Add(recorderPoint.EndCreateRecorder(ar));
			}
		}

		public static IAsyncResult BeginCreateRecordersOnSeparatePoint(Point.ReferenceHolder newPointReferenceHolder, AsyncWaiting.IClockSource asyncWaitingClockSource, Point point, RecorderDescription description, IPointsCreator creator, AsyncCallback userCallback)
		{
			if (point == null)
				throw new ArgumentNullException("point");

			var op = new Operation(userCallback, "rec_{0}", point);

			op.WriteMessageToLog(LogModule.points, "creating new point for recorder ({0})", description.uri);

			Algorithms.BeginCreateAndConnectPoint(string.Format("{0}.recorder", point), newPointReferenceHolder, asyncWaitingClockSource,
				point, creator, MediaDirection.Both, null, description, delegate(IAsyncResult ar) {
					try {
						var newPoint = Algorithms.EndCreateAndConnectPoint(ar);

						op.WriteMessageToLog(LogModule.points, "created and connected new point {0}. creating recorder...", newPoint);

						RecordersOnSeparatePoint r = new RecordersOnSeparatePoint(newPoint);
						newPoint.BeginCreateRecorder(description, delegate(IAsyncResult ar2) {
							try {
								r.recorders.Add(newPoint.EndCreateRecorder(ar2));
								// The holder is stored only after its first recorder has been
								// added, so a failed recorder leaves no value on op.
								op.returnedValue = r;
								op.WriteMessageToLog(LogModule.points, "created recorder on new point {0}", newPoint);
							} catch (Exception ex) {
								op.OnException(ex);
							}
							op.DoCallback();
						});
					} catch (Exception ex) {
						op.DoCallbackWithException(ex);
					}
				});

			return op;
		}

		public static RecordersOnSeparatePoint EndCreateRecordersOnSeparatePoint(IAsyncResult ar)
		{
			return (RecordersOnSeparatePoint)Operation.End(ar);
		}

		#endregion
	}
}
