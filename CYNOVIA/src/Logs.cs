using System;
using System.Collections.Generic;
using System.IO;

namespace CYNOVIA
{
    /// <summary>
    /// The program's log. Until StaticObjects.Initialize opens the log file, lines go to the console only.
    /// </summary>
    public static class Logs
    {
        static Logger log = new Logger(null);

        /// <summary>
        /// Module names by module, as written in the log and asked for in GetLogLevel.
        /// </summary>
        public static readonly Dictionary<LogModule, string> _moduleNames = CreateModuleNames();

        static Dictionary<LogModule, string> CreateModuleNames()
        {
            var names = new Dictionary<LogModule, string>();
            foreach (LogModule module in Enum.GetValues(typeof(LogModule)))
                names[module] = module.ToString();
            return names;
        }

        public static Logger Log
        {
            get { return log; }
        }

        /// <summary>
        /// Opens the log file logs/&lt;logName&gt;_&lt;yyyyMMdd_HHmmss&gt;.log under directory.
        /// </summary>
        internal static void Open(string directory, string logName)
        {
            string fileName = Path.Combine(Path.Combine(directory, "logs"),
                string.Format("{0}_{1:yyyyMMdd_HHmmss}.log", string.IsNullOrEmpty(logName) ? "log" : logName, DateTime.Now));
            Logger old = log;
            log = new Logger(fileName);
            old.Dispose();
        }

        internal static void Close()
        {
            Logger old = log;
            log = new Logger(null);
            old.Dispose();
        }

        public static void WriteToLog(LogModule module, object logObject, LogLevel level, string format, params object[] args)
        {
            WriteToLog(_moduleNames[module], logObject, level, format, args);
        }

        public static void WriteToLog(string module, object logObject, LogLevel level, string format, params object[] args)
        {
            Logger l = log;
            if (!l.IsEnabled(module, level))
                return;

            // a log line must never break its caller
            try
            {
                l.Write(module, logObject != null ? logObject.ToString() : null, Logger.Format(format, args), level);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Writes the exception (with its inner exceptions and stack) as an error line. source names
        /// what was being done; needRestart marks an exception after which the state may be broken.
        /// </summary>
        public static void OnException(Exception exc, object logObject = null, string source = null, bool needRestart = false)
        {
            try
            {
                log.WriteException("exception", exc, logObject != null ? logObject.ToString() : null, source, needRestart);
            }
            catch (Exception)
            {
            }
        }

        public static void Write(string format, params object[] args)
        {
            WriteToLog("general", null, LogLevel.Info, format, args);
        }

        public static void WriteError(string format, params object[] args)
        {
            WriteToLog("general", null, LogLevel.Error, format, args);
        }

        public static void WriteWarning(string format, params object[] args)
        {
            WriteToLog("general", null, LogLevel.Warning, format, args);
        }

        /// <summary>
        /// Operation.End wraps the failure of an asynchronous operation in a plain Exception (maybe
        /// several times over a chain of operations): returns the original exception.
        /// </summary>
        public static Exception GetInnerException(Exception exc)
        {
            while (exc != null && exc.GetType() == typeof(Exception) && exc.InnerException != null)
                exc = exc.InnerException;
            return exc;
        }
    }
}
