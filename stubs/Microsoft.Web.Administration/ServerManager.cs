// Stand-in for IIS's configuration API (Microsoft.Web.Administration), which needs IIS and is not
// served here. It holds only the types and members that ProxyHelperManaged calls. ServerManager
// loads an XML file shaped like applicationHost.config, named by the environment variable
// IIS_APPHOST_CONFIG; edits change that loaded copy and CommitChanges writes it back. Start and
// Stop of a site or a pool are written to the file at once, as the attribute "state".
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public enum ObjectState
    {
        Started = 1,
        Stopped = 3,
    }

    [Flags]
    public enum SslFlags
    {
        None = 0,
        Sni = 1,
    }

    public enum ManagedPipelineMode
    {
        Integrated = 0,
        Classic = 1,
    }

    public enum StartMode
    {
        OnDemand = 0,
        AlwaysRunning = 1,
    }

    public enum IdleTimeoutAction
    {
        Terminate = 0,
        Suspend = 1,
    }

    public enum ProcessModelIdentityType
    {
        ApplicationPoolIdentity = 4,
        SpecificUser = 3,
    }

    public class ServerManager
        : IDisposable
    {
        private readonly string configPath;
        private readonly XDocument document;

        public ServerManager()
        {
            configPath = Environment.GetEnvironmentVariable("IIS_APPHOST_CONFIG");
            document = XDocument.Load(configPath);
            var host = ConfigurationElement.ChildOf(document.Root, "system.applicationHost");
            Sites = new SiteCollection(this, ConfigurationElement.ChildOf(host, "sites"));
            ApplicationPools = new ApplicationPoolCollection(this, ConfigurationElement.ChildOf(host, "applicationPools"));
        }

        public SiteCollection Sites { get; }

        public ApplicationPoolCollection ApplicationPools { get; }

        public void CommitChanges()
        {
            document.Save(configPath);
        }

        /// <summary>
        /// The loaded copy is plain XML, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }

        public Configuration GetApplicationHostConfiguration()
        {
            return new Configuration(this, document.Root);
        }

        /// <summary>
        /// Sets the state of a site or pool in this copy and in the stored file, leaving the
        /// file's other content as it was stored.
        /// </summary>
        internal void RecordState(XElement Element, ObjectState State)
        {
            Element.SetAttributeValue("state", State);
            var stored = XDocument.Load(configPath);
            foreach (var candidate in stored.Root.Descendants(Element.Name))
            {
                if (candidate.Parent.Name == Element.Parent.Name && (string)candidate.Attribute("name") == (string)Element.Attribute("name"))
                {
                    candidate.SetAttributeValue("state", State);
                }
            }
            stored.Save(configPath);
        }
    }

    public class ConfigurationElement
    {
        internal readonly ServerManager Manager;
        internal readonly XElement Element;

        internal ConfigurationElement(ServerManager Manager, XElement Element)
        {
            this.Manager = Manager;
            this.Element = Element;
        }

        public object this[string AttributeName]
        {
            get { return GetAttributeValue(AttributeName); }
            set { SetAttributeValue(AttributeName, value); }
        }

        /// <summary>
        /// Returns the attribute's text, or null when the attribute is absent. The real API instead
        /// returns the value in its schema type (for example a bool for "enabled") and gives the
        /// schema default for an unset attribute. That is why the tests here compare against the
        /// strings "true" and "false".
        /// </summary>
        public object GetAttributeValue(string AttributeName)
        {
            return (string)Element.Attribute(AttributeName);
        }

        /// <summary>
        /// Writes any attribute name as text, and a null value removes the attribute. The real API
        /// checks the name against the configuration schema and throws for one it does not define.
        /// </summary>
        public void SetAttributeValue(string AttributeName, object Value)
        {
            if (Value is bool)
            {
                Value = (bool)Value ? "true" : "false";
            }
            Element.SetAttributeValue(AttributeName, Value == null ? null : Convert.ToString(Value, CultureInfo.InvariantCulture));
        }

        protected T Get<T>(string AttributeName, T Default)
        {
            var value = (string)Element.Attribute(AttributeName);
            if (value == null)
            {
                return Default;
            }
            if (typeof(T).IsEnum)
            {
                return (T)Enum.Parse(typeof(T), value, true);
            }
            if (typeof(T) == typeof(TimeSpan))
            {
                return (T)(object)TimeSpan.Parse(value, CultureInfo.InvariantCulture);
            }
            return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns the first child element of that name, adding it when there is none.
        /// </summary>
        internal static XElement ChildOf(XElement Parent, string Name)
        {
            var child = Parent.Element(Name);
            if (child == null)
            {
                child = new XElement(Name);
                Parent.Add(child);
            }
            return child;
        }
    }

    /// <summary>
    /// The child elements of one name under an element. Enumeration walks a snapshot, so items
    /// can be removed while it runs.
    /// </summary>
    public abstract class ConfigurationElementCollectionBase<T>
        : IEnumerable<T>
        where T : ConfigurationElement
    {
        internal readonly ServerManager Manager;
        private readonly XElement Element;
        private readonly string itemName;
        private readonly string keyName;

        internal ConfigurationElementCollectionBase(ServerManager Manager, XElement Element, string ItemName, string KeyName)
        {
            this.Manager = Manager;
            this.Element = Element;
            itemName = ItemName;
            keyName = KeyName;
        }

        protected abstract T CreateItem(XElement ItemElement);

        public int Count
        {
            get { return Items().Count; }
        }

        public T this[int Index]
        {
            get { return Items()[Index]; }
        }

        public void Remove(T Item)
        {
            Item.Element.Remove();
        }

        public void Clear()
        {
            Element.Elements(itemName).Remove();
        }

        public IEnumerator<T> GetEnumerator()
        {
            return Items().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// The item whose key (its name or path) has that value, or null when there is none.
        /// </summary>
        public T this[string Key]
        {
            get
            {
                foreach (var item in Element.Elements(itemName))
                {
                    if ((string)item.Attribute(keyName) == Key)
                    {
                        return CreateItem(item);
                    }
                }
                return null;
            }
        }

        protected T AddItem()
        {
            var item = new XElement(itemName);
            Element.Add(item);
            return CreateItem(item);
        }

        private List<T> Items()
        {
            var items = new List<T>();
            foreach (var item in Element.Elements(itemName))
            {
                items.Add(CreateItem(item));
            }
            return items;
        }
    }

    public class SiteCollection
        : ConfigurationElementCollectionBase<Site>
    {
        internal SiteCollection(ServerManager Manager, XElement Element)
            : base(Manager, Element, "site", "name")
        {
        }

        protected override Site CreateItem(XElement ItemElement)
        {
            return new Site(Manager, ItemElement);
        }
    }

    /// <summary>
    /// A site or pool: Start and Stop take effect at once. One with no recorded state is Started.
    /// </summary>
    public class StartableElement
        : ConfigurationElement
    {
        internal StartableElement(ServerManager Manager, XElement Element)
            : base(Manager, Element)
        {
        }

        public ObjectState State
        {
            get { return Get<ObjectState>("state", ObjectState.Started); }
        }

        public void Start()
        {
            Manager.RecordState(Element, ObjectState.Started);
        }

        public void Stop()
        {
            Manager.RecordState(Element, ObjectState.Stopped);
        }
    }

    public class Site
        : StartableElement
    {
        internal Site(ServerManager Manager, XElement Element)
            : base(Manager, Element)
        {
        }

        public string Name
        {
            get { return Get<string>("name", null); }
            set { SetAttributeValue("name", value); }
        }

        public long Id
        {
            get { return Get<long>("id", 0); }
        }

        public BindingCollection Bindings
        {
            get { return new BindingCollection(Manager, ChildOf(Element, "bindings")); }
        }

        public ApplicationCollection Applications
        {
            get { return new ApplicationCollection(Manager, Element); }
        }
    }

    public class BindingCollection
        : ConfigurationElementCollectionBase<Binding>
    {
        internal BindingCollection(ServerManager Manager, XElement Element)
            : base(Manager, Element, "binding", "bindingInformation")
        {
        }

        public Binding Add(string BindingInformation, string BindingProtocol)
        {
            var binding = AddItem();
            binding.Protocol = BindingProtocol;
            binding.SetAttributeValue("bindingInformation", BindingInformation);
            return binding;
        }

        public Binding Add(string BindingInformation, byte[] CertificateHash, string CertificateStoreName)
        {
            var binding = Add(BindingInformation, "https");
            binding.SetAttributeValue("certificateHash", CertificateHash == null ? null : Convert.ToHexString(CertificateHash));
            binding.SetAttributeValue("certificateStoreName", CertificateStoreName);
            return binding;
        }

        public Binding Add(string BindingInformation, byte[] CertificateHash, string CertificateStoreName, SslFlags SslFlags)
        {
            var binding = Add(BindingInformation, CertificateHash, CertificateStoreName);
            binding.SetAttributeValue("sslFlags", SslFlags);
            return binding;
        }

        protected override Binding CreateItem(XElement ItemElement)
        {
            return new Binding(Manager, ItemElement);
        }
    }

    public class Binding
        : ConfigurationElement
    {
        internal Binding(ServerManager Manager, XElement Element)
            : base(Manager, Element)
        {
        }

        public string Protocol
        {
            get { return Get<string>("protocol", null); }
            set { SetAttributeValue("protocol", value); }
        }

        public string BindingInformation
        {
            get { return Get<string>("bindingInformation", null); }
        }

        public SslFlags SslFlags
        {
            get { return Get<SslFlags>("sslFlags", SslFlags.None); }
        }

        public byte[] CertificateHash
        {
            get
            {
                var hash = Get<string>("certificateHash", null);
                return hash == null ? null : Convert.FromHexString(hash);
            }
        }

        public string CertificateStoreName
        {
            get { return Get<string>("certificateStoreName", null); }
        }

        /// <summary>
        /// The address and port of the binding information "address:port:host"; "*" is any
        /// address.
        /// </summary>
        public IPEndPoint EndPoint
        {
            get
            {
                var information = BindingInformation;
                var hostStart = information.LastIndexOf(':');
                var portStart = information.LastIndexOf(':', hostStart - 1);
                var address = information.Substring(0, portStart);
                var port = int.Parse(information.Substring(portStart + 1, hostStart - portStart - 1), CultureInfo.InvariantCulture);
                return new IPEndPoint(address == "*" ? IPAddress.Any : IPAddress.Parse(address), port);
            }
        }
    }

    public class ApplicationCollection
        : ConfigurationElementCollectionBase<Application>
    {
        internal ApplicationCollection(ServerManager Manager, XElement Element)
            : base(Manager, Element, "application", "path")
        {
        }

        protected override Application CreateItem(XElement ItemElement)
        {
            return new Application(Manager, ItemElement);
        }
    }

    public class Application
        : ConfigurationElement
    {
        internal Application(ServerManager Manager, XElement Element)
            : base(Manager, Element)
        {
        }

        public string Path
        {
            get { return Get<string>("path", null); }
        }

        public string ApplicationPoolName
        {
            get { return Get<string>("applicationPool", null); }
            set { SetAttributeValue("applicationPool", value); }
        }

        public VirtualDirectoryCollection VirtualDirectories
        {
            get { return new VirtualDirectoryCollection(Manager, Element); }
        }
    }

    public class VirtualDirectoryCollection
        : ConfigurationElementCollectionBase<VirtualDirectory>
    {
        internal VirtualDirectoryCollection(ServerManager Manager, XElement Element)
            : base(Manager, Element, "virtualDirectory", "path")
        {
        }

        protected override VirtualDirectory CreateItem(XElement ItemElement)
        {
            return new VirtualDirectory(Manager, ItemElement);
        }
    }

    public class VirtualDirectory
        : ConfigurationElement
    {
        internal VirtualDirectory(ServerManager Manager, XElement Element)
            : base(Manager, Element)
        {
        }

        public string Path
        {
            get { return Get<string>("path", null); }
            set { SetAttributeValue("path", value); }
        }

        public string PhysicalPath
        {
            get { return Get<string>("physicalPath", null); }
            set { SetAttributeValue("physicalPath", value); }
        }
    }

    public class ApplicationPoolCollection
        : ConfigurationElementCollectionBase<ApplicationPool>
    {
        internal ApplicationPoolCollection(ServerManager Manager, XElement Element)
            : base(Manager, Element, "add", "name")
        {
        }

        /// <summary>
        /// Adds an entry even when that name is already present; the real collection refuses a
        /// duplicate key.
        /// </summary>
        public ApplicationPool Add(string Name)
        {
            var pool = AddItem();
            pool.Name = Name;
            return pool;
        }

        protected override ApplicationPool CreateItem(XElement ItemElement)
        {
            return new ApplicationPool(Manager, ItemElement);
        }
    }

    public class ApplicationPool
        : StartableElement
    {
        internal ApplicationPool(ServerManager Manager, XElement Element)
            : base(Manager, Element)
        {
        }

        public string Name
        {
            get { return Get<string>("name", null); }
            set { SetAttributeValue("name", value); }
        }

        public ManagedPipelineMode ManagedPipelineMode
        {
            get { return Get<ManagedPipelineMode>("managedPipelineMode", ManagedPipelineMode.Integrated); }
            set { SetAttributeValue("managedPipelineMode", value); }
        }

        public bool Enable32BitAppOnWin64
        {
            get { return Get<bool>("enable32BitAppOnWin64", false); }
            set { SetAttributeValue("enable32BitAppOnWin64", value); }
        }

        public string ManagedRuntimeVersion
        {
            get { return Get<string>("managedRuntimeVersion", null); }
            set { SetAttributeValue("managedRuntimeVersion", value); }
        }

        public bool AutoStart
        {
            get { return Get<bool>("autoStart", true); }
            set { SetAttributeValue("autoStart", value); }
        }

        public StartMode StartMode
        {
            get { return Get<StartMode>("startMode", StartMode.OnDemand); }
            set { SetAttributeValue("startMode", value); }
        }

        public ProcessModel ProcessModel
        {
            get { return new ProcessModel(Manager, ChildOf(Element, "processModel")); }
        }

        public ApplicationPoolRecycling Recycling
        {
            get { return new ApplicationPoolRecycling(Manager, ChildOf(Element, "recycling")); }
        }
    }

    public class ProcessModel
        : ConfigurationElement
    {
        internal ProcessModel(ServerManager Manager, XElement Element)
            : base(Manager, Element)
        {
        }

        public bool LoadUserProfile
        {
            get { return Get<bool>("loadUserProfile", false); }
            set { SetAttributeValue("loadUserProfile", value); }
        }

        public TimeSpan IdleTimeout
        {
            get { return Get<TimeSpan>("idleTimeout", TimeSpan.FromMinutes(20)); }
            set { SetAttributeValue("idleTimeout", value); }
        }

        public IdleTimeoutAction IdleTimeoutAction
        {
            get { return Get<IdleTimeoutAction>("idleTimeoutAction", IdleTimeoutAction.Terminate); }
            set { SetAttributeValue("idleTimeoutAction", value); }
        }

        public ProcessModelIdentityType IdentityType
        {
            get { return Get<ProcessModelIdentityType>("identityType", ProcessModelIdentityType.ApplicationPoolIdentity); }
            set { SetAttributeValue("identityType", value); }
        }

        public string UserName
        {
            get { return Get<string>("userName", null); }
            set { SetAttributeValue("userName", value); }
        }

        public string Password
        {
            get { return Get<string>("password", null); }
            set { SetAttributeValue("password", value); }
        }
    }

    public class ApplicationPoolRecycling
        : ConfigurationElement
    {
        internal ApplicationPoolRecycling(ServerManager Manager, XElement Element)
            : base(Manager, Element)
        {
        }

        public ApplicationPoolPeriodicRestart PeriodicRestart
        {
            get { return new ApplicationPoolPeriodicRestart(Manager, ChildOf(Element, "periodicRestart")); }
        }
    }

    public class ApplicationPoolPeriodicRestart
        : ConfigurationElement
    {
        internal ApplicationPoolPeriodicRestart(ServerManager Manager, XElement Element)
            : base(Manager, Element)
        {
        }

        public TimeSpan Time
        {
            get { return Get<TimeSpan>("time", TimeSpan.FromMinutes(1740)); }
            set { SetAttributeValue("time", value); }
        }
    }

    public class Configuration
        : ConfigurationElement
    {
        internal Configuration(ServerManager Manager, XElement Element)
            : base(Manager, Element)
        {
        }

        /// <summary>
        /// The section's element under &lt;location path="LocationPath"&gt;, added when missing.
        /// </summary>
        public ConfigurationElement GetSection(string SectionPath, string LocationPath)
        {
            XElement section = null;
            foreach (var location in Element.Elements("location"))
            {
                if ((string)location.Attribute("path") == LocationPath)
                {
                    section = location;
                }
            }
            if (section == null)
            {
                section = new XElement("location", new XAttribute("path", LocationPath));
                Element.Add(section);
            }
            // Each part of the section path becomes a nested element, created when missing, so any
            // path is accepted. The real API throws for a section its schema does not define.
            foreach (var part in SectionPath.Split('/'))
            {
                section = ChildOf(section, part);
            }
            return new ConfigurationElement(Manager, section);
        }
    }
}
