/*
 * Supplies fixed IIS setup settings for four products, each through a static getter that builds a
 * new SetupConfig on every read, so a caller can change the object it gets without affecting later
 * reads. Each entry pairs a default install folder, a lowercase path fragment, a site name, a
 * default port and an empty host name. Three of them also list files expected under the install.
 */
using IisConfigurationTool.Models;

namespace IisConfigurationTool.Config
{
    /// <summary>
    /// The configurations for the product setups.
    /// </summary>
    public class SetupConfiguration
    {
        /// <summary>
        /// Static, so one value is shared by the whole class; it starts as null.
        /// </summary>
        private static CurrentConfigurationItem _current
        {
            get;
            set;
        }

        /// <summary>
        /// The settings used for SmarterMail
        /// </summary>
        public static SetupConfig SmarterMailConfiguration
        {
            get
            {
                // The three file paths are relative and use backslashes, matching the Windows
                // install folder above.
                return new SetupConfig
                {
                    InstallPath = @"C:\Program Files (x86)\SmarterTools\SmarterMail\MRS",
                    InstallDetectionString = @"\smartermail\mrs",
                    SiteName = "SmarterMail",
                    DefaultPort = 9998,
                    Hostname = "",
                    PathValidationDetails = new PathValidationDetails { FileArray = new[] { @"Interface\output\site.js", @"Interface\output\all.min.css", @"Interface\app\root\main.html" } },
                };
            }
        }
        /// <summary>
        /// The settings configuration for SmarterMail.Hub
        /// </summary>
        public static SetupConfig SmarterMailHubConfiguration
        {
            get
            {
                // No PathValidationDetails is set here, so this entry keeps that property's
                // default. Its default port, 9998, is the same as SmarterMail's.
                return new SetupConfig
                {
                    InstallPath = @"C:\Program Files (x86)\SmarterTools\SmarterMail.Hub\MRS",
                    InstallDetectionString = @"\smartermail.hub\mrs",
                    SiteName = "SmarterMail.Hub",
                    DefaultPort = 9998,
                    Hostname = "",
                };
            }
        }

        /// <summary>
		/// The settings configuration for SmarterTrack
		/// </summary>
		public static SetupConfig SmarterTrackConfiguration
        {
            get
            {
                // SmarterTrack has its own port, 9996, and its own three files, including
                // web.config.
                return new SetupConfig
                {
                    InstallPath = @"C:\Program Files (x86)\SmarterTools\SmarterTrack\MRS",
                    InstallDetectionString = @"\smartertrack\mrs",
                    SiteName = "SmarterTrack",
                    DefaultPort = 9996,
                    Hostname = "",
                    PathValidationDetails = new PathValidationDetails { FileArray = new[] { @"dist\js\common.min.js", @"App_Data\MasterPageList.txt", @"web.config" } },
                };
            }
        }

        /// <summary>
		/// The settings configuration for SmarterStats
		/// </summary>
		public static SetupConfig SmarterStatsConfiguration
        {
            get
            {
                // The files listed here are the same three as SmarterMail's; only the folder, site
                // name and port 9999 differ.
                return new SetupConfig
                {
                    InstallPath = @"C:\Program Files (x86)\SmarterTools\SmarterStats\MRS",
                    InstallDetectionString = @"\smarterstats\mrs",
                    SiteName = "SmarterStats",
                    DefaultPort = 9999,
                    Hostname = "",
                    PathValidationDetails = new PathValidationDetails { FileArray = new[] { @"Interface\output\site.js", @"Interface\output\all.min.css", @"Interface\app\root\main.html" } },
                };
            }
        }

    }
}
