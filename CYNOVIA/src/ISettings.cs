/*
 * Settings source that the controller returns for each UAS session and that player and recorder
 * terms receive; values are read by SettingsNames key.
 */
using System;
using System.Runtime.InteropServices;

namespace CYNOVIA
{
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("40697372-C2EE-45F1-840A-71E91A0CBACE")]
    public interface ISettings
    {
        int GetInt32SettingsValue(SettingsNames name, int defaultValue);

        /// <summary>
        /// Null when the setting is absent.
        /// </summary>
        string GetStringSettingsValue(SettingsNames name);
    }
}
