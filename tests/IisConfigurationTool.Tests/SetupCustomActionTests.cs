/*
 * Runs the setup custom actions through the test Installer, mostly for both Form values, and
 * checks the string each Run returns and the session properties it leaves behind. The
 * hosting-bundle and module checks read an environment built by HostingBundle: an IIS config file
 * written at one fixed path, and a shell script named dotnet placed first on PATH. That script
 * prints one Microsoft.NETCore.App line and one Microsoft.AspNetCore.App line for each version it
 * is given. Each HostingBundle is disposed before its properties are asserted, so PATH, the script
 * folder and the config file are back to normal between cases. The folder-move test builds its
 * trees under temp and the common application data folder and removes them in a finally block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace IisConfigurationTool.Tests
{
    public class SetupCustomActionTests
    {
        /// <summary>
        /// Lists the AspNetCoreModuleV2 and RewriteModule global modules but has no
        /// ApplicationRequestRouting element; the module test appends that element when it needs
        /// it.
        /// </summary>
        private const string ModuleConfig = @"<globalModules><add name=""AspNetCoreModuleV2"" /><add name=""RewriteModule"" /></globalModules>";

        /// <summary>
        /// What the hosting-bundle checks read: the IIS config at its Windows path (a plain file
        /// name under Mono) and "dotnet --list-runtimes" from a dotnet on PATH.
        /// </summary>
        private sealed class HostingBundle : IDisposable
        {
            /// <summary>
            /// One fixed path shared by every instance, so two HostingBundle objects must never be
            /// alive at the same time.
            /// </summary>
            private const string ConfigFile = @"C:\Windows\sysnative\inetsrv\Config\applicationHost.config";
            /// <summary>
            /// PATH as it was at construction, which Dispose puts back.
            /// </summary>
            private readonly string _path = Environment.GetEnvironmentVariable("PATH");
            /// <summary>
            /// A fresh temp folder per instance, so each script lives on its own and Dispose can
            /// delete the whole folder recursively.
            /// </summary>
            private readonly string _bin = Path.Combine(Path.GetTempPath(), "dotnet-" + Guid.NewGuid().ToString("N"));

            public HostingBundle(string config, params string[] aspNetCoreVersions)
            {
                // A null config writes no file at all, which the tests use as the no-config case.
                if (config != null)
                    File.WriteAllText(ConfigFile, config);
                Directory.CreateDirectory(_bin);
                var dotnet = Path.Combine(_bin, "dotnet");
                // The NETCore line always comes first; with no versions it is the only line, so no
                // ASP.NET Core runtime is listed, and with "8.0.4", "8.0.7" two AspNetCore lines
                // follow in that order.
                File.WriteAllText(dotnet, "#!/bin/sh\necho 'Microsoft.NETCore.App 8.0.9 [/usr/share/dotnet/shared/Microsoft.NETCore.App]'\n"
                    + string.Concat(aspNetCoreVersions.Select(v => $"echo 'Microsoft.AspNetCore.App {v} [/usr/share/dotnet/shared/Microsoft.AspNetCore.App]'\n")));
                // Waits for chmod so the script is executable before any check can launch it.
                Process.Start("chmod", "+x " + dotnet).WaitForExit();
                // Joins with ':' so this folder is searched before any installed dotnet; this
                // separator and the chmod above fit Unix-like hosts.
                Environment.SetEnvironmentVariable("PATH", _bin + ":" + _path);
            }

            public void Dispose()
            {
                // Restores PATH first, then removes the script folder and the config; File.Delete
                // on a file that was never written (null config) does not throw.
                Environment.SetEnvironmentVariable("PATH", _path);
                Directory.Delete(_bin, true);
                File.Delete(ConfigFile);
            }
        }

        [Theory, BothForms]
        public void CheckInstalledDotnetVersion_ClearsTheNeedWhenARuntimeFits(Form form)
        {
            // Created outside the using block so the property can still be read after the
            // environment is torn down.
            var installer = new Installer(form);
            // Version 8.0.5 is wanted, 8.0.4 and 8.0.7 are listed and both modules are present, so
            // the need is cleared to "0".
            using (new HostingBundle(ModuleConfig, "8.0.4", "8.0.7"))
                Assert.Equal("Success", installer.Run("CheckInstalledDotnetVersion", "8.0.5"));
            Assert.Equal("0", installer["NEEDS_HOSTING_BUNDLE"]);
        }

        [Theory, BothForms]
        public void CheckInstalledDotnetVersion_Rules(Form form)
        {
            // Each tuple is (action data, DOTNET_HOSTING_VERSION, config, listed runtimes,
            // expected flag): with no data and no property the flag is "1"; with 8.0.4 and 9.0.1
            // listed for 8.0.5 neither counts; a config without the modules, or no config at all,
            // sets the flag even when 8.0.7 fits.
            var cases = new[]
            {
                // Without data, the DOTNET_HOSTING_VERSION property is the expected version.
                ("", "8.0.5", ModuleConfig, new[] { "8.0.7" }, "0"),
                ("", "", ModuleConfig, new[] { "8.0.7" }, "1"),
                ("8.0.5", "", ModuleConfig, new[] { "8.0.4", "9.0.1" }, "1"),
                ("8.0.5", "", "<globalModules />", new[] { "8.0.7" }, "1"),
                ("8.0.5", "", null, new[] { "8.0.7" }, "1"),
            };
            foreach (var (data, property, config, runtimes, needed) in cases)
            {
                // A fresh Installer per case keeps properties from carrying over.
                var installer = new Installer(form);
                installer["DOTNET_HOSTING_VERSION"] = property;
                using (new HostingBundle(config, runtimes))
                    Assert.Equal("Success", installer.Run("CheckInstalledDotnetVersion", data));
                Assert.Equal(needed, installer["NEEDS_HOSTING_BUNDLE"]);
            }
        }

        [Fact]
        public void CheckForNeededModules_MarksEachMissingPrerequisite()
        {
            var installer = new Installer(Form.ZenveTo);
            using (new HostingBundle(ModuleConfig, "8.0.7"))
                Assert.Equal("Success", installer.Run("CheckForNeededModules", "8.0.5"));
            // 8.0.7 fits and RewriteModule is listed, but there is no ApplicationRequestRouting
            // element, so only that flag is "1".
            Assert.Equal(("0", "0", "1"), (installer["NEEDS_HOSTING_BUNDLE"], installer["NEEDS_REWRITE_MODULE"], installer["NEEDS_ARR_MODULE"]));

            // Reuses the same installer: the added element clears the ARR flag while a 9.0.0-only
            // runtime sets the hosting flag again, so each run overwrites all three properties.
            using (new HostingBundle(ModuleConfig + "<ApplicationRequestRouting />", "9.0.0"))
                installer.Run("CheckForNeededModules", "8.0.5");
            Assert.Equal(("1", "0", "0"), (installer["NEEDS_HOSTING_BUNDLE"], installer["NEEDS_REWRITE_MODULE"], installer["NEEDS_ARR_MODULE"]));

            // With no config file every flag is set, the hosting one included, even though 8.0.7
            // is listed.
            using (new HostingBundle(null, "8.0.7"))
                installer.Run("CheckForNeededModules", "8.0.5");
            Assert.Equal(("1", "1", "1"), (installer["NEEDS_HOSTING_BUNDLE"], installer["NEEDS_REWRITE_MODULE"], installer["NEEDS_ARR_MODULE"]));
        }

        [Theory, BothForms]
        public void GetBuildCode_CountsBuildDaysFrom2000(Form form)
        {
            var installer = new Installer(form);
            // The third field of the version, 9000, becomes the build number and the source of the
            // date in VERSION_STRING.
            Assert.Equal("Success", installer.Run("GetBuildCode", "1.0.9000.0"));
            // ToShortDateString makes the expected text follow the current culture, the same way
            // the action formats it.
            Assert.Equal($"Build 9000 ({new DateTime(2024, 8, 22).ToShortDateString()})", installer["VERSION_STRING"]);
            // Data that does not parse as a version, and missing data, both end in
            // installer.Failed.
            Assert.Equal(installer.Failed, installer.Run("GetBuildCode", "build"));
            Assert.Equal(installer.Failed, installer.Run("GetBuildCode"));
        }

        [Theory, BothForms]
        public void InstallActionMove17BetaFolders_MovesTheSettingsIntoTheInstall(Form form)
        {
            var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // root keeps only the top folder shared with other products, old is the folder whose
            // contents move, and settings is the target path relative to the install folder.
            var (root, old, settings) = form == Form.ZenveTo
                ? ("SmarterTools", Path.Combine(programData, @"SmarterTools\SmarterMail"), @"Service\Settings")
                : ("EvbeDex", Path.Combine(programData, "EvbeDex", "SmarterMail"), Path.Combine("Service", "Settings"));
            root = Path.Combine(programData, root);
            // A unique install folder per run.
            var installDir = Path.Combine(Path.GetTempPath(), "install-" + Guid.NewGuid().ToString("N"));
            var moved = Path.Combine(installDir, settings);
            var installer = new Installer(form);
            // Action data is the product name and the install folder joined by '|'.
            var data = "SmarterMail|" + installDir;
            try
            {
                // The target exists but the old folder does not yet, so this run fails.
                Directory.CreateDirectory(moved);
                Assert.Equal(installer.Failed, installer.Run("InstallActionMove17BetaFolders", data));
                Directory.CreateDirectory(Path.Combine(old, "Domains"));
                Directory.CreateDirectory(Path.Combine(root, "SmarterTrack"));
                File.WriteAllText(Path.Combine(root, "SmarterTrack", "license.json"), "{}");
                File.WriteAllText(Path.Combine(old, "settings.json"), "{}");
                File.WriteAllText(Path.Combine(old, "Domains", "example.com.json"), "{}");
                // Naming the other product fails even though a folder by its name exists under
                // root, and that folder is left in place.
                Assert.Equal(installer.Failed, installer.Run("InstallActionMove17BetaFolders", "SmarterTrack|" + installDir));

                // Moves settings.json and the Domains subtree into the install's settings folder
                // and removes the old folder.
                Assert.Equal("Success", installer.Run("InstallActionMove17BetaFolders", data));
                Assert.True(File.Exists(Path.Combine(moved, "settings.json")) && File.Exists(Path.Combine(moved, "Domains", "example.com.json")));
                // Only the copied folder goes; other products' data beside it stays.
                Assert.False(Directory.Exists(old));
                Assert.True(File.Exists(Path.Combine(root, "SmarterTrack", "license.json")));

                // Settings already in the install are never overwritten.
                Directory.CreateDirectory(old);
                // settings.json now exists on both sides, so the run fails and the copy in the
                // install keeps its "{}" content.
                File.WriteAllText(Path.Combine(old, "settings.json"), "{\"old\":1}");
                Assert.Equal(installer.Failed, installer.Run("InstallActionMove17BetaFolders", data));
                Assert.Equal("{}", File.ReadAllText(Path.Combine(moved, "settings.json")));

                // A copy that meets an existing file keeps the old folder.
                File.Delete(Path.Combine(moved, "settings.json"));
                File.WriteAllText(Path.Combine(old, "extra.json"), "{}");
                File.WriteAllText(Path.Combine(moved, "extra.json"), "{}");
                // With settings.json no longer in the way, extra.json clashes instead; the two
                // forms report this with different result strings.
                Assert.Equal(form == Form.ZenveTo ? "Failure" : "NotExecuted", installer.Run("InstallActionMove17BetaFolders", data));
                Assert.True(File.Exists(Path.Combine(old, "settings.json")));
            }
            finally
            {
                // Where is lazy, so Directory.Exists is checked just before each delete; old is
                // visited before root, and a folder already removed with its parent is skipped.
                foreach (var folder in new[] { old, root, installDir }.Where(Directory.Exists))
                    Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void CustomAction1_SetsTheSecondPropertyFromTheFirst()
        {
            var installer = new Installer(Form.TortaNix);
            // With MY_PROPERTY unset, the second property becomes "Advanced"; the data is not
            // needed, as the run without data below also works.
            Assert.Equal("Success", installer.Run("CustomAction1", "data"));
            Assert.Equal("Advanced", installer["MY_SECOND_PROPERTY"]);
            installer["MY_PROPERTY"] = "set";
            // The same installer is reused, so only MY_PROPERTY differs between the two runs.
            installer.Run("CustomAction1");
            Assert.Equal("Installer", installer["MY_SECOND_PROPERTY"]);
        }

        [Fact]
        public void GetCustomActionData_ReadsTheSessionsData()
        {
            // The object initializer sets CustomActionData on the session before the handle is
            // read.
            var installer = new Installer(Form.TortaNix) { ["CustomActionData"] = "SmarterMail|C:\\Mail" };
            // The helper takes the session handle as a string and returns that session's
            // CustomActionData.
            Assert.Equal("SmarterMail|C:\\Mail", TortaNix.CAExtensions.GetCustomActionData(installer.Handle.ToString()));
        }
    }
}
