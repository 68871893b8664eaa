// Stand-in for IIS's Microsoft.Web.Administration: application pools over
// system.applicationHost/applicationPools. See ServerManager.cs.
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public enum ManagedPipelineMode
    {
        Integrated,
        Classic
    }

    public enum StartMode
    {
        OnDemand,
        AlwaysRunning
    }

    public enum ProcessModelIdentityType
    {
        LocalSystem,
        LocalService,
        NetworkService,
        SpecificUser,
        ApplicationPoolIdentity
    }

    public enum IdleTimeoutAction
    {
        Terminate,
        Suspend
    }

    public class ApplicationPoolCollection : ConfigurationElementCollectionBase<ApplicationPool>
    {
        internal ApplicationPoolCollection(XElement pools) : base(pools, "add", e => new ApplicationPool(e))
        {
        }

        public ApplicationPool this[string name] => Find("name", name);

        /// <summary>
        /// Nothing here checks for an existing pool of the same name; IIS refuses such an entry as
        /// a duplicate collection entry.
        /// </summary>
        public ApplicationPool Add(string name) => Insert(new XElement("add", new XAttribute("name", name)));
    }

    public class ApplicationPool : ConfigurationElement
    {
        /// <summary>
        /// The running state is the host's, not the file's: it lasts for the process and is shared
        /// by every ServerManager on the same applicationHost.config.
        /// </summary>
        private static readonly ConcurrentDictionary<string, ObjectState> RuntimeStates = new ConcurrentDictionary<string, ObjectState>(StringComparer.OrdinalIgnoreCase);

        internal ApplicationPool(XElement element) : base(element)
        {
        }

        public string Name => GetString("name", null);

        /// <summary>
        /// An unset attribute gives the fixed default written in this stub. The
        /// applicationPoolDefaults element, which IIS applies to every pool, is never read.
        /// </summary>
        public string ManagedRuntimeVersion
        {
            get => GetString("managedRuntimeVersion", "v4.0");
            set => SetAttributeValue("managedRuntimeVersion", value);
        }

        public ManagedPipelineMode ManagedPipelineMode
        {
            get => GetEnum("managedPipelineMode", ManagedPipelineMode.Integrated);
            set => SetAttributeValue("managedPipelineMode", value);
        }

        public bool AutoStart
        {
            get => GetBool("autoStart", true);
            set => SetAttributeValue("autoStart", value);
        }

        public StartMode StartMode
        {
            get => GetEnum("startMode", StartMode.OnDemand);
            set => SetAttributeValue("startMode", value);
        }

        /// <summary>
        /// Reading this property adds an empty processModel element when the pool has none, and
        /// that element is saved on the next commit. IIS leaves the file unchanged on a read.
        /// </summary>
        public ApplicationPoolProcessModel ProcessModel => new ApplicationPoolProcessModel(Child(Element, "processModel"));

        /// <summary>Started unless autoStart is false, as after IIS starts, until Stop or Start.</summary>
        public ObjectState State => RuntimeStates.TryGetValue(RuntimeKey, out var state) ? state : AutoStart ? ObjectState.Started : ObjectState.Stopped;

        public ObjectState Start() => RuntimeStates[RuntimeKey] = ObjectState.Started;

        /// <summary>Throws on a stopped pool, as IIS does (ERROR_SERVICE_NOT_ACTIVE).</summary>
        public ObjectState Stop() => State == ObjectState.Stopped
            ? throw new COMException("The service has not been started.", unchecked((int)0x80070426))
            : RuntimeStates[RuntimeKey] = ObjectState.Stopped;

        private string RuntimeKey => Element.Document?.BaseUri + "|" + Name;
    }

    public class ApplicationPoolProcessModel : ConfigurationElement
    {
        internal ApplicationPoolProcessModel(XElement element) : base(element)
        {
        }

        public ProcessModelIdentityType IdentityType
        {
            get => GetEnum("identityType", ProcessModelIdentityType.ApplicationPoolIdentity);
            set => SetAttributeValue("identityType", value);
        }

        public bool LoadUserProfile
        {
            get => GetBool("loadUserProfile", false);
            set => SetAttributeValue("loadUserProfile", value);
        }

        public TimeSpan IdleTimeout
        {
            get => GetTimeSpan("idleTimeout", TimeSpan.FromMinutes(20));
            set => SetAttributeValue("idleTimeout", value);
        }

        public IdleTimeoutAction IdleTimeoutAction
        {
            get => GetEnum("idleTimeoutAction", IdleTimeoutAction.Terminate);
            set => SetAttributeValue("idleTimeoutAction", value);
        }
    }
}
