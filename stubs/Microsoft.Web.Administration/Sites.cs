// Stand-in for IIS's Microsoft.Web.Administration: sites, bindings, applications and virtual
// directories over system.applicationHost/sites. See ServerManager.cs.
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public enum ObjectState
    {
        Starting,
        Started,
        Stopping,
        Stopped,
        Unknown
    }

    public class SiteCollection : ConfigurationElementCollectionBase<Site>
    {
        internal SiteCollection(XElement sites) : base(sites, "site", e => new Site(e))
        {
        }

        public Site this[string name] => Find("name", name);

        /// <summary>
        /// Adds a site with the next free id, a root application whose root virtual directory is
        /// at physicalPath, and one binding.
        /// </summary>
        public Site Add(string name, string bindingProtocol, string bindingInformation, string physicalPath)
        {
            var id = this.Select(s => (long?)s.Id).Max() ?? 0;
            var site = Insert(new XElement("site",
                new XAttribute("name", name),
                new XAttribute("id", id + 1),
                new XElement("application", new XAttribute("path", "/"),
                    new XElement("virtualDirectory", new XAttribute("path", "/"), new XAttribute("physicalPath", physicalPath))),
                new XElement("bindings")));
            site.Bindings.Add(bindingInformation, bindingProtocol);
            return site;
        }
    }

    public class Site : ConfigurationElement
    {
        internal Site(XElement element) : base(element)
        {
        }

        public string Name => GetString("name", null);

        internal long Id => long.TryParse(GetString("id", null), out var id) ? id : 0;

        /// <summary>IIS starts every site whose serverAutoStart is not false.</summary>
        public ObjectState State => ServerAutoStart ? ObjectState.Started : ObjectState.Stopped;

        public bool ServerAutoStart
        {
            get => GetBool("serverAutoStart", true);
            set => SetAttributeValue("serverAutoStart", value);
        }

        public BindingCollection Bindings => new BindingCollection(Child(Element, "bindings"));

        public ApplicationCollection Applications => new ApplicationCollection(Element);

        public ApplicationDefaults ApplicationDefaults => new ApplicationDefaults(Child(Element, "applicationDefaults"));
    }

    public class ApplicationDefaults : ConfigurationElement
    {
        internal ApplicationDefaults(XElement element) : base(element)
        {
        }

        public string ApplicationPoolName
        {
            get => GetString("applicationPool", null);
            set => SetAttributeValue("applicationPool", value);
        }
    }

    public class BindingCollection : ConfigurationElementCollectionBase<Binding>
    {
        internal BindingCollection(XElement bindings) : base(bindings, "binding", e => new Binding(e))
        {
        }

        public Binding Add(string bindingInformation, string bindingProtocol) =>
            Insert(new XElement("binding", new XAttribute("protocol", bindingProtocol), new XAttribute("bindingInformation", bindingInformation)));
    }

    public class Binding : ConfigurationElement
    {
        internal Binding(XElement element) : base(element)
        {
        }

        public string BindingInformation => GetString("bindingInformation", "");

        /// <summary>True for "ip:port:host" information, as http, https and ftp bindings have.</summary>
        public bool IsIPPortHostBinding => EndPoint != null;

        public string Host => IsIPPortHostBinding ? BindingInformation.Substring(BindingInformation.LastIndexOf(':') + 1) : null;

        /// <summary>The address and port of an "ip:port:host" binding; "*" is 0.0.0.0.</summary>
        public IPEndPoint EndPoint
        {
            get
            {
                var information = BindingInformation;
                var hostSeparator = information.LastIndexOf(':');
                var portSeparator = hostSeparator > 0 ? information.LastIndexOf(':', hostSeparator - 1) : -1;
                if (portSeparator < 0 || !int.TryParse(information.Substring(portSeparator + 1, hostSeparator - portSeparator - 1), out var port))
                    return null;
                var ip = information.Substring(0, portSeparator).Trim('[', ']');
                if (ip == "*" || ip == "")
                    return new IPEndPoint(IPAddress.Any, port);
                return IPAddress.TryParse(ip, out var address) ? new IPEndPoint(address, port) : null;
            }
        }
    }

    public class ApplicationCollection : ConfigurationElementCollectionBase<Application>
    {
        internal ApplicationCollection(XElement site) : base(site, "application", e => new Application(e))
        {
        }

        /// <summary>The application at path, the root being "/". Null when absent.</summary>
        public Application this[string path] => Find("path", path);
    }

    public class Application : ConfigurationElement
    {
        internal Application(XElement element) : base(element)
        {
        }

        public string Path => GetString("path", null);

        /// <summary>Its own pool, else the site's applicationDefaults pool, else DefaultAppPool.</summary>
        public string ApplicationPoolName => GetString("applicationPool", null)
            ?? (string)Element.Parent?.Element("applicationDefaults")?.Attribute("applicationPool")
            ?? "DefaultAppPool";

        public VirtualDirectoryCollection VirtualDirectories => new VirtualDirectoryCollection(Element);
    }

    public class VirtualDirectoryCollection : ConfigurationElementCollectionBase<VirtualDirectory>
    {
        internal VirtualDirectoryCollection(XElement application) : base(application, "virtualDirectory", e => new VirtualDirectory(e))
        {
        }

        public VirtualDirectory this[string path] => Find("path", path);
    }

    public class VirtualDirectory : ConfigurationElement
    {
        internal VirtualDirectory(XElement element) : base(element)
        {
        }

        public string Path => GetString("path", null);

        public string PhysicalPath
        {
            get => GetString("physicalPath", null);
            set => SetAttributeValue("physicalPath", value);
        }
    }
}
