using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Web.Administration;
using ApplicationPool = Microsoft.Web.Administration.ApplicationPool;
using ZenveTo.IISConfiguration.Logic;

namespace IisConfigurationTool.Logic
{
    /// <summary>
    /// Points an existing site at a new install path and reapplies the app pool settings.
    /// </summary>
    public class SiteValidation
    {
        public static void ValidateSite(Models.CurrentConfigurationItem siteSettings, string application, string installPath)
        {
            SiteCreation.EnsureIISRegistered();

            using (ServerManager serverManager = new ServerManager())
            {
                Site site = serverManager.Sites[siteSettings.SiteName];
                // A null application means the site root.
                Application app = site.Applications[application ?? ""];
                app.VirtualDirectories["/"].PhysicalPath = installPath;

                // The path change is committed before the pool is changed, so it is kept even if
                // the pool settings later fail.
                serverManager.CommitChanges();

                VerifyAppPool(serverManager, siteSettings.SiteName);
            }

            // create shortcut
            string siteUrl = siteSettings.GetLaunchUrl();
            ShortcutCreator.CreateShortcutFile(siteUrl, siteSettings);
            // The recycle is waited on before the ping so the ping reaches the pool with the new
            // path loaded.
            Task<bool> t = ZenveTo.IISConfiguration.Logic.SiteActions.RecycleApplicationPool(siteSettings.SiteName);
            t.Wait();
            SiteCreation.PingSite(siteUrl);
        }

        /// <summary>
        /// Only the pool whose name equals the site name is changed; failures are logged and not
        /// rethrown.
        /// </summary>
        public static void VerifyAppPool(Microsoft.Web.Administration.ServerManager sm, string siteName)
        {
            try
            {
                ApplicationPool appPool = sm.ApplicationPools.FirstOrDefault(p => p.Name == siteName);


                // setup app pool
                appPool.ProcessModel.IdentityType = ProcessModelIdentityType.NetworkService;
                appPool.ProcessModel.LoadUserProfile = true;
                appPool.ProcessModel.IdleTimeoutAction = IdleTimeoutAction.Suspend;
                appPool.ProcessModel.IdleTimeout = TimeSpan.FromHours(3);
                appPool.ManagedPipelineMode = ManagedPipelineMode.Integrated;
                // An empty runtime version sets the pool to No Managed Code.
                appPool.ManagedRuntimeVersion = "";
                appPool.AutoStart = true;
                // AlwaysRunning with AutoStart starts the pool before the first request; a Suspend
                // idle action after three hours keeps it from being fully shut down.
                appPool.StartMode = StartMode.AlwaysRunning;


                sm.CommitChanges();
            }
            catch (Exception ex)
            {
                IisConfigLog.AppendException(ex);
            }
        }
    }
}
