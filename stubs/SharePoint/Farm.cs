// Stands in for SharePoint 2010's object model: the farm, its server, web service, web applications,
// web.config modifications and feature definitions. In memory, one farm per application domain.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Reflection;
using System.Web;
using System.Xml;

namespace Microsoft.SharePoint.Administration
{
    public class SPPersistedObject
    {
        private readonly Hashtable _properties = new Hashtable();

        /// <summary>
        /// A fresh Guid for each object made, so ids differ in every application domain; SharePoint
        /// reads them from the configuration database and keeps them.
        /// </summary>
        public Guid Id { get; } = Guid.NewGuid();

        public string Name { get; internal set; }

        public Hashtable Properties { get { return _properties; } }

        public SPPersistedObject Parent { get; internal set; }

        /// <summary>Nothing to persist: the objects live in memory.</summary>
        public virtual void Update()
        {
        }

        internal static string WebRoot
        {
            get { return System.Web.Hosting.HostingEnvironment.IsHosted ? HttpRuntime.AppDomainAppPath : null; }
        }
    }

    /// <summary>
    /// Built on first use: one local server, the content web service with one web application whose
    /// site collection at "/" has a root web holding the custom list "Pictures" (Lists/Pictures,
    /// attachments enabled), and the administration web application.
    /// </summary>
    public sealed class SPFarm : SPPersistedObject
    {
        private static readonly object Lock = new object();
        private static SPFarm _local;
        private readonly List<SPServer> _servers = new List<SPServer>();
        private readonly List<SPService> _services = new List<SPService>();
        private SPFeatureDefinitionCollection _features;
        internal SPWebService Content, Admin;

        private SPFarm()
        {
            Name = "SharePoint_Config";
            Servers = new SPServerCollection(_servers);
            Services = new SPServiceCollection(_services);
        }

        /// <summary>
        /// SharePoint gives null on a server that has joined no farm, but this stub always builds
        /// one, the first time any thread asks.
        /// </summary>
        public static SPFarm Local
        {
            get
            {
                lock (Lock)
                {
                    if (_local == null)
                    {
                        var farm = new SPFarm();
                        farm._servers.Add(new SPServer { Name = Environment.MachineName, Role = SPServerRole.Application, Parent = farm });
                        farm.Content = new SPWebService(farm);
                        farm._services.Add(farm.Content);
                        var web = new SPSite(new SPWebApplication(farm.Content, "SharePoint - 80"), "Team Site").RootWeb;
                        new SPList(web, "Pictures", "Lists/Pictures").EnableAttachments = true;
                        farm.Admin = new SPWebService(farm);
                        new SPSite(new SPAdministrationWebApplication(farm.Admin), "Central Administration");
                        _local = farm;
                    }
                    return _local;
                }
            }
        }

        public SPServerCollection Servers { get; }

        public SPServiceCollection Services { get; }

        /// <summary>Read once from FEATURES/*/Feature.xml under the web root; none when not hosted.</summary>
        public SPFeatureDefinitionCollection FeatureDefinitions
        {
            get
            {
                if (_features == null)
                {
                    var defs = new List<SPFeatureDefinition>();
                    // Only folders under the web root are read, once per farm; SharePoint lists
                    // every feature installed in the farm, including ones added later.
                    var dir = WebRoot == null ? null : Path.Combine(WebRoot, "FEATURES");
                    if (dir != null && Directory.Exists(dir))
                    {
                        foreach (var sub in Directory.GetDirectories(dir))
                        {
                            var file = Path.Combine(sub, "Feature.xml");
                            if (File.Exists(file))
                                defs.Add(new SPFeatureDefinition(file));
                        }
                    }
                    _features = new SPFeatureDefinitionCollection(defs);
                }
                return _features;
            }
        }
    }

    public enum SPServerRole
    {
        Invalid,
        WebFrontEnd,
        Application,
        SingleServer
    }

    public sealed class SPServer : SPPersistedObject
    {
        internal SPServer()
        {
        }

        public static SPServer Local { get { return SPFarm.Local.Servers[0]; } }

        public SPServerRole Role { get; internal set; }
    }

    public sealed class SPServerCollection : ReadOnlyCollection<SPServer>
    {
        internal SPServerCollection(IList<SPServer> list) : base(list)
        {
        }
    }

    public class SPService : SPPersistedObject
    {
        internal SPService()
        {
        }
    }

    public sealed class SPServiceCollection : ReadOnlyCollection<SPService>
    {
        internal SPServiceCollection(IList<SPService> list) : base(list)
        {
        }
    }

    public sealed class SPWebService : SPService
    {
        private readonly List<SPWebApplication> _apps = new List<SPWebApplication>();
        private readonly Dictionary<string, List<SPWebConfigModification>> _applied = new Dictionary<string, List<SPWebConfigModification>>();

        internal SPWebService(SPFarm farm)
        {
            Parent = farm;
            WebApplications = new SPWebApplicationCollection(_apps);
        }

        public static SPWebService ContentService { get { return SPFarm.Local.Content; } }

        public SPWebApplicationCollection WebApplications { get; }

        internal void Add(SPWebApplication app)
        {
            _apps.Add(app);
        }

        /// <summary>
        /// Writes each web application's modifications, as its last Update saved them, into the
        /// web.config in each of its IIS settings folders: an EnsureChildNode adds Value under Path
        /// unless Path already has a child matching Name; the nodes of modifications removed since
        /// the last apply are removed. Other types are not applied.
        /// </summary>
        public void ApplyWebConfigModifications()
        {
            // Runs at once on this machine and edits the files in place; SharePoint schedules a
            // timer job that applies the modifications on every web front end.
            foreach (var app in _apps)
            {
                foreach (var iis in app.IisSettings.Values)
                {
                    var file = Path.Combine(iis.Path.FullName, "web.config");
                    if (!File.Exists(file))
                        continue;
                    List<SPWebConfigModification> applied;
                    if (!_applied.TryGetValue(file, out applied))
                        _applied[file] = applied = new List<SPWebConfigModification>();
                    var doc = new XmlDocument();
                    doc.Load(file);
                    foreach (var mod in applied)
                    {
                        var parent = doc.SelectSingleNode(mod.Path);
                        var node = parent == null || app.SavedModifications.Contains(mod) ? null : parent.SelectSingleNode(mod.Name);
                        if (node != null)
                            parent.RemoveChild(node);
                    }
                    applied.Clear();
                    foreach (var mod in app.SavedModifications)
                    {
                        if (mod.Type != SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode)
                            continue;
                        var parent = doc.SelectSingleNode(mod.Path);
                        if (parent == null)
                            throw new SPException(SPResource.GetString("WebConfigModNodeNotFound", file, mod.Path));
                        if (parent.SelectSingleNode(mod.Name) == null)
                        {
                            var fragment = doc.CreateDocumentFragment();
                            fragment.InnerXml = mod.Value;
                            parent.AppendChild(fragment);
                        }
                        applied.Add(mod);
                    }
                    doc.Save(file);
                }
            }
        }
    }

    public sealed class SPWebApplicationCollection : ReadOnlyCollection<SPWebApplication>
    {
        internal SPWebApplicationCollection(IList<SPWebApplication> list) : base(list)
        {
        }
    }

    /// <summary>
    /// IisSettings[SPUrlZone.Default].Path starts at the web root (the current directory when not
    /// hosted); set it to another folder to have ApplyWebConfigModifications edit that folder's web.config.
    /// </summary>
    public class SPWebApplication : SPPersistedObject
    {
        private readonly List<SPSite> _sites = new List<SPSite>();

        internal SPWebApplication(SPWebService service, string name)
        {
            Name = name;
            Parent = service;
            service.Add(this);
            Sites = new SPSiteCollection(_sites);
            IisSettings = new Dictionary<SPUrlZone, SPIisSettings>
            {
                { SPUrlZone.Default, new SPIisSettings { Path = new DirectoryInfo(WebRoot ?? Environment.CurrentDirectory) } }
            };
            // Only eight extensions, where SharePoint's default blocked list is far longer.
            foreach (var ext in "exe bat cmd dll vbs asp aspx ashx".Split(' '))
                BlockedFileExtensions.Add(ext);
        }

        /// <summary>scheme://host:port of the current request, or http://localhost without one.</summary>
        internal static string RootUrl
        {
            get
            {
                var context = HttpContext.Current;
                return context == null ? "http://localhost" : context.Request.Url.GetLeftPart(UriPartial.Authority);
            }
        }

        public SPSiteCollection Sites { get; }

        public SPAlternateUrlCollection AlternateUrls
        {
            // Built anew on each read from the current request's host, with one Default-zone
            // entry; SharePoint's entries come from the configured alternate access mappings.
            get { return new SPAlternateUrlCollection(new[] { new SPAlternateUrl(new Uri(RootUrl), SPUrlZone.Default) }); }
        }

        public Collection<SPWebConfigModification> WebConfigModifications { get; } = new Collection<SPWebConfigModification>();

        /// <summary>WebConfigModifications as the last Update saved them: what ApplyWebConfigModifications writes.</summary>
        internal List<SPWebConfigModification> SavedModifications = new List<SPWebConfigModification>();

        /// <summary>
        /// Only copies the list for ApplyWebConfigModifications; SharePoint's Update saves the
        /// whole web application to the configuration database.
        /// </summary>
        public override void Update()
        {
            SavedModifications = new List<SPWebConfigModification>(WebConfigModifications);
        }

        public Dictionary<SPUrlZone, SPIisSettings> IisSettings { get; }

        /// <summary>Lower case, without the dot.</summary>
        public Collection<string> BlockedFileExtensions { get; } = new Collection<string>();

        internal void Add(SPSite site)
        {
            _sites.Add(site);
        }

        /// <summary>The content web application answering at the URI's scheme, host and port, or null.</summary>
        public static SPWebApplication Lookup(Uri requestUri)
        {
            // Compares only with the current request's scheme and authority and then answers with
            // the first content web application; SharePoint matches the URI against every web
            // application's alternate access mappings.
            var same = Uri.Compare(new Uri(RootUrl), requestUri, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
            return same ? SPWebService.ContentService.WebApplications[0] : null;
        }
    }

    /// <summary>Central Administration: one site collection on the same host as the content one.</summary>
    public sealed class SPAdministrationWebApplication : SPWebApplication
    {
        internal SPAdministrationWebApplication(SPWebService service) : base(service, "SharePoint Central Administration v4")
        {
        }

        public static SPAdministrationWebApplication Local
        {
            get { return (SPAdministrationWebApplication)SPFarm.Local.Admin.WebApplications[0]; }
        }
    }

    public sealed class SPSiteCollection : ReadOnlyCollection<SPSite>
    {
        internal SPSiteCollection(IList<SPSite> list) : base(list)
        {
        }
    }

    public enum SPUrlZone
    {
        Default,
        Intranet,
        Internet,
        Custom,
        Extranet
    }

    public sealed class SPAlternateUrl
    {
        internal SPAlternateUrl(Uri uri, SPUrlZone zone)
        {
            Uri = uri;
            UrlZone = zone;
        }

        public Uri Uri { get; }

        public SPUrlZone UrlZone { get; }
    }

    public sealed class SPAlternateUrlCollection : ReadOnlyCollection<SPAlternateUrl>
    {
        internal SPAlternateUrlCollection(IList<SPAlternateUrl> list) : base(list)
        {
        }
    }

    public sealed class SPIisSettings
    {
        public DirectoryInfo Path { get; set; }
    }

    public sealed class SPWebConfigModification
    {
        public enum SPWebConfigModificationType
        {
            EnsureChildNode,
            EnsureAttribute,
            EnsureSection
        }

        public SPWebConfigModification()
        {
        }

        public SPWebConfigModification(string name, string xpath)
        {
            Name = name;
            Path = xpath;
        }

        public string Name { get; set; }

        public string Path { get; set; }

        public string Value { get; set; }

        public string Owner { get; set; }

        /// <summary>
        /// Not read by this stub, which applies modifications in list order; SharePoint orders them
        /// by Sequence.
        /// </summary>
        public uint Sequence { get; set; }

        public SPWebConfigModificationType Type { get; set; }
    }

    /// <summary>A Feature.xml: Id, the Property Key/Value pairs, the receiver, and the ScriptSrc of its
    /// ScriptLink custom actions (read from its element manifests).</summary>
    public sealed class SPFeatureDefinition
    {
        internal SPFeatureDefinition(string file)
        {
            var doc = new XmlDocument();
            doc.Load(file);
            Id = new Guid(doc.DocumentElement.GetAttribute("Id"));
            ReceiverAssembly = doc.DocumentElement.GetAttribute("ReceiverAssembly");
            ReceiverClass = doc.DocumentElement.GetAttribute("ReceiverClass");
            var properties = new List<SPFeatureProperty>();
            foreach (XmlElement property in doc.GetElementsByTagName("Property"))
                properties.Add(new SPFeatureProperty(property.GetAttribute("Key"), property.GetAttribute("Value")));
            Properties = new SPFeaturePropertyCollection(properties);
            foreach (XmlElement manifest in doc.GetElementsByTagName("ElementManifest"))
            {
                var elements = new XmlDocument();
                elements.Load(Path.Combine(Path.GetDirectoryName(file), manifest.GetAttribute("Location")));
                foreach (XmlElement action in elements.GetElementsByTagName("CustomAction"))
                {
                    if (action.GetAttribute("Location") == "ScriptLink")
                        ScriptLinks.Add(action.GetAttribute("ScriptSrc"));
                }
            }
        }

        public Guid Id { get; }

        public SPFeaturePropertyCollection Properties { get; }

        public string ReceiverAssembly { get; }

        public string ReceiverClass { get; }

        /// <summary>Stand-in only: ScriptSrc values, relative to /_layouts/.</summary>
        public List<string> ScriptLinks { get; } = new List<string>();

        /// <summary>Stand-in only: true once Activate ran.</summary>
        public bool Activated { get; private set; }

        /// <summary>Stand-in only: creates the receiver by name and calls its FeatureActivated.</summary>
        public void Activate()
        {
            if (!string.IsNullOrEmpty(ReceiverClass))
            {
                var receiver = (SPFeatureReceiver)Activator.CreateInstance(Assembly.Load(ReceiverAssembly).GetType(ReceiverClass, true));
                receiver.FeatureActivated(new SPFeatureReceiverProperties(this));
            }
            Activated = true;
        }
    }

    public sealed class SPFeatureDefinitionCollection : ReadOnlyCollection<SPFeatureDefinition>
    {
        internal SPFeatureDefinitionCollection(IList<SPFeatureDefinition> list) : base(list)
        {
        }

        /// <summary>The definition with that id, or null.</summary>
        public SPFeatureDefinition this[Guid featureId]
        {
            get
            {
                foreach (var definition in this)
                {
                    if (definition.Id == featureId)
                        return definition;
                }
                return null;
            }
        }
    }
}

namespace Microsoft.SharePoint
{
    using Microsoft.SharePoint.Administration;

    public sealed class SPFeatureProperty
    {
        internal SPFeatureProperty(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public string Value { get; }
    }

    public sealed class SPFeaturePropertyCollection : ReadOnlyCollection<SPFeatureProperty>
    {
        internal SPFeaturePropertyCollection(IList<SPFeatureProperty> list) : base(list)
        {
        }

        /// <summary>The property with that name, or null.</summary>
        public SPFeatureProperty this[string name]
        {
            get
            {
                foreach (var property in this)
                {
                    if (property.Name == name)
                        return property;
                }
                return null;
            }
        }
    }

    public abstract class SPFeatureReceiver
    {
        public virtual void FeatureActivated(SPFeatureReceiverProperties properties)
        {
        }

        public virtual void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
        }

        public virtual void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
        }

        public virtual void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
        }
    }

    /// <summary>
    /// Carries only Definition; SharePoint's properties also give the activated Feature and,
    /// through it, its parent.
    /// </summary>
    public sealed class SPFeatureReceiverProperties
    {
        internal SPFeatureReceiverProperties(SPFeatureDefinition definition)
        {
            Definition = definition;
        }

        public SPFeatureDefinition Definition { get; }
    }
}
