// Stand-in for IIS's Microsoft.Web.Administration, which is not to be had here: no web server is run.
// It keeps the sites and app pools that ADCS manages in applicationHost.config beside the running
// program; each new ServerManager reads that file and CommitChanges writes it, so a later run sees
// what an earlier one made. Only the members that ADCS calls are here.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    /// <summary>
    /// This enum holds only LocalSystem, while the real IIS enum also has ApplicationPoolIdentity,
    /// LocalService, NetworkService and SpecificUser.
    /// </summary>
    public enum ProcessModelIdentityType
    {
        LocalSystem
    }

    public sealed class ServerManager : IDisposable
    {
        private static readonly string ConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "applicationHost.config");
        private readonly XDocument _config;

        public ServerManager()
        {
            _config = File.Exists(ConfigPath)
                ? XDocument.Load(ConfigPath)
                : new XDocument(new XElement("configuration", new XElement("applicationPools"), new XElement("sites")));
            Sites = new SiteCollection(_config.Root.Element("sites"));
            ApplicationPools = new ApplicationPoolCollection(_config.Root.Element("applicationPools"));
        }

        public SiteCollection Sites { get; }
        public ApplicationPoolCollection ApplicationPools { get; }

        public void CommitChanges()
        {
            _config.Save(ConfigPath);
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// A named entry of applicationHost.config; its settings are the element's attributes
    /// </summary>
    public abstract class ConfigurationElement
    {
        protected ConfigurationElement(XElement element)
        {
            Element = element;
        }

        internal XElement Element { get; }

        protected string this[string attribute]
        {
            get { return (string) Element.Attribute(attribute); }
            set { Element.SetAttributeValue(attribute, value); }
        }

        internal static XElement Find(XElement collection, string name)
        {
            return collection.Elements().FirstOrDefault(e => (string) e.Attribute("name") == name);
        }
    }

    public class SiteCollection
    {
        private readonly XElement _sites;

        internal SiteCollection(XElement sites)
        {
            _sites = sites;
        }

        public Site this[string name]
        {
            get
            {
                var element = ConfigurationElement.Find(_sites, name);
                return element == null ? null : new Site(element);
            }
        }

        public Site Add(string name, string bindingProtocol, string bindingInformation, string physicalPath)
        {
            var element = new XElement("site", new XAttribute("name", name),
                new XElement("binding", new XAttribute("protocol", bindingProtocol), new XAttribute("bindingInformation", bindingInformation)),
                new XElement("virtualDirectory", new XAttribute("physicalPath", physicalPath)),
                new XElement("applicationDefaults"),
                new XElement("traceFailedRequestsLogging"));
            _sites.Add(element);
            return new Site(element);
        }

        public void Remove(Site site)
        {
            site.Element.Remove();
        }
    }

    public class Site : ConfigurationElement
    {
        internal Site(XElement element) : base(element)
        {
            ApplicationDefaults = new ApplicationDefaults(element.Element("applicationDefaults"));
            TraceFailedRequestsLogging = new TraceFailedRequestsLogging(element.Element("traceFailedRequestsLogging"));
        }

        public ApplicationDefaults ApplicationDefaults { get; }
        public TraceFailedRequestsLogging TraceFailedRequestsLogging { get; }
    }

    public class ApplicationDefaults : ConfigurationElement
    {
        internal ApplicationDefaults(XElement element) : base(element)
        {
        }

        public string ApplicationPoolName
        {
            get { return this["applicationPool"]; }
            set { this["applicationPool"] = value; }
        }
    }

    public class TraceFailedRequestsLogging : ConfigurationElement
    {
        internal TraceFailedRequestsLogging(XElement element) : base(element)
        {
        }

        public bool Enabled
        {
            get { return this["enabled"] == "true"; }
            set { this["enabled"] = value ? "true" : "false"; }
        }

        public string Directory
        {
            get { return this["directory"]; }
            set { this["directory"] = value; }
        }
    }

    public class ApplicationPoolCollection
    {
        private readonly XElement _pools;

        internal ApplicationPoolCollection(XElement pools)
        {
            _pools = pools;
        }

        public ApplicationPool this[string name]
        {
            get
            {
                var element = ConfigurationElement.Find(_pools, name);
                return element == null ? null : new ApplicationPool(element);
            }
        }

        public ApplicationPool Add(string name)
        {
            var element = new XElement("add", new XAttribute("name", name), new XElement("processModel"));
            _pools.Add(element);
            return new ApplicationPool(element);
        }
    }

    public class ApplicationPool : ConfigurationElement
    {
        internal ApplicationPool(XElement element) : base(element)
        {
            ProcessModel = new ProcessModel(element.Element("processModel"));
        }

        public ProcessModel ProcessModel { get; }

        /// <summary>
        /// An unset autoStart attribute reads as false here, whereas IIS treats a pool without it
        /// as auto-starting.
        /// </summary>
        public bool AutoStart
        {
            get { return this["autoStart"] == "true"; }
            set { this["autoStart"] = value ? "true" : "false"; }
        }

        public string ManagedRuntimeVersion
        {
            get { return this["managedRuntimeVersion"]; }
            set { this["managedRuntimeVersion"] = value; }
        }

        public void Delete()
        {
            Element.Remove();
        }
    }

    public class ProcessModel : ConfigurationElement
    {
        internal ProcessModel(XElement element) : base(element)
        {
        }

        /// <summary>
        /// Reading an unset identityType throws here, because Enum.Parse is given null. IIS would
        /// instead report its default, ApplicationPoolIdentity.
        /// </summary>
        public ProcessModelIdentityType IdentityType
        {
            get { return (ProcessModelIdentityType) Enum.Parse(typeof(ProcessModelIdentityType), this["identityType"]); }
            set { this["identityType"] = value.ToString(); }
        }
    }
}
