/*
 * Runs the IIS site custom actions through the test Installer for both Form values against IIS
 * configurations built by IisHost, then reads results back through ServerManager or the raw config
 * text. IisHost takes site XML (from IisHost.Site and DefaultSite) and optional pool XML. Once its
 * using block ends, the actions see no IIS, which the tests use to reach the no-IIS branches.
 * Validation results come back in session properties while Run itself returns "Success". Where the
 * two forms act differently, assertions branch on form == Form.ZenveTo.
 */
using System.IO;
using System.Linq;
using Microsoft.Web.Administration;
using Xunit;

namespace IisConfigurationTool.Tests
{
    public class SiteCustomActionTests
    {
        /// <summary>
        /// A site at this path is found by CheckForExistingSite for the mail product name, and
        /// sites at or under it are served by the pools that StopAppPool acts on.
        /// </summary>
        private const string MailPath = @"C:\Program Files (x86)\SmarterTools\SmarterMail\MRS";

        [Theory, BothForms]
        public void IisDetectionAndPreInstall(Form form)
        {
            var installer = new Installer(form);
            using (new IisHost())
            {
                // With IIS present HAS_IIS is "1"; after the using block the same installer gets
                // "0".
                Assert.Equal("Success", installer.Run("IsIISInstalled"));
                Assert.Equal("1", installer["HAS_IIS"]);
                Assert.Equal("Success", installer.Run("IISPreInstall"));
            }
            Assert.Equal("Success", installer.Run("IsIISInstalled"));
            Assert.Equal("0", installer["HAS_IIS"]);
            // The feature install cannot run here; its failure is only logged.
            Assert.Equal("Success", installer.Run("IISPreInstall"));
        }

        [Theory, BothForms]
        public void StopAndStartAppPool_ActOnEveryPoolServingTheInstall(Form form)
        {
            // Mail sits at MailPath with pool Mail, and Webmail sits under MailPath with pool
            // Webmail on port 81; a third pool, Other, serves no site.
            var sites = IisHost.Site("Mail", MailPath, pool: "Mail") + IisHost.Site("Webmail", MailPath + @"\webmail", "*:81:", "Webmail");
            using (new IisHost(sites, @"<add name=""Mail"" /><add name=""Webmail"" /><add name=""Other"" />"))
            {
                var installer = new Installer(form);
                // Opens a new ServerManager on each call so pool states are reread, joined in pool
                // order: Mail, Webmail, Other.
                string States()
                {
                    using (var sm = new ServerManager())
                        return string.Join(",", sm.ApplicationPools.Select(p => p.State));
                }

                // Stopping by the Mail site stops the Webmail pool too, because that site lives
                // under the Mail path; Other keeps running, giving "Stopped,Stopped,Started".
                Assert.Equal("Success", installer.Run("StopAppPool", "Mail"));
                Assert.Equal("Stopped,Stopped,Started", States());
                Assert.Equal("Success", installer.Run("StartAppPool", "Mail"));
                Assert.Equal("Started,Started,Started", States());
                // An unknown site is logged and passed over.
                Assert.Equal("Success", installer.Run("StopAppPool", "Missing"));
                Assert.Equal("Started,Started,Started", States());
            }
        }

        [Theory, BothForms]
        public void SetAvailableIpsToComboBox_OffersAllAddressesFirst(Form form)
        {
            var installer = new Installer(form);
            // The data names the property to fill, and that property receives "*" as its default.
            Assert.Equal("Success", installer.Run("SetAvailableIpsToComboBox", "EC_IP"));
            Assert.Equal("*", installer["EC_IP"]);
            // Part 001 fills the combo box, which answers SUCCESS; part 002 leaves the list for it.
            Assert.Equal(form == Form.ZenveTo ? "SUCCESS" : "EC_IP|*|" + string.Join("|", Logic.SiteCreation.GetAvailableIps()), installer["AI_COMBOBOX_DATA"]);
        }

        [Theory, BothForms]
        public void IisCreationDefaultsSet_FillsTheProductsDefaults(Form form)
        {
            var installer = new Installer(form);
            // Sets the site name to the product name, an empty host name and the product's port.
            Assert.Equal("Success", installer.Run("IISCreationDefaultsSet", "SmarterTrack"));
            Assert.Equal(("SmarterTrack", "", "9996"), (installer["EC_SITENAME"], installer["EC_HOSTNAME"], installer["EC_PORT"]));
            // Only part 001 knows the hub product.
            Assert.Equal(form == Form.ZenveTo ? "Success" : "Failure", installer.Run("IISCreationDefaultsSet", "SmarterMailHub"));
            Assert.Equal(form == Form.ZenveTo ? "SmarterMail.Hub" : "SmarterTrack", installer["EC_SITENAME"]);
            // An unknown product, and missing data, both end in installer.Failed.
            Assert.Equal(installer.Failed, installer.Run("IISCreationDefaultsSet", "Unknown"));
            Assert.Equal(installer.Failed, installer.Run("IISCreationDefaultsSet"));
        }

        [Theory, BothForms]
        public void ValidateSiteSettingsNoIis_ChecksEachField(Form form)
        {
            var installer = new Installer(form);
            // Data is name|ip|port, and the expected text echoes the raw field in parentheses: a
            // blank name counts as empty, "::1" is accepted, and a port must parse and fall in
            // 1-65535, so 0 and 65536 both fail.
            var cases = new[]
            {
                ("Mail|*|9998", ""),
                ("Mail|::1|443", ""),
                ("Mail|*|port", "Port is incorrectly formatted. (port)"),
                ("Mail|*|65536", "Port is out of bounds, use 1-65535. (65536)"),
                ("Mail|*|0", "Port is out of bounds, use 1-65535. (0)"),
                (" |*|80", "Site name is empty. ( )"),
                ("Mail||80", "IP Address is empty. ()"),
                ("Mail|10.0.0.300|80", "IP Address format is incorrect. (10.0.0.300)"),
            };
            foreach (var (data, error) in cases)
            {
                // Every case still returns "Success"; the verdict is left in VERIFY_SITE_RESULT.
                Assert.Equal("Success", installer.Run("ValidateSiteSettingsNoIis", data));
                // SUCCESS always comes with empty error text, and FAILED with the case's message.
                Assert.Equal((error == "" ? "SUCCESS" : "FAILED", error), (installer["VERIFY_SITE_RESULT"], installer["IIS_CREATE_ERROR_TEXT"]));
            }
        }

        [Theory, BothForms]
        public void ValidateSiteSettings_ReportsClashesWithIis(Form form)
        {
            var installer = new Installer(form);
            using (new IisHost(IisHost.DefaultSite + IisHost.Site("Intranet", @"C:\intranet", "10.1.2.3:8081:")))
            {
                // The name clash ignores case ("intranet" against Intranet) and echoes the typed
                // name; an exact IP and port match names the site, and "*" on port 80 clashes on
                // the port alone.
                var cases = new[]
                {
                    ("Mail|*|9998", ""),
                    ("intranet|*|9998", "An existing IIS site named intranet already exists. Please choose another name and try again."),
                    ("Mail|10.1.2.3|8081", "The IP Address and Port bindings overlap bindings set by Intranet. Please fix the binding issues and try again."),
                    ("Mail|*|80", "The Port bindings overlap bindings set by Default Web Site. Please fix the binding issues and try again."),
                };
                foreach (var (data, error) in cases)
                {
                    Assert.Equal("Success", installer.Run("ValidateSiteSettings", data));
                    Assert.Equal((error == "" ? "SUCCESS" : "FAILED", error), (installer["VERIFY_SITE_RESULT"], installer["IIS_CREATE_ERROR_TEXT"]));
                }
                // With IIS present, a port that does not parse fails the action itself and leaves
                // the result at WAITING instead of FAILED.
                Assert.Equal(installer.Failed, installer.Run("ValidateSiteSettings", "Mail|*|port"));
                Assert.Equal("WAITING", installer["VERIFY_SITE_RESULT"]);
            }
            // Without IIS even valid data fails, with a general message.
            Assert.Equal(installer.Failed, installer.Run("ValidateSiteSettings", "Mail|*|9998"));
            Assert.Equal(("FAILED", "There was an error validating the above settings. Please double check all fields are correct."), (installer["VERIFY_SITE_RESULT"], installer["IIS_CREATE_ERROR_TEXT"]));
        }

        [Theory, BothForms]
        public void CheckForExistingSite_FindsTheProductsSite(Form form)
        {
            var installer = new Installer(form);
            using (new IisHost(IisHost.DefaultSite + IisHost.Site("Mail", MailPath)))
            {
                // Found by the site's path: FOUND_SITE gets the site name and the radio group is
                // left empty.
                Assert.Equal("Success", installer.Run("CheckForExistingSite", "SmarterMail"));
                Assert.Equal(("Mail", ""), (installer["FOUND_SITE"], installer["IISCONFIG_RBGROUP"]));
                // A product with no matching site clears FOUND_SITE and selects IISCONFIG_CREATE.
                Assert.Equal("Success", installer.Run("CheckForExistingSite", "SmarterStats"));
                Assert.Equal(("", "IISCONFIG_CREATE"), (installer["FOUND_SITE"], installer["IISCONFIG_RBGROUP"]));
                Assert.Equal(installer.Failed, installer.Run("CheckForExistingSite", "Unknown"));
            }
            // Without IIS the action fails, but it still resets a preset group to IISCONFIG_CREATE
            // and clears FOUND_SITE.
            installer["IISCONFIG_RBGROUP"] = "IISCONFIG_EXISTING";
            Assert.Equal(installer.Failed, installer.Run("CheckForExistingSite", "SmarterMail"));
            Assert.Equal(("", "IISCONFIG_CREATE"), (installer["FOUND_SITE"], installer["IISCONFIG_RBGROUP"]));
        }

        [Theory, BothForms]
        public void ListCurrentWebsites_FillsTheListWithTheFoundSiteFirst(Form form)
        {
            // Portal has a root application and a /mail application, each with its own physical
            // path.
            var withApp = @"<site name=""Portal"" id=""7""><application path=""/""><virtualDirectory path=""/"" physicalPath=""C:\portal"" /></application>
                              <application path=""/mail""><virtualDirectory path=""/"" physicalPath=""C:\mail"" /></application></site>";
            using (new IisHost(IisHost.DefaultSite + withApp))
            {
                var installer = new Installer(form);
                installer["FOUND_SITE"] = "Portal";
                Assert.Equal("Success", installer.Run("ListCurrentWebsites"));
                // With FOUND_SITE set to Portal, the list box property holds Portal and the data
                // property is set to SUCCESS.
                Assert.Equal(("3", "Portal", "SUCCESS"), (installer["FOUND_SITES_COUNT"], installer["LISTBOX_IISWEBSITES"], installer["AI_LISTBOX_DATA"]));

                // A found site that is not listed by its name (a site/vdir) leaves the order as it is.
                installer = new Installer(form);
                installer["FOUND_SITE"] = "Default Web Site/mail";
                Assert.Equal("Success", installer.Run("ListCurrentWebsites"));
                Assert.Equal(("3", "Default Web Site/mail"), (installer["FOUND_SITES_COUNT"], installer["LISTBOX_IISWEBSITES"]));
            }
            var noIis = new Installer(form);
            // Without IIS the count becomes -1 and the action fails.
            Assert.Equal(noIis.Failed, noIis.Run("ListCurrentWebsites"));
            Assert.Equal("-1", noIis["FOUND_SITES_COUNT"]);
        }

        [Theory, BothForms]
        public void IisInstallAction_CreatesASite(Form form)
        {
            using (var host = new IisHost())
            {
                var installer = new Installer(form);
                // In this data, field 5 is the site name, 6 the host, 7 the port, 8 the IP and 9
                // the physical path; fields 3 and 4 stay empty when creating.
                Assert.Equal("Success", installer.Run("IisInstallAction", "SmarterStats|IISCONFIG_CREATE|||Stats|stats.example.com|8090|*|/srv/stats/MRS|/srv/stats"));
                Assert.Equal("1", installer["ACTION_IIS_PERFORMED"]);
                using (var sm = new ServerManager())
                {
                    var site = sm.Sites["Stats"];
                    // Besides the requested binding, a second binding for localhost is added after
                    // it.
                    Assert.Equal(new[] { "*:8090:stats.example.com", "*:9999:localhost" }, site.Bindings.Select(b => b.BindingInformation));
                    Assert.Equal("/srv/stats/MRS", site.Applications["/"].VirtualDirectories["/"].PhysicalPath);
                    Assert.Equal("Stats", site.Applications["/"].ApplicationPoolName);
                }
                // Only ZenveTo writes a location element for the new site into the config.
                Assert.Equal(form == Form.ZenveTo, host.Config.Contains(@"<location path=""Stats"">"));

                // A site that cannot be created fails the action.
                installer = new Installer(form);
                // A port of "eighty" makes creation fail, and ACTION_IIS_PERFORMED is "0".
                Assert.Equal("NotExecuted", installer.Run("IisInstallAction", "SmarterStats|IISCONFIG_CREATE|||Stats2||eighty|*|/srv/stats/MRS|/srv/stats"));
                Assert.Equal("0", installer["ACTION_IIS_PERFORMED"]);
            }
        }

        [Theory, BothForms]
        public void IisInstallAction_RepointsAnExistingSite(Form form)
        {
            // The existing Mail site runs on its own Mail pool next to the default pool.
            using (var host = new IisHost(IisHost.DefaultSite + IisHost.Site("Mail", MailPath, "*:9998:", "Mail"), IisHost.DefaultPool + @"<add name=""Mail"" />"))
            {
                var installer = new Installer(form);
                // Field 3 names the existing site and field 10 the install folder; the site's path
                // becomes that folder with MRS appended.
                Assert.Equal("Success", installer.Run("IisInstallAction", "SmarterMail|IISCONFIG_EXISTING|Mail|Mail||||||/srv/mail"));
                Assert.Equal("1", installer["ACTION_IIS_PERFORMED"]);
                using (var sm = new ServerManager())
                {
                    Assert.Equal(Path.Combine("/srv/mail", "MRS"), sm.Sites["Mail"].Applications["/"].VirtualDirectories["/"].PhysicalPath);
                    // The pool the site uses is switched to the NetworkService identity.
                    Assert.Equal(ProcessModelIdentityType.NetworkService, sm.ApplicationPools["Mail"].ProcessModel.IdentityType);
                }
                // IISCONFIG_NONE returns Success.
                Assert.Equal("Success", installer.Run("IisInstallAction", "SmarterMail|IISCONFIG_NONE|||||||x|y"));
                Assert.Equal("NotExecuted", installer.Run("IisInstallAction", "Unknown|IISCONFIG_EXISTING|Mail|Mail||||||/srv/mail"));
                // Data with only two fields throws out of Run instead of returning a result
                // string.
                Assert.Throws<System.IndexOutOfRangeException>(() => installer.Run("IisInstallAction", "SmarterMail|IISCONFIG_EXISTING"));
                if (form == Form.TortaNix)
                    return;

                // Part 001 also lets the site pass on the forwarding headers and turns on the proxy.
                var config = System.Xml.Linq.XDocument.Parse(host.Config).Root;
                // The site's location element must hold exactly one allowedServerVariables
                // element.
                var variables = config.Elements("location").Single(l => (string)l.Attribute("path") == "Mail").Descendants("allowedServerVariables").Single();
                // Four forwarding headers are added in this order, and each comes with a matching
                // remove element.
                Assert.Equal(new[] { "HTTP_X_FORWARDED_PROTO", "HTTP_X_FORWARDED_FOR", "HTTP_X_FORWARDED_PREFIX", "HTTP_X_FORWARDED_HOST" },
                    variables.Elements("add").Select(a => (string)a.Attribute("name")));
                Assert.Equal(4, variables.Elements("remove").Count());
                var proxy = config.Element("system.webServer").Element("proxy");
                // Proxy settings are read together: enabled, timeout, header rewriting, buffer
                // sizes, HTTP version and the cache settings.
                Assert.Equal(("true", "00:20:00", "false", "0", "4096", "PassThrough", "false", "00:00:00"),
                    ((string)proxy.Attribute("enabled"), (string)proxy.Attribute("timeout"), (string)proxy.Attribute("reverseRewriteHostInResponseHeaders"),
                     (string)proxy.Attribute("minResponseBuffer"), (string)proxy.Attribute("responseBufferLimit"), (string)proxy.Attribute("httpVersion"),
                     (string)proxy.Element("cache").Attribute("enabled"), (string)proxy.Element("cache").Attribute("validationInterval")));
                // The proxy section is declared so that it is locked to the applicationHost level.
                Assert.Equal(("Deny", "AppHostOnly"), ((string)config.Descendants("section").Single(s => (string)s.Attribute("name") == "proxy").Attribute("overrideModeDefault"),
                    (string)config.Descendants("section").Single(s => (string)s.Attribute("name") == "proxy").Attribute("allowDefinition")));

                // Running again adds no second copy of the variables.
                Assert.Equal("Success", installer.Run("IisInstallAction", "SmarterMail|IISCONFIG_EXISTING|Mail|Mail||||||/srv/mail"));
                // A rerun still leaves one allowedServerVariables element with 8 children, the 4
                // removes plus the 4 adds.
                Assert.Equal(8, System.Xml.Linq.XDocument.Parse(host.Config).Descendants("allowedServerVariables").Single().Elements().Count());
            }
        }
    }
}
