using System;

namespace CYNOVIA.Softswitch
{
    /// <summary>
    /// Runs an action once its test allows it. The test is tried at once and then on every tick of
    /// the clock source, so several waiters on the same condition go one by one. An exception of the
    /// action (or of the test) completes the operation with that exception.
    /// </summary>
    public static class AsyncWaiting
    {
        /// <summary>
        /// Source of the ticks the waiting tests are retried on (the kernel's 10 ms timer).
        /// </summary>
        public interface IClockSource
        {
            event EventHandler TimerOn10ms;
        }

        /// <summary>
        /// Returns true when the action may run; otherwise sets the reason of the waiting.
        /// </summary>
        public delegate bool TestDelegate(ref string reason);

        public static void BeginExecute(IClockSource clockSource, Action action, TestDelegate test, Operation op, string waitingName = null)
        {

            string lastReason = null;
            if (TryExecute(action, test, op, waitingName, ref lastReason))
            {
                return;
            }

            EventHandler onTick = null;
            onTick = delegate(object sender, EventArgs e)
            {
                if (TryExecute(action, test, op, waitingName, ref lastReason))
                {
                    clockSource.TimerOn10ms -= onTick;
                }
            };
            clockSource.TimerOn10ms += onTick;
        }

        /// <returns>true when the waiting is over (the action ran or failed)</returns>
        private static bool TryExecute(Action action, TestDelegate test, Operation op, string waitingName, ref string lastReason)
        {
            try
            {
                string reason = null;
                if (!test(ref reason))
                {
                    // the reason is written once, and again only when it changes
                    if (reason != lastReason)
                    {
                        Logs.WriteToLog(LogModule.points, (object)op ?? waitingName, LogLevel.Debug, "waiting {0}: {1}", waitingName, reason);
                        lastReason = reason;
                    }
                    return false;
                }
                action();
            }
            catch (Exception ex)
            {
                Logs.WriteToLog(LogModule.points, (object)op ?? waitingName, LogLevel.Warning, "waited action {0} failed: {1}", waitingName, ex.Message);
                if (op != null)
                {
                    op.DoCallbackWithException(ex);
                }
                else
                {
                    Logs.OnException(ex, waitingName, "executing waited action", false);
                }
            }
            return true;
        }
    }
}
