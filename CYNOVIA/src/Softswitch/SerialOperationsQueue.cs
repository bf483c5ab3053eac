using System;
using System.Collections.Generic;

namespace CYNOVIA.Softswitch
{
    /// <summary>
    /// Runs operations one at a time, in the order they were begun. An operation starts when the one
    /// before it calls its stop handler; an operation begun on an idle queue starts at once.
    /// </summary>
    public class SerialOperationsQueue
    {
        /// <summary>
        /// Called by a running operation when it is over; the next queued operation then starts.
        /// </summary>
        public delegate void OperationStopedEventHandler();

        private class QueuedOperation
        {
            public Action<OperationStopedEventHandler> start;
            public Action cancelled;
            public string name;

            public override string ToString()
            {
                return name;
            }
        }

        private readonly object owner;
        private readonly Queue<QueuedOperation> queue = new Queue<QueuedOperation>();
        private QueuedOperation runningOperation;

        public SerialOperationsQueue(object owner)
        {
            this.owner = owner;
        }

        public void BeginOperation(Action<OperationStopedEventHandler> start, Action cancelled, string name)
        {
            QueuedOperation operation = new QueuedOperation { start = start, cancelled = cancelled, name = name };
            queue.Enqueue(operation);
            Logs.WriteToLog(LogModule.points, owner, LogLevel.Debug, "queued operation '{0}' ({1} in queue, running '{2}')", name, queue.Count, runningOperation);
            if (runningOperation == null)
            {
                StartNextOperation();
            }
        }

        /// <summary>
        /// Drops the queued operations that have not started (their cancelled handlers are called)
        /// and forgets the running one.
        /// </summary>
        public void CancelAll()
        {
            List<QueuedOperation> cancelledOperations = new List<QueuedOperation>(queue);
            queue.Clear();
            runningOperation = null;
            foreach (QueuedOperation operation in cancelledOperations)
            {
                Logs.WriteToLog(LogModule.points, owner, LogLevel.Debug, "cancelled operation '{0}'", operation);
                if (operation.cancelled != null)
                {
                    operation.cancelled();
                }
            }
        }

        private void StartNextOperation()
        {
            if (runningOperation != null || queue.Count == 0)
            {
                return;
            }
            QueuedOperation operation = queue.Dequeue();
            runningOperation = operation;
            bool stopped = false;
            OperationStopedEventHandler stopHandler = delegate
            {
                // a second call of the same handler does nothing
                if (stopped)
                {
                    return;
                }
                stopped = true;
                Logs.WriteToLog(LogModule.points, owner, LogLevel.Debug, "operation '{0}' stopped", operation);
                if (runningOperation == operation)
                {
                    runningOperation = null;
                    StartNextOperation();
                }
            };
            Logs.WriteToLog(LogModule.points, owner, LogLevel.Debug, "starting operation '{0}'", operation);
            try
            {
                operation.start(stopHandler);
            }
            catch (Exception)
            {
                // an operation that failed to start does not hold the queue
                stopHandler();
                throw;
            }
        }
    }
}
