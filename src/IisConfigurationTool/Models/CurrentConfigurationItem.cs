/*
 * Holds one site's setup values and turns its binding into a browser address over http. A named
 * host wins; otherwise a wildcard IP becomes localhost; otherwise the IP itself is used.
 */
using System;
using System.Net.Sockets;
using static IisConfigurationTool.Config.SetupConfiguration;
using IisConfigurationTool.Logic;
using IisConfigurationTool.Models.Enums;
using Microsoft.Web.Administration;

namespace IisConfigurationTool.Models
{
    public class CurrentConfigurationItem
    {
        public ProductType Product { get; set; }
        public string InstallPath { get; set; }
        public string SiteName { get; set; }
        public string AppPool { get; set; }
        public string IpAddress { get; set; }
        /// <summary>
        /// Kept as text. CreateSite parses it with int.Parse, so a non-numeric value fails only
        /// there.
        /// </summary>
        public string Port { get; set; }
        public string Hostname { get; set; }
        public int BindingCount { get; set; }

        /// <summary>
        /// Builds the browser address from this item's own binding values.
        /// </summary>
        public string GetLaunchUrl()
        {
            return GetLaunchUrl(Hostname, Port, IpAddress);
        }

        public static string GetLaunchUrl(string hostName, string port, string ip)
        {
            string url;
            if (String.IsNullOrWhiteSpace(hostName))
            {
                if (ip.Contains("*"))
                {
                    url = "http://localhost:" + port;
                }
                else
                {
                    url = "http://" + ip + ":" + port;
                }
            }
            else
            {
                url = "http://" + hostName + ":" + port;
            }

            return url;
        }
    }
}
