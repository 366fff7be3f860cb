namespace FensaZa.Properties
{
    /// <summary>
    /// Application settings, read from FensaZa.exe.config when it sets them.
    /// </summary>
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// True when the device needs its image patched before the upgrade.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool PatchImage
        {
            get { return ((bool)(this["PatchImage"])); }
        }
    }
}
