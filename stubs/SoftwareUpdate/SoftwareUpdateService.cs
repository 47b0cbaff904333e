// STAND-IN for the maker's software update service (its update server and client library can't
// be had). In place of the update server it reads a local file,
//   <LocalApplicationData>/SoftwareUpdate/versions.txt
// with one "productId=version" line per product, e.g. "soltaria_updater=1.2.0.0".
// It has only the members that the updater calls.
using System;
using System.IO;
using System.Linq;
using System.Windows;

namespace SoftwareUpdate
{
    public class SoftwareUpdateServiceSettings
    {
        public SoftwareUpdateServiceSettings(string productId)
        {
            ProductId = productId;
        }

        public string ProductId { get; }

        /// <summary>
        /// How often the real service checks; the stand-in checks on every call.
        /// </summary>
        public TimeSpan AutomaticallyCheckForUpdates { get; set; }
    }

    public class SoftwareUpdateService
    {
        public static readonly string VersionsFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SoftwareUpdate", "versions.txt");

        private readonly SoftwareUpdateServiceSettings _settings;

        public SoftwareUpdateService(SoftwareUpdateServiceSettings settings)
        {
            _settings = settings;
        }

        public Version CurrentVersion { get; set; }

        /// <summary>
        /// Looks up the newest version of the product and shows a dialog only when it is newer
        /// than CurrentVersion.
        /// </summary>
        public void AutomaticallyCheckForUpdatesAndShowDialog()
        {
            if (!File.Exists(VersionsFile))
                return;

            var newest = File.ReadAllLines(VersionsFile)
                .Select(line => line.Split('='))
                .Where(parts => parts.Length == 2 && parts[0].Trim() == _settings.ProductId)
                .Select(parts => Version.TryParse(parts[1].Trim(), out Version v) ? v : null)
                .Where(v => v != null)
                .DefaultIfEmpty()
                .Max();

            if (newest != null && (CurrentVersion == null || newest > CurrentVersion))
            {
                MessageBox.Show(string.Format("Version {0} of {1} is available (installed: {2}).", newest, _settings.ProductId, CurrentVersion),
                    "Software update");
            }
        }
    }
}
