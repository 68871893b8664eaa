/*
 * Carries a product, site name and pool name, matching DeleteSite's arguments.
 */
using IisConfigurationTool.Models.Enums;

namespace IisConfigurationTool.Models
{
    public class RemoveSiteItem
    {
        public ProductType Product { get; set; }
        public string SiteName { get; set; }
        public string SiteAppPool { get; set; }
    }
}
