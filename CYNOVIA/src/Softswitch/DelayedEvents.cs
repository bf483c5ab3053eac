using System;
using System.Collections.Generic;

namespace CYNOVIA.Softswitch
{
    /// <summary>
    /// Actions to run once after a delay. The kernel checks them on its 10 ms timer, so they run
    /// on the processor thread, about 10 ms late at most.
    /// </summary>
    public class DelayedEvents
    {
        private class DelayedEvent
        {
            public DateTime dueTime;
            public Action action;
        }

        private readonly List<DelayedEvent> events = new List<DelayedEvent>();

        public void Add(TimeSpan delay, Action action)
        {
            lock (events)
            {
                events.Add(new DelayedEvent { dueTime = DateTime.UtcNow + delay, action = action });
            }
        }

        /// <summary>
        /// Runs the actions that are due, in the order they were added. An action that throws is
        /// logged and the others still run.
        /// </summary>
        public void OnTimer()
        {
            List<DelayedEvent> dueEvents = null;
            DateTime now = DateTime.UtcNow;
            lock (events)
            {
                for (int i = 0; i < events.Count; i++)
                {
                    if (events[i].dueTime <= now)
                    {
                        if (dueEvents == null)
                        {
                            dueEvents = new List<DelayedEvent>();
                        }
                        dueEvents.Add(events[i]);
                        events.RemoveAt(i);
                        i--;
                    }
                }
            }
            if (dueEvents == null)
            {
                return;
            }
            foreach (DelayedEvent e in dueEvents)
            {
                try
                {
                    e.action();
                }
                catch (Exception exc)
                {
                    Logs.OnException(exc, this, "running delayed event", true);
                }
            }
        }

        public void Clear()
        {
            lock (events)
            {
                events.Clear();
            }
        }

        public override string ToString()
        {
            return "delayedEvents";
        }
    }
}
