using System;

namespace CYNOVIA.RFC4028
{
    /// <summary>
    /// Session timer of one INVITE session (RFC 4028). The session interval is the setting
    /// SessionRefreshIntervalSeconds (600 s by default), offered in Session-Expires. The refresher
    /// asks for a refresh (the refresh callback) every half interval; the other side gives the
    /// session up when no refresh came within the interval less min(32 s, interval / 3). OnTimer
    /// drives it, OnSessionRefreshed restarts the interval.
    /// </summary>
    public class SessionTimer
    {
        private readonly string name;
        private readonly bool isUac;
        private readonly Action<StatusCode, string> expired;
        private readonly Action refresh;
        private TimeSpan interval;
        private bool isActive;
        private bool isRefresher;
        private bool isExpired;
        private TimeSpan sinceRefresh = TimeSpan.Zero;
        private TimeSpan sinceRefreshRequest = TimeSpan.Zero;

        public SessionTimer(string name, ISettings settings, bool isUac, Action<StatusCode, string> expired, Action refresh)
        {
            this.name = name;
            this.isUac = isUac;
            this.expired = expired;
            this.refresh = refresh;
            interval = TimeSpan.FromSeconds(settings.GetInt32SettingsValue(SettingsNames.SessionRefreshIntervalSeconds, 600));
        }

        public override string ToString()
        {
            return name;
        }

        /// <summary>
        /// The INVITE offers the timer with this side as the refresher.
        /// </summary>
        public void OnSendingInviteRequestAtUAC(MessageHeaders headers)
        {
            headers.AddHeader("Supported", "timer");
            headers.AddHeader("Session-Expires", string.Format("{0};refresher=uac", (int)interval.TotalSeconds));
        }

        /// <summary>
        /// The 2xx answer decides: without Session-Expires there is no session timer; otherwise its
        /// interval and refresher apply (the UAC refreshes unless the answer names the UAS).
        /// </summary>
        public void OnReceived2xxResponseAtUAC(IMessageHeaders headers)
        {
            // "x" is the compact form of Session-Expires.
            string sessionExpires = headers == null ? null
                : MessageHeaders.GetHeaderByName(headers, "Session-Expires") ?? MessageHeaders.GetHeaderByName(headers, "x");
            if (sessionExpires == null)
            {
                Logs.WriteToLog(LogModule.ms_i, this, LogLevel.Debug, "2xx response has no Session-Expires: session timer is off");
                isActive = false;
                return;
            }
            int seconds;
            string refresher;
            Parse(sessionExpires, out seconds, out refresher);
            if (seconds > 0)
            {
                interval = TimeSpan.FromSeconds(seconds);
            }
            Start(refresher != "uas");
        }

        public void OnSessionRefreshed()
        {
            Logs.WriteToLog(LogModule.ms_i, this, LogLevel.Debug, "session is refreshed");
            sinceRefresh = TimeSpan.Zero;
            sinceRefreshRequest = TimeSpan.Zero;
        }

        public void OnTimer(TimeSpan elapsed)
        {
            if (!isActive || isExpired)
            {
                return;
            }
            sinceRefresh += elapsed;
            sinceRefreshRequest += elapsed;

            if (isRefresher && sinceRefreshRequest.Ticks >= interval.Ticks / 2)
            {
                sinceRefreshRequest = TimeSpan.Zero;
                Logs.WriteToLog(LogModule.ms_i, this, LogLevel.Debug, "refreshing session");
                refresh();
            }

            TimeSpan margin = TimeSpan.FromTicks(Math.Min(TimeSpan.FromSeconds(32).Ticks, interval.Ticks / 3));
            if (sinceRefresh >= interval - margin)
            {
                isExpired = true;
                Logs.WriteToLog(LogModule.ms_i, this, LogLevel.Warning, "session timer is expired ({0} without refresh)", sinceRefresh);
                expired(StatusCode.RequestTimeout, "Session timer expiry");
            }
        }

        private void Start(bool refresher)
        {
            isActive = true;
            isRefresher = refresher;
            sinceRefresh = TimeSpan.Zero;
            sinceRefreshRequest = TimeSpan.Zero;
            Logs.WriteToLog(LogModule.ms_i, this, LogLevel.Debug, "session timer started: interval = {0}, refresher = {1}", interval, refresher ? (isUac ? "uac" : "uas") : "peer");
        }

        /// <summary>
        /// "1800;refresher=uas" gives 1800 and "uas"; a missing value gives 0 or null.
        /// </summary>
        private static void Parse(string value, out int seconds, out string refresher)
        {
            seconds = 0;
            refresher = null;
            string[] parts = value.Split(';');
            int.TryParse(parts[0].Trim(), out seconds);
            for (int i = 1; i < parts.Length; i++)
            {
                string[] pair = parts[i].Split('=');
                if (pair.Length == 2 && pair[0].Trim().ToLowerInvariant() == "refresher")
                {
                    refresher = pair[1].Trim().ToLowerInvariant();
                }
            }
        }
    }
}
