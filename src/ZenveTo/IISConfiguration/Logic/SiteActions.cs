/*
 * Finds and recycles IIS application pools. FindAllAppPoolsContainingInstallDir collects the pools
 * of applications under an install folder. The recycle methods stop then start each pool, polling
 * its state every 100 ms for up to two minutes per step and throwing when the state is not
 * reached. RecycleApplicationPool logs such errors; RecycleSelectedAppPoolsByName lets them
 * propagate and stops at the first failing pool.
 */
using Microsoft.Web.Administration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZenveTo.IISConfiguration.Logic
{
    public class SiteActions
    {
        /// <summary>
        /// Matches by case-insensitive substring, so "C:\App" also matches "C:\App2\Web"; each pool
        /// name appears once, in the order first found. No exception handling here.
        /// </summary>
        public static List<string> FindAllAppPoolsContainingInstallDir(string installDir)
        {
            var appPoolsToRecycle = new List<string>();
            using (var siteManager = new ServerManager())
            {
                foreach (var site in siteManager.Sites)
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

                        var pathCheck = application.VirtualDirectories.FirstOrDefault(
                            p => p.PhysicalPath.ToLower().Contains(installDir.ToLower()));
                        if (pathCheck != null)
                        {
                            if (!appPoolsToRecycle.Contains(application.ApplicationPoolName))
                            {
                                appPoolsToRecycle.Add(application.ApplicationPoolName);
                            }
                        }
                    }
                }
            }

            return appPoolsToRecycle;
        }

public static async Task RecycleSelectedAppPoolsByName(IEnumerable<string> appPools)
{
    using (var sm = new ServerManager())
    {
        foreach (var appPoolName in appPools)
        {
            // Names with no matching pool are skipped; pools are recycled one at a time.
            var appPool = sm.ApplicationPools.FirstOrDefault(x => x.Name == appPoolName);
            if (appPool != null)
            {
                await StopAppPool(appPool);
                await StartAppPool(appPool);
            }
        }
    }
}

        public static async Task RecycleApplicationPool(string siteName)
        {
            try
            {
                using (var sm = new ServerManager())
                {
                    // Looks up the pool named after the site, the naming CreateAppPool uses; a
                    // missing pool makes this a no-op.
                    var appPool = sm.ApplicationPools.FirstOrDefault(p => p.Name == siteName);
                    if (appPool != null)
                    {
                        await StopAppPool(appPool);
                        await StartAppPool(appPool);
                    }
                }
            }
            catch (Exception ex)
            {
                IisConfigurationTool.Logic.IisConfigLog.AppendException(ex);
            }
        }

        public static async Task StopAppPool(ApplicationPool appPool)
        {
            var sw = new System.Diagnostics.Stopwatch();
            sw.Start();
            // Stopping a pool that is already stopped throws, so only a running one is stopped.
            if (appPool.State != ObjectState.Stopped)
            {
                appPool.Stop();
            }
            // State is re-read on each pass; at 100 ms per pass, the two-minute limit allows about
            // 1200 checks before giving up.
            while (appPool.State != ObjectState.Stopped && sw.Elapsed < TimeSpan.FromMinutes(2))
            {
                await Task.Delay(100);
            }

            sw.Stop();
            // After a timeout the pool may still be stopping; the exception means StartAppPool is
            // not run when called from the recycle methods.
            if (appPool.State != ObjectState.Stopped)
            {
                throw new Exception("Error occurred while stopping application pool: took too long to stop.");
            }
        }
        
        public static async Task StartAppPool(ApplicationPool appPool)
        {
            var sw = new System.Diagnostics.Stopwatch();
            sw.Start();
            // Start is called whatever the current state, then the same polling as StopAppPool
            // waits for Started.
            appPool.Start();
            while (appPool.State != ObjectState.Started && sw.Elapsed < TimeSpan.FromMinutes(2))
            {
                await Task.Delay(100);
            }

            sw.Stop();
            if (appPool.State != ObjectState.Started)
            {
                throw new Exception("Error occurred while starting application pool: took too long to start.");
            }
        }
    }
}
