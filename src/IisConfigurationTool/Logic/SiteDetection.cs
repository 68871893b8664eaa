/*
 * Finds where IIS hosts a product and reads an existing site's settings, using ServerManager for
 * IIS and the local machine registry for install paths. CheckForExistingSite maps the product to
 * its setup configuration, then scans each site's applications for a virtual directory whose
 * physical path contains that configuration's detection string. ListExistingSitesInIis flattens
 * sites and their non-root applications into one list. UseExistingSite takes a site name and
 * application path, like those list entries, and fills a configuration item from the site's first
 * binding and the application's root directory. Errors are logged: three methods return null,
 * while DetectInstallPath rethrows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BindingCollection = Microsoft.Web.Administration.BindingCollection;
using Microsoft.Win32;
using Microsoft.Web.Administration;
using IisConfigurationTool.Models;
using IisConfigurationTool.Models.Enums;
using IisConfigurationTool.Config;
using ApplicationCollection = Microsoft.Web.Administration.ApplicationCollection;
using Application = Microsoft.Web.Administration.Application;

namespace IisConfigurationTool.Logic
{
    public class SiteDetection
    {
        // returns a full site name (default + application)
        public static string CheckForExistingSite(ProductType product, out Exception exception)
        {
            // Cleared first so callers can test it, since only the catch below sets it.
            exception = null;
            try
            {
                SetupConfig baseConfig = null;

                // Unmapped products, including None, give null without touching IIS.
                switch (product)
                {
                    case ProductType.SmarterMail:
                        baseConfig = SetupConfiguration.SmarterMailConfiguration;
                        break;
                    case ProductType.SmarterTrack:
                        baseConfig = SetupConfiguration.SmarterTrackConfiguration;
                        break;
                    case ProductType.SmarterStats:
                        baseConfig = SetupConfiguration.SmarterStatsConfiguration;
                        break;
                    case ProductType.None:
                    default:
                        return null;
                }

                if (baseConfig == null)
                    return null;

                using (ServerManager sm = new ServerManager())
                {
                    // Returns on the first match in site-then-application order, so when several
                    // installs match, only the first is reported.
                    foreach (Site site in sm.Sites)
                    {
                        if (site.Applications == null)
                            continue;

                        foreach (Application app in site.Applications)
                        {
                            if (app.VirtualDirectories == null)
                                continue;
                            // Searches the application's virtual directories for the first one
                            // whose lowercased physical path contains the detection string.
                            VirtualDirectory vd = app.VirtualDirectories.FirstOrDefault(p => p.PhysicalPath.ToLower().Contains(baseConfig.InstallDetectionString));
                            if (vd != null)
                            {
                                string siteName = site.Name;
                                // A root application gives just the site name; a nested one is
                                // appended, e.g. "Default Web Site" plus "/mail" gives "Default
                                // Web Site/mail".
                                if (!string.IsNullOrEmpty(app.Path) && app.Path != "/")
                                    siteName += app.Path;

                                return siteName;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                exception = ex;
                IisConfigLog.AppendException(ex);
            }
            // Reached when nothing matched or after an error, and the out parameter tells the two
            // apart.
            return null;
        }

        public static List<ExistingSiteItem> ListExistingSitesInIis(out Exception exception)
        {
            exception = null;
            try
            {
                List<ExistingSiteItem> sites = new List<ExistingSiteItem>();
                using (ServerManager sm = new ServerManager())
                {
                    foreach (Site site in sm.Sites)
                    {
                        // Every site gets one entry with no Application, standing for its root.
                        sites.Add(new ExistingSiteItem { Name = site.Name });

                        if (site.Applications == null)
                            continue;

                        foreach (Application app in site.Applications)
                        {
                            // The root application is skipped because the site entry above already
                            // covers it; for example, a site with "/" and "/mail" yields two
                            // entries.
                            if (app.Path != "/")
                                sites.Add(new ExistingSiteItem { Name = site.Name, Application = app.Path });
                        }
                    }
                }
                return sites;
            }
            catch (Exception ex)
            {
                exception = ex;
                IisConfigLog.AppendException(ex);
                return null;
            }
        }

        public static CurrentConfigurationItem UseExistingSite(string siteName, string siteApplication)
        {
            CurrentConfigurationItem current = new CurrentConfigurationItem();
            try
            {
                using (ServerManager sm = new ServerManager())
                {
                    // A missing site, a site without bindings or an unknown application all end in
                    // the catch below, which returns null.
                    Site site = sm.Sites[siteName];
                    current.SiteName = site.Name;

                    BindingCollection bind = site.Bindings;
                    current.BindingCount = bind.Count;

                    current.IpAddress = bind.First().EndPoint.Address.ToString() == "0.0.0.0" ? "*" : bind.First().EndPoint.Address.ToString();
                    current.Hostname = bind.First().Host;
                    current.Port = bind.First().EndPoint.Port.ToString();


                    // A null application means the site root, whose path is "/".
                    Application app = site.Applications[siteApplication ?? "/"];

                    // The application's root virtual directory holds its physical install folder.
                    current.InstallPath = app.VirtualDirectories["/"].PhysicalPath;
                }
            }
            catch (Exception ex)
            {
                IisConfigLog.AppendException(ex);
                return null;
            }
            return current;
        }

        /// <summary>
        /// Unlike the other methods, failures here are logged and then rethrown, so callers must
        /// handle them.
        /// </summary>
        public static string DetectInstallPath(ProductType product)
        {
            try
            {
                switch (product)
                {
                    case ProductType.SmarterMail:
                        // Uses the default value of the App Paths key for the service executable,
                        // and falls back to the configured install path when the key is absent.
                        using (RegistryKey smarterMailExe = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths\mailservice.exe"))
                        {
                            return smarterMailExe?.GetValue("").ToString() ?? SetupConfiguration.SmarterMailConfiguration.InstallPath;
                        }
                    case ProductType.SmarterTrack:
                        return SetupConfiguration.SmarterTrackConfiguration.InstallPath;
                    case ProductType.SmarterStats:
                        using (RegistryKey smarterStatsExe = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths\sssvc.exe"))
                        {
                            return smarterStatsExe?.GetValue("").ToString() ?? SetupConfiguration.SmarterStatsConfiguration.InstallPath;
                        }
                    case ProductType.None:
                    default:
                        // None or an unknown product is rejected, and the catch logs and rethrows
                        // it.
                        throw new ArgumentOutOfRangeException();
                }
            }
            catch (Exception ex)
            {
                IisConfigLog.AppendException(ex);
                throw;
            }
        }
    }
}
