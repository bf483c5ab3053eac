using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace CYNOVIA
{
    /// <summary>
    /// Writes log lines to the log file (when one is open) and to the console. A line is written when
    /// its level is not above the level of its module: the setting "LogLevel.&lt;module&gt;" when present,
    /// otherwise the setting LogLevel, otherwise Info.
    /// </summary>
    public class Logger : ILog, IDisposable
    {
        /// <summary>
        /// Raised for every written line (the whole line as written to the file).
        /// </summary>
        public event Action<string> LineWritten;

        /// <summary>
        /// Raised for every written error line, after LineWritten.
        /// </summary>
        public event Action<string> ErrorLineWritten;

        readonly object sync = new object();
        readonly Dictionary<string, LogLevel> levels = new Dictionary<string, LogLevel>(StringComparer.OrdinalIgnoreCase);
        StreamWriter writer;

        /// <summary>
        /// fileName null: console only.
        /// </summary>
        public Logger(string fileName)
        {
            if (fileName != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(fileName)));
                writer = new StreamWriter(new FileStream(fileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite));
                writer.AutoFlush = true;
            }
        }

        public LogLevel GetLogLevel(string module)
        {
            LogLevel level;
            lock (levels)
            {
                if (!levels.TryGetValue(module ?? "", out level))
                {
                    // Read once per module: a settings change takes effect for the modules not
                    // asked about yet.
                    level = ParseLevel(StaticObjects.GetSettingsValue("LogLevel." + module),
                        ParseLevel(StaticObjects.GetSettingsStringValue(SettingsNames.LogLevel), LogLevel.Info));
                    levels[module ?? ""] = level;
                }
            }
            return level;
        }

        static LogLevel ParseLevel(string value, LogLevel defaultValue)
        {
            LogLevel level;
            if (value != null && Enum.TryParse(value.Trim(), true, out level))
                return level;
            return defaultValue;
        }

        /// <summary>
        /// The level's own name (ToString could give one of its aliases).
        /// </summary>
        static string LevelName(LogLevel level)
        {
            switch (level)
            {
                case LogLevel.Error: return "Error";
                case LogLevel.Warning: return "Warning";
                case LogLevel.Info: return "Info";
                case LogLevel.Debug: return "Debug";
                case LogLevel.Trace: return "Trace";
                default: return ((int)level).ToString();
            }
        }

        public bool IsEnabled(string module, LogLevel level)
        {
            return level <= GetLogLevel(module);
        }

        #region ILog

        public void Write(string module, string objectName, string text, LogLevel level)
        {
            if (!IsEnabled(module, level))
                return;

            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1,3} {2,-7} {3}{4}: {5}",
                DateTime.Now, Thread.CurrentThread.ManagedThreadId, LevelName(level), module,
                string.IsNullOrEmpty(objectName) ? "" : " " + objectName, text);

            lock (sync)
            {
                if (writer != null)
                {
                    try
                    {
                        writer.WriteLine(line);
                    }
                    catch (Exception)
                    {
                        // a full disk must not stop the program: the line still goes to the console
                    }
                }
                if (level == LogLevel.Error)
                    Console.Error.WriteLine(line);
                else
                    Console.WriteLine(line);
            }

            LineWritten?.Invoke(line);
            if (level == LogLevel.Error)
                ErrorLineWritten?.Invoke(line);
        }

        public void Write(string module, string objectName, string format, params object[] args)
        {
            Write(module, objectName, Format(format, args), LogLevel.Info);
        }

        public void Write(string module, string objectName, string text)
        {
            Write(module, objectName, text, LogLevel.Info);
        }

        public void WriteError(string module, string objectName, string format, params object[] args)
        {
            Write(module, objectName, Format(format, args), LogLevel.Error);
        }

        public void WriteError(string module, string objectName, string text)
        {
            Write(module, objectName, text, LogLevel.Error);
        }

        public void WriteWarning(string module, string objectName, string format, params object[] args)
        {
            Write(module, objectName, Format(format, args), LogLevel.Warning);
        }

        public void WriteWarning(string module, string objectName, string text)
        {
            Write(module, objectName, text, LogLevel.Warning);
        }

        public void WriteException(string module, Exception exc, string operationName)
        {
            Write(module, null, string.Format("exception while {0}: {1}", operationName, exc), LogLevel.Error);
        }

        public void WriteException(string module, Exception exc, string relatedObject, string relatedActionName, bool assertionExceptionsAreCritical)
        {
            Write(module, relatedObject, string.Format("exception{0}: {1}{2}",
                relatedActionName != null ? " while " + relatedActionName : "", exc,
                assertionExceptionsAreCritical ? " (critical: restart may be needed)" : ""), LogLevel.Error);
        }

        #endregion

        /// <summary>
        /// Text without arguments is written as it is (it may hold braces).
        /// </summary>
        internal static string Format(string format, object[] args)
        {
            if (format == null)
                return "";
            if (args == null || args.Length == 0)
                return format;
            try
            {
                return string.Format(format, args);
            }
            catch (FormatException)
            {
                return format + " [" + string.Join(", ", args) + "]";
            }
        }

        public void Dispose()
        {
            lock (sync)
            {
                if (writer != null)
                {
                    writer.Dispose();
                    writer = null;
                }
            }
        }
    }
}
