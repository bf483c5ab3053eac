using System;

namespace CYNOVIA
{
    /// <summary>
    /// Counts events (calls) in total and per minute. The time is given by OnTimePassed, called from
    /// the SIP module's timer.
    /// </summary>
    public class EventsCounter
    {
        static readonly TimeSpan period = TimeSpan.FromMinutes(1);

        long total;
        int inCurrentPeriod;
        int inLastPeriod;
        TimeSpan currentPeriodTime = TimeSpan.Zero;

        public void OnEventOccured()
        {
            total++;
            inCurrentPeriod++;
        }

        public void OnTimePassed(TimeSpan timePassed)
        {
            currentPeriodTime += timePassed;
            if (currentPeriodTime >= period)
            {
                inLastPeriod = inCurrentPeriod;
                inCurrentPeriod = 0;
                currentPeriodTime = TimeSpan.Zero;
            }
        }

        public string Report
        {
            get { return string.Format("total = {0}, last minute = {1}, current minute = {2}", total, inLastPeriod, inCurrentPeriod); }
        }
    }
}
