/*
 * Holds the user's preferences as typed properties over ApplicationSettingsBase. Each property
 * reads and writes the base indexer under its own name, and the string in its DefaultSettingValue
 * attribute is converted to the property type and used until a value is saved. Default returns one
 * synchronized instance, so every caller shares the same values. Changes stay in memory until the
 * inherited Save is called.
 */
using System.Configuration;

namespace ObriLor.Settings
{
    /// <summary>
    /// The user's settings, kept per user by the .NET settings provider.
    /// </summary>
    public sealed class MySettings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance so that several threads can read and write it through
        /// Default at once.
        /// </summary>
        private static readonly MySettings defaultInstance = (MySettings)Synchronized(new MySettings());

        public static MySettings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// The indexer key must match the property name, because the base class finds each setting
        /// by property name; a key that differs throws SettingsPropertyNotFoundException. The tests
        /// overwrite this value with a temporary folder before each test.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("Movies")]
        public string MoviesFolder
        {
            get { return (string)this["MoviesFolder"]; }
            set { this["MoviesFolder"] = value; }
        }

        /// <summary>
        /// The default string "8200" is converted to the int 8200 before the getter's unboxing cast
        /// reads it; a stored value that cannot be read as an int falls back to this default.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("8200")]
        public int DLNAPort
        {
            get { return (int)this["DLNAPort"]; }
            set { this["DLNAPort"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("5")]
        public int SecondsRefresh
        {
            get { return (int)this["SecondsRefresh"]; }
            set { this["SecondsRefresh"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("48")]
        public int HoursToDeleteOldFiles
        {
            get { return (int)this["HoursToDeleteOldFiles"]; }
            set { this["HoursToDeleteOldFiles"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("10")]
        public int PercentToCache
        {
            get { return (int)this["PercentToCache"]; }
            set { this["PercentToCache"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("English")]
        public string SubtitleLanguage
        {
            get { return (string)this["SubtitleLanguage"]; }
            set { this["SubtitleLanguage"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("TPB")]
        public string TorrentEngine
        {
            get { return (string)this["TorrentEngine"]; }
            set { this["TorrentEngine"] = value; }
        }

        /// <summary>
        /// "False" and "True" are parsed into bool values, so the casts in these getters always
        /// unbox a bool.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool StartupWindows
        {
            get { return (bool)this["StartupWindows"]; }
            set { this["StartupWindows"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool HideFutureReleases
        {
            get { return (bool)this["HideFutureReleases"]; }
            set { this["HideFutureReleases"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool IgnoreTSandCAM
        {
            get { return (bool)this["IgnoreTSandCAM"]; }
            set { this["IgnoreTSandCAM"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("20")]
        public int MagnetsToLoad
        {
            get { return (int)this["MagnetsToLoad"]; }
            set { this["MagnetsToLoad"] = value; }
        }

        /// <summary>
        /// Extensions are stored without a leading dot, for example "mp4" rather than ".mp4".
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("mp4")]
        public string HardSubtitleExtension
        {
            get { return (string)this["HardSubtitleExtension"]; }
            set { this["HardSubtitleExtension"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("mkv")]
        public string SoftSubtitleExtension
        {
            get { return (string)this["SoftSubtitleExtension"]; }
            set { this["SoftSubtitleExtension"] = value; }
        }

        /// <summary>
        /// These defaults are empty strings, so the getters return "" rather than null until a
        /// value is set.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string PayPalUsername
        {
            get { return (string)this["PayPalUsername"]; }
            set { this["PayPalUsername"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string PayPalPassword
        {
            get { return (string)this["PayPalPassword"]; }
            set { this["PayPalPassword"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string PayPalTransactionId
        {
            get { return (string)this["PayPalTransactionId"]; }
            set { this["PayPalTransactionId"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string MovielensUsername
        {
            get { return (string)this["MovielensUsername"]; }
            set { this["MovielensUsername"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string MovielensPassword
        {
            get { return (string)this["MovielensPassword"]; }
            set { this["MovielensPassword"] = value; }
        }
    }
}
