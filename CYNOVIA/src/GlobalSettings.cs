namespace CYNOVIA
{
    /// <summary>
    /// The global settings as ISettings (StaticObjects.DefaultSettings); SipCall gives the per-call ones.
    /// </summary>
    internal class GlobalSettings : ISettings
    {
        public int GetInt32SettingsValue(SettingsNames name, int defaultValue)
        {
            return StaticObjects.GetSettingsIntValue(name, defaultValue);
        }

        public string GetStringSettingsValue(SettingsNames name)
        {
            return StaticObjects.GetSettingsStringValue(name);
        }
    }
}
