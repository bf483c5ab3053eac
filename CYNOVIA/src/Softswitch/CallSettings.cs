/*
 * Resolves a call's settings from the profile picked once for its remote host, then from
 * StaticObjects' global settings, matching on the setting's member name.
 */
using System;

namespace CYNOVIA.Softswitch
{
    /// <summary>
    /// The settings of one call: a value of the profile chosen for the remote host (ProfileSettings)
    /// overrides the global setting of the same name.
    /// </summary>
    public class CallSettings : ISettings
    {
        private readonly string callName;
        private readonly ProfileSettings.Profile profile;

        public CallSettings(string callName, string remoteHost)
        {
            this.callName = callName;
            // A null remote host leaves no profile, so every lookup falls through to the global
            // value.
            profile = remoteHost == null ? null : ProfileSettings.GetProfile(remoteHost);
            Logs.WriteToLog(LogModule.ssk, callName, LogLevel.Debug, "call settings for remote host '{0}': profile '{1}'", remoteHost, profile);
        }

        public int GetInt32SettingsValue(SettingsNames name, int defaultValue)
        {
            int value;
            // The profile wins only when TryGetValue finds the member's name. For example, a
            // profile holding LocalSIPPort returns its number; otherwise the global value or
            // defaultValue is returned.
            if (profile != null && profile.TryGetValue(name.ToString(), out value))
            {
                return value;
            }
            return StaticObjects.GetSettingsIntValue(name, defaultValue);
        }

        public string GetStringSettingsValue(SettingsNames name)
        {
            string value;
            if (profile != null && profile.TryGetValue(name.ToString(), out value))
            {
                return value;
            }
            return StaticObjects.GetSettingsStringValue(name);
        }

        public override string ToString()
        {
            return string.Format("{0}.settings", callName);
        }
    }
}
