/*
 * Runs queued callbacks one at a time on a single dedicated background thread, so many producer
 * threads can hand work to one consumer. Enqueue stamps each action with a stopwatch. The worker
 * loop dequeues under a lock on the queue, checks queueing delay and run time against configurable
 * limits, raises events when they are exceeded, and sends exceptions to OnException. Between
 * actions, and every 10 ms while idle, the loop also raises TimerOn1s once per whole elapsed
 * second. Dispose stops the loop and waits for the thread to end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Diagnostics;

namespace CYNOVIA
{
    public class Processor : IDisposable
    {
        public event ExceptionHandler OnException;
        public event MaxActionExecutionTimeHandler OnMaxActionExecutionTime;
        public event MaxActionDelayTimeHandler OnMaxActionDelayTime;

        public delegate void ExceptionHandler(Exception exc, Action action);
        public delegate void Action();

        public delegate void MaxActionExecutionTimeHandler(TimeSpan executionTime, Action action);
        public delegate void MaxActionDelayTimeHandler(TimeSpan delayTime, Action action);

        /// <summary>
        /// Raised on the worker thread, so handlers never run at the same time as a queued action.
        /// </summary>
        public event Action TimerOn1s;
        /// <summary>
        /// Set at construction without truncation, so the first tick comes one full second after
        /// the processor is created.
        /// </summary>
        DateTime lastTimerOn1sEventTime = DateTime.Now;

        Thread thread;
        bool isDisposed;

        public bool IsDisposed
        {
            get { return isDisposed; }
        }

        public int QueueCount
        {
            get { return actions.Count; }
        }

        public int MaxQueueCount
        {
            get; set;
        }

        public TimeSpan MaxActionExecutionTime
        {
            get; set;
        }

        public TimeSpan LastActionExecutionTime
        {
            get { return lastActionExecutionTime; }
        }

        public TimeSpan MaxActionDelayTime
        {
            get; set;
        }

        public TimeSpan LastActionDelayTime
        {
            get { return lastActionDelayTime; }
        }

        private class QueueElement
        {
            public Action Action
            {
                get; set;
            }

            public Stopwatch EnqueueTimer
            {
                get; set;
            }
        }


        readonly Queue<QueueElement> actions = new Queue<QueueElement>();

        DateTime lastTime = DateTime.MinValue;
        TimeSpan lastActionExecutionTime = TimeSpan.Zero;
        TimeSpan lastActionDelayTime = TimeSpan.Zero;

        public Processor()
        {
            MaxActionExecutionTime = new TimeSpan(0, 0, 5);
            MaxActionDelayTime = new TimeSpan(0, 0, 10);
            MaxQueueCount = 100000;

            // The thread starts at once, so actions can be enqueued as soon as the constructor
            // returns.
            thread = new Thread(ThreadEntry);
            thread.SetApartmentState(ApartmentState.MTA);
            thread.Start();
        }

        public void Dispose()
        {
            // The loop checks this flag once per iteration, so the running action finishes first;
            // actions still queued are not run, and Join blocks until the loop has ended.
            isDisposed = true;
            thread.Join();
        }

        public void Enqueue(Action action)
        {
            if (isDisposed)
                throw new ObjectDisposedException(this.ToString());

            // block queue if more than 100k actions in queue
            if (actions.Count > MaxQueueCount)
            {
                // The count is compared before adding, so the queue can reach MaxQueueCount + 1
                // entries; with the default of 100000, the 100002nd pending action throws.
                throw new Exception("too many actions enqueued to process");
            }

            lock (actions)
            {
                actions.Enqueue(new QueueElement { Action = action, EnqueueTimer = Stopwatch.StartNew() });
            }
        }

        void ThreadEntry()
        {
            while (!isDisposed)
            {
                QueueElement element = null;

                lock (actions)
                {
                    // The lock covers only the dequeue, so the action runs without holding it and
                    // a slow action does not block producers.
                    if (actions.Count > 0)
                        element = actions.Dequeue();
                }

                if (element != null)
                {
                    try
                    {
                        element.EnqueueTimer.Stop();
                        TimeSpan delayTime = element.EnqueueTimer.Elapsed;

                        // call action
                        Stopwatch sw = Stopwatch.StartNew();

                        // The delay check runs before the action; if its handler throws, the
                        // action is skipped and the exception goes to OnException.
                        if (delayTime > MaxActionDelayTime)
                            OnMaxActionDelayTime?.Invoke(delayTime, element.Action);

                        this.lastActionDelayTime = delayTime;
                        element.Action();
                        sw.Stop();

                        TimeSpan executionTime = sw.Elapsed;
                        // If the action throws, this line and the execution-time check are
                        // skipped, so LastActionExecutionTime keeps its previous value.
                        this.lastActionExecutionTime = executionTime;

                        // check for MaxActionExecutionTimeExpired
                        if (executionTime > MaxActionExecutionTime)
                            OnMaxActionExecutionTime?.Invoke(executionTime, element.Action);
                    }
                    catch (Exception exc)
                    {
                        if (OnException != null)
                        {
                            try
                            {
                                // Handler exceptions are swallowed so that a throwing handler
                                // cannot end the worker thread.
                                OnException(exc, element.Action);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                else
                {
                    // This is the idle polling interval, and it also bounds how late a timer tick
                    // can be when the queue is empty.
                    Thread.Sleep(10);
                }

                try
                {
                    Raise1sTimerEvents();
                }
                catch (Exception exc)
                {
                    if (OnException != null)
                    {
                        try
                        {
                            OnException(exc, element != null ? element.Action : null);
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        private void Raise1sTimerEvents()
        {
            DateTime now = DateTime.Now;
            // Counts whole seconds only: with the last tick at 0.000 s and now at 2.700 s, two
            // ticks fire.
            int secondsElapsed = (int)(now - lastTimerOn1sEventTime).TotalSeconds;

            // If the clock moves backward the count is negative, no event fires, and the reference
            // time is reset.
            if (secondsElapsed != 0)
            {
                // One event per missed second lets handlers catch up after a long action has held
                // up the loop.
                for (int i = 0; i < secondsElapsed; i++)
                {
                    if (TimerOn1s != null)
                        TimerOn1s();
                }

                // we don't use: lastTimerOn1sEventTime = now;
                // the time is truncated to the whole second instead
                lastTimerOn1sEventTime = now.AddMilliseconds(-now.Millisecond);
            }
        }
    }
}
