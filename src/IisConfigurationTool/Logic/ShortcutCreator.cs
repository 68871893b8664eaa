/*
 * Writes an Internet shortcut (.url) into the shared Start menu programs folder that opens the
 * site's launch URL with an icon chosen by product. The icon path is built from the folder above
 * the running assembly, and any failure is logged and swallowed so site creation carries on.
 */
using System;
using System.IO;
using IisConfigurationTool.Models;
using IisConfigurationTool.Models.Enums;

namespace IisConfigurationTool.Logic
{
    public static class ShortcutCreator
    {
        public static void CreateShortcutFile(string url, CurrentConfigurationItem siteSettings)
        {
            try
            {
                IisConfigLog.Append("Creating shortcut file");
                var shortcutFilename = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
                    "SmarterMail", "SmarterMail Interface.url");
                var parentFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
                    "SmarterMail");
                var stDirInfo =
                    new DirectoryInfo(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location));
                var stParent = stDirInfo.Parent.FullName;
                // A parent folder ending in \bin (for example, an assembly in ...\bin\Debug) is
                // replaced by a fixed install folder, so the icon path then points there.
                if (stParent.EndsWith(@"\bin"))
                {
                    stParent = @"C:\Program Files (x86)\SmarterTools\SmarterMail\";
                }

                // Default icon, replaced for two of the product types below.
                var iconFilename = "SmarterMail.ico";
                if (siteSettings.Product == ProductType.SmarterStats)
                {
                    iconFilename = "SmarterStats.ico";
                }
                else if (siteSettings.Product == ProductType.SmarterTrack)
                {
                    iconFilename = "SmarterTrack.ico";
                }

                var ico = Path.Combine(stParent, "Resources", iconFilename);

                // INI-style [InternetShortcut] section; IconIndex 0 picks the first icon in the
                // .ico file.
                var shortcutSb = new System.Text.StringBuilder();
                shortcutSb.AppendLine("[InternetShortcut]");
                shortcutSb.AppendLine($"URL={url}");
                shortcutSb.AppendLine($"WorkingDirectory={parentFolder}");
                shortcutSb.AppendLine($"IconIndex=0");
                shortcutSb.AppendLine($"IconFile={ico}");
                IisConfigLog.Append($"Writing {shortcutFilename}\r\n{shortcutSb.ToString()}");
                File.WriteAllText(shortcutFilename, shortcutSb.ToString());
            }
            catch (Exception ex)
            {
                IisConfigLog.AppendException(ex);
            }
        }
    }
}
