/*
 * Exercises the IIS helper library against a fresh IisHost configuration per test: site creation
 * and its clash checks, detection of existing sites and install paths, repointing a site and its
 * pool, pool lookup and recycling, and deletion. Each test writes the sites and pools it needs as
 * XML, calls the static library methods, and checks the outcome through a new ServerManager or by
 * searching the raw config text. Tests that need IIS to be absent dispose a host first, leaving
 * windir unset. One test writes a real HKLM key and removes it in a finally block.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using IisConfigurationTool.Logic;
using IisConfigurationTool.Models;
using IisConfigurationTool.Models.Enums;
using Microsoft.Web.Administration;
using Microsoft.Win32;
using Xunit;
using ZenveTo.IISConfiguration.Logic;

namespace IisConfigurationTool.Tests
{
    public class SiteCreationTests
    {
        /// <summary>
        /// Port is a string so that unparsable input such as "eighty" can be passed; the address is
        /// "*" and the host name is empty.
        /// </summary>
        private static CurrentConfigurationItem Mail(string name = "Mail", string port = "8080") => new CurrentConfigurationItem
        {
            Product = ProductType.SmarterMail, SiteName = name, InstallPath = @"C:\Mail\MRS", IpAddress = "*", Port = port, Hostname = ""
        };

        [Fact]
        public async Task CreateSite_AddsSiteWithPoolAndLocalhostBinding()
        {
            using (new IisHost())
            {
                var result = await SiteCreation.CreateSite(Mail());

                Assert.True(result.Success, result.Message);
                using (var sm = new ServerManager())
                {
                    var site = sm.Sites["Mail"];
                    // Besides the requested *:8080 binding, a second binding on port 9998
                    // restricted to host localhost is expected, because the requested port is not
                    // 9998.
                    Assert.Equal(new[] { "*:8080:", "*:9998:localhost" }, site.Bindings.Select(b => b.BindingInformation));
                    Assert.Equal("Mail", site.Applications["/"].ApplicationPoolName);
                    Assert.Equal(@"C:\Mail\MRS", site.Applications["/"].VirtualDirectories["/"].PhysicalPath);
                    Assert.True(site.ServerAutoStart);
                    var pool = sm.ApplicationPools["Mail"];
                    Assert.Equal(ProcessModelIdentityType.NetworkService, pool.ProcessModel.IdentityType);
                    Assert.True(pool.ProcessModel.LoadUserProfile);
                    Assert.Equal(IdleTimeoutAction.Suspend, pool.ProcessModel.IdleTimeoutAction);
                    Assert.Equal(TimeSpan.FromHours(3), pool.ProcessModel.IdleTimeout);
                    // An empty ManagedRuntimeVersion means no managed code, which overrides the
                    // v4.0 in applicationPoolDefaults.
                    Assert.Equal("", pool.ManagedRuntimeVersion);
                    Assert.Equal(StartMode.AlwaysRunning, pool.StartMode);
                    Assert.Equal(ObjectState.Started, pool.State);
                }
            }
        }

        [Fact]
        public async Task CreateSite_OnTheDefaultPort_AddsNoLocalhostBinding()
        {
            using (new IisHost())
            {
                // Port 9998 is the localhost binding's own port, so only the one binding is made.
                Assert.True((await SiteCreation.CreateSite(Mail(port: "9998"))).Success);
                using (var sm = new ServerManager())
                    Assert.Single(sm.Sites["Mail"].Bindings);
            }
        }

        [Fact]
        public async Task CreateSite_Refuses_ExistingNameOrBadPort()
        {
            using (var host = new IisHost())
            {
                // The name check ignores case: "default web site" clashes with "Default Web Site".
                var duplicate = await SiteCreation.CreateSite(Mail("default web site"));
                Assert.False(duplicate.Success);
                Assert.Equal("A site with this name already exists", duplicate.Message);

                // An unparsable port comes back as a failed result whose message begins
                // "Exception:", not as a thrown exception.
                var badPort = await SiteCreation.CreateSite(Mail(port: "eighty"));
                Assert.False(badPort.Success);
                Assert.StartsWith("Exception:", badPort.Message);
                // The pool is committed before the port is read, and stays.
                Assert.Contains(@"<add name=""Mail""", host.Config);
                Assert.DoesNotContain(@"<site name=""Mail""", host.Config);
            }
        }

        [Fact]
        public void VerifySiteCreationValid_ReportsEachClash()
        {
            var sites = IisHost.DefaultSite
                + IisHost.Site("Intranet", @"C:\intranet", "10.1.2.3:8081:")
                + IisHost.Site("Stopped", @"C:\stopped", "*:8082:", more: @"serverAutoStart=""false""")
                + @"<site name=""Tcp"" id=""9""><bindings><binding protocol=""net.tcp"" bindingInformation=""808:*"" /></bindings></site>";
            using (new IisHost(sites))
            {
                // A clean name and port give Successful with an empty string. A port or address
                // clash gives the clashing site's name, while a duplicate name gives the name as
                // asked, so "INTRANET" comes back in upper case.
                Assert.Equal((SiteCreationValidResult.Successful, ""), SiteCreation.VerifySiteCreationValid("New", "*", 8080));
                Assert.Equal((SiteCreationValidResult.DuplicateSiteName, "INTRANET"), SiteCreation.VerifySiteCreationValid("INTRANET", "*", 8080));
                // "*" against "*:80:" is a port clash; the same specific address and port is an
                // address-and-port clash.
                Assert.Equal((SiteCreationValidResult.BindingError_PORT, "Default Web Site"), SiteCreation.VerifySiteCreationValid("New", "*", 80));
                Assert.Equal((SiteCreationValidResult.BindingError_IP_PORT, "Intranet"), SiteCreation.VerifySiteCreationValid("New", "10.1.2.3", 8081));
                // A specific address is not checked against a "*" binding, nor against other addresses.
                Assert.Equal(SiteCreationValidResult.Successful, SiteCreation.VerifySiteCreationValid("New", "10.1.2.3", 80).Item1);
                Assert.Equal(SiteCreationValidResult.Successful, SiteCreation.VerifySiteCreationValid("New", "10.1.2.4", 8081).Item1);
                // Stopped sites and non-http bindings are passed over.
                Assert.Equal(SiteCreationValidResult.Successful, SiteCreation.VerifySiteCreationValid("New", "*", 8082).Item1);
                // Port 808 appears only in the net.tcp binding "808:*".
                Assert.Equal(SiteCreationValidResult.Successful, SiteCreation.VerifySiteCreationValid("New", "*", 808).Item1);
            }
        }

        [Fact]
        public void VerifySiteCreationValid_WithoutIis_ReportsException()
        {
            // Disposing straight away unsets windir and deletes the config, so the check has
            // nothing to read and reports Exception rather than throwing.
            new IisHost().Dispose();
            Assert.Equal(SiteCreationValidResult.Exception, SiteCreation.VerifySiteCreationValid("New", "*", 80).Item1);
        }

        [Fact]
        public void GetAvailableIps_ListsTheHostsAddresses()
        {
            // Reads the machine's own addresses rather than the IisHost config, so no host is set
            // up.
            var ips = SiteCreation.GetAvailableIps();
            Assert.NotEmpty(ips);
            Assert.All(ips, ip => Assert.True(IPAddress.TryParse(ip, out _)));
        }

        [Theory]
        [InlineData("mail.example.com", "80", "*", "http://mail.example.com:80")]
        [InlineData("", "9998", "*", "http://localhost:9998")]
        [InlineData(" ", "81", "10.0.0.5", "http://10.0.0.5:81")]
        public void GetLaunchUrl_PrefersHostThenAddress(string host, string port, string ip, string url)
        {
            // A host name wins. An empty or blank host falls back to the address, with "*"
            // becoming localhost. The port is always written, even 80.
            Assert.Equal(url, new CurrentConfigurationItem { Hostname = host, Port = port, IpAddress = ip }.GetLaunchUrl());
        }
    }

    public class SiteDetectionTests
    {
        /// <summary>
        /// DetectInstallPath's default for ProductType.SmarterMail; it is also the physical path of
        /// the Mail site used for detection.
        /// </summary>
        private const string MailPath = @"C:\Program Files (x86)\SmarterTools\SmarterMail\MRS";

        [Fact]
        public void CheckForExistingSite_FindsTheProductsSite()
        {
            // Portal's child application /stats points into a folder whose path names
            // ProductType.SmarterStats, so detection has to look at child applications as well as
            // roots.
            var nested = @"<site name=""Portal"" id=""7""><application path=""/""><virtualDirectory path=""/"" physicalPath=""C:\portal"" /></application>
                             <application path=""/stats""><virtualDirectory path=""/"" physicalPath=""D:\SmarterStats\MRS"" /></application></site>";
            using (new IisHost(IisHost.DefaultSite + IisHost.Site("Mail", MailPath) + nested))
            {
                Assert.Equal("Mail", SiteDetection.CheckForExistingSite(ProductType.SmarterMail, out var error));
                Assert.Null(error);
                // Portal/stats is found only through its application's physical path, since
                // neither Portal nor stats matches the product; it is reported as the site name
                // plus the application path.
                Assert.Equal("Portal/stats", SiteDetection.CheckForExistingSite(ProductType.SmarterStats, out _));
                // When nothing matches, the result is null and error stays null; a failure also
                // gives null but sets error.
                Assert.Null(SiteDetection.CheckForExistingSite(ProductType.SmarterTrack, out error));
                Assert.Null(error);
            }
        }

        [Fact]
        public void CheckForExistingSite_WithoutIis_ReportsTheException()
        {
            new IisHost().Dispose();
            // ProductType.None yields null with no error even though there is no configuration at
            // all.
            Assert.Null(SiteDetection.CheckForExistingSite(ProductType.None, out var none));
            Assert.Null(none);
            Assert.Null(SiteDetection.CheckForExistingSite(ProductType.SmarterMail, out var error));
            Assert.NotNull(error);
            Assert.Null(SiteDetection.ListExistingSitesInIis(out error));
            Assert.NotNull(error);
        }

        [Fact]
        public void ListExistingSitesInIis_ListsRootsAndApplications()
        {
            var withApp = @"<site name=""Portal"" id=""7""><application path=""/""><virtualDirectory path=""/"" physicalPath=""C:\portal"" /></application>
                              <application path=""/mail""><virtualDirectory path=""/"" physicalPath=""C:\mail"" /></application></site>";
            using (new IisHost(IisHost.DefaultSite + withApp))
            {
                var sites = SiteDetection.ListExistingSitesInIis(out var error);
                Assert.Null(error);
                // A root application lists as the site name alone; any other application lists as
                // the site name followed by its path, e.g. "Portal" + "/mail".
                Assert.Equal(new[] { "Default Web Site", "Portal", "Portal/mail" }, sites.Select(s => s.Name + s.Application));
            }
        }

        [Fact]
        public void UseExistingSite_ReadsBindingAndPath()
        {
            // Mail has two bindings and a child application. UseExistingSite reads the first
            // binding's address, port and host, and counts both bindings.
            var twoBindings = @"<site name=""Mail"" id=""3""><application path=""/""><virtualDirectory path=""/"" physicalPath=""C:\mail"" /></application>
                                  <application path=""/app""><virtualDirectory path=""/"" physicalPath=""C:\mail\app"" /></application>
                                  <bindings><binding protocol=""http"" bindingInformation=""*:9998:mail.example.com"" /><binding protocol=""http"" bindingInformation=""127.0.0.1:9999:"" /></bindings></site>";
            using (new IisHost(twoBindings + IisHost.Site("Local", @"C:\local", "127.0.0.1:81:")))
            {
                var mail = SiteDetection.UseExistingSite("Mail", null);
                Assert.Equal(("*", "9998", "mail.example.com", 2, @"C:\mail"), (mail.IpAddress, mail.Port, mail.Hostname, mail.BindingCount, mail.InstallPath));
                // A null application path reads the root, as "/" does for Local; "/app" reads the
                // child's physical path.
                Assert.Equal(@"C:\mail\app", SiteDetection.UseExistingSite("Mail", "/app").InstallPath);
                Assert.Equal("127.0.0.1", SiteDetection.UseExistingSite("Local", "/").IpAddress);
                // An unknown site or application gives null rather than throwing.
                Assert.Null(SiteDetection.UseExistingSite("Missing", null));
                Assert.Null(SiteDetection.UseExistingSite("Mail", "/missing"));
            }
        }

        [Fact]
        public void DetectInstallPath_ReadsAppPathsElseDefault()
        {
            // A real HKLM key, so the test needs rights to write it; it is removed before and
            // after.
            const string key = @"Software\Microsoft\Windows\CurrentVersion\App Paths\mailservice.exe";
            Registry.LocalMachine.DeleteSubKeyTree(key, false);
            // Without the key, the product's default folder under Program Files (x86) is returned.
            Assert.Equal(MailPath, SiteDetection.DetectInstallPath(ProductType.SmarterMail));
            using (var appPath = Registry.LocalMachine.CreateSubKey(key))
                appPath.SetValue("", @"D:\Mail");
            try
            {
                Assert.Equal(@"D:\Mail", SiteDetection.DetectInstallPath(ProductType.SmarterMail));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
            }
            Assert.Equal(@"C:\Program Files (x86)\SmarterTools\SmarterTrack\MRS", SiteDetection.DetectInstallPath(ProductType.SmarterTrack));
            // ProductType.None has no path and throws.
            Assert.Throws<ArgumentOutOfRangeException>(() => SiteDetection.DetectInstallPath(ProductType.None));
        }
    }

    public class SiteValidationTests
    {
        [Fact]
        public void ValidateSite_RepointsTheSiteAndSetsItsPool()
        {
            // Pool Mail starts with v4.0 so the test can see ValidateSite clear it.
            using (new IisHost(IisHost.Site("Mail", @"C:\old\MRS", pool: "Mail"), @"<add name=""Mail"" managedRuntimeVersion=""v4.0"" />"))
            {
                var item = new CurrentConfigurationItem { SiteName = "Mail", IpAddress = "*", Port = "8080", Hostname = "" };
                // Afterwards the root virtual directory points at the new path, and the pool gets
                // the same settings CreateSite gives.
                SiteValidation.ValidateSite(item, null, @"C:\new\MRS");

                using (var sm = new ServerManager())
                {
                    Assert.Equal(@"C:\new\MRS", sm.Sites["Mail"].Applications["/"].VirtualDirectories["/"].PhysicalPath);
                    var pool = sm.ApplicationPools["Mail"];
                    Assert.Equal(("", ManagedPipelineMode.Integrated, StartMode.AlwaysRunning, ProcessModelIdentityType.NetworkService),
                        (pool.ManagedRuntimeVersion, pool.ManagedPipelineMode, pool.StartMode, pool.ProcessModel.IdentityType));
                }
            }
        }

        [Fact]
        public void VerifyAppPool_WithoutAPoolNamedAfterTheSite_ChangesNothing()
        {
            using (var host = new IisHost())
            {
                // Default Web Site uses DefaultAppPool, not a pool named after itself, so the file
                // must stay exactly the same.
                var before = host.Config;
                using (var sm = new ServerManager())
                    SiteValidation.VerifyAppPool(sm, "Default Web Site");
                Assert.Equal(before, host.Config);
            }
        }
    }

    public class SiteActionsTests
    {
        /// <summary>
        /// Mail has autoStart false; the test expects it to start out Stopped.
        /// </summary>
        private const string Pools = @"<add name=""Mail"" autoStart=""false"" /><add name=""Other"" /><add name=""DefaultAppPool"" />";

        [Fact]
        public void FindAllAppPoolsContainingInstallDir_ListsEachPoolOnce()
        {
            // Mail2's path differs only in case, and Inherit's lies below the install folder with
            // no pool of its own. The expected list therefore shows case-insensitive matching,
            // coverage of subfolders, DefaultAppPool standing in for a site without a pool, and
            // Mail listed once though two sites use it.
            var sites = IisHost.Site("Mail", @"C:\SmarterMail\MRS", pool: "Mail")
                + IisHost.Site("Mail2", @"c:\smartermail\mrs", "*:81:", pool: "Mail")
                + IisHost.Site("Inherit", @"C:\SmarterMail\MRS\sub", "*:82:", more: "")
                + IisHost.DefaultSite;
            using (new IisHost(sites, Pools))
                Assert.Equal(new[] { "Mail", "DefaultAppPool" }, SiteActions.FindAllAppPoolsContainingInstallDir(@"C:\SMARTERMAIL\MRS"));
        }

        [Fact]
        public async Task Recycle_LeavesThePoolsStarted()
        {
            using (new IisHost(IisHost.DefaultSite, Pools))
            {
                using (var sm = new ServerManager())
                {
                    Assert.Equal(ObjectState.Stopped, sm.ApplicationPools["Mail"].State);
                    // Other is stopped first so that the recycle starts from a stopped pool.
                    await SiteActions.StopAppPool(sm.ApplicationPools["Other"]);
                }
                // The unknown name "Missing" is passed over without failing the call.
                await SiteActions.RecycleSelectedAppPoolsByName(new[] { "Other", "Missing" });
                // Recycling the stopped Mail pool also leaves it Started.
                await SiteActions.RecycleApplicationPool("Mail");
                using (var sm = new ServerManager())
                    Assert.All(new[] { "Mail", "Other" }, name => Assert.Equal(ObjectState.Started, sm.ApplicationPools[name].State));
            }
        }
    }

    public class SiteDeletionTests
    {
        [Fact]
        public void DeleteSite_RemovesTheProductsSiteAndPool()
        {
            // Track uses pool Track, which no other site shares.
            var sites = IisHost.DefaultSite + IisHost.Site("Track", @"C:\SmarterTrack\MRS", "*:9996:", "Track");
            using (var host = new IisHost(sites, IisHost.DefaultPool + @"<add name=""Track"" />"))
            {
                var siteName = SiteDeletion.CheckForExistingSiteToDelete(ProductType.SmarterTrack);
                var pool = SiteDeletion.GetSiteDetailsForDelete(siteName).ApplicationPoolName;
                Assert.Equal(("Track", "Track"), (siteName, pool));
                // The only other site uses DefaultAppPool, so Track's pool counts as used nowhere
                // else.
                Assert.False(SiteDeletion.IsAppPoolUsedElsewhere(siteName, pool));

                var result = SiteDeletion.DeleteSite(siteName, pool);

                Assert.True(result.Success && result.IsDelete);
                // Neither the site nor its pool remains anywhere in the file.
                Assert.DoesNotContain("Track", host.Config);
                Assert.Contains("Default Web Site", host.Config);
            }
        }

        [Fact]
        public void DeletionHelpers_RulesAndErrors()
        {
            var sites = IisHost.DefaultSite + IisHost.Site("Stats", @"C:\SmarterStats\MRS", "*:9999:");
            using (new IisHost(sites))
            {
                // Neither a SmarterMailHub site nor a SmarterMail site exists here, so both
                // lookups give null.
                Assert.Null(SiteDeletion.CheckForExistingSiteToDelete(ProductType.SmarterMailHub));
                Assert.Null(SiteDeletion.CheckForExistingSiteToDelete(ProductType.SmarterMail));
                Assert.Null(SiteDeletion.GetSiteDetailsForDelete("Missing"));
                // Both sites fall back to DefaultAppPool.
                Assert.True(SiteDeletion.IsAppPoolUsedElsewhere("Stats", SiteDeletion.GetSiteDetailsForDelete("Stats").ApplicationPoolName));
            }
            // The host is already disposed, so there is no configuration; deletion fails with
            // IsDelete true, Success false and a fixed message.
            var failed = SiteDeletion.DeleteSite("Stats", "DefaultAppPool");
            Assert.Equal((true, false, "Unable to delete site."), (failed.IsDelete, failed.Success, failed.Message));
        }
    }
}
