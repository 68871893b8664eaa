using Microsoft.Web.Administration;
using System;
using System.Linq;

namespace IisConfigurationTool.Logic
{
    /// <summary>
    /// Sets up a folder in IIS as a web application.
    /// </summary>
    public class SiteValidation
    {
        /// <summary>
        /// Install an installation to an application.
        /// </summary>
        /// <param name="siteSettings">the settings of the site.</param>
        /// <param name="application">the name of the application.</param>
        /// <param name="installPath">the physical location of the web application.</param>
        public static void ValidateSite(Models.CurrentConfigurationItem siteSettings, string application, string installPath)
        {
            SiteCreation.EnsureIISRegistered();
            //open up iis config file
            using (ServerManager sm = new ServerManager())
            {
                Site site = sm.Sites[siteSettings.SiteName];
                // A null application name stands for the site's root application, whose path is
                // "/", so that is the one repointed.
                Application app = site.Applications[application ?? "/"];
                //actually set the path.
                app.VirtualDirectories["/"].PhysicalPath = installPath;

                //Save the path change
                sm.CommitChanges();

                // A committed ServerManager is read only, so the pool changes are made and
                // committed on a new one, and a pool failure cannot undo the path change.
                using (ServerManager poolManager = new ServerManager())
                {
                    VerifyAppPool(poolManager, siteSettings.SiteName);
                }
            }
            //Make a launch icon
            var launchUrl = siteSettings.GetLaunchUrl();
            // The shortcut is written before the recycle and ping, so it exists even if the site
            // does not answer.
            ShortcutCreator.CreateShortcutFile(launchUrl, siteSettings);
            //Recycle just to make sure!
            ZenveTo.IISConfiguration.Logic.SiteActions.RecycleApplicationPool(siteSettings.SiteName).Wait();
            //ping the site.
            SiteCreation.PingSite(launchUrl);
        }

        /// <summary>
		/// Checks the application settings for problematic setups and resolves.
		/// </summary>
		/// <param name="sm">the server manager in charge of setting things up.</param>
		/// <param name="siteName">the name of the site being checked.</param>
		public static void VerifyAppPool(ServerManager sm, string siteName)
        {
            try
            {
                // The pool is matched by the site's name; if none has that name, the next line
                // throws and the catch only logs it.
                var appPool = sm.ApplicationPools.FirstOrDefault(p => p.Name == siteName);

                appPool.ProcessModel.IdentityType = ProcessModelIdentityType.NetworkService;
                appPool.ProcessModel.LoadUserProfile = true;
                // Suspend plus AlwaysRunning and AutoStart keep the worker process resident
                // instead of shutting it down after the three hour idle timeout.
                appPool.ProcessModel.IdleTimeoutAction = IdleTimeoutAction.Suspend;
                appPool.ProcessModel.IdleTimeout = TimeSpan.FromHours(3);
                appPool.ManagedPipelineMode = ManagedPipelineMode.Integrated;
                // An empty runtime version sets the pool to "No Managed Code".
                appPool.ManagedRuntimeVersion = "";
                appPool.AutoStart = true;
                appPool.StartMode = StartMode.AlwaysRunning;

                sm.CommitChanges();
            }
            catch (Exception e)
            {
                // Errors are logged and not rethrown, so the caller goes on to create the
                // shortcut, recycle and ping.
                IisConfigLog.AppendException(e);
            }
        }
    }
}
