using System.Configuration;

namespace mt1_updater.Properties
{
    /// <summary>
    /// The updater's settings. The last firmware file and the download choice belong to the user
    /// and are saved by the window; CheckFirmwareVersion and ProductId belong to the application
    /// and are only read.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LastFirmwareFile
        {
            get { return (string)this["LastFirmwareFile"]; }
            set { this["LastFirmwareFile"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool DownloadFirmwareFromInternet
        {
            get { return (bool)this["DownloadFirmwareFromInternet"]; }
            set { this["DownloadFirmwareFromInternet"] = value; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("False")]
        public bool CheckFirmwareVersion
        {
            get { return (bool)this["CheckFirmwareVersion"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("soltaria_updater")]
        public string ProductId
        {
            get { return (string)this["ProductId"]; }
        }
    }
}
