/*
 * Locates and removes a product's IIS site. CheckForExistingSiteToDelete finds a site by a
 * product-specific string in its physical paths. GetSiteDetailsForDelete returns one of that
 * site's applications, IsAppPoolUsedElsewhere tells whether other sites share its pool, and
 * DeleteSite removes site and pool in one commit. Each method opens its own ServerManager.
 * DeleteSite does not check pool sharing, so a shared pool is removed unless the caller consults
 * IsAppPoolUsedElsewhere first.
 */
using System;
using static IisConfigurationTool.Config.SetupConfiguration;
using IisConfigurationTool.Models;
using IisConfigurationTool.Models.Enums;
using Microsoft.Web.Administration;
using System.Linq;

namespace IisConfigurationTool.Logic
{
    public class SiteDeletion
    {
        /// <summary>
        /// Returns the name of the first site, in ServerManager order, that has a virtual directory
        /// whose lowercased physical path contains the product's detection string; that string
        /// itself is not lowercased. Returns null for an unknown product, a missing configuration,
        /// no match or an error.
        /// </summary>
        public static string CheckForExistingSiteToDelete(ProductType product)
        {
            try
            {
                SetupConfig baseConfig = null;
                switch (product)
                {
                    case ProductType.SmarterMail:
                        baseConfig = SmarterMailConfiguration;
                        break;
                    case ProductType.SmarterTrack:
                        baseConfig = SmarterTrackConfiguration;
                        break;
                    case ProductType.SmarterStats:
                        baseConfig = SmarterStatsConfiguration;
                        break;
                    default:
                        return null;
                }

                if (baseConfig == null)
                {
                    return null;
                }

                using (var sm = new ServerManager())
                {


                    foreach (var site in sm.Sites)
                    {
                        if (site?.Applications == null)
                        {
                            continue;
                        }

                        foreach (var application in site.Applications)
                        {
                            if (application.VirtualDirectories == null)
                            {
                                continue;
                            }

                            var pathCheck = application.VirtualDirectories.Where(
                                p => p.PhysicalPath.ToLower().Contains(baseConfig.InstallDetectionString));
                            
                            if (pathCheck.Any())
                            {
                                return site.Name;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                IisConfigLog.AppendException(ex);
            }

            return null;
        }

        /// <summary>
        /// Loops over all applications and keeps the last one, so for a site with only its root
        /// application that root is returned; null if the site is missing or the lookup fails.
        /// </summary>
        public static Application GetSiteDetailsForDelete(string siteName)
        {
            Application returnApplication = null;
            try
            {
                using (var sm = new ServerManager())
                {
                    var site = sm.Sites[siteName];
                    if (site != null)
                    {
                        foreach (var application in site.Applications)
                        {
                            returnApplication = application;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                IisConfigLog.AppendException(ex);
            }

            return returnApplication;
        }

        /// <summary>
        /// Site names are compared exactly, and the method returns true as soon as any application
        /// on another site names the same pool. An error is logged and reported as false.
        /// </summary>
        public static bool IsAppPoolUsedElsewhere(string siteName, string siteAppPool)
        {
            try
            {
                using (var sm = new ServerManager())
                {
                    foreach (var site in sm.Sites.Where(p => p.Name != siteName))
                    {
                        foreach (var application in site.Applications)
                        {
                            if (application.ApplicationPoolName == siteAppPool)
                            {
                                return true;
                            }
                        }
                    }

                    return false;
                }
            }
            catch (Exception ex)
            {
                IisConfigLog.AppendException(ex);
                return false;
            }
        }

        /// <summary>
        /// Removes the named site and pool when present and commits once; missing ones are skipped
        /// and still count as success. An exception returns a fixed failure message and is not
        /// logged.
        /// </summary>
        public static SiteResult DeleteSite(string siteName, string siteAppPool)
        {
            try
            {
                using (var sm = new ServerManager())
                {
                    var site = sm.Sites[siteName];
                    if (site != null)
                    {
                        sm.Sites.Remove(site);
                    }

                    var pool = sm.ApplicationPools[siteAppPool];
                    if (pool != null)
                    {
                        sm.ApplicationPools.Remove(pool);
                    }

                    sm.CommitChanges();
                }

                return new SiteResult() { IsDelete = true, Success = true };
            }
            catch (Exception)
            {
                return new SiteResult() { IsDelete = true, Success = false, Message = "Unable to delete site." };
            }
        }
    }
}
