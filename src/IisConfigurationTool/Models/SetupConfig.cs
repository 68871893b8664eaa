/*
 * Per-product setup defaults; SiteDeletion matches InstallDetectionString against physical paths,
 * and SiteCreation reads DefaultPort for the localhost binding.
 */
using IisConfigurationTool.Logic;

namespace IisConfigurationTool.Models
{
    public class SetupConfig
    {
        public string InstallPath { get; set; }
        public string InstallDetectionString { get; set; }
        public string SiteName { get; set; }
        public int DefaultPort { get; set; }
        public string Hostname { get; set; }
        public PathValidationDetails PathValidationDetails { get; set; }
    }

}
