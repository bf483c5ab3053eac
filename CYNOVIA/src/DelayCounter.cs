/*
 * Measures the elapsed time between construction and an End call using the Windows high-resolution
 * performance counter. The constructor records the start tick count. Either End overload reads the
 * end count and the counter frequency and converts their difference to seconds. The second
 * overload also compares the result in milliseconds against two thresholds and writes to the
 * supplied log. The first overload logs only failures, and only when DoWriteLogs is set.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;

namespace CYNOVIA
{
    /// <summary>
    /// Delay counter Class
    /// </summary>
    [ComVisible(false)]
    public class DelayCounter
    {
        /// <summary>
        /// Returns System's ticks
        /// </summary>
        /// <param name="x">CounterStruct</param>
        /// <returns>Ticks</returns>
        [DllImport("kernel32.dll")]
        static extern short QueryPerformanceCounter(ref long x);

        /// <summary>
        /// Returns the system's rated frequency
        /// </summary>
        /// <param name="x">CounterStruct</param>
        /// <returns>Ticks</returns>
        [DllImport("kernel32.dll")]
        static extern short QueryPerformanceFrequency(ref long x);

        /// <summary>
        /// Write logs in
        /// </summary>
        public bool DoWriteLogs { get; set; }

        /// <summary>
        /// Raw performance-counter ticks taken at construction and at End, and the counter's ticks
        /// per second, which is read on every End call.
        /// </summary>
        long _startValue;
        long _endValue;
        long _freq;

        private string _module = "";
        private string _objectName = "";

        public DelayCounter(string module, string objectName)
        {
            _module = module;
            _objectName = objectName;
            // The start count is taken only here, so End can be called repeatedly and each call
            // measures from construction.
            QueryPerformanceCounter(ref _startValue);
        }
        public double End()
        {
            double sec = 0;
            try
            {
                QueryPerformanceCounter(ref _endValue);
                QueryPerformanceFrequency(ref _freq);
                // Multiplying by 1d makes the division floating-point. For example, 30,000 ticks
                // at 10,000,000 per second gives 0.003 s.
                sec = (_endValue - _startValue) * 1d / _freq;
            }
            catch (Exception exc)
            {
                if (DoWriteLogs)
                {
                    Logs.WriteError(_module, _objectName, exc.Message);
                }
            }
            // Stays 0 when a counter call throws, so callers cannot tell a failure from a zero
            // delay.
            return sec;
        }

        public double End(string objectName, string actionName, ILog log, double warningThresholdMs = 10, double errorThreshold = 20)
        {
            double sec = 0;
            try
            {
                QueryPerformanceCounter(ref _endValue);
                QueryPerformanceFrequency(ref _freq);
                sec = (_endValue - _startValue) * 1d / _freq;
                // With the defaults, a 15 ms delay logs only through Write, while 25 ms logs
                // through both Write and WriteWarning.
                if (sec*1000 > warningThresholdMs)
                {
                    log.Write("DelayCounter", objectName, actionName + ": Delay (" + (sec*1000).ToString() + " ms.) is more than " + warningThresholdMs.ToString()+" ms.");
                }
                if (sec*1000 > errorThreshold)
                {
                    log.WriteWarning("DelayCounter", objectName, actionName + ": Delay (" + (sec*1000).ToString() + " ms.) is more than " + errorThreshold.ToString()+ " ms");
                }
            }
            catch (Exception exc)
            {
                log.WriteException("DelayCounter", exc, actionName + ": " + exc.Message);
            }
            return sec;
        }
    }
}
