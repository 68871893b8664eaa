using System;
using IisConfigurationTool.Logic;
using IisConfigurationTool.Models;
using IisConfigurationTool.Models.Enums;

namespace RemoveSite
{
    /// <summary>
    /// Removes a product's IIS site with the deletion helpers: finds the site, reads its pool, keeps
    /// the pool when another site uses it, deletes, and prints the result.
    /// Usage: RemoveSite.exe SmarterMail|SmarterTrack|SmarterStats
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1 || !Enum.TryParse(args[0], out ProductType product))
            {
                Console.WriteLine("Usage: RemoveSite.exe SmarterMail|SmarterTrack|SmarterStats");
                return 2;
            }

            var item = new RemoveSiteItem { Product = product, SiteName = SiteDeletion.CheckForExistingSiteToDelete(product) };
            if (item.SiteName == null)
            {
                Console.WriteLine($"No {product} site found.");
                return 1;
            }

            item.SiteAppPool = SiteDeletion.GetSiteDetailsForDelete(item.SiteName)?.ApplicationPoolName;
            if (SiteDeletion.IsAppPoolUsedElsewhere(item.SiteName, item.SiteAppPool))
            {
                Console.WriteLine($"Keeping application pool {item.SiteAppPool}: another site uses it.");
                item.SiteAppPool = "";
            }

            var result = SiteDeletion.DeleteSite(item.SiteName, item.SiteAppPool);
            Console.WriteLine(result.Success
                ? $"Deleted site {item.SiteName}" + (string.IsNullOrEmpty(item.SiteAppPool) ? "." : $" and application pool {item.SiteAppPool}.")
                : $"Failed to delete site {item.SiteName}: {result.Message}");
            return result.Success ? 0 : 1;
        }
    }
}
