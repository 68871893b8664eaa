// Stand-in for IIS's Microsoft.Web.Administration (IIS is not on these machines and NuGet does not
// serve the assembly). It holds only the members this project calls, and works for real on an
// applicationHost.config in IIS's layout, read from %windir%/System32/inetsrv/config.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public class ServerManager : IDisposable
    {
        private readonly string _path;
        private XDocument _document;

        /// <summary>
        /// Finds applicationHost.config; throws when it is missing, as on a machine without IIS.
        /// </summary>
        public ServerManager()
        {
            _path = Path.Combine(Environment.GetEnvironmentVariable("windir") ?? "", "System32", "inetsrv", "config", "applicationHost.config");
            if (!File.Exists(_path))
                throw new FileNotFoundException("IIS is not installed: applicationHost.config was not found.", _path);
        }

        /// <summary>Read on first use, as IIS does, so it holds what other managers committed before.</summary>
        private XDocument Document => _document ?? (_document = XDocument.Load(_path, LoadOptions.SetBaseUri));

        private XElement ApplicationHost => ConfigurationElement.Child(Document.Root, "system.applicationHost");

        public SiteCollection Sites => new SiteCollection(ConfigurationElement.Child(ApplicationHost, "sites"));

        public ApplicationPoolCollection ApplicationPools => new ApplicationPoolCollection(ConfigurationElement.Child(ApplicationHost, "applicationPools"));

        public Configuration GetApplicationHostConfiguration() => new Configuration(Document.Root);

        /// <summary>Saves the file. As in IIS, this manager's configuration is read only from then on.</summary>
        public void CommitChanges()
        {
            Document.Save(_path);
            Document.Changing += (sender, e) => throw new InvalidOperationException("The configuration was committed and is read only; use a new ServerManager to change it.");
        }

        /// <summary>
        /// This body is empty in the stub. IIS's ServerManager releases the configuration it loaded
        /// here.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class Configuration
    {
        private readonly XElement _root;

        internal Configuration(XElement root) => _root = root;

        public SectionGroup RootSectionGroup => new SectionGroup(ConfigurationElement.Child(_root, "configSections"));

        /// <summary>Opens a section such as "system.webServer/proxy", created when absent.</summary>
        public ConfigurationSection GetSection(string sectionPath) => new ConfigurationSection(ConfigurationElement.Descend(_root, sectionPath));

        /// <summary>Opens the section under the location element for locationPath.</summary>
        public ConfigurationSection GetSection(string sectionPath, string locationPath)
        {
            var location = ConfigurationElement.Find(_root, "location", "path", locationPath);
            if (location == null)
            {
                location = new XElement("location", new XAttribute("path", locationPath));
                _root.Add(location);
            }
            return new ConfigurationSection(ConfigurationElement.Descend(location, sectionPath));
        }
    }

    public class ConfigurationElement
    {
        internal XElement Element { get; }

        internal ConfigurationElement(XElement element) => Element = element;

        /// <summary>
        /// Only the attributes written in the file are listed here. IIS also lists the attributes
        /// its schema defines, with their default values.
        /// </summary>
        public IEnumerable<ConfigurationAttribute> Attributes => Element.Attributes().Select(a => new ConfigurationAttribute(a.Name.LocalName, a.Value)).ToList();

        /// <summary>
        /// The getter returns the raw string, or null when the attribute is unset. IIS returns a
        /// typed value, such as a bool, a number or a TimeSpan, and gives the schema default when
        /// the attribute is unset.
        /// </summary>
        public object this[string attributeName]
        {
            get => Element.Attribute(attributeName)?.Value;
            set => SetAttributeValue(attributeName, value);
        }

        /// <summary>Writes the value as IIS does: true/false, hh:mm:ss, enum names.</summary>
        public void SetAttributeValue(string attributeName, object value)
        {
            string text;
            switch (value)
            {
                case bool flag:
                    text = flag ? "true" : "false";
                    break;
                case TimeSpan span:
                    text = span.ToString("c");
                    break;
                default:
                    text = Convert.ToString(value, CultureInfo.InvariantCulture);
                    break;
            }
            Element.SetAttributeValue(attributeName, text);
        }

        public ConfigurationElement GetChildElement(string elementName) => new ConfigurationElement(Child(Element, elementName));

        internal string GetString(string name, string defaultValue) => Element.Attribute(name)?.Value ?? defaultValue;

        internal bool GetBool(string name, bool defaultValue) => bool.TryParse(Element.Attribute(name)?.Value, out var value) ? value : defaultValue;

        internal TimeSpan GetTimeSpan(string name, TimeSpan defaultValue) => TimeSpan.TryParse(Element.Attribute(name)?.Value, CultureInfo.InvariantCulture, out var value) ? value : defaultValue;

        internal T GetEnum<T>(string name, T defaultValue) where T : struct => Enum.TryParse(Element.Attribute(name)?.Value, true, out T value) ? value : defaultValue;

        internal static XElement Child(XElement parent, string name)
        {
            var child = parent.Element(name);
            if (child == null)
            {
                child = new XElement(name);
                parent.Add(child);
            }
            return child;
        }

        internal static XElement Descend(XElement parent, string path) => path.Split('/').Aggregate(parent, Child);

        internal static XElement Find(XElement parent, string elementName, string attributeName, string value) =>
            parent.Elements(elementName).FirstOrDefault(e => (string)e.Attribute(attributeName) == value);
    }

    public class ConfigurationAttribute
    {
        internal ConfigurationAttribute(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public object Value { get; }
    }

    public class ConfigurationSection : ConfigurationElement
    {
        internal ConfigurationSection(XElement element) : base(element)
        {
        }

        public ConfigurationElementCollection GetCollection() => new ConfigurationElementCollection(Element);
    }

    /// <summary>
    /// Items of one element name under a parent element, e.g. the site elements under sites.
    /// </summary>
    public class ConfigurationElementCollectionBase<T> : IEnumerable<T> where T : ConfigurationElement
    {
        private readonly string _itemName;
        private readonly Func<XElement, T> _create;

        internal ConfigurationElementCollectionBase(XElement parent, string itemName, Func<XElement, T> create)
        {
            Parent = parent;
            _itemName = itemName;
            _create = create;
        }

        internal XElement Parent { get; }

        public int Count => Parent.Elements(_itemName).Count();

        public IEnumerator<T> GetEnumerator() => Parent.Elements(_itemName).Select(_create).ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Remove(T element) => element.Element.Remove();

        internal T Find(string attributeName, string value)
        {
            var element = ConfigurationElement.Find(Parent, _itemName, attributeName, value);
            return element == null ? null : _create(element);
        }

        /// <summary>Adds a new item after the last existing one, ahead of any defaults element.</summary>
        internal T Insert(XElement element)
        {
            var last = Parent.Elements(_itemName).LastOrDefault();
            if (last != null)
                last.AddAfterSelf(element);
            else
                Parent.AddFirst(element);
            return _create(element);
        }
    }

    /// <summary>The "add" entries of a section's collection.</summary>
    public class ConfigurationElementCollection : ConfigurationElementCollectionBase<ConfigurationElement>
    {
        internal ConfigurationElementCollection(XElement parent) : base(parent, "add", e => new ConfigurationElement(e))
        {
        }

        public ConfigurationElement CreateElement(string elementName) => new ConfigurationElement(new XElement(elementName));

        /// <summary>
        /// The element is appended at the end of the section with no check for a duplicate key. IIS
        /// rejects a duplicate collection entry.
        /// </summary>
        public void Add(ConfigurationElement element) => Parent.Add(element.Element);
    }

    public class SectionGroup : ConfigurationElement
    {
        internal SectionGroup(XElement element) : base(element)
        {
        }

        public SectionGroupCollection SectionGroups => new SectionGroupCollection(Element);

        public SectionDefinitionCollection Sections => new SectionDefinitionCollection(Element);
    }

    public class SectionGroupCollection : ConfigurationElementCollectionBase<SectionGroup>
    {
        internal SectionGroupCollection(XElement parent) : base(parent, "sectionGroup", e => new SectionGroup(e))
        {
        }

        public SectionGroup this[string name] => Find("name", name);
    }

    public class SectionDefinitionCollection : ConfigurationElementCollectionBase<SectionDefinition>
    {
        internal SectionDefinitionCollection(XElement parent) : base(parent, "section", e => new SectionDefinition(e))
        {
        }

        public SectionDefinition this[string name] => Find("name", name);

        public SectionDefinition Add(string name) => Insert(new XElement("section", new XAttribute("name", name)));
    }

    public class SectionDefinition : ConfigurationElement
    {
        internal SectionDefinition(XElement element) : base(element)
        {
        }

        public string OverrideModeDefault
        {
            get => GetString("overrideModeDefault", null);
            set => SetAttributeValue("overrideModeDefault", value);
        }

        public string AllowDefinition
        {
            get => GetString("allowDefinition", null);
            set => SetAttributeValue("allowDefinition", value);
        }
    }
}
