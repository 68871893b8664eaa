/*
 * Builds a throwaway Windows directory holding an applicationHost.config made from the given XML
 * fragments. It points the windir environment variable at that directory and clears SiteCreation's
 * static _siteNames cache, so the code under test sees only this host's sites and pools. Config
 * re-reads the file so tests can check what the library committed. Disposing unsets windir and
 * deletes the directory, so any IIS call made afterwards finds no configuration.
 */
using System;
using System.IO;
using System.Reflection;
using IisConfigurationTool.Logic;
using Xunit;

// The tests share the process environment (windir, the registry, the pools' running state).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IisConfigurationTool.Tests
{
    /// <summary>
    /// A temporary windir holding an applicationHost.config in IIS's layout, with the given sites,
    /// pools and extra configuration. Each host stands for a fresh custom-action process: the
    /// library's cached site names are dropped.
    /// </summary>
    internal sealed class IisHost : IDisposable
    {
        /// <summary>
        /// One http site bound to all addresses on port 80 and using DefaultAppPool; the port-clash
        /// tests rely on its port 80.
        /// </summary>
        public const string DefaultSite =
            @"<site name=""Default Web Site"" id=""1"">
                <application path=""/"" applicationPool=""DefaultAppPool""><virtualDirectory path=""/"" physicalPath=""%SystemDrive%\inetpub\wwwroot"" /></application>
                <bindings><binding protocol=""http"" bindingInformation=""*:80:"" /></bindings>
              </site>";

        public const string DefaultPool = @"<add name=""DefaultAppPool"" />";

        /// <summary>
        /// sites, pools and extra are spliced verbatim into the XML, so each must be a well-formed
        /// fragment; extra lands inside system.webServer.
        /// </summary>
        public IisHost(string sites = DefaultSite, string pools = DefaultPool, string extra = "")
        {
            // A GUID in the name keeps every host's directory apart.
            Windir = Path.Combine(Path.GetTempPath(), "iis-" + Guid.NewGuid().ToString("N"));
            ConfigPath = Path.Combine(Windir, "System32", "inetsrv", "config", "applicationHost.config");
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, $@"<?xml version=""1.0"" encoding=""UTF-8""?>
<configuration>
  <configSections>
    <sectionGroup name=""system.applicationHost""><section name=""sites"" allowDefinition=""AppHostOnly"" overrideModeDefault=""Deny"" /></sectionGroup>
    <sectionGroup name=""system.webServer""><section name=""globalModules"" allowDefinition=""AppHostOnly"" overrideModeDefault=""Deny"" /></sectionGroup>
  </configSections>
  <system.applicationHost>
    <applicationPools>{pools}<applicationPoolDefaults managedRuntimeVersion=""v4.0""><processModel identityType=""ApplicationPoolIdentity"" /></applicationPoolDefaults></applicationPools>
    <sites>{sites}<siteDefaults /><applicationDefaults applicationPool=""DefaultAppPool"" /></sites>
  </system.applicationHost>
  <system.webServer>{extra}</system.webServer>
</configuration>");
            // Changing windir affects the whole process until Dispose clears it.
            Environment.SetEnvironmentVariable("windir", Windir);
            // Resets the private static by reflection; if the field is renamed, GetField returns
            // null and this line throws NullReferenceException.
            typeof(SiteCreation).GetField("_siteNames", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        public string Windir { get; }

        public string ConfigPath { get; }

        public string Config => File.ReadAllText(ConfigPath);

        /// <summary>
        /// The id is the absolute value of the name's hash. With pool null the root application has
        /// no applicationPool attribute and falls back to applicationDefaults' DefaultAppPool. more
        /// is inserted as raw attributes on the site element.
        /// </summary>
        public static string Site(string name, string physicalPath, string binding = "*:80:", string pool = null, string more = "") =>
            $@"<site name=""{name}"" id=""{Math.Abs(name.GetHashCode())}"" {more}>
                 <application path=""/""{(pool == null ? "" : $@" applicationPool=""{pool}""")}><virtualDirectory path=""/"" physicalPath=""{physicalPath}"" /></application>
                 <bindings><binding protocol=""http"" bindingInformation=""{binding}"" /></bindings>
               </site>";

        public void Dispose()
        {
            // windir is removed, not restored to any earlier value.
            Environment.SetEnvironmentVariable("windir", null);
            Directory.Delete(Windir, true);
        }
    }
}
