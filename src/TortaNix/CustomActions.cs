/*
 * Windows Installer custom actions for a web product's setup: IIS and .NET hosting checks, IIS
 * site creation or reuse, app pool stop and start, and license detection, activation and storage.
 * Each public entry point builds an MsiSession from the handle string, reads its input from custom
 * action data (usually '|'-separated) or session properties, and reports back by setting
 * properties that later dialogs and actions read. Almost every entry point returns Success even
 * when it fails and puts the outcome in properties such as LK_VALIDATE or VERIFY_SITE_RESULT.
 * Activation writes a temporary license JSON whose path SaveLicenseDetails must rebuild later, so
 * those two steps have to agree on product type and day.
 */
using System.Diagnostics;
using ZenveTo.IISConfiguration.Logic;
using Microsoft.Win32;
using System.Security.Principal;
using EvbeDex.License.LicenseDetails;
using IisConfigurationTool.Models;
using Microsoft.Web.Administration;
using System.Runtime.InteropServices;
using EvbeDex.License;
using EvbeDex.License.Activation;
using System.Net;
using Newtonsoft.Json;
using ZenveTo.Models;
using RegistryHive = Microsoft.Win32.RegistryHive;
using RegistryKey = Microsoft.Win32.RegistryKey;
using RegistryValueKind = Microsoft.Win32.RegistryValueKind;
using IisConfigurationTool.Config;
using IisConfigurationTool.Models.Enums;

namespace TortaNix {
    public class CustomActions {
        /// <summary>
        /// Installs the IIS role through PowerShell unless HAS_IIS, which IsIISInstalled sets, is
        /// already "1", so IsIISInstalled has to run first for the skip to take effect.
        /// </summary>
        public static int IISPreInstall(string aMsiHandle) {
            var session = new MsiSession(aMsiHandle);
            if (session.GetProperty("HAS_IIS") == "1") {
                //skip if already installed
                return (int)ActionResult.Success;
            }

            try {
                // The command runs in a separate powershell.exe process and blocks until it exits.
                // Only its standard output comes back, trimmed, for the log.
                var result = ExecutePowerShellCommands("Install-WindowsFeature Web-Server -IncludeManagementTools");

                session?.Log("Installed IIS, response: " + result, MsiSession.InstallMessage.INFO);
            } catch (Exception ex) {
                session?.Log("Exception installing IIS. Message: " + ex.Message, MsiSession.InstallMessage.ERROR);

            }
            // Success is returned even when the install threw, so a failed IIS install does not
            // stop setup; the error appears only in the log.
            return (int)ActionResult.Success;

        }

        /// <summary>
        /// Decides whether the ASP.NET Core hosting bundle is still needed. NEEDS_HOSTING_BUNDLE
        /// starts at "1" and becomes "0" only when the IIS config lists the ASP.NET Core module and
        /// a matching runtime is installed.
        /// </summary>
        public static int CheckInstalledDotnetVersion(string aMsiHandle) {
            MsiSession session = new MsiSession(aMsiHandle);
            var customData = session.CustomActionData ?? string.Empty;
            // Set before any check so that every early return and every exception leaves the
            // property at "1".
            session.SetProperty("NEEDS_HOSTING_BUNDLE", "1");

            try {
                // Custom action data takes priority, and DOTNET_HOSTING_VERSION is used only when
                // the data is empty. For example, "8.0.1" parses, while a blank or non-numeric
                // value skips every check and leaves the flag at "1".
                if (!Version.TryParse(string.IsNullOrEmpty(customData) ? session.GetProperty("DOTNET_HOSTING_VERSION") : customData, out var expectedVersion)) {
                    session?.Log("Missing expected version value, DOTNET_HOSTING_VERSION.", MsiSession.InstallMessage.INFO);
                    return (int)ActionResult.Success;
                }

                // The sysnative alias lets a 32-bit process reach the 64-bit system directory,
                // where IIS keeps applicationHost.config.
                var configFilePath = @"C:\Windows\sysnative\inetsrv\Config\applicationHost.config";
                if (!File.Exists(configFilePath)) {
                    session?.Log("IIS config file not found.", MsiSession.InstallMessage.INFO);
                    return (int)ActionResult.Success;
                }
                var content = File.ReadAllText(configFilePath);
                // This is a plain substring search on the whole file, so the module name counts
                // wherever it appears in the config.
                if (!content.Contains("AspNetCoreModuleV2")) {
                    session?.Log("AspNetCoreModuleV2 not found in IIS config file.", MsiSession.InstallMessage.INFO);
                    return (int)ActionResult.Success;
                }

                // A runtime matches only if it has the same major version and is not older.
                // Expecting 8.0.1, a listed 8.0.2 matches, while 8.0.0 and 9.0.0 do not. If the
                // dotnet process fails both times, ListDotnetVersions throws and the catch below
                // logs it.
                if (ListDotnetVersions("Microsoft.AspNetCore.App").Where(x => x.Major == expectedVersion.Major && x >= expectedVersion).ToList().Count == 0) {
                    session?.Log("No versions found in registry that match expected version requirements.", MsiSession.InstallMessage.INFO);
                    return (int)ActionResult.Success;
                }
                // Reached only after the version, config file, module and runtime checks have all
                // passed.
                session.SetProperty("NEEDS_HOSTING_BUNDLE", "0");
                session?.Log("sharedhost version is valid for this release.", MsiSession.InstallMessage.INFO);
            } catch (Exception ex) {
                session?.Log("Exception installing IIS. Message: " + ex.Message, MsiSession.InstallMessage.ERROR);
            }

            return (int)ActionResult.Success;
        }
        /// <summary>
        /// Returns the custom action data and logs it. It never returns null: a missing value
        /// becomes "", so a caller's Split('|') then yields one empty element, and indexing past it
        /// throws.
        /// </summary>
        private static string GetCustomActionData(MsiSession session) {
            var data = session.CustomActionData;
            if (string.IsNullOrEmpty(data)) {
                session.Log($"Custom action data is empty.", MsiSession.InstallMessage.INFO);
                return string.Empty;
            }
            session.Log($"Custom action data: \"{data}\"", MsiSession.InstallMessage.INFO);

            return data;
        }

        /// <summary>
        /// Logs the custom action data and MY_PROPERTY, then derives MY_SECOND_PROPERTY from
        /// whether MY_PROPERTY is empty.
        /// </summary>
        public static int CustomAction1(string aMsiHandle) {
            MsiSession session = new MsiSession(aMsiHandle);

            var userData = string.Format("User data: \"{0}\"", session.CustomActionData);

            session.Log(userData, MsiSession.InstallMessage.INFO);

            string propertyToGet = "MY_PROPERTY";
            string propertyValue = session.GetProperty(propertyToGet);
            userData = string.Format("Property \"{0}\" has value: \"{1}\"", propertyToGet, propertyValue);

            session.Log(userData, MsiSession.InstallMessage.INFO);

            string propertyToSet = "MY_SECOND_PROPERTY";
            // An empty or missing MY_PROPERTY gives "Advanced", and any other value gives
            // "Installer".
            string valueToSet = string.IsNullOrEmpty(propertyValue) ? "Advanced" : "Installer";
            session.SetProperty(propertyToSet, valueToSet);

            userData = string.Format("Property \"{0}\" was set as \"{1}\"", propertyToSet, valueToSet);

            session.Log(userData, MsiSession.InstallMessage.INFO);

            return (int)ActionResult.Success;
        }

        /// <summary>
        /// Custom action data is a site entry such as "Site/app". It is resolved to the existing
        /// site, and each app pool name that SiteActions returns for the site's install path is
        /// stopped.
        /// </summary>
        public static int StopAppPool(string aMsiHandle) {
            MsiSession session = new MsiSession(aMsiHandle);
            var customData = GetCustomActionData(session);

            try {
                var siteData = SplitSiteIntoParts(customData);
                // SplitSiteIntoParts turns "Site/app" into ("Site", "/app") and a bare "Site" into
                // ("Site", "/").
                var site = IisConfigurationTool.Logic.SiteDetection.UseExistingSite(siteData.siteName, siteData.application);
                // The pool names come back as strings and are looked up again in a fresh
                // ServerManager below. A name with no matching pool is skipped, not treated as an
                // error.
                var foundAppPools = SiteActions.FindAllAppPoolsContainingInstallDir(site.InstallPath);
                using (ServerManager mgr = new ServerManager()) {
                    foreach (var appPoolName in foundAppPools) {
                        var appPool = mgr.ApplicationPools.FirstOrDefault(x => x.Name == appPoolName);
                        // The entry point is synchronous, so each asynchronous stop is awaited in
                        // turn before the next pool.
                        if (appPool != null)
                            SiteActions.StopAppPool(appPool).GetAwaiter().GetResult();
                    }
                }
                session?.Log("Stopped app pool.", MsiSession.InstallMessage.INFO);

            } catch (Exception ex) {
                session?.Log("Exception stopping app pool. Message: " + ex.Message, MsiSession.InstallMessage.ERROR);
            }

            return (int)ActionResult.Success;
        }

        /// <summary>
        /// Mirrors StopAppPool and uses the same site lookup and pool search, but starts each
        /// matching pool. Any exception is logged, and the action still returns Success.
        /// </summary>
        public static int StartAppPool(string aMsiHandle) {
            MsiSession session = new MsiSession(aMsiHandle);
            var customData = GetCustomActionData(session);

            try {
                var siteData = SplitSiteIntoParts(customData);
                var site = IisConfigurationTool.Logic.SiteDetection.UseExistingSite(siteData.siteName, siteData.application);
                var foundAppPools = SiteActions.FindAllAppPoolsContainingInstallDir(site.InstallPath);
                using (ServerManager mgr = new ServerManager()) {
                    foreach (var appPoolName in foundAppPools) {
                        var appPool = mgr.ApplicationPools.FirstOrDefault(x => x.Name == appPoolName);
                        if (appPool != null)
                            SiteActions.StartAppPool(appPool).GetAwaiter().GetResult();
                    }
                }
                session?.Log("Started app pool.", MsiSession.InstallMessage.INFO);

            } catch (Exception ex) {
                session?.Log("Exception starting app pool. Message: " + ex.Message, MsiSession.InstallMessage.ERROR);
            }
            return (int)ActionResult.Success;
        }


        /// <summary>
        /// Turns a four-part version from custom action data into a VERSION_STRING that shows the
        /// build number and the date it encodes.
        /// </summary>
        public static int GetBuildCode(string aMsiHandle) {
            MsiSession session = new MsiSession(aMsiHandle);
            var customData = GetCustomActionData(session);

            // Data that is empty or does not parse as a Version returns Failure, and
            // VERSION_STRING is left unset.
            if (string.IsNullOrEmpty(customData) || !System.Version.TryParse(customData, out var version)) {
                return (int)ActionResult.Failure;
            }

            // The build component counts days from the base date in the code. Build 0 is the base
            // date itself, and build 366 is exactly one year later because the base year is a leap
            // year.
            var displayName = $"Build {version.Build} ({new DateTime(2000, 1, 1).AddDays(version.Build).ToShortDateString()})";

            session.SetProperty("VERSION_STRING", displayName);
            return (int)ActionResult.Success;
        }


        /// <summary>
        /// Expects "productType|installDir". It copies an older settings folder from
        /// CommonApplicationData into installDir\Service\Settings, then deletes the source. Fewer
        /// than two fields throws before any check.
        /// </summary>
        public static int InstallActionMove17BetaFolders(string aMsiHandle) {
            MsiSession session = new MsiSession(aMsiHandle);
            // These reads are outside any try block, so malformed data fails the action with an
            // exception instead of a result code.
            var customData = GetCustomActionData(session).Split('|');

            var productType = customData[0];
            var installDir = customData[1];
            if (string.IsNullOrEmpty(productType) || !Enum.TryParse<ProductType>(productType, out var type)) {
                return (int)ActionResult.Failure;
            }

            // Only one product type keeps its settings in this location. All other types return
            // Failure without touching the file system.
            if (type != ProductType.SmarterMail) { return (int)ActionResult.Failure; }

            // If the install directory already has settings.json, nothing is migrated, which
            // avoids overwriting settings already in place.
            if (File.Exists(Path.Combine(installDir, "Service", "Settings", "settings.json"))) {
                return (int)ActionResult.Failure;
            }
            var installedPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EvbeDex", "SmarterMail", "settings.json");

            if (!File.Exists(installedPath)) {
                return (int)ActionResult.Failure;
            }
            var srcPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EvbeDex", "SmarterMail");
            var destPath = Path.Combine(installDir, "Service", "Settings");

            // The destination folder must already exist. CloneDirectory creates only the
            // subfolders, and a file copy into a missing folder fails and makes the clone return
            // false.
            var cloneResult = CloneDirectory(srcPath, destPath);

            // After a failed or partial clone the source is kept, so the settings still exist in
            // at least one place.
            if (!cloneResult) {
                return (int)ActionResult.NotExecuted;
            }

            try {
                // Deletes only the SmarterMail subfolder that was copied, not the rest of the
                // EvbeDex folder under ProgramData.
                DeleteDirectory(srcPath);
            } catch (Exception) {
                return (int)ActionResult.NotExecuted;
            }

            return (int)ActionResult.Success;
        }

        /// <summary>
        /// Expects "productType|installDir|version". HAS_LICENSE becomes "1", and L_PRODUCT_NAME is
        /// set, only when an existing non-free license file validates for that product and version.
        /// </summary>
        public static int HasLicense(string aMsiHandle) {
            MsiSession session = new MsiSession(aMsiHandle);
            // Cleared first so that every early return below reports that no license was found.
            session.SetProperty("HAS_LICENSE", "0");
            var customData = GetCustomActionData(session).Split('|');

            var productType = customData[0];
            var installDir = customData[1];
            var expectedPrefix = customData[2];
            if (string.IsNullOrEmpty(productType) || !Enum.TryParse<ProductType>(productType, out var type)) {
                return (int)ActionResult.Failure;
            }

            if (!Version.TryParse(expectedPrefix, out var expectedVersion)) {
                session.Log("Failed to parse version number for product.", MsiSession.InstallMessage.INFO);
                return (int)ActionResult.Failure;
            }

            //find existing license.json
            var licensePath = "";
            // Each product type reads license.json from its own place under the install directory.
            // Two of the types share the MRS path.
            switch (type) {
                case ProductType.SmarterMail:
                    licensePath = Path.Combine(installDir, "Service", "Settings", "license.json");
                    break;
                case ProductType.SmarterTrack:
                case ProductType.SmarterStats:
                    licensePath = Path.Combine(installDir, "MRS", "App_Data", "Config", "license.json");
                    break;
                // ProductType.None leaves the path empty, and File.Exists("") is false, so that
                // case falls into the no-license return.
                case ProductType.None:
                    break;
            }

            if (!File.Exists(licensePath)) {
                //if it doesn't exist, the file must not have a license
                return (int)ActionResult.Success;
            }

            // Loading is outside any try block, so an unreadable or corrupt license file throws
            // out of the action.
            var existingLicense = LicenseActivator.LoadFromFile(licensePath);

            if (existingLicense is FreeLicenseDetails) {
                //ignore free licenses
                return (int)ActionResult.Success;
            }

            // The license is checked against the product name string from the data and the
            // expected version. A license that fails still returns Success with HAS_LICENSE "0".
            if (!existingLicense.ValidateLicense(productType, expectedVersion).Valid) { return (int)ActionResult.Success; }

            session.SetProperty("L_PRODUCT_NAME", existingLicense.ProductDisplayName);
            session.SetProperty("HAS_LICENSE", "1");
            return (int)ActionResult.Success;
        }

        /// <summary>
        /// Clears FOUND_LICENSE_KEY and then copies any key that LicenseActivator finds for the
        /// product in the first data field into both FOUND_LICENSE_KEY and LI_LICENSEKEY.
        /// </summary>
        public static int SearchForLicenseKey(string aMsiHandle) {
            var session = new MsiSession(aMsiHandle);
            session.SetProperty("FOUND_LICENSE_KEY", "");
            var customData = GetCustomActionData(session).Split('|');
            var foundKey = LicenseActivator.SearchForLicenseKey(customData[0], null);
            session.SetProperty("FOUND_LICENSE_KEY", foundKey ?? "");
            // A null search result becomes "" in both properties, so an earlier key does not carry
            // over.
            session.SetProperty("LI_LICENSEKEY", foundKey ?? "");
            return (int)ActionResult.Success;
        }

        /// <summary>
        /// Expects "product|key|version|guid|customerId". LK_VALIDATE reports the outcome: 0
        /// activated, 1 login or credential problem, 2 key rejected or blank, 3 parse or unknown
        /// failure.
        /// </summary>
        public static int LicenseKeyValidate(string aMsiHandle) {
            var session = new MsiSession(aMsiHandle);
            session.SetProperty("L_SET_LICENSE", "0");
            // Starts at 3, so any exception thrown before an outcome is recorded reads as an
            // unknown failure.
            session.SetProperty("LK_VALIDATE", "3");
            session.SetProperty("LK_KEY_ERROR", "");
            var customData = GetCustomActionData(session).Split('|');

            var productName = customData[0];
            var key = customData[1];

            // A blank key is a user error reported through the properties, so the action returns
            // Success and the dialog can show LK_KEY_ERROR.
            if (string.IsNullOrWhiteSpace(key)) {
                session.SetProperty("LK_VALIDATE", "2");
                session.SetProperty("LK_KEY_ERROR", "License key is blank.");
                return (int)ActionResult.Success;
            }

            // The version field is the third one. A failed parse returns Failure, unlike the
            // blank-key case.
            if (!Version.TryParse(customData[2], out var expectedVersion)) {
                session.Log("Failed to parse version number for product.", MsiSession.InstallMessage.INFO);
                session.SetProperty("LK_VALIDATE", "3");
                session.SetProperty("LK_KEY_ERROR", "Failed to parse version number for product.");
                return (int)ActionResult.Failure;
            }


            var guid = customData[3];
            var customerId = customData[4];

            // Activation gets the product name in upper case. HandleActivationResult gets the
            // original casing, because its enum parse is case-sensitive and has to find the same
            // temp file path that SaveLicenseDetails will use.
            var activateResult = LicenseActivator.Activate(productName.ToUpperInvariant(), expectedVersion, key, guid, customerId);

            return HandleActivationResult(session, productName, activateResult);
        }

        /// <summary>
        /// Same flow as LicenseKeyValidate, but the offline activation text comes from the
        /// LI_MANUAL_ACTIVATION property. Custom action data holds only "product|version".
        /// </summary>
        public static int LicenseManualValidate(string aMsiHandle) {
            var session = new MsiSession(aMsiHandle);
            session.SetProperty("L_SET_LICENSE", "0");
            session.SetProperty("LK_VALIDATE", "3");
            session.SetProperty("LK_KEY_ERROR", "");
            var customData = GetCustomActionData(session).Split('|');

            var productName = customData[0];
            // Read from a session property, not from custom action data, so it reflects what the
            // dialog field holds when the action runs.
            var manualActivationKey = session.GetProperty("LI_MANUAL_ACTIVATION");

            if (string.IsNullOrWhiteSpace(manualActivationKey)) {
                session.SetProperty("LK_VALIDATE", "2");
                session.SetProperty("LK_KEY_ERROR", "Manual activation input is blank.");
                return (int)ActionResult.Success;
            }

            // The version is the second field here, where LicenseKeyValidate reads it from the
            // third.
            if (!Version.TryParse(customData[1], out var expectedVersion)) {
                session.Log("Failed to parse version number for product.", MsiSession.InstallMessage.INFO);
                session.SetProperty("LK_VALIDATE", "3");
                session.SetProperty("LK_KEY_ERROR", "Failed to parse version number for product.");
                return (int)ActionResult.Failure;
            }

            var activateResult = LicenseActivator.ManualActivation(productName, expectedVersion, manualActivationKey);

            return HandleActivationResult(session, productName, activateResult, true);
        }

        /// <summary>
        /// Expects "productType|installDir". It reads the temp license JSON written by
        /// HandleActivationResult, rebuilds the license and saves it as license.json in the
        /// product's folder.
        /// </summary>
        public static int SaveLicenseDetails(string aMsiHandle) {
            MsiSession session = new MsiSession(aMsiHandle);
            var customData = GetCustomActionData(session).Split('|');

            var productType = customData[0];
            var installDir = customData[1];

            if (string.IsNullOrEmpty(productType) || !Enum.TryParse<ProductType>(productType, out var type)) {
                return (int)ActionResult.Failure;
            }

            // The path is rebuilt from the type and the current UTC day of year. Activation and
            // this save therefore have to run on the same UTC day with the same type, or the file
            // is not found.
            var licenseTempFilePath = GetLicenseTempFilePath(type);
            session.Log($"Loading temp file from {licenseTempFilePath}", MsiSession.InstallMessage.INFO);

            if (!File.Exists(licenseTempFilePath)) {
                session.Log($"File {licenseTempFilePath} does not exist", MsiSession.InstallMessage.INFO);
                return (int)ActionResult.Failure;
            }

            // A null result or a missing ActivationString means the temp file has nothing to
            // install, and the action returns Failure.
            var license = JsonConvert.DeserializeObject<LicenseData>(File.ReadAllText(licenseTempFilePath));

            if (license == null || string.IsNullOrWhiteSpace(license.ActivationString)) {
                session.Log($"Could not load license data from file", MsiSession.InstallMessage.INFO);
                return (int)ActionResult.Failure;
            }

            var destPath = "";
            // Uses the same per-type destinations that HasLicense reads. Any other type leaves
            // destPath empty.
            switch (type) {
                case ProductType.SmarterMail:
                    destPath = Path.Combine(installDir, "Service", "Settings", "license.json");
                    break;
                case ProductType.SmarterTrack:
                case ProductType.SmarterStats:
                    //SmarterTrack and SmarterStats are the same sync source
                    destPath = Path.Combine(installDir, "MRS", "App_Data", "Config", "license.json");
                    break;
            }
            // Returns Failure before loading the license, so the temp file is kept when there is
            // nowhere to write.
            if (string.IsNullOrEmpty(destPath)) {
                session.Log($"Could not save license file, path is blank.", MsiSession.InstallMessage.INFO);
                return (int)ActionResult.Failure;
            }
            session.Log($"Destination path: {destPath}", MsiSession.InstallMessage.INFO);

            // Loading sits outside the try block below, so an invalid activation string or
            // signature throws out of the action instead of returning NotExecuted.
            var licenseDetails = LicenseActivator.LoadLicense(license.ActivationStringMethod, license.ActivationString, license.ActivationSignatureMethod, license.ActivationSignature);

            try {
                session.Log($"Saving {destPath}", MsiSession.InstallMessage.INFO);
                LicenseActivator.SaveToFile(destPath, licenseDetails);

                try {
                    session.Log($"Deleting {licenseTempFilePath}", MsiSession.InstallMessage.INFO);
                    // Removing the temp file is best effort. A failed delete is ignored, and the
                    // save still counts as successful.
                    File.Delete(licenseTempFilePath); //try to delete path even if it fails
                } catch { }
                session.Log($"Save successful", MsiSession.InstallMessage.INFO);
                return (int)ActionResult.Success;
            } catch (Exception ex) {
                session.Log($"Exception saving license to file. Exception: {ex.Message}", MsiSession.InstallMessage.ERROR);
                return (int)ActionResult.NotExecuted;
            }
        }

        /// <summary>
        /// Sets HAS_IIS to "1" when the IIS configuration can be opened and read, and to "0" when
        /// that throws.
        /// </summary>
        public static int IsIISInstalled(string aMsiHandle) {
            MsiSession session = null;
            try {
                session = new MsiSession(aMsiHandle);

                using (var mgr = new ServerManager()) {
                    // Reading the site count forces ServerManager to load the configuration, which
                    // is the step that throws when IIS is missing.
                    var x = mgr.Sites.Count;
                }
                session.SetProperty("HAS_IIS", "1");
            } catch (Exception ex) {
                // Without a session nothing can be logged, so the exception text goes to a file on
                // disk instead.
                if (session == null) {
                    Directory.CreateDirectory(@"C:\debuglog");
                    File.WriteAllText(@"C:\debuglog\ex.txt", ex.ToString());
                }

                session?.Log(ex.ToString(), MsiSession.InstallMessage.ERROR);
                session?.SetProperty("HAS_IIS", "0");
            }
            return (int)ActionResult.Success;
        }


        /// <summary>
        /// Custom action data names the combo box property. AI_COMBOBOX_DATA is filled as
        /// "name|*|ip1|ip2…", and the combo box defaults to "*".
        /// </summary>
        public static int SetAvailableIpsToComboBox(string aMsiHandle) {
            var session = new MsiSession(aMsiHandle);
            var propertyToSet = GetCustomActionData(session);
            // This first value, holding only the name, is overwritten below once the IP list has
            // been built.
            session.SetProperty("AI_COMBOBOX_DATA", propertyToSet);

            var availableIps = new List<string> { "*" };
            availableIps.AddRange(IisConfigurationTool.Logic.SiteCreation.GetAvailableIps());
            session.SetProperty("AI_COMBOBOX_DATA", $"{propertyToSet}|{string.Join("|", availableIps)}");
            // "*" is the wildcard binding, and it is always the first entry, so the default
            // selection is always available.
            session.SetProperty(propertyToSet, "*");

            return (int)ActionResult.Success;
        }

        /// <summary>
        /// Fills EC_SITENAME, EC_HOSTNAME and EC_PORT from the preset configuration for the product
        /// type in custom action data.
        /// </summary>
        public static int IISCreationDefaultsSet(string aMsiHandle) {
            MsiSession session = new MsiSession(aMsiHandle);
            var customData = GetCustomActionData(session);

            if (string.IsNullOrEmpty(customData) || !Enum.TryParse<ProductType>(customData, out var type)) {
                return (int)ActionResult.Failure;
            }

            SetupConfig config = null;
            // ProductType.None and any unlisted type leave config null, and that returns Failure
            // with the properties unchanged.
            switch (type) {
                case ProductType.SmarterMail:
                    config = SetupConfiguration.SmarterMailConfiguration;
                    break;
                case ProductType.SmarterTrack:
                    config = SetupConfiguration.SmarterTrackConfiguration;
                    break;
                case ProductType.SmarterStats:
                    config = SetupConfiguration.SmarterStatsConfiguration;
                    break;
            }
            if (config == null) {
                return (int)ActionResult.Failure;
            }

            session.SetProperty("EC_SITENAME", config.SiteName);
            session.SetProperty("EC_HOSTNAME", config.Hostname);
            session.SetProperty("EC_PORT", config.DefaultPort.ToString());

            return (int)ActionResult.Success;
        }

        /// <summary>
        /// Checks "siteName|ip|port" offline, without asking IIS. The result goes to
        /// VERIFY_SITE_RESULT (WAITING, FAILED or SUCCESS) with a message in IIS_CREATE_ERROR_TEXT,
        /// and the action returns Success.
        /// </summary>
        public static int ValidateSiteSettingsNoIis(string aMsiHandle) {
            MsiSession session = new MsiSession(aMsiHandle);
            // WAITING is set first, so a reader can tell that the check is running or stopped
            // part-way.
            session.SetProperty("VERIFY_SITE_RESULT", "WAITING");
            session.SetProperty("IIS_CREATE_ERROR_TEXT", "");
            var customData = GetCustomActionData(session).Split('|');

            var siteName = customData[0];
            var ipAddress = customData[1];
            var portString = customData[2];

            // The port is checked first. If both the port and the name are bad, only the port
            // error is reported.
            if (!int.TryParse(portString, out var port)) {
                session.SetProperty("IIS_CREATE_ERROR_TEXT", $"Port is incorrectly formatted. ({portString})");
                session.SetProperty("VERIFY_SITE_RESULT", "FAILED");
                return (int)ActionResult.Success;
            }

            // For example, "0" and "70000" fail here, while "443" passes.
            if (port < 1 || port > 65535) {
                session.SetProperty("IIS_CREATE_ERROR_TEXT", $"Port is out of bounds, use 1-65535. ({port})");
                session.SetProperty("VERIFY_SITE_RESULT", "FAILED");
                return (int)ActionResult.Success;
            }

            if (string.IsNullOrWhiteSpace(siteName)) {
                session.SetProperty("IIS_CREATE_ERROR_TEXT", "Site name is empty. (" + siteName + ")");
                session.SetProperty("VERIFY_SITE_RESULT", "FAILED");
                return (int)ActionResult.Success;
            }

            if (string.IsNullOrWhiteSpace(ipAddress)) {
                session.SetProperty("IIS_CREATE_ERROR_TEXT", "IP Address is empty. (" + ipAddress + ")");
                session.SetProperty("VERIFY_SITE_RESULT", "FAILED");
                return (int)ActionResult.Success;
            }

            // "*" is accepted without parsing, and any other text has to parse as an IPv4 or IPv6
            // address.
            if (ipAddress != "*" && !IPAddress.TryParse(ipAddress, out _)) {
                session.SetProperty("IIS_CREATE_ERROR_TEXT", "IP Address format is incorrect. (" + ipAddress + ")");
                session.SetProperty("VERIFY_SITE_RESULT", "FAILED");
                return (int)ActionResult.Success;
            }

            session.SetProperty("IIS_CREATE_ERROR_TEXT", "");
            session.SetProperty("VERIFY_SITE_RESULT", "SUCCESS");
            return (int)ActionResult.Success;
        }

        /// <summary>
        /// Same input as ValidateSiteSettingsNoIis, but the values are checked against existing IIS
        /// sites. For conflicts, Item2 carries the name of the site in conflict.
        /// </summary>
        public static int ValidateSiteSettings(string aMsiHandle) {
            MsiSession session = new MsiSession(aMsiHandle);
            session.SetProperty("VERIFY_SITE_RESULT", "WAITING");
            session.SetProperty("IIS_CREATE_ERROR_TEXT", "");
            var customData = GetCustomActionData(session).Split('|');

            var siteName = customData[0];
            var ipAddress = customData[1];
            var portString = customData[2];

            // A non-numeric port returns Failure at once and leaves VERIFY_SITE_RESULT at WAITING.
            if (!int.TryParse(portString, out var port)) {
                return (int)ActionResult.Failure;
            }
            var validateResult = IisConfigurationTool.Logic.SiteCreation.VerifySiteCreationValid(siteName, ipAddress, port);

            // A name clash or an overlapping binding sets FAILED but still returns Success, so the
            // dialog can show the message.
            switch (validateResult.Item1) {
                case SiteCreationValidResult.DuplicateSiteName:
                    session.SetProperty("IIS_CREATE_ERROR_TEXT", "An existing IIS site named " + validateResult.Item2 + " already exists. Please choose another name and try again.");
                    session.SetProperty("VERIFY_SITE_RESULT", "FAILED");
                    break;
                case SiteCreationValidResult.BindingError_IP_PORT:
                    session.SetProperty("IIS_CREATE_ERROR_TEXT", "The IP Address and Port bindings overlap bindings set by " + validateResult.Item2 + ". Please fix the binding issues and try again.");
                    session.SetProperty("VERIFY_SITE_RESULT", "FAILED");
                    break;
                case SiteCreationValidResult.BindingError_PORT:
                    session.SetProperty("IIS_CREATE_ERROR_TEXT", "The Port bindings overlap bindings set by " + validateResult.Item2 + ". Please fix the binding issues and try again.");
                    session.SetProperty("VERIFY_SITE_RESULT", "FAILED");
                    break;
                // Only this case and unknown results return Failure. Exception also sets FAILED,
                // but unknown results leave WAITING.
                case SiteCreationValidResult.Exception:
                    session.SetProperty("IIS_CREATE_ERROR_TEXT", "There was an error validating the above settings. Please double check all fields are correct.");
                    session.SetProperty("VERIFY_SITE_RESULT", "FAILED");
                    return (int)ActionResult.Failure;
                case SiteCreationValidResult.Successful:
                    session.SetProperty("IIS_CREATE_ERROR_TEXT", "");
                    session.SetProperty("VERIFY_SITE_RESULT", "SUCCESS");
                    break;
                default:
                    return (int)ActionResult.Failure;
            }
            return (int)ActionResult.Success;
        }



        /// <summary>
        /// Looks up an existing IIS site for the product type. A hit goes into FOUND_SITE; a miss
        /// or a lookup error switches IISCONFIG_RBGROUP to site creation.
        /// </summary>
        public static int CheckForExistingSite(string aMsiHandle) {
            MsiSession session = new MsiSession(aMsiHandle);
            session.SetProperty("FOUND_SITE", "");
            var customData = GetCustomActionData(session);

            if (string.IsNullOrEmpty(customData) || !Enum.TryParse<ProductType>(customData, out var type)) {
                return (int)ActionResult.Failure;
            }

            // Errors come back through the out parameter instead of being thrown, so they are
            // checked before the result is used.
            var foundSite = IisConfigurationTool.Logic.SiteDetection.CheckForExistingSite(type, out var exception);

            if (exception != null) {
                session.Log("Exception finding existing IIS site. Exception: " + exception.Message, MsiSession.InstallMessage.WARNING);
                session.SetProperty("FOUND_SITE", "");
                // An existing site cannot be offered after a failed lookup, so the radio group is
                // forced to the create option.
                session.SetProperty("IISCONFIG_RBGROUP", "IISCONFIG_CREATE");
                return (int)ActionResult.Failure;
            }
            if (!string.IsNullOrEmpty(foundSite)) {
                session.SetProperty("FOUND_SITE", foundSite);
            } else {
                session.SetProperty("IISCONFIG_RBGROUP", "IISCONFIG_CREATE");
            }

            return (int)ActionResult.Success;
        }

        //Adds a list of websites to the listbox
        public static int ListCurrentWebsites(string aMsiHandle) {
            // Fills the LISTBOX_IISWEBSITES list box with the IIS sites sorted by name, with
            // FOUND_SITE moved to the top and preselected. FOUND_SITES_COUNT is set to the count,
            // or to -1 on error.
            MsiSession session = new MsiSession(aMsiHandle);
            var foundSite = session.GetProperty("FOUND_SITE");

            session.SetProperty("FOUND_SITES_COUNT", "0");
            session.SetProperty("AI_LISTBOX_DATA", "LISTBOX_IISWEBSITES");
            string siteLine = "";
            try {
                // A null list means detection failed. The out exception, when set, explains why.
                var sites = IisConfigurationTool.Logic.SiteDetection.ListExistingSitesInIis(out var ex)?.OrderBy(x => x.Name).ToList();

                if (sites == null) {
                    session.Log("Exception finding IIS sites. " + (ex != null ? "Detection Exception: " + ex.Message : ""), MsiSession.InstallMessage.WARNING);
                    session.SetProperty("FOUND_SITES_COUNT", "-1");
                    return (int)ActionResult.Failure;
                }

                // The match is on the site name only. If found, that entry moves to index 0 and
                // the others keep their sorted order.
                if (!string.IsNullOrWhiteSpace(foundSite)) {
                    var foundSiteInList = sites.FirstOrDefault(x => string.Equals(x.Name, foundSite));
                    if (foundSiteInList != null) {
                        sites.Remove(foundSiteInList);
                        sites.Insert(0, foundSiteInList);
                    }
                }
                // Each entry is the name followed by the application path, such as "Site/app" or
                // "Site/". SplitSiteIntoParts reverses this later.
                siteLine = string.Join("|", sites.Select(s => s.Name + s.Application));
                session.SetProperty("FOUND_SITES_COUNT", sites.Count.ToString());
            } catch (Exception ex) {
                session.SetProperty("FOUND_SITES_COUNT", "-1");
                session.Log("Exception finding IIS sites. Exception: " + ex.Message, MsiSession.InstallMessage.ERROR);
                return (int)ActionResult.Failure;
            }

            // An empty site list returns Success without calling PopulateListBox, and
            // FOUND_SITES_COUNT stays "0".
            if (string.IsNullOrEmpty(siteLine)) {
                return (int)ActionResult.Success;
            }

            // The first segment names the target list box and the remaining segments are its
            // items.
            session.SetProperty("AI_LISTBOX_DATA", "LISTBOX_IISWEBSITES|" + siteLine);
            session.DoAction("PopulateListBox");

            // PopulateListBox writes "SUCCESS" back into the property when the listbox was filled.
            // Any other value is treated as failure, and the default selection is then not set.
            if (string.Equals(session.GetProperty("AI_LISTBOX_DATA"), "SUCCESS", StringComparison.InvariantCultureIgnoreCase)) {
                if (!string.IsNullOrWhiteSpace(foundSite)) {
                    session.SetProperty("LISTBOX_IISWEBSITES", foundSite);
                }
                return (int)ActionResult.Success;
            }
            return (int)ActionResult.Failure;
        }

        /// <summary>
        /// Data holds ten '|'-separated fields in a fixed order. Fewer than ten throws before the
        /// try block.
        /// </summary>
        public static int IisInstallAction(string aMsiHandle) {
            // Every field is read before the action check, so even IISCONFIG_NONE needs all ten
            // fields.
            MsiSession session = new MsiSession(aMsiHandle);
            var customData = GetCustomActionData(session).Split('|');

            var productName = customData[0];
            var action = customData[1];
            var foundSite = customData[2];
            var selectedExistingSite = customData[3];
            var inputSiteName = customData[4];
            var inputHostName = customData[5];
            var inputPort = customData[6];
            var inputIpAddress = customData[7];
            var inputFilePath = customData[8];
            var appDir = customData[9];


            // The none option skips all IIS work and returns before PerformIISActions is called.
            if (action == "IISCONFIG_NONE") {
                return (int)ActionResult.Success;
            }

            try {
                // Result blocks the synchronous entry point. A fault inside comes out wrapped in
                // an AggregateException, so the logged message is the wrapper's.
                var actionResult = PerformIISActions(productName, action, foundSite, selectedExistingSite,
                    inputSiteName, inputHostName, inputPort, inputIpAddress, inputFilePath, appDir, session).Result;
                return (int)actionResult;
            } catch (Exception ex) {
                session.Log("Exception finding IIS sites. Exception: " + ex.Message, MsiSession.InstallMessage.ERROR);
                return (int)ActionResult.Failure;
            }
        }

        /// <summary>
        /// Turns an activation result into LK_VALIDATE and LK_KEY_ERROR. On success it also writes
        /// the temp license file and sets L_TEMP_PATH and L_PRODUCT_NAME. It always returns
        /// Success.
        /// </summary>
        public static int HandleActivationResult(MsiSession session, string productName, ActivationApiOutputs activateResult, bool isManualActivation = false) {
            int activateOutput;
            string errorText;

            // Only a positive activation writes the temp file. All failures are reported through
            // the properties below.
            if (activateResult.Result) {
                session.SetProperty("LK_VALIDATE", "0");
                session.SetProperty("LK_KEY_ERROR", "");

                string filePath;
                // A name that does not parse falls back to the None file name. SaveLicenseDetails
                // always parses a real type, so that fallback file is not one it reads.
                if (string.IsNullOrEmpty(productName) || !Enum.TryParse<ProductType>(productName, out var type)) {
                    filePath = GetLicenseTempFilePath(ProductType.None);
                } else {
                    filePath = GetLicenseTempFilePath(type);
                }
                // The four activation fields are stored as they are, so SaveLicenseDetails can
                // rebuild the same license with LoadLicense.
                System.IO.File.WriteAllText(filePath, JsonConvert.SerializeObject(new LicenseData() {
                    ActivationSignature = activateResult.ActivationSignature,
                    ActivationSignatureMethod = activateResult.ActivationSignatureMethod,
                    ActivationString = activateResult.ActivationString,
                    ActivationStringMethod = activateResult.ActivationStringMethod
                }));

                session.SetProperty("L_TEMP_PATH", filePath);

                // The license is loaded here only to get the display name for L_PRODUCT_NAME.
                var license = LicenseActivator.LoadLicense(activateResult.ActivationStringMethod, activateResult.ActivationString, activateResult.ActivationSignatureMethod, activateResult.ActivationSignature);

                session.SetProperty("L_PRODUCT_NAME", license.ProductDisplayName);
                return (int)ActionResult.Success;
            }

            // The default is 3, unknown. Each case below refines it to 1 for login or credential
            // problems or 2 for key-specific rejections.
            activateOutput = 3;
            errorText = "";
            // Mapping example: LoginRequired, BadLogin and LicenseKeyNotFound give 1; Disabled,
            // Expired, InvalidKey and mismatches give 2; unlisted codes stay at 3.
            switch (activateResult.ActivationResult) {
                case ActivationResultCodes.FailureProductMismatch:
                    activateOutput = 2;
                    errorText = $"This license is for the wrong version of {productName}. Contact sales@vendor.example for assistance.";
                    break;
                case ActivationResultCodes.LoginRequired:
                    errorText = "Please log in.";
                    activateOutput = 1;
                    break;
                case ActivationResultCodes.BadLogin:
                case ActivationResultCodes.LicenseKeyNotFound:
                    errorText = "The credentials are not valid.";
                    activateOutput = 1;
                    break;

                case ActivationResultCodes.Disabled:
                    activateOutput = 2;
                    errorText = "This license key has been disabled.";
                    break;
                case ActivationResultCodes.Expired:
                    activateOutput = 2;
                    errorText = "This license key is expired.";
                    break;
                case ActivationResultCodes.Valid:
                case ActivationResultCodes.InvalidKey:
                    activateOutput = 2;
                    errorText = "This license key is invalid.";
                    break;
                case ActivationResultCodes.NotAuthorizedOnThisMachine:
                    activateOutput = 2;
                    errorText = isManualActivation ?
                        "This license key is invalid for this computer. Contact sales@vendor.example for assistance."
                        : "There no activations left on this license. Contact sales@vendor.example for assistance.";
                    break;
                case ActivationResultCodes.FailureLicenseMismatch:
                    activateOutput = 2;
                    errorText = $"This license is not for {productName}. Please ensure that you enter the correct one.";
                    break;
                default:
                    activateOutput = 3;
                    errorText = "There was an unknown error with activation.";
                    break;
            }

            session.Log("Error: " + errorText, MsiSession.InstallMessage.ERROR);
            session.SetProperty("LK_VALIDATE", activateOutput.ToString());
            session.SetProperty("LK_KEY_ERROR", errorText);

            return (int)ActionResult.Success;
        }

        /// <summary>
        /// Creates a new IIS site or validates a chosen existing one for the product. The session
        /// is optional: when it is null, nothing is logged and ACTION_IIS_PERFORMED is never set,
        /// so the method can also run outside an installer.
        /// </summary>
        public static async Task<ActionResult> PerformIISActions(string productName, string action, string foundSite,
            string selectedExistingSite, string inputSiteName, string inputHostName, string inputPort, string inputIpAddress, string inputFilePath, string appDir, MsiSession session = null) {
            session?.Log("Performing IIS setup actions.", MsiSession.InstallMessage.INFO);
            // Reset to "0" first and set to "1" only at the end, so any failure leaves it at "0".
            if (session != null) { session.SetProperty("ACTION_IIS_PERFORMED", "0"); }

            // An unparsable product returns NotExecuted before any IIS change is made.
            if (string.IsNullOrEmpty(productName) || !Enum.TryParse<ProductType>(productName, out var productType)) {
                return ActionResult.NotExecuted;
            }

            var hasError = false;
            // Upper-casing makes the action match without regard to case. A string that matches no
            // case does no IIS work and reaches the success path.
            switch (action.ToUpperInvariant()) {
                case "IISCONFIG_CREATE":
                    try {
                        var siteCreationResult = await IisConfigurationTool.Logic.SiteCreation.CreateSite(new CurrentConfigurationItem {
                            Product = productType,
                            SiteName = inputSiteName,
                            Hostname = inputHostName,
                            InstallPath = inputFilePath,
                            IpAddress = inputIpAddress,
                            Port = inputPort
                        });
                        if (!siteCreationResult.Success) {
                            session?.Log("Error creating site (" + inputSiteName + "). Message: " + siteCreationResult.Message, MsiSession.InstallMessage.WARNING);
                            hasError = true;
                        }

                    } catch (Exception ex) {
                        hasError = true;
                        session?.Log("Exception creating site (" + inputSiteName + "). Exception: " + ex.Message, MsiSession.InstallMessage.ERROR);
                    }

                    break;
                case "IISCONFIG_EXISTING":
                    try {
                        var siteData = SplitSiteIntoParts(selectedExistingSite);
                        var item = IisConfigurationTool.Logic.SiteDetection.UseExistingSite(siteData.siteName, siteData.application);
                        item.Product = productType;
                        // The site is validated against the MRS folder under the application
                        // directory. Any exception marks the action as failed.
                        IisConfigurationTool.Logic.SiteValidation.ValidateSite(item, siteData.application, Path.Combine(appDir, "MRS"));

                    } catch (Exception ex) {
                        hasError = true;
                        session?.Log("Exception validating existing site (" + selectedExistingSite + "). Exception: " + ex.Message, MsiSession.InstallMessage.ERROR);
                    }
                    break;
                case "IISCONFIG_NONE":
                    return ActionResult.Success;
            }

            // Failures inside either branch are collected here and turned into NotExecuted, not
            // Failure.
            if (hasError) {
                session?.Log("There was an error while performing the IIS setup actions.", MsiSession.InstallMessage.ERROR);
                return ActionResult.NotExecuted;
            }

            // Set only after a create or existing-site branch finishes without error.
            if (session != null) { session.SetProperty("ACTION_IIS_PERFORMED", "1"); }
            return ActionResult.Success;
        }

        public static string LoadLicense(string path) {
            return "";
        }

        /// <summary>
        /// Copies the root's files and subfolders into dest recursively. It returns false if any
        /// level throws, but keeps copying the other subfolders. Existing destination files make
        /// File.Copy throw, because overwrite is not allowed.
        /// </summary>
        static bool CloneDirectory(string root, string dest) {
            var result = true;
            try {
                foreach (string directory in Directory.GetDirectories(root)) {
                    string dirName = Path.GetFileName(directory);
                    // Subfolders are created as needed, but dest itself is never created here.
                    if (!Directory.Exists(Path.Combine(dest, dirName))) {
                        Directory.CreateDirectory(Path.Combine(dest, dirName));
                    }
                    var subDirResult = CloneDirectory(directory, Path.Combine(dest, dirName));
                    // After a failed subfolder copy, the rest is still copied, so a false result
                    // can mean a partial copy.
                    if (result && !subDirResult) {
                        result = false;
                    }
                }

                // Files are copied after the subfolders. A throw here skips the remaining files at
                // this level and returns false.
                foreach (string file in Directory.GetFiles(root)) {
                    File.Copy(file, Path.Combine(dest, Path.GetFileName(file)));
                }

                return result;
            } catch { }

            return false;
        }

        /// <summary>
        /// Splits "Site/app/sub" at the first '/' into ("Site", "/app/sub"). A bare "Site" becomes
        /// ("Site", "/"), and "Site/" becomes ("Site", "/").
        /// </summary>
        private static (string siteName, string application) SplitSiteIntoParts(string input) {
            if (!input.Contains("/")) {
                return (input, "/");
            }

            // The limit of 2 keeps any later slashes inside the application path.
            var parts = input.Split(new char[] { '/' }, 2);

            return (parts[0], "/" + parts[1]);
        }

        /// <summary>
        /// Deletes child folders depth first, then the folder itself. A delete that throws
        /// IOException or UnauthorizedAccessException is tried once more, and a second failure
        /// propagates to the caller.
        /// </summary>
        private static void DeleteDirectory(string path) {
            foreach (string directory in Directory.GetDirectories(path)) {
                DeleteDirectory(directory);
            }

            try {
                Directory.Delete(path, true);
            } catch (IOException) {
                Directory.Delete(path, true);
            } catch (UnauthorizedAccessException) {
                Directory.Delete(path, true);
            }
        }

        /// <summary>
        /// Builds the temp license file path from a fixed prefix for each product type plus the
        /// current UTC day of year, in the machine TEMP folder or the process temp path.
        /// </summary>
        private static string GetLicenseTempFilePath(ProductType type) {
            var path = "";
            switch (type) {
                case ProductType.SmarterMail:
                    path = "3a1cbb25-48a5-47f6-876d-";
                    break;
                case ProductType.SmarterStats:
                    path = "74b1fb79-2526-4df1-a4d0-";
                    break;
                case ProductType.SmarterTrack:
                    path = "e4919b32-97c1-4783-996e-";
                    break;
                default:
                    path = "f33555f0-0843-4b4f-8827-";
                    break;
            }

            // The day of year runs from 1 to 366, so on day 45 the file name ends in "45.json". A
            // file written before UTC midnight is looked up under a different name after it.
            path += DateTime.UtcNow.DayOfYear.ToString();

            string tempDir = null;
            try {
                // Reading the machine-level variable can throw without permission, and an empty
                // result falls back to the current process's temp path.
                tempDir = Environment.GetEnvironmentVariable("TEMP", EnvironmentVariableTarget.Machine);
            } catch (Exception) { }

            if (string.IsNullOrEmpty(tempDir)) {
                tempDir = Path.GetTempPath();
            }

            return Path.Combine(tempDir, path + ".json");
        }

        /// <summary>
        /// Runs "dotnet --list-runtimes" and returns the version on every output line that starts
        /// with the given runtime name. A line such as "Microsoft.AspNetCore.App 8.0.2 [path]"
        /// yields 8.0.2.
        /// </summary>
        private static List<Version> ListDotnetVersions(string dotnetType) {
            ProcessStartInfo startInfo = new ProcessStartInfo {
                FileName = "dotnet",
                Arguments = $"--list-runtimes",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            var listOutput = "";
            try {
                using (Process process = new Process()) {
                    process.StartInfo = startInfo;
                    process.Start();

                    // Output is read fully before WaitForExit, so a full output buffer cannot
                    // block the child process.
                    listOutput = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                }
            } catch (Exception) {
            }
            // If "dotnet" is not on PATH, the first attempt either throws, which is swallowed, or
            // prints nothing. The full default install path is then tried without a try block, so
            // its errors reach the caller.
            if (string.IsNullOrEmpty(listOutput)) {
                startInfo.FileName = @"C:\Program Files\dotnet\dotnet.exe";
                using (Process process = new Process()) {
                    process.StartInfo = startInfo;
                    process.Start();

                    listOutput = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                }
            }

            if (string.IsNullOrEmpty(listOutput)) {
                throw new Exception("Unable to find dotnet runtime");
            }

            var foundVersions = new List<Version>();
            // The name match is a prefix test, so other runtime families are skipped. Splitting on
            // '\n' leaves a trailing '\r' on each line, which only affects the last segment, not
            // the version.
            foreach (var line in listOutput.Split('\n').Where(x => x.StartsWith(dotnetType))) {
                foreach (var segment in line.Split(' ')) {
                    // The first segment that parses is taken. A preview version such as
                    // "9.0.0-preview.1" does not parse, so that line adds nothing.
                    if (Version.TryParse(segment, out var version)) {
                        foundVersions.Add(version);
                        break;
                    }
                }
            }

            return foundVersions;
        }

        /// <summary>
        /// Joins the commands with " ; " into one -Command argument, runs PowerShell without a
        /// profile, and returns its trimmed standard output once it exits.
        /// </summary>
        private static string ExecutePowerShellCommands(params string[] commands) {
            string joinedCommands = string.Join(" ; ", commands);

            // The whole command line is wrapped in one pair of double quotes, so a command that
            // contains a double quote would break the argument.
            ProcessStartInfo startInfo = new ProcessStartInfo {
                FileName = @"c:\windows\sysnative\WindowsPowerShell\v1.0\powershell.exe",
                Arguments = "-NoProfile -ExecutionPolicy Unrestricted -Command \"" + joinedCommands + "\"",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                Verb = "runas",
            };

            using (Process process = new Process()) {
                process.StartInfo = startInfo;
                process.Start();

                // Standard error is not redirected, so error text from the commands does not
                // appear in the returned string.
                string result = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                return result.Trim();
            }
        }
    }
}
