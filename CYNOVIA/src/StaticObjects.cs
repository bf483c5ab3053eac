using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace CYNOVIA
{
    /// <summary>
    /// Objects shared by the whole program: the settings, the log, the global Processor.
    /// Initialize must be called before any of them is used; Dispose ends them.
    /// </summary>
    public static class StaticObjects
    {
        #region Members

        static readonly object sync = new object();
        static string settingsFileName;
        static Dictionary<string, string> settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        static readonly ISettings defaultSettings = new GlobalSettings();
        static DateTime mainThreadIsAliveTime = DateTime.Now;

        /// <summary>
        /// The settings file; its root holds &lt;setting name="X" value="Y"/&gt; elements and the sections
        /// read by their users (userPasswords, registrations, profiles, patterns).
        /// </summary>
        public static XmlDocument xmlSettings = CreateEmptySettings();

        /// <summary>
        /// The local SIP port in use, when it is known.
        /// </summary>
        public static int? localSipPort;

        /// <summary>
        /// False: proxy points are created in process even where a media server is configured;
        /// null: as configured.
        /// </summary>
        public static bool? useMediaServer;

        #endregion

        #region Properties

        /// <summary>
        /// The global work queue: the kernel's work is done on its thread.
        /// </summary>
        public static Processor Processor { get; private set; }

        /// <summary>
        /// The global settings as ISettings (for the media gateway and objects without per-call settings).
        /// </summary>
        public static ISettings DefaultSettings
        {
            get { return defaultSettings; }
        }

        /// <summary>
        /// The program's folder.
        /// </summary>
        public static string BaseDirectory
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        public static string AssemblyVersion
        {
            get { return typeof(StaticObjects).Assembly.GetName().Version.ToString(); }
        }

        #endregion

        #region Initialize / Dispose

        /// <summary>
        /// Loads the settings (a missing file gives an empty settings root: every setting takes its
        /// default), opens the log logs/&lt;logName&gt;_*.log under the program's folder and creates the
        /// global Processor.
        /// </summary>
        public static void Initialize(string settingsFileName, string logName)
        {
            if (settingsFileName != null && !Path.IsPathRooted(settingsFileName) && !File.Exists(settingsFileName))
                settingsFileName = Path.Combine(BaseDirectory, settingsFileName);
            StaticObjects.settingsFileName = settingsFileName;

            XmlDocument doc = CreateEmptySettings();
            bool loaded = false;
            if (settingsFileName != null && File.Exists(settingsFileName))
            {
                doc.Load(settingsFileName);
                loaded = true;
            }
            lock (sync)
            {
                xmlSettings = doc;
                settings = ReadSettings(doc.DocumentElement);
            }

            Logs.Open(BaseDirectory, logName);
            if (loaded)
                Logs.WriteToLog(LogModule.ssk, null, LogLevel.Info, "settings loaded from '{0}'", settingsFileName);
            else
                Logs.WriteToLog(LogModule.ssk, null, LogLevel.Warning, "settings file '{0}' not found: default settings are used", settingsFileName);

            if (Processor == null || Processor.IsDisposed)
            {
                Processor processor = new Processor();
                processor.OnException += (exc, action) => Logs.OnException(exc, action != null ? action.Method.ToString() : null, "processing queued action", true);
                processor.OnMaxActionDelayTime += (ts, action) => Logs.WriteToLog(LogModule.ssk, null, LogLevel.Warning, "critical queue time = {0} for action {1}", ts, action.Method);
                processor.OnMaxActionExecutionTime += (ts, action) => Logs.WriteToLog(LogModule.ssk, null, LogLevel.Warning, "critical execution time = {0} for action {1}", ts, action.Method);
                Processor = processor;
            }
        }

        /// <summary>
        /// Disposes the Processor and closes the log file. The work already queued (the kernel's
        /// disposal is queued just before this call) is given up to 10 s to run first, because
        /// Processor.Dispose drops the actions still queued.
        /// </summary>
        public static void Dispose()
        {
            Processor processor = Processor;
            if (processor != null && !processor.IsDisposed)
            {
                DateTime deadline = DateTime.Now.AddSeconds(10);
                using (var queuedWorkDone = new System.Threading.ManualResetEvent(false))
                {
                    processor.Enqueue(() => queuedWorkDone.Set());
                    queuedWorkDone.WaitOne(TimeSpan.FromSeconds(10));
                }
                while (processor.QueueCount > 0 && DateTime.Now < deadline)
                    System.Threading.Thread.Sleep(10);

                processor.Dispose();
            }
            Logs.Close();
        }

        #endregion

        #region Settings

        static XmlDocument CreateEmptySettings()
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<settings/>");
            return doc;
        }

        static Dictionary<string, string> ReadSettings(XmlElement root)
        {
            var rv = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (XmlElement element in root.GetSubElements("setting"))
            {
                // a later element with the same name overrides an earlier one
                rv[element.GetAttributeValue("name")] = element.GetAttributeValue("value");
            }
            return rv;
        }

        /// <summary>
        /// The value of the setting named name, or null.
        /// </summary>
        internal static string GetSettingsValue(string name)
        {
            string value;
            lock (sync)
            {
                if (settings.TryGetValue(name, out value))
                    return value;
            }
            return null;
        }

        /// <summary>
        /// Returns null when the setting is absent.
        /// </summary>
        public static string GetSettingsStringValue(SettingsNames name)
        {
            return GetSettingsValue(name.ToString());
        }

        public static string GetSettingsStringValue(SettingsNames name, string defaultValue)
        {
            return GetSettingsValue(name.ToString()) ?? defaultValue;
        }

        /// <summary>
        /// Throws when the setting is absent or empty.
        /// </summary>
        public static string GetRequiredSettingsStringValue(SettingsNames name)
        {
            string value = GetSettingsValue(name.ToString());
            if (string.IsNullOrEmpty(value))
                throw new Exception(string.Format("setting '{0}' is not specified in settings file '{1}'", name, settingsFileName));
            return value;
        }

        /// <summary>
        /// Returns defaultValue when the setting is absent; throws when it is not an integer.
        /// </summary>
        public static int GetSettingsIntValue(SettingsNames name, int defaultValue)
        {
            string value = GetSettingsValue(name.ToString());
            if (value == null)
                return defaultValue;
            int rv;
            if (!int.TryParse(value.Trim(), out rv))
                throw new Exception(string.Format("setting '{0}' = '{1}' is not an integer", name, value));
            return rv;
        }

        /// <summary>
        /// Sets the value, saves the settings file and applies the value (settings are read when used).
        /// </summary>
        public static void SetSettingsValueAndSaveAndAply(SettingsNames name, string value)
        {
            lock (sync)
            {
                XmlElement element = null;
                foreach (XmlElement e in xmlSettings.DocumentElement.GetSubElements("setting"))
                {
                    if (string.Equals(e.GetAttributeValueNullable("name"), name.ToString(), StringComparison.OrdinalIgnoreCase))
                        element = e;
                }
                if (element == null)
                {
                    element = xmlSettings.CreateElement("setting");
                    element.SetAttribute("name", name.ToString());
                    xmlSettings.DocumentElement.AppendChild(element);
                }
                element.SetAttribute("value", value);

                if (settingsFileName != null)
                    xmlSettings.Save(settingsFileName);

                settings[name.ToString()] = value;
            }
            Logs.WriteToLog(LogModule.ssk, null, LogLevel.Info, "setting '{0}' = '{1}' saved to '{2}'", name, value, settingsFileName);
        }

        #endregion

        #region Media server

        /// <summary>
        /// The SIP URI of the media server for a new media point (setting MediaServerSipUri), or null
        /// when none is configured: points are then created in process. Only one media server can be
        /// configured, so the argument (a media server to be avoided) is not used.
        /// </summary>
        public static AbstractCallUri? GetMediaServerSipUriForNewPoint(AbstractCallUri? currentMediaServerUri)
        {
            string uri = GetSettingsStringValue(SettingsNames.MediaServerSipUri);
            if (string.IsNullOrEmpty(uri))
                return null;
            return AbstractCallUri.ParseUri(uri);
        }

        #endregion

        #region Watchdog and events

        /// <summary>
        /// Heartbeat of the processor thread: records the time it was last seen working.
        /// </summary>
        public static void ReportMainThreadIsAlive()
        {
            mainThreadIsAliveTime = DateTime.Now;
        }

        /// <summary>
        /// There is no events collector service: the event is written to the log.
        /// </summary>
        public static void SendDemoEvent(string eventType, string eventTypeData)
        {
            Logs.WriteToLog(LogModule.ssk, null, LogLevel.Info, "event '{0}': {1}", eventType, eventTypeData);
        }

        /// <summary>
        /// Hides a message for the maker's service; not available in this build.
        /// </summary>
        public static string EncryptDemoEventMessage(string message)
        {
            throw new NotSupportedException("encryption of demo event messages is not available");
        }

        /// <summary>
        /// Reveals a message of the maker's service; not available in this build.
        /// </summary>
        public static string DecryptDemoEventMessage(string message)
        {
            throw new NotSupportedException("decryption of demo event messages is not available");
        }

        #endregion
    }
}
