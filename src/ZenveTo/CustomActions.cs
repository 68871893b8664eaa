/*
 * Windows Installer custom actions for an installer that sets up IIS-hosted web products. They
 * check for IIS, the ASP.NET Core runtime and IIS modules, validate and activate licenses,
 * validate or create an IIS site, and stop or start that site's application pools. Each action
 * reads its arguments from the first CustomActionData key, often as a '|'-separated string, and
 * reports back by writing session properties that dialogs and later actions read. Activation
 * stages its result in a temp JSON file, which SaveLicenseDetails later writes into the install
 * folder, so those two calls must run in that order for the same product type. Many actions catch
 * errors, log them and return Success or NotExecuted; only the folder migration and the license
 * save return Failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using IisConfigurationTool.Config;
using IisConfigurationTool.Logic;
using IisConfigurationTool.Models;
using IisConfigurationTool.Models.Enums;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Web.Administration;
using Newtonsoft.Json;
using SmarterTools.License;
using SmarterTools.License.Activation;
using SmarterTools.License.LicenseDetails;
using ZenveTo.IISConfiguration.Logic;
using ZenveTo.Models;

namespace ZenveTo
{
    /// <summary>
    /// Holds only static custom-action entry points and private helpers with no fields. Data passed
    /// from one action to the next therefore travels through session properties or the staged
    /// license temp file.
    /// </summary>
    public class CustomActions
    {
        /// <summary>
        /// Installs the IIS web server role with its management tools through PowerShell, but only
        /// when the IIS probe fails. The outcome is only logged, and the action returns Success
        /// even when the install throws, so setup continues either way.
        /// </summary>
        [CustomAction]
        public static ActionResult IISPreInstall(Session session)
        {
            // This calls the parameterless private probe below, not the custom action of the same
            // name; any failure to read the site list counts as IIS being absent.
            if (IsIISInstalled())
                return ActionResult.Success;

            try
            {
                // Only standard output is captured and trimmed, so text PowerShell writes to its
                // error stream does not appear in the logged response.
                var result = ExecutePowerShellCommands("Install-WindowsFeature Web-Server -IncludeManagementTools");
                session?.Log("Installed IIS, response: " + result);
            }
            catch (Exception ex)
            {
                session?.Log("Exception installing IIS. Message: " + ex.Message);
            }
            return ActionResult.Success;
        }

        /// <summary>
        /// NEEDS_HOSTING_BUNDLE becomes "0" only when three things hold: an expected version is
        /// known, applicationHost.config mentions AspNetCoreModuleV2, and an installed
        /// Microsoft.AspNetCore.App runtime matches the expected major version at or above the
        /// expected version. Every other path leaves the "1" written up front, and the action
        /// always returns Success, so the property alone carries the result.
        /// </summary>
        [CustomAction]
        public static ActionResult CheckInstalledDotnetVersion(Session session)
        {
            // With no CustomActionData entries, FirstOrDefault gives a default pair whose Key is
            // null; the coalesce turns that into an empty string.
            var actionDataStr = session.CustomActionData.FirstOrDefault().Key ?? string.Empty;
            // Written before any check so that each early return and the exception path report the
            // bundle as needed.
            session["NEEDS_HOSTING_BUNDLE"] = "1";
            try
            {
                var hostingVersion = actionDataStr;
                // An empty argument falls back to the DOTNET_HOSTING_VERSION session property as
                // the expected version.
                if (string.IsNullOrEmpty(actionDataStr))
                    hostingVersion = session["DOTNET_HOSTING_VERSION"];
                if (string.IsNullOrEmpty(hostingVersion) || !Version.TryParse(hostingVersion, out var expectedVersion))
                {
                    session?.Log("Missing expected version value, DOTNET_HOSTING_VERSION.");
                    return ActionResult.Success;
                }

                // The sysnative alias lets a 32-bit process reach the 64-bit System32 folder where
                // IIS keeps applicationHost.config; without it, file system redirection would send
                // the read to SysWOW64.
                var configFilePath = @"C:\Windows\sysnative\inetsrv\Config\applicationHost.config";
                if (!File.Exists(configFilePath))
                {
                    session?.Log("IIS config file not found.");
                    return ActionResult.Success;
                }
                var fileContents = File.ReadAllText(configFilePath);
                // A plain substring test over the whole config text; it does not look at where in
                // the file the name appears.
                if (!fileContents.Contains("AspNetCoreModuleV2"))
                {
                    session?.Log("AspNetCoreModuleV2 not found in IIS config file.");
                    return ActionResult.Success;
                }

                var allVersions = ListDotnetVersions("Microsoft.AspNetCore.App");
                // Example with expected 6.0.20: 6.0.25 is accepted, 6.0.10 is rejected as lower,
                // and 7.0.1 is rejected for its different major version, so a newer major runtime
                // does not satisfy the requirement.
                var validVersions = allVersions.Where(x => x.Major == expectedVersion.Major && x >= expectedVersion).ToList();
                if (validVersions.Count == 0)
                {
                    session?.Log("No versions found in registry that match expected version requirements.");
                    return ActionResult.Success;
                }

                session["NEEDS_HOSTING_BUNDLE"] = "0";
                session?.Log("sharedhost version is valid for this release.");

            }
            catch (Exception ex)
            {
                session?.Log("Exception installing IIS. Message: " + ex.Message);
            }
            return ActionResult.Success;
        }

        /// <summary>
        /// Sets NEEDS_HOSTING_BUNDLE, NEEDS_REWRITE_MODULE and NEEDS_ARR_MODULE to "0" when the
        /// item is found and "1" when it is missing. Two local functions do the work and share one
        /// lazily read copy of applicationHost.config. Any exception sets all three to "1", and the
        /// action returns Success either way.
        /// </summary>
        [CustomAction]
        public static ActionResult CheckForNeededModules(Session session)
        {
            var actionDataStr = session.CustomActionData.FirstOrDefault().Key ?? string.Empty;

            // Captured by both local functions. It stays null until the first successful read,
            // after which later checks reuse the same text instead of reading the file again.
            string fileContents = null;

            bool CheckForIisSetting(string textToFind)
            {
                // If the file was missing on an earlier call, the contents are still empty, so
                // each later check tries the file again and logs its absence again.
                if (string.IsNullOrEmpty(fileContents))
                {
                    var configFilePath = @"C:\Windows\sysnative\inetsrv\Config\applicationHost.config";
                    if (!File.Exists(configFilePath))
                    {
                        session?.Log("IIS config file not found.");
                        return false;
                    }
                    fileContents = File.ReadAllText(configFilePath);
                }


                if (!fileContents.Contains(textToFind))
                {
                    session?.Log(textToFind + " not found in IIS config file.");
                    return false;
                }
                return true;
            }

            // The parameter is replaced from DOTNET_HOSTING_VERSION only when the action data is
            // empty; otherwise the passed argument is the expected version.
            bool CheckForDotNetVersion(string hostingVersion)
            {
                if (string.IsNullOrEmpty(actionDataStr)) hostingVersion = session["DOTNET_HOSTING_VERSION"];
                if (string.IsNullOrEmpty(hostingVersion) || !Version.TryParse(hostingVersion, out var expectedVersion))
                {
                    session?.Log("Missing expected version value, DOTNET_HOSTING_VERSION.");
                    return false;
                }

                var allVersions = ListDotnetVersions("Microsoft.AspNetCore.App");
                var validVersions = allVersions.Where(x => x.Major == expectedVersion.Major && x >= expectedVersion).ToList();
                if (validVersions.Count == 0)
                {
                    session?.Log("No versions found in registry that match expected version requirements.");
                    return false;
                }

                // A matching runtime is not enough on its own: the hosting bundle still counts as
                // missing unless the ASP.NET Core module is also registered in IIS.
                return CheckForIisSetting("AspNetCoreModuleV2");
            }

            try
            {
                // The three checks run in this order. The file is read by whichever check first
                // reaches CheckForIisSetting, and the rest reuse that text.
                session["NEEDS_HOSTING_BUNDLE"] = CheckForDotNetVersion(actionDataStr) ? "0" : "1";
                session["NEEDS_REWRITE_MODULE"] = CheckForIisSetting("RewriteModule") ? "0" : "1";
                session["NEEDS_ARR_MODULE"] = CheckForIisSetting("ApplicationRequestRouting") ? "0" : "1";
            }
            catch (Exception ex)
            {
                session?.Log("Exception detecting modules needed for install. Message: " + ex.Message);
                session["NEEDS_HOSTING_BUNDLE"] = "1";
                session["NEEDS_REWRITE_MODULE"] = "1";
                session["NEEDS_ARR_MODULE"] = "1";
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Takes a site path such as "Site/app" and resolves that site's install folder. It then
        /// stops each application pool that SiteActions reports for the folder and that still
        /// exists. Errors are logged and Success is returned, so a failed stop does not halt setup.
        /// </summary>
        [CustomAction]
        public static ActionResult StopAppPool(Session session)
        {
            var siteData = session.CustomActionData.FirstOrDefault().Key;

            try
            {
                var (siteName, url) = SplitSiteIntoParts(siteData);
                var config = SiteDetection.UseExistingSite(siteName, url);
                var appPools = SiteActions.FindAllAppPoolsContainingInstallDir(config.InstallPath);

                // Pool names come back as strings, so each is looked up again in this
                // ServerManager; a name with no matching pool is skipped.
                using (var serverManager = new ServerManager())
                {
                    foreach (var appPoolName in appPools)
                    {
                        var appPool = serverManager.ApplicationPools.FirstOrDefault(x => x.Name == appPoolName);
                        // GetAwaiter().GetResult() blocks until this pool is handled before moving
                        // to the next, and rethrows any exception unwrapped into the catch below.
                        if (appPool != null)
                            SiteActions.StopAppPool(appPool).GetAwaiter().GetResult();
                    }
                }

                session?.Log("Stopped app pool.");
            }
            catch (Exception ex)
            {
                session?.Log("Exception stopping app pool. Message: " + ex.Message);
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Mirrors StopAppPool with the same site lookup. The pool set is recomputed from the site
        /// rather than remembered from the stop, so a site changed in between yields a different
        /// set.
        /// </summary>
        [CustomAction]
        public static ActionResult StartAppPool(Session session)
        {
            var siteData = session.CustomActionData.FirstOrDefault().Key;

            try
            {
                var (siteName, url) = SplitSiteIntoParts(siteData);
                var config = SiteDetection.UseExistingSite(siteName, url);
                var appPools = SiteActions.FindAllAppPoolsContainingInstallDir(config.InstallPath);

                using (var serverManager = new ServerManager())
                {
                    foreach (var appPoolName in appPools)
                    {
                        var appPool = serverManager.ApplicationPools.FirstOrDefault(x => x.Name == appPoolName);
                        if (appPool != null)
                            SiteActions.StartAppPool(appPool).GetAwaiter().GetResult();
                    }
                }

                session?.Log("Started app pool.");
            }
            catch (Exception ex)
            {
                session?.Log("Exception starting app pool. Message: " + ex.Message);
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Builds the VERSION_STRING display text from a version string, treating the build
        /// component as a count of days added to the fixed base date in the code. An empty or
        /// unparsable version returns NotExecuted and leaves the property untouched.
        /// </summary>
        [CustomAction]
        public static ActionResult GetBuildCode(Session session)
        {
            var version = session.CustomActionData.FirstOrDefault().Key;
            if (string.IsNullOrEmpty(version) || !Version.TryParse(version, out var verified))
                return ActionResult.NotExecuted;

            var result = $"Build {verified.Build} ({new DateTime(2000, 1, 1).AddDays(verified.Build).ToShortDateString()})";
            session["VERSION_STRING"] = result;
            return ActionResult.Success;
        }

        /// <summary>
        /// Moves settings from the shared application-data folder into the install folder, for one
        /// product type only; the arguments are "productType|installDir". It does nothing when the
        /// new settings.json already exists or the old one is missing, so running it again after a
        /// completed move changes nothing.
        /// </summary>
        [CustomAction]
        public static ActionResult InstallActionMove17BetaFolders(Session session)
        {
            // At least two fields are required; with fewer, reading args[1] throws
            // IndexOutOfRangeException.
            var args = (session.CustomActionData.FirstOrDefault().Key).Split('|');
            var productType = args[0];
            var installDir = args[1];

            if (string.IsNullOrEmpty(productType) || !Enum.TryParse(productType, out ProductType product))
                return ActionResult.NotExecuted;

            if (product != ProductType.SmarterMail)
                return ActionResult.NotExecuted;

            var newInstallFile = Path.Combine(installDir, @"Service\Settings", "settings.json");
            // A settings.json already present in the new location is taken to mean the migration
            // is done.
            if (File.Exists(newInstallFile))
                return ActionResult.NotExecuted;

            var oldInstallFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"SmarterTools\SmarterMail", "settings.json");
            if (!File.Exists(oldInstallFile))
                return ActionResult.NotExecuted;

            // Migrate files from old install to new install
            var oldInstallDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"SmarterTools\SmarterMail");
            var newInstallDir = Path.Combine(installDir, @"Service\Settings");
            // CloneDirectory returns false on an error, and the copied files stay in place. The
            // old folder is then kept, because the delete below is never reached.
            var success = CloneDirectory(oldInstallDir, newInstallDir);

            if (!success)
                return ActionResult.Failure;

            // Delete old folder after we are done
            try
            {
                // Only the copied folder is removed, and only after every file was copied; other
                // products' data beside it under ProgramData stays.
                DeleteDirectory(oldInstallDir);
            }
            catch (Exception)
            {
                // A failed delete still reports Failure, even though the copy into the new folder
                // is complete at this point.
                return ActionResult.Failure;
            }


            return ActionResult.Success;
        }


        /// <summary>
        /// Sets HAS_LICENSE to "1" and fills L_PRODUCT_NAME only when three things hold:
        /// license.json exists for the product, the license is not a free one, and it validates for
        /// the given product type and version. Every other outcome leaves "0" and still returns
        /// Success. The arguments are "productType|installDir|version".
        /// </summary>
        [CustomAction]
        public static ActionResult HasLicense(Session session)
        {
            session["HAS_LICENSE"] = "0";

            var args = (session.CustomActionData.FirstOrDefault().Key).Split('|');
            var productType = args[0];
            var installDir = args[1];
            var productVersion = args[2];

            if (string.IsNullOrEmpty(productType) || !Enum.TryParse(productType, out ProductType product))
                return ActionResult.NotExecuted;

            if (!Version.TryParse(productVersion, out var verified))
            {
                session.Log("Failed to parse version number for product.");
                return ActionResult.NotExecuted;
            }

            var file = "";
            // Picks where each product keeps license.json, and one product type returns at once
            // with no license. A product type not listed leaves the path empty; File.Exists("") is
            // false, so the action ends reporting no license.
            switch (product)
            {
                case ProductType.SmarterMailHub:
                    return ActionResult.Success;
                case ProductType.SmarterMail:
                    file = Path.Combine(installDir, @"Service\Settings", "license.json");
                    break;
                case ProductType.SmarterTrack:
                case ProductType.SmarterStats:
                    file = Path.Combine(installDir, @"MRS\App_Data\Config", "license.json");
                    break;
            }

            if (!File.Exists(file))
                return ActionResult.Success;

            var current = LicenseActivator.LoadFromFile(file);
            // A free license is treated the same as having no license file.
            if (current is FreeLicenseDetails)
                return ActionResult.Success;

            // ValidateLicense receives the raw product-type text from the arguments, not the
            // parsed enum value.
            var verification = current.ValidateLicense(productType, verified);
            if (!verification.Valid)
                return ActionResult.Success;

            session["L_PRODUCT_NAME"] = current.ProductDisplayName;
            session["HAS_LICENSE"] = "1";
            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult SearchForLicenseKey(Session session)
        {
            // Cleared first so that a previous value does not survive if the lookup below throws.
            session["FOUND_LICENSE_KEY"] = "";

            var args = (session.CustomActionData.FirstOrDefault().Key).Split('|');
            var productType = args[0];

            // The lookup result, or an empty string when it is null, goes into both
            // FOUND_LICENSE_KEY and LI_LICENSEKEY.
            var licenseKey = LicenseActivator.SearchForLicenseKey(productType, null) ?? "";
            session["FOUND_LICENSE_KEY"] = licenseKey;
            session["LI_LICENSEKEY"] = licenseKey;
            return ActionResult.Success;
        }

        /// <summary>
        /// Online activation, with arguments "productType|key|version|username|password". The
        /// defaults written first mean that any early exit which does not overwrite them reports
        /// LK_VALIDATE "3". A blank key gives "2" with a message and Success; an unparsable version
        /// gives "3" and NotExecuted.
        /// </summary>
        [CustomAction]
        public static ActionResult LicenseKeyValidate(Session session)
        {
            session["L_SET_LICENSE"] = "0";
            session["LK_VALIDATE"] = "3";
            session["LK_KEY_ERROR"] = "";

            var args = (session.CustomActionData.FirstOrDefault().Key).Split('|');
            var productType = args[0];
            var input = args[1];
            if (string.IsNullOrWhiteSpace(input))
            {
                session["LK_VALIDATE"] = "2";
                session["LK_KEY_ERROR"] = "License key is blank.";
                return ActionResult.Success;
            }

            if (!Version.TryParse(args[2], out var verified))
            {
                session.Log("Failed to parse version number for product.");
                session["LK_VALIDATE"] = "3";
                session["LK_KEY_ERROR"] = "Failed to parse version number for product.";
                return ActionResult.NotExecuted;
            }

            var activationUsername = args[3];
            var activationPassword = args[4];

            // Handle online activation
            var activateResult = LicenseActivator.Activate(productType.ToUpperInvariant(), verified, input, activationUsername, activationPassword);
            return HandleActivationResult(session, productType, activateResult);
        }


        /// <summary>
        /// Offline activation, with arguments "productType|version"; the activation text comes from
        /// the LI_MANUAL_ACTIVATION property instead of the action data. Its defaults and blank or
        /// version checks match LicenseKeyValidate, and the shared handler is told this is manual,
        /// which changes only the message for an exhausted activation count.
        /// </summary>
        [CustomAction]
        public static ActionResult LicenseManualValidate(Session session)
        {
            session["L_SET_LICENSE"] = "0";
            session["LK_VALIDATE"] = "3";
            session["LK_KEY_ERROR"] = "";

            var args = (session.CustomActionData.FirstOrDefault().Key).Split('|');
            var productType = args[0];
            var input = session["LI_MANUAL_ACTIVATION"];
            if (string.IsNullOrWhiteSpace(input))
            {
                session["LK_VALIDATE"] = "2";
                session["LK_KEY_ERROR"] = "Manual activation input is blank.";
                return ActionResult.Success;
            }

            if (!Version.TryParse(args[1], out var verified))
            {
                session.Log("Failed to parse version number for product.");
                session["LK_VALIDATE"] = "3";
                session["LK_KEY_ERROR"] = "Failed to parse version number for product.";
                return ActionResult.NotExecuted;
            }

            // Handle offline activation
            var activate = LicenseActivator.ManualActivation(productType, verified, input);
            return HandleActivationResult(session, productType, activate, true);
        }

        /// <summary>
        /// Second half of activation, with arguments "productType|installDir". It rebuilds the
        /// license from the temp JSON written by HandleActivationResult, saves it as license.json
        /// in the product's folder, then deletes the temp file. A missing or empty temp file
        /// returns NotExecuted, and a save that throws returns Failure.
        /// </summary>
        [CustomAction]
        public static ActionResult SaveLicenseDetails(Session session)
        {
            var args = (session.CustomActionData.FirstOrDefault().Key).Split('|');
            var productType = args[0];
            var installDir = args[1];

            if (string.IsNullOrEmpty(productType) || !Enum.TryParse(productType, out ProductType product))
                return ActionResult.NotExecuted;

            // The temp file name carries the UTC day of year, so it is found only when activation
            // ran on the same UTC day and resolved the same product type.
            var tempFile = GetLicenseTempFilePath(product);
            session.Log($"Loading temp file from {tempFile}");
            if (!File.Exists(tempFile))
            {
                session.Log($"File {tempFile} does not exist");
                return ActionResult.NotExecuted;
            }

            // A file that holds no JSON object deserializes to null, which the check below treats
            // like missing activation data.
            var data = JsonConvert.DeserializeObject<LicenseData>(File.ReadAllText(tempFile));
            if (data == null || string.IsNullOrWhiteSpace(data.ActivationString))
            {
                session.Log("Could not load license data from file");
                return ActionResult.NotExecuted;
            }

            var file = "";
            switch (product)
            {
                case ProductType.SmarterMailHub:
                    return ActionResult.Success;
                case ProductType.SmarterMail:
                    file = Path.Combine(installDir, @"Service\Settings", "license.json");
                    break;
                case ProductType.SmarterTrack:
                case ProductType.SmarterStats:
                    file = Path.Combine(installDir, @"MRS\App_Data\Config", "license.json");
                    break;
            }

            // Only product types the switch does not list reach this branch, since each listed
            // case either returns or sets a path.
            if (string.IsNullOrEmpty(file))
            {
                session.Log("Could not save license file, path is blank.");
                return ActionResult.NotExecuted;
            }
            else
            {
                session.Log($"Destination path: {file}");
            }

            // Recreates the license object from the four stored method and value strings before
            // saving it.
            var license = LicenseActivator.LoadLicense(data.ActivationStringMethod, data.ActivationString, data.ActivationSignatureMethod, data.ActivationSignature);
            try
            {
                session.Log($"Saving {file}");
                LicenseActivator.SaveToFile(file, license);
                // Deleting the temp file is best effort: a failure is swallowed, and the save
                // still counts as successful.
                try
                {
                    session.Log($"Deleting {tempFile}");
                    File.Delete(tempFile);
                }
                catch { }

                session.Log("Save successful");
                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                session.Log($"Exception saving license to file. Exception: {ex.Message}");
                return ActionResult.Failure;
            }
        }

        /// <summary>
        /// Wraps the private probe of the same name: HAS_IIS is "1" when a ServerManager could read
        /// the site list, otherwise "0".
        /// </summary>
        [CustomAction]
        public static ActionResult IsIISInstalled(Session session)
        {
            session["HAS_IIS"] = IsIISInstalled() ? "1" : "0";
            return ActionResult.Success;
        }


        [CustomAction]
        public static ActionResult SetAvailableIpsToComboBox(Session session)
        {
            // The action data names the dialog property the combo box is bound to.
            var dialog = session.CustomActionData.FirstOrDefault().Key;

            session["AI_COMBOBOX_DATA"] = dialog;
            // PopulateComboBox runs twice: first with only the property name and no items, then
            // with "property|*|ip1|ip2…", where "*" is IIS's wildcard for all unassigned addresses
            // and is listed first.
            session.DoAction("PopulateComboBox");

            var ips = new List<string> { "*" };
            ips.AddRange(SiteCreation.GetAvailableIps());

            session["AI_COMBOBOX_DATA"] = dialog + "|" + string.Join("|", ips);
            session.DoAction("PopulateComboBox");

            // Choosing "*" after the list is filled makes the wildcard the default selection.
            session[dialog] = "*";

            return ActionResult.Success;
        }

        /// <summary>
        /// Copies the default site name, host name and port for the parsed product type into
        /// EC_SITENAME, EC_HOSTNAME and EC_PORT. A product type without a case leaves the
        /// configuration null and returns NotExecuted without touching the properties.
        /// </summary>
        [CustomAction]
        public static ActionResult IISCreationDefaultsSet(Session session)
        {
            var productName = session.CustomActionData.FirstOrDefault().Key;
            if (string.IsNullOrEmpty(productName) || !Enum.TryParse<ProductType>(productName, out var productType))
                return ActionResult.NotExecuted;

            SetupConfig iisConfiguration = null;
            switch (productType)
            {
                case ProductType.SmarterMailHub:
                    iisConfiguration = SetupConfiguration.SmarterMailHubConfiguration;
                    break;
                case ProductType.SmarterMail:
                    iisConfiguration = SetupConfiguration.SmarterMailConfiguration;
                    break;
                case ProductType.SmarterTrack:
                    iisConfiguration = SetupConfiguration.SmarterTrackConfiguration;
                    break;
                case ProductType.SmarterStats:
                    iisConfiguration = SetupConfiguration.SmarterStatsConfiguration;
                    break;
            }

            if (iisConfiguration == null)
                return ActionResult.NotExecuted;

            session["EC_SITENAME"] = iisConfiguration.SiteName;
            session["EC_HOSTNAME"] = iisConfiguration.Hostname;
            session["EC_PORT"] = iisConfiguration.DefaultPort.ToString();
            return ActionResult.Success;
        }

        /// <summary>
        /// Checks the typed site settings, given as "siteName|ip|port", without asking IIS.
        /// VERIFY_SITE_RESULT goes from WAITING to FAILED at the first rule broken, with the reason
        /// in IIS_CREATE_ERROR_TEXT, or to SUCCESS. The action returns Success in all these cases,
        /// so the dialog decides from the properties.
        /// </summary>
        [CustomAction]
        public static ActionResult ValidateSiteSettingsNoIis(Session session)
        {
            session["VERIFY_SITE_RESULT"] = "WAITING";
            session["IIS_CREATE_ERROR_TEXT"] = "";

            var data = session.CustomActionData.FirstOrDefault().Key.Split('|');
            var siteName = data[0];
            var ipAddress = data[1];

            // Checks run in this order: port format, port range, site name, IP address. Example:
            // "8080" passes, "0" and "65536" fail the range check, and "80a" fails the format
            // check first.
            if (!int.TryParse(data[2], out var port))
            {
                session["IIS_CREATE_ERROR_TEXT"] = $"Port is incorrectly formatted. ({data[2]})";
                session["VERIFY_SITE_RESULT"] = "FAILED";
                return ActionResult.Success;
            }

            if (port < 1 || port > 65535)
            {
                session["IIS_CREATE_ERROR_TEXT"] = $"Port is out of bounds, use 1-65535. ({port})";
                session["VERIFY_SITE_RESULT"] = "FAILED";
                return ActionResult.Success;
            }

            if (string.IsNullOrWhiteSpace(siteName))
            {
                session["IIS_CREATE_ERROR_TEXT"] = $"Site name is empty. ({siteName})";
                session["VERIFY_SITE_RESULT"] = "FAILED";
                return ActionResult.Success;
            }

            if (string.IsNullOrWhiteSpace(ipAddress))
            {
                session["IIS_CREATE_ERROR_TEXT"] = $"IP Address is empty. ({ipAddress})";
                session["VERIFY_SITE_RESULT"] = "FAILED";
                return ActionResult.Success;
            }

            // "*" is accepted as the all-addresses wildcard; any other value must parse as an IPv4
            // or IPv6 address.
            if (ipAddress != "*" && !IPAddress.TryParse(ipAddress, out _))
            {
                session["IIS_CREATE_ERROR_TEXT"] = $"IP Address format is incorrect. ({ipAddress})";
                session["VERIFY_SITE_RESULT"] = "FAILED";
                return ActionResult.Success;
            }

            session["IIS_CREATE_ERROR_TEXT"] = "";
            session["VERIFY_SITE_RESULT"] = "SUCCESS";
            return ActionResult.Success;
        }

        /// <summary>
        /// Checks the settings against the sites already in IIS. SiteCreation returns a result code
        /// plus, in Item2, the name of the conflicting site, which goes into the message. An
        /// unparsable port returns NotExecuted and leaves the result at WAITING.
        /// </summary>
        [CustomAction]
        public static ActionResult ValidateSiteSettings(Session session)
        {
            session["VERIFY_SITE_RESULT"] = "WAITING";
            session["IIS_CREATE_ERROR_TEXT"] = "";

            var data = session.CustomActionData.FirstOrDefault().Key.Split('|');
            var siteName = data[0];
            var ipAddress = data[1];

            if (!int.TryParse(data[2], out var port))
                return ActionResult.NotExecuted;

            var result = SiteCreation.VerifySiteCreationValid(siteName, ipAddress, port);
            switch (result.Item1)
            {
                case SiteCreationValidResult.DuplicateSiteName:
                    session["IIS_CREATE_ERROR_TEXT"] = $"An existing IIS site named {result.Item2} already exists. Please choose another name and try again.";
                    session["VERIFY_SITE_RESULT"] = "FAILED";
                    return ActionResult.Success;
                case SiteCreationValidResult.BindingError_IP_PORT:
                    session["IIS_CREATE_ERROR_TEXT"] = $"The IP Address and Port bindings overlap bindings set by {result.Item2}. Please fix the binding issues and try again.";
                    session["VERIFY_SITE_RESULT"] = "FAILED";
                    return ActionResult.Success;
                case SiteCreationValidResult.BindingError_PORT:
                    session["IIS_CREATE_ERROR_TEXT"] = $"The Port bindings overlap bindings set by {result.Item2}. Please fix the binding issues and try again.";
                    session["VERIFY_SITE_RESULT"] = "FAILED";
                    return ActionResult.Success;
                // An exception during validation marks FAILED and returns NotExecuted, unlike the
                // rule failures above, which return Success.
                case SiteCreationValidResult.Exception:
                    session["IIS_CREATE_ERROR_TEXT"] = "There was an error validating the above settings. Please double check all fields are correct.";
                    session["VERIFY_SITE_RESULT"] = "FAILED";
                    return ActionResult.NotExecuted;
                case SiteCreationValidResult.Successful:
                    session["IIS_CREATE_ERROR_TEXT"] = "";
                    session["VERIFY_SITE_RESULT"] = "SUCCESS";
                    return ActionResult.Success;
            }

            // Reached only for a result code the switch does not list; VERIFY_SITE_RESULT then
            // stays WAITING.
            return ActionResult.NotExecuted;
        }

        /// <summary>
        /// Looks for an existing IIS site for the product and stores its name in FOUND_SITE. When
        /// none is found, or detection fails, IISCONFIG_RBGROUP is set to IISCONFIG_CREATE. Only
        /// the failure path returns NotExecuted.
        /// </summary>
        [CustomAction]
        public static ActionResult CheckForExistingSite(Session session)
        {
            session["FOUND_SITE"] = "";

            var productName = session.CustomActionData.FirstOrDefault().Key;
            if (string.IsNullOrEmpty(productName) || !Enum.TryParse<ProductType>(productName, out var product))
                return ActionResult.NotExecuted;

            var result = SiteDetection.CheckForExistingSite(product, out var exception);
            if (exception != null)
            {
                session.Log("Exception finding existing IIS site. Exception: " + exception.Message);
                session["FOUND_SITE"] = "";
                session["IISCONFIG_RBGROUP"] = "IISCONFIG_CREATE";
                return ActionResult.NotExecuted;
            }

            if (!string.IsNullOrEmpty(result))
                session["FOUND_SITE"] = result;
            else
                session["IISCONFIG_RBGROUP"] = "IISCONFIG_CREATE";

            return ActionResult.Success;
        }

        /// <summary>
        /// Fills LISTBOX_IISWEBSITES with the IIS sites and applications sorted by name, moving the
        /// previously found site to the top and selecting it. FOUND_SITES_COUNT ends as the number
        /// of entries, or "-1" when listing fails.
        /// </summary>
        [CustomAction]
        public static ActionResult ListCurrentWebsites(Session session)
        {
            var foundSite = session["FOUND_SITE"];
            session["FOUND_SITES_COUNT"] = "0";

            session["AI_LISTBOX_DATA"] = "LISTBOX_IISWEBSITES";
            // This first call carries only the list name and no items, before the real list is
            // built.
            session.DoAction("PopulateListBox");

            var items = "";
            List<ExistingSiteItem> currentSites;
            Exception exception;

            try
            {
                // A null list means detection failed, with the cause in the out parameter; the
                // null-conditional keeps the sort from throwing in that case.
                currentSites = SiteDetection.ListExistingSitesInIis(out exception)?.OrderBy(x => x.Name).ToList();

                if (currentSites == null)
                {
                    session.Log("Exception finding IIS sites. " + (exception != null ? "Detection Exception: " + exception.Message : ""));
                    session["FOUND_SITES_COUNT"] = "-1";
                    return ActionResult.NotExecuted;
                }

                if (!string.IsNullOrWhiteSpace(foundSite))
                {
                    // The match is ordinal and case-sensitive; a found site that is absent from
                    // the list is simply not moved.
                    var knownSite = currentSites.FirstOrDefault(x => string.Equals(x.Name, foundSite));
                    if (knownSite != null)
                    {
                        currentSites.Remove(knownSite);
                        currentSites.Insert(0, knownSite);
                    }
                }

                // Each entry is the site name followed directly by its application part, and
                // entries are joined by '|'. An empty site list gives an empty string, so the
                // action returns Success with count "0" and no second fill.
                items = string.Join("|", currentSites.Select(s => s.Name + s.Application));
                session["FOUND_SITES_COUNT"] = currentSites.Count.ToString();
            }
            catch (Exception ex)
            {
                session["FOUND_SITES_COUNT"] = "-1";
                session.Log("Exception finding IIS sites. Exception: " + ex.Message);
                return ActionResult.NotExecuted;
            }


            if (string.IsNullOrEmpty(items))
                return ActionResult.Success;

            session["AI_LISTBOX_DATA"] = "LISTBOX_IISWEBSITES|" + items;
            session.DoAction("PopulateListBox");
            // PopulateListBox reports back by overwriting AI_LISTBOX_DATA. Anything other than
            // "SUCCESS" (case-insensitive) returns NotExecuted, and nothing is selected.
            if (string.Equals(session["AI_LISTBOX_DATA"], "SUCCESS", StringComparison.InvariantCultureIgnoreCase))
            {
                if (!string.IsNullOrWhiteSpace(foundSite))
                    session["LISTBOX_IISWEBSITES"] = foundSite;

                return ActionResult.Success;
            }

            return ActionResult.NotExecuted;
        }

        /// <summary>
        /// Entry point for site setup. The action data must hold ten '|'-separated fields in the
        /// order read below, and fewer fields throw on indexing before the try is reached. It
        /// blocks on PerformIISActions and returns its result; exceptions are logged and become
        /// NotExecuted.
        /// </summary>
        [CustomAction]
        public static ActionResult IisInstallAction(Session session)
        {
            var data = session.CustomActionData.FirstOrDefault().Key.Split('|');

            var productType = data[0];
            var action = data[1];
            var foundSite = data[2];
            var selectedExistingSite = data[3];
            var inputSiteName = data[4];
            var inputHostName = data[5];
            var inputPort = data[6];
            var inputIpAddress = data[7];
            var inputFilePath = data[8];
            var appDir = data[9];

            // An exact match here; PerformIISActions also checks IISCONFIG_NONE, but
            // case-insensitively.
            if (action == "IISCONFIG_NONE")
                return ActionResult.Success;

            try
            {
                // .Result blocks until the asynchronous work ends, and an exception from it
                // arrives wrapped in an AggregateException.
                var result = PerformIISActions(productType, action, foundSite, selectedExistingSite, inputSiteName, inputHostName, inputPort, inputIpAddress, inputFilePath, appDir, session).Result;
                return result;
            }
            catch (Exception ex)
            {
                session.Log("Exception finding IIS sites. Exception: " + ex.Message);
                return ActionResult.NotExecuted;
            }
        }


        // Helpers 

        public static ActionResult HandleActivationResult(Session session, string productName, ActivationApiOutputs activateResult, bool isManualActivation = false)
        {
            // Shared by both activation actions. On success it writes the four activation strings
            // as JSON to the product's temp path, stores that path in L_TEMP_PATH, sets
            // LK_VALIDATE "0" and takes the display name from the rebuilt license. On failure the
            // result code maps to LK_VALIDATE "1" for login or credential problems, "2" for
            // problems with the key itself and "3" otherwise, with the text in LK_KEY_ERROR. Both
            // branches return Success.
            if (activateResult.Result)
            {
                session["LK_VALIDATE"] = "0";
                session["LK_KEY_ERROR"] = "";

                string tempFile;
                // An unparsable product name still gets a temp path, using the fallback prefix, so
                // the write below always has a file name.
                if (string.IsNullOrEmpty(productName) || !Enum.TryParse<ProductType>(productName, out var productType))
                    tempFile = GetLicenseTempFilePath(ProductType.None);
                else
                    tempFile = GetLicenseTempFilePath(productType);

                // The file is overwritten by each later successful activation for the same product
                // on the same UTC day, so only the latest one is saved.
                File.WriteAllText(tempFile, JsonConvert.SerializeObject(new LicenseData
                {
                    ActivationSignature = activateResult.ActivationSignature,
                    ActivationSignatureMethod = activateResult.ActivationSignatureMethod,
                    ActivationString = activateResult.ActivationString,
                    ActivationStringMethod = activateResult.ActivationStringMethod
                }));

                session["L_TEMP_PATH"] = tempFile;
                var result = LicenseActivator.LoadLicense(activateResult.ActivationStringMethod, activateResult.ActivationString, activateResult.ActivationSignatureMethod, activateResult.ActivationSignature);
                session["L_PRODUCT_NAME"] = result.ProductDisplayName;

                return ActionResult.Success;
            }

            // Starts at 3, the same value the default case uses for unlisted codes.
            var errorNum = 3;
            var errorString = "";
            switch (activateResult.ActivationResult)
            {
                case ActivationResultCodes.UnsupportedProduct:
                    errorNum = 2;
                    errorString = $"This license is for the wrong version of {productName}. Contact sales@vendor.example for assistance.";
                    break;
                case ActivationResultCodes.NotAActivationCode:
                    errorString = "Please log in.";
                    errorNum = 1;
                    break;
                case ActivationResultCodes.InformationNotFoundOnLicenseServer:
                case ActivationResultCodes.UnknownUsernameOrPassword:
                    errorString = "The credentials are not valid.";
                    errorNum = 1;
                    break;
                case ActivationResultCodes.SerialNumberIsDeactivated:
                    errorNum = 2;
                    errorString = "This license key has been disabled.";
                    break;
                case ActivationResultCodes.SerialNumberIsExpired:
                    errorNum = 2;
                    errorString = "This license key is expired.";
                    break;
                case ActivationResultCodes.SerialNumberNotFoundOnLicenseServer:
                case ActivationResultCodes.NotAValidSerialNumberFormat:
                    errorNum = 2;
                    errorString = "This license key is invalid.";
                    break;
                case ActivationResultCodes.NoActivationsLeft:
                    errorNum = 2;
                    errorString = isManualActivation
                        ? "This license key is invalid for this computer. Contact sales@vendor.example for assistance."
                        : "There no activations left on this license. Contact sales@vendor.example for assistance.";
                    break;
                case ActivationResultCodes.ProductCodeDoesNotMatch:
                    errorNum = 2;
                    errorString = $"This license is not for {productName}. Please ensure that you enter the correct one.";
                    break;
                default:
                    errorNum = 3;
                    errorString = "There was an unknown error with activation.";
                    break;
            }

            session.Log("Error: " + errorString);
            session["LK_VALIDATE"] = errorNum.ToString();
            session["LK_KEY_ERROR"] = errorString;

            return ActionResult.Success;
        }

        /// <summary>
        /// Carries out the chosen IIS setup. IISCONFIG_EXISTING validates the selected site against
        /// the install folder's MRS directory; IISCONFIG_CREATE builds a configuration from the
        /// typed values and creates the site. When that step succeeds with a site name, the proxy
        /// and rewrite settings are applied. ACTION_IIS_PERFORMED is "0" from the start and becomes
        /// "1" only at the end, and any step error returns NotExecuted. With a null session,
        /// property writes are skipped.
        /// </summary>
        public static async Task<ActionResult> PerformIISActions(string productName, string action, string foundSite, string selectedExistingSite, string inputSiteName, string inputHostName, string inputPort, string inputIpAddress, string inputFilePath, string appDir, Session session = null)
        {
            Log("Performing IIS setup actions.", session);
            if (session != null) session["ACTION_IIS_PERFORMED"] = "0";
            if (string.IsNullOrEmpty(productName) || !Enum.TryParse<ProductType>(productName, out var productType))
                return ActionResult.NotExecuted;

            var errored = false;
            var siteName = "";
            // Upper-casing makes the action match whatever its case. An unlisted action leaves
            // siteName empty and errored false, so the module step is skipped and the method still
            // returns Success with ACTION_IIS_PERFORMED "1".
            switch (action.ToUpperInvariant())
            {
                case "IISCONFIG_EXISTING":
                    try
                    {
                        // The list box entry splits at its first '/': "Site/app" gives ("Site",
                        // "/app"), and a name without '/' uses "/" as the application path.
                        var site = SplitSiteIntoParts(selectedExistingSite);
                        siteName = site.Item1;
                        var config = SiteDetection.UseExistingSite(site.Item1, site.Item2);
                        config.Product = productType;

                        SiteValidation.ValidateSite(config, site.Item2, Path.Combine(appDir, "MRS"));
                    }
                    catch (Exception ex)
                    {
                        errored = true;
                        Log("Exception validating existing site (" + selectedExistingSite + "). Exception: " + ex.Message, session);
                    }
                    break;
                case "IISCONFIG_CREATE":
                    try
                    {
                        siteName = inputSiteName;
                        var config = new CurrentConfigurationItem
                        {
                            Product = productType,
                            SiteName = inputSiteName,
                            Hostname = inputHostName,
                            InstallPath = inputFilePath,
                            IpAddress = inputIpAddress,
                            Port = inputPort
                        };

                        // CreateSite reports failure through Success and Message as well as by
                        // throwing, so both paths set errored.
                        var result = await SiteCreation.CreateSite(config);

                        if (!result.Success)
                        {
                            Log("Error creating site (" + inputSiteName + "). Message: " + result.Message, session);
                            errored = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        errored = true;
                        Log("Exception creating site (" + inputSiteName + "). Exception: " + ex.Message, session);
                    }
                    break;
                case "IISCONFIG_NONE":
                    return ActionResult.Success;
            }

            // siteName is the bare site name without any application path, and the module settings
            // apply only when the site step succeeded.
            if (!errored && !string.IsNullOrEmpty(siteName))
            {
                try
                {
                    ConfigureARRAndRewriteModules(siteName);
                }
                catch (Exception ex)
                {
                    errored = true;
                    // The debugLog flag sends this error to the separate debug log file instead of
                    // the MSI log.
                    Log("Exception applying the Application Request Routing and Rewrite Module settings. Exception: " + ex.Message, session, true);
                }
            }

            if (errored)
            {
                Log("There was an error while performing the IIS setup actions.", session);
                return ActionResult.NotExecuted;
            }


            if (session != null) session["ACTION_IIS_PERFORMED"] = "1";
            return ActionResult.Success;
        }

        public static string LoadLicense(string path)
        {
            return "";
        }

        /// <summary>
        /// Recursively copies subfolders first, then files, into dest, which must already exist.
        /// File.Copy without overwrite throws when a file of that name is already there. Any
        /// exception at one level returns false at once, and a false from a subfolder is carried up
        /// after the remaining subfolders are still processed. One failed file therefore makes the
        /// whole copy report false while the files already copied stay in place.
        /// </summary>
        private static bool CloneDirectory(string root, string dest)
        {
            var allFilesCopied = true;

            try
            {
                foreach (var directory in Directory.GetDirectories(root))
                {
                    var dirName = Path.GetFileName(directory);
                    if (!Directory.Exists(Path.Combine(dest, dirName)))
                    {
                        Directory.CreateDirectory(Path.Combine(dest, dirName));
                    }

                    var copied = CloneDirectory(directory, Path.Combine(dest, dirName));
                    if (allFilesCopied && !copied)
                        allFilesCopied = false;
                }
                foreach (var file in Directory.GetFiles(root))
                {
                    File.Copy(file, Path.Combine(dest, Path.GetFileName(file)));
                }
            }
            catch (Exception)
            {
                return false;
            }

            return allFilesCopied;
        }
        /// <summary>
        /// Splits at the first '/' only: "Site/app/sub" gives ("Site", "/app/sub"), and "Site"
        /// gives ("Site", "/"). A null input throws on Contains.
        /// </summary>
        private static (string siteName, string url) SplitSiteIntoParts(string input)
        {
            if (!input.Contains("/")) return (input, "/");
            var parts = input.Split(new[] { '/' }, 2);
            return (parts[0], "/" + parts[1]);
        }

        /// <summary>
        /// Adds four forwarding-header server variables to the rewrite allow list at the site's
        /// location, and sets server-wide proxy and proxy-cache options. Everything is saved in one
        /// CommitChanges. Names already listed are skipped, so a second run adds no duplicates.
        /// </summary>
        private static void ConfigureARRAndRewriteModules(string siteName)
        {
            // Runs first, in its own ServerManager with its own commit, so the proxy section
            // definition is already saved when this ServerManager loads the configuration and
            // reads that section.
            EnsureProxySectionExists();
            using (var serverManager = new ServerManager())
            {
                var serverConfig = serverManager.GetApplicationHostConfiguration();

                // Passing the site name as the location path writes the allow list for that site
                // rather than at server level.
                var allowedVariables = serverConfig.GetSection("system.webServer/rewrite/allowedServerVariables", siteName);
                var collection = allowedVariables.GetCollection();
                var variables = new HashSet<string>();
                foreach (ConfigurationElement element in collection)
                {
                    foreach (ConfigurationAttribute attribute in element.Attributes)
                    {
                        var value = attribute.Value?.ToString();
                        if (attribute.Name == "name" && !string.IsNullOrEmpty(value))
                            variables.Add(value);
                    }
                }

                var list = new[] { "HTTP_X_FORWARDED_PROTO", "HTTP_X_FORWARDED_FOR", "HTTP_X_FORWARDED_PREFIX", "HTTP_X_FORWARDED_HOST" };
                foreach (var variable in list)
                {
                    if (variables.Contains(variable))
                        continue;

                    // Each missing name gets a remove entry followed by an add entry. The remove
                    // clears any entry of that name inherited from a higher level, so the add does
                    // not clash with it.
                    var removeElement = collection.CreateElement("remove");
                    removeElement["name"] = variable;
                    collection.Add(removeElement);

                    var addElement = collection.CreateElement("add");
                    addElement["name"] = variable;
                    collection.Add(addElement);
                }


                // These values are set at server level, not for the site, and replace whatever the
                // server had; for example, the timeout becomes 20 minutes and the response buffer
                // limit 4096.
                var proxy = serverConfig.GetSection("system.webServer/proxy");
                proxy.SetAttributeValue("enabled", true);
                proxy.SetAttributeValue("timeout", TimeSpan.FromMinutes(20));
                proxy.SetAttributeValue("reverseRewriteHostInResponseHeaders", false);
                proxy.SetAttributeValue("includePortInXForwardedFor", true);
                proxy.SetAttributeValue("minResponseBuffer", 0);
                proxy.SetAttributeValue("responseBufferLimit", 4096);
                proxy.SetAttributeValue("xForwardedForHeaderName", "X-Forwarded-For");
                proxy.SetAttributeValue("httpVersion", "PassThrough");

                // The proxy cache is switched off, and its validation interval is set to zero.
                var cache = proxy.GetChildElement("cache");
                cache.SetAttributeValue("enabled", false);
                cache.SetAttributeValue("validationInterval", TimeSpan.FromMinutes(0));

                serverManager.CommitChanges();
            }
        }

        /// <summary>
        /// Declares the proxy section under system.webServer when no definition exists, allowed
        /// only in applicationHost.config with overrides denied by default. An existing definition
        /// is left as it is, with no commit.
        /// </summary>
        private static void EnsureProxySectionExists()
        {

            using (var serverManager = new ServerManager())
            {
                var serverConfig = serverManager.GetApplicationHostConfiguration();

                SectionGroup rootWebServerGroup = serverConfig.RootSectionGroup.SectionGroups["system.webServer"];
                var sectionDefinition = rootWebServerGroup.Sections["proxy"];
                if (sectionDefinition == null)
                {
                    // Add section definitions
                    sectionDefinition = rootWebServerGroup.Sections.Add("proxy");
                    sectionDefinition.OverrideModeDefault = "Deny";
                    sectionDefinition.AllowDefinition = "AppHostOnly";
                    serverManager.CommitChanges();
                }
            }
        }

        /// <summary>
        /// Deletes child folders depth-first, then the folder itself recursively. An IOException or
        /// UnauthorizedAccessException gets one immediate retry of the same call, and a second
        /// failure propagates to the caller.
        /// </summary>
        private static void DeleteDirectory(string path)
        {
            foreach (string directory in Directory.GetDirectories(path))
            {
                DeleteDirectory(directory);
            }

            try
            {
                Directory.Delete(path, true);
            }
            catch (IOException)
            {
                Directory.Delete(path, true);
            }
            catch (UnauthorizedAccessException)
            {
                Directory.Delete(path, true);
            }
        }

        /// <summary>
        /// Builds the staging path for activation data from a fixed prefix per product type, with a
        /// separate prefix for any other value, then the UTC day of year and ".json". Example: on
        /// UTC day 45 the name is the prefix followed by "45.json".
        /// </summary>
        private static string GetLicenseTempFilePath(ProductType type)
        {
            var filename = "";
            switch (type)
            {
                case ProductType.SmarterMail:
                    filename = "3a1cbb25-48a5-47f6-876d-";
                    break;
                case ProductType.SmarterStats:
                    filename = "74b1fb79-2526-4df1-a4d0-";
                    break;
                case ProductType.SmarterTrack:
                    filename = "e4919b32-97c1-4783-996e-";
                    break;
                case ProductType.SmarterMailHub:
                    filename = "54197455-0cc1-4aa5-b006-";
                    break;
                default:
                    filename = "f33555f0-0843-4b4f-8827-";
                    break;
            }
            filename += DateTime.UtcNow.DayOfYear.ToString();

            string tempFolder = null;
            try
            {
                // The machine-level TEMP is used first so the path does not depend on the current
                // user's TEMP. A read failure or an empty value falls back to the process temp
                // path.
                tempFolder = Environment.GetEnvironmentVariable("TEMP", EnvironmentVariableTarget.Machine);
            }
            catch (Exception) { }

            if (string.IsNullOrEmpty(tempFolder))
                tempFolder = Path.GetTempPath();

            return Path.Combine(tempFolder, filename + ".json");
        }


        /// <summary>
        /// The probe opens a ServerManager and reads the site count; any exception counts as IIS
        /// not installed.
        /// </summary>
        private static bool IsIISInstalled()
        {
            try
            {
                using (var sm = new ServerManager())
                {
                    var count = sm.Sites.Count;
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Runs "dotnet --list-runtimes" and collects one version for each output line that starts
        /// with dotnetType. It tries dotnet from the PATH first, then the default install path.
        /// When neither gives output, or anything throws, it returns an empty list.
        /// </summary>
        private static List<Version> ListDotnetVersions(string dotnetType)
        {
            try
            {
                var processStartInfo = new ProcessStartInfo
                {
                    FileName = "dotnet",
                    Arguments = "--list-runtimes",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };

                var listOutput = "";
                try
                {
                    using (var process = new Process { StartInfo = processStartInfo })
                    {
                        process.Start();
                        listOutput = process.StandardOutput.ReadToEnd();
                        process.WaitForExit();
                    }
                }
                catch (Exception)
                {

                }

                // Empty output, whether from a failed start or from a run that printed nothing,
                // triggers the fallback; exceptions from the fallback reach the outer catch.
                if (string.IsNullOrEmpty(listOutput))
                {
                    processStartInfo.FileName = @"C:\Program Files\dotnet\dotnet.exe";
                    using (var process = new Process { StartInfo = processStartInfo })
                    {
                        process.Start();
                        listOutput = process.StandardOutput.ReadToEnd();
                        process.WaitForExit();
                    }
                }

                if (string.IsNullOrEmpty(listOutput))
                    throw new Exception("Unable to find dotnet runtime");

                var validVersions = new List<Version>();
                // Splitting on '\n' alone leaves a trailing '\r' on each line, which lands in the
                // bracketed path token and does not affect the version.
                var lines = listOutput.Split(new[] { '\n' });
                var matching = lines.Where(x => x.StartsWith(dotnetType));
                foreach (var line in matching)
                {

                    // Example: "Microsoft.AspNetCore.App 6.0.25 [path]" yields 6.0.25. The name
                    // token does not parse as a Version, so the scan moves on, and it stops at the
                    // first token that does.
                    var lineParts = line.Split(new[] { ' ' });
                    foreach (var part in lineParts)
                    {
                        if (Version.TryParse(part, out var version))
                        {
                            validVersions.Add(version);
                            break;
                        }
                    }
                }

                return validVersions;
            }
            catch (Exception)
            {
                return new List<Version>();
            }
        }


        /// <summary>
        /// Joins the commands with " ; " and runs them in one 64-bit PowerShell process through the
        /// sysnative path. It returns the trimmed standard output after the process exits. The
        /// whole command is wrapped in double quotes, so the commands must not contain double
        /// quotes themselves.
        /// </summary>
        private static string ExecutePowerShellCommands(params string[] commands)
        {
            var command = string.Join(" ; ", commands);

            var processStartInfo = new ProcessStartInfo
            {
                FileName = @"C:\windows\sysnative\WindowsPowerShell\v1.0\powershell.exe",
                Arguments = $@"-NoProfile -ExecutionPolicy Unrestricted -Command ""{command}""",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                Verb = "runas"
            };

            using (Process process = new Process { StartInfo = processStartInfo })
            {
                process.Start();
                // All output is read before WaitForExit so the process cannot block on a full
                // output pipe while this side waits.
                var result = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return result.Trim();
            }
        }

        /// <summary>
        /// Normal messages go to the MSI log through the session, and are dropped when there is
        /// none. Debug messages are appended to a file named from MsiLogFileLocation with ".log"
        /// replaced by "_debug.log" (for example, "setup.log" becomes "setup_debug.log"), or to a
        /// fixed file on C: when there is no session.
        /// </summary>
        private static void Log(string message, Session session, bool debugLog = false)
        {
            if (debugLog)
            {
                if (session != null)
                {
                    var fileLocation = session["MsiLogFileLocation"];
                    fileLocation = fileLocation.Replace(".log", "_debug.log");
                    File.AppendAllText(fileLocation, message + Environment.NewLine);
                }
                else
                {
                    File.AppendAllText("C:\\iis_debug.log", message + Environment.NewLine);
                }
            }
            else
            {
                session?.Log(message);
            }
        }
    }
}
