/*
 * Creates IIS sites through Microsoft.Web.Administration and checks a planned binding before
 * creation. CreateSite rejects names already in the cached site list, builds or reuses a pool
 * named after the site, and grants Network Service rights on App_Data. It then adds the site with
 * its main binding and, when needed, a localhost binding on the product's default port. After
 * committing it writes a Start menu shortcut, recycles the pool through SiteActions and sends one
 * HEAD request to the site. Most methods catch every exception, log it and return a failure value
 * instead of throwing.
 */
using static IisConfigurationTool.Config.SetupConfiguration;
using IisConfigurationTool.Models;
using IisConfigurationTool.Models.Enums;
using Microsoft.Web.Administration;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;

namespace IisConfigurationTool.Logic
{
    public class SiteCreation
    {
        private static List<string> _siteNames;
        /// <summary>
        /// Lowercased names of the IIS sites, filled on the first read and then returned unchanged
        /// for the rest of the process; sites added later, including by CreateSite, do not appear
        /// in it.
        /// </summary>
        private static List<string> CurrentSiteNames
        {
            get
            {
                if (_siteNames != null)
                {
                    return _siteNames;
                }

                _siteNames = [];

                using (var sm = new ServerManager())
                {
                    foreach (var site in sm.Sites)
                    {
                        _siteNames.Add(site.Name.ToLower());
                    }

                    return _siteNames;
                }
            }
        }

        /// <summary>
        /// Resolves this machine's host name through DNS and returns every address it lists, IPv4
        /// and IPv6 alike, as strings; a lookup failure is logged and yields an empty list.
        /// </summary>
        public static List<string> GetAvailableIps()
        {
            try
            {
                var addresses = new List<string>();
                var hostEntry = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName());
                foreach (var address in hostEntry.AddressList)
                {
                    addresses.Add(address.ToString());
                }

                return addresses;
            }
            catch (Exception ex)
            {
                IisConfigLog.AppendException(ex);
                return [];
            }
        }

        public static void EnsureIISRegistered()
        {
        }

        /// <summary>
        /// Runs iisreset through cmd.exe with no window; reading standard output to the end blocks
        /// until the command closes its output, tying the return to the command's end. Errors are
        /// logged, not thrown.
        /// </summary>
        public static void ResetIIS()
        {
            try
            {
                var psi = new ProcessStartInfo()
                {
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden,
                    FileName = "cmd.exe",
                    Arguments = "/C iisreset"
                };
                psi.CreateNoWindow = true;
                psi.ErrorDialog = false;
                psi.RedirectStandardError = true;
                psi.RedirectStandardInput = true;
                psi.RedirectStandardOutput = true;
                psi.UseShellExecute = false;
                using (var p = new Process())
                {
                    p.StartInfo = psi;
                    p.Start();
                    p.StandardOutput.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                IisConfigLog.AppendException(ex);
            }
        }

        /// <summary>
        /// Returns Success true with an empty message, or Success false with a reason; a
        /// non-numeric Port makes int.Parse throw, which the outer catch turns into an "Exception:
        /// ..." message.
        /// </summary>
        public static async Task<SiteResult> CreateSite(CurrentConfigurationItem siteSettings)
        {
            try
            {
                EnsureIISRegistered();
                using (var sm = new ServerManager())
                {
                    // Both sides are lowercased, so the check ignores case, but it reads the
                    // cached list rather than a fresh view of sm.Sites.
                    if (CurrentSiteNames.Contains(siteSettings.SiteName.ToLower()))
                    {
                        return new SiteResult { Success = false, Message = "A site with this name already exists" };
                    }
                    // Reuses a pool of the same name if present and overwrites its settings. It
                    // commits on its own ServerManager, since a committed one is read only.
                    using var poolManager = new ServerManager();
                    var pool = CreateAppPool(poolManager, siteSettings);
                    if (pool == null)
                    {
                        return new SiteResult { Success = false, Message = "Unable to create Application Pool" };
                    }
                    // App_Data rights are set before the site exists; a failure there is only
                    // logged, so creation continues without them.
                    SetAppDataPermissions(siteSettings.InstallPath);

                    var path = siteSettings.InstallPath;
                    var ipAddress = siteSettings.IpAddress;
                    var port = int.Parse(siteSettings.Port);
                    var hostname = siteSettings.Hostname;

                    // IIS binding information is ip:port:host; for example, IpAddress "*", Port
                    // "8080" and an empty Hostname give "*:8080:", which answers on every address.
                    var bindingToUse = $"{ipAddress}:{port}:{hostname}";

                    var site = sm.Sites.Add(siteSettings.SiteName, "http", bindingToUse, path);
                    // The pool name equals the site name, which RecycleApplicationPool relies on
                    // to find this pool later.
                    site.ApplicationDefaults.ApplicationPoolName = pool.Name;
                    site.ServerAutoStart = true;

                    var localhostPort = 9997;
                    if (siteSettings.Product == ProductType.SmarterMail)
                    {
                        localhostPort = SmarterMailConfiguration.DefaultPort;
                    }
                    else if (siteSettings.Product == ProductType.SmarterTrack)
                    {
                        localhostPort = SmarterTrackConfiguration.DefaultPort;
                    }
                    else if (siteSettings.Product == ProductType.SmarterStats)
                    {
                        localhostPort = SmarterStatsConfiguration.DefaultPort;
                    }

                    // A localhost binding is added unless the main one already covers it, which
                    // needs the port to equal the default and the hostname to be blank or
                    // localhost. With default D and port 80, *:D:localhost is added; port D with
                    // hostname localhost adds nothing; port D with any other hostname adds
                    // *:D:localhost beside the named binding.
                    if (localhostPort != port || (!string.IsNullOrWhiteSpace(hostname) && !hostname.Equals("localhost", StringComparison.OrdinalIgnoreCase)))
                    {
                        site.Bindings.Add($"*:{localhostPort}:localhost", "http");
                    }
                    // One commit writes the site and both bindings; the shortcut and recycle below
                    // run only after it succeeds.
                    sm.CommitChanges();

                    var url = siteSettings.GetLaunchUrl();
                    ShortcutCreator.CreateShortcutFile(url, siteSettings);
                    // The recycle opens its own ServerManager and awaits a stop and a start, each
                    // polled for up to two minutes.
                    await ZenveTo.IISConfiguration.Logic.SiteActions.RecycleApplicationPool(siteSettings.SiteName);

                    
                    PingSite(url);
                    
                    return new SiteResult { Message = "", Success = true };
                }
            }
            catch (Exception ex)
            {
                IisConfigLog.AppendException(ex);
                return new SiteResult { Message = $"Exception: {ex.Message}", Success = false };
            }
        }

        /// <summary>
        /// Checks a planned name and IP:port against running sites. Returns the first conflict with
        /// that site's name, Successful with an empty string, or Exception with the error message.
        /// </summary>
        public static (SiteCreationValidResult result, string extraInfo) VerifySiteCreationValid(string siteName, string ipAddress, int port)
        {
            try
            {
                using (var sm = new ServerManager())
                {
                    if (CurrentSiteNames.Contains(siteName.ToLower()))
                    {
                        return (SiteCreationValidResult.DuplicateSiteName, siteName);
                    }

                    foreach (var server in sm.Sites)
                    {
                        // Stopped and stopping sites are skipped, so their bindings never count as
                        // conflicts.
                        if (server.State == ObjectState.Stopped || server.State == ObjectState.Stopping)
                        {
                            continue;
                        }

                        foreach (var binding in server.Bindings)
                        {
                            if (!binding.IsIPPortHostBinding)
                            {
                                continue;
                            }

                            // A wildcard request clashes with any binding on the same port
                            // whatever its address; otherwise address text and port must both
                            // match. Host names are not compared.
                            if (ipAddress == "*" && binding.EndPoint.Port == port)
                            {
                                return (SiteCreationValidResult.BindingError_PORT, server.Name);
                            }

                            if (binding.EndPoint.Address.ToString() == ipAddress && binding.EndPoint.Port == port)
                            {
                                return (SiteCreationValidResult.BindingError_IP_PORT, server.Name);
                            }
                        }
                    }

                    return (SiteCreationValidResult.Successful, "");
                }
            }
            catch (Exception ex)
            {
                IisConfigLog.AppendException(ex);
                return (SiteCreationValidResult.Exception, ex.Message);
            }
        }

        /// <summary>
        /// Sends one HEAD request without following redirects. WebRequest reports error status
        /// codes as WebException, which is logged as a failed attempt; other errors, such as a
        /// malformed URL, are logged with their stack trace.
        /// </summary>
        public static void PingSite(string url)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.AllowAutoRedirect = false;
                request.Method = WebRequestMethods.Http.Head;

                try
                {
                    request.GetResponse().Dispose();
                }
                catch (WebException)
                {
                    IisConfigLog.Append($"Ping attempt failed.");
                }
            }
            catch (Exception ex)
            {
                IisConfigLog.Append("Unable to ping site.");
                IisConfigLog.AppendException(ex);
            }
        }

        /// <summary>
        /// Finds the pool whose name exactly equals SiteName or adds one, applies the settings
        /// below and commits on the given manager; returns null if no pool results or anything
        /// throws.
        /// </summary>
        public static ApplicationPool CreateAppPool(ServerManager sm, CurrentConfigurationItem siteSettings)
        {
            try
            {
                ApplicationPool pool;
                if (sm.ApplicationPools.FirstOrDefault(p => p.Name == siteSettings.SiteName) != null)
                {
                    pool = sm.ApplicationPools.FirstOrDefault(p => p.Name == siteSettings.SiteName);
                }
                else
                {
                    pool = sm.ApplicationPools.Add(siteSettings.SiteName);
                }
                if (pool == null)
                {
                    return null;
                }
                // Network Service is the account SetAppDataPermissions grants rights to, so the
                // pool can write to App_Data.
                pool.ProcessModel.IdentityType = ProcessModelIdentityType.NetworkService;
                pool.ProcessModel.LoadUserProfile = true;
                // After three idle hours the worker process is suspended rather than shut down,
                // and AlwaysRunning with AutoStart starts it along with IIS.
                pool.ProcessModel.IdleTimeoutAction = IdleTimeoutAction.Suspend;
                pool.ProcessModel.IdleTimeout = TimeSpan.FromHours(3);
                pool.ManagedPipelineMode = ManagedPipelineMode.Integrated;
                pool.ManagedRuntimeVersion = "";
                pool.AutoStart = true;
                pool.StartMode = StartMode.AlwaysRunning;
                sm.CommitChanges();
                return pool;
            }
            catch (Exception ex)
            {
                IisConfigLog.AppendException(ex);
                return null;
            }
        }

        /// <summary>
        /// Grants Network Service rights on path\App_Data. ListDirectory and CreateFiles share
        /// values with ReadData and WriteData, and ExecuteFile with Traverse, so files inside can
        /// be read, written and deleted. Container and object inherit flags carry the rule to
        /// subfolders and files.
        /// </summary>
        public static void SetAppDataPermissions(string path)
        {
            try
            {
                var folderPath = Path.Combine(path, "App_Data");
                NTFSPermissions.AddPermissionsToDirectory(folderPath, new SecurityIdentifier(NTFSPermissions.SID_NetworkService),
                    FileSystemRights.ListDirectory | FileSystemRights.CreateFiles | FileSystemRights.AppendData |
                    FileSystemRights.ReadExtendedAttributes | FileSystemRights.WriteExtendedAttributes |
                    FileSystemRights.ExecuteFile | FileSystemRights.DeleteSubdirectoriesAndFiles |
                    FileSystemRights.ReadAttributes | FileSystemRights.WriteAttributes | FileSystemRights.Delete |
                    FileSystemRights.ReadPermissions, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                       PropagationFlags.None, AccessControlType.Allow);
            }
            catch (Exception ex)
            {
                // A missing App_Data folder or an ACL error is logged here and not passed back to
                // the caller.
                IisConfigLog.Append($"Unable to set permissions on folder");
                IisConfigLog.AppendException(ex);
            }
        }

        public class SiteInfoRecord
        {
            public string Name { get; set; } = "SmarterMail";
            public string Version { get; set; } = "16";
            public string Url { get; set; } = "http://localhost:9998";
        }
    }
}
