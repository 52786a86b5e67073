namespace MyBoy
{
    /// <summary>
    /// Told the key of a setting whose value changed; AppSettings.SettingChanged is one.
    /// </summary>
    public delegate void SettingChangedListener(string key);
}
