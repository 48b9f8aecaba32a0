// Stands in for SharePoint 2010's object model: site collections, webs, the one user, property bags,
// the request context, elevation and SPException. In memory only.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;

namespace Microsoft.SharePoint
{
    /// <summary>Every instance is a handle on the same in-memory site collection data; Close and Dispose do nothing.</summary>
    public class SPSite : IDisposable
    {
        private readonly string _path;
        /// <summary>The saved list templates of the site collection (its list template gallery).</summary>
        internal readonly List<SPListTemplate> Templates = new List<SPListTemplate>();

        internal SPSite(SPWebApplication app, string title)
        {
            ID = Guid.NewGuid();
            WebApplication = app;
            app.Add(this);
            RootWeb = new SPWeb(this, title, "/");
        }

        /// <summary>The content web application's site collection (the only one, at "/"); OpenWeb() gives the web holding the URL.</summary>
        public SPSite(string requestUrl) : this(SPWebService.ContentService.WebApplications[0].Sites[0])
        {
            _path = SPWeb.PathOf(requestUrl);
        }

        public SPSite(Guid id) : this(Find(id))
        {
        }

        private SPSite(SPSite site)
        {
            ID = site.ID;
            WebApplication = site.WebApplication;
            RootWeb = site.RootWeb;
            Templates = site.Templates;
        }

        private static SPSite Find(Guid id)
        {
            var farm = SPFarm.Local;
            foreach (var service in new[] { farm.Content, farm.Admin })
            {
                foreach (var app in service.WebApplications)
                {
                    foreach (var site in app.Sites)
                    {
                        if (site.ID == id)
                            return site;
                    }
                }
            }
            throw new FileNotFoundException("There is no site collection with the id " + id + ".");
        }

        public Guid ID { get; }

        /// <summary>Absolute, without a trailing slash (the site collection is at "/").</summary>
        public string Url { get { return SPWebApplication.RootUrl; } }

        public SPWeb RootWeb { get; }

        public SPWebApplication WebApplication { get; }

        /// <summary>The root web and its sub-webs.</summary>
        internal IEnumerable<SPWeb> AllWebs { get { return new[] { RootWeb }.Concat(RootWeb.Webs); } }

        /// <summary>The deepest web holding the URL the site was opened with; the root web when none does.</summary>
        public SPWeb OpenWeb()
        {
            return AllWebs.Where(web => _path != null && web.Holds(_path)).OrderBy(web => web.ServerRelativeUrl.Length).LastOrDefault() ?? RootWeb;
        }

        public SPWeb OpenWeb(Guid gWebId)
        {
            var found = AllWebs.FirstOrDefault(web => web.ID == gWebId);
            if (found == null)
                throw new FileNotFoundException("There is no web with the id " + gWebId + ".");
            return found;
        }

        public SPListTemplateCollection GetCustomListTemplates(SPWeb web)
        {
            return new SPListTemplateCollection(Templates);
        }

        public void Close()
        {
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// To move the web, set ServerRelativeUrl (e.g. "/new") and call Update(): as in SharePoint, that
    /// fires WebMoved on the web's receivers. Its folders and files then answer under the new URL.
    /// </summary>
    public class SPWeb : IDisposable
    {
        private string _url;
        private string _movedUrl;
        internal readonly List<SPList> ListData = new List<SPList>();
        internal readonly SPFolder RootFolder;

        internal SPWeb(SPSite site, string title, string url)
        {
            Site = site;
            Title = title;
            _url = _movedUrl = url;
            Lists = new SPListCollection(this, ListData);
            Webs = new SPWebCollection(this);
            RootFolder = new SPFolder(this, null, "");
        }

        public Guid ID { get; } = Guid.NewGuid();

        public string Title { get; set; }

        public string Url { get { return SPWebApplication.RootUrl + (_url == "/" ? "" : _url); } }

        public string ServerRelativeUrl
        {
            get { return _url; }
            set { _url = "/" + value.Trim('/'); }
        }

        public SPSite Site { get; }

        public SPListCollection Lists { get; }

        /// <summary>The sub-webs (the stand-in finds those of the root web only).</summary>
        public SPWebCollection Webs { get; }

        public SPPropertyBag Properties { get; } = new SPPropertyBag();

        public SPEventReceiverDefinitionCollection EventReceivers { get; } = new SPEventReceiverDefinitionCollection();

        public bool AllowUnsafeUpdates { get; set; }

        public SPUser CurrentUser { get { return SPUser.Current; } }

        public SPUserCollection AllUsers { get { return new SPUserCollection(new[] { SPUser.Current }); } }

        public CultureInfo Locale { get { return CultureInfo.CurrentCulture; } }

        /// <summary>The list whose root folder holds that server-relative URL.</summary>
        public SPList GetList(string strUrl)
        {
            var path = ServerRelative(strUrl);
            foreach (var list in ListData)
            {
                if (IsUnder(path, list.RootFolder.ServerRelativeUrl))
                    return list;
            }
            throw new FileNotFoundException("There is no list at " + strUrl + ".");
        }

        /// <summary>The SPFile or SPFolder at that URL (server-relative, absolute or web-relative), or null.</summary>
        public object GetFileOrFolderObject(string strUrl)
        {
            var path = ServerRelative(strUrl);
            if (!Holds(path))
                return null;
            object found = RootFolder;
            foreach (var name in path.Substring(_url.TrimEnd('/').Length).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var folder = found as SPFolder;
                if (folder == null)
                    return null;
                found = (object)folder.SubFolders.Find(name) ?? folder.Files.Find(name);
            }
            return found;
        }

        /// <summary>True when the server-relative path is this web's URL or lies under it.</summary>
        internal bool Holds(string path)
        {
            return IsUnder(path, _url.TrimEnd('/'));
        }

        /// <summary>True when the path is the root (no trailing slash) or lies under it.</summary>
        private static bool IsUnder(string path, string root)
        {
            return path.Equals(root, StringComparison.OrdinalIgnoreCase) || path.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The unescaped path of an absolute URL; any other URL as it is.</summary>
        internal static string PathOf(string url)
        {
            return url.Contains("://") ? Uri.UnescapeDataString(new Uri(url).AbsolutePath) : url;
        }

        private string ServerRelative(string url)
        {
            url = PathOf(url);
            return url.StartsWith("/") ? url : SPUrlUtility.CombineUrl(_url, url);
        }

        public void Update()
        {
            if (_url != _movedUrl)
            {
                _movedUrl = _url;
                SPEventReceiverBase.Fire(EventReceivers, SPEventReceiverType.WebMoved, r => ((SPWebEventReceiver)r).WebMoved(new SPWebEventProperties(this)));
            }
        }

        public void Close()
        {
        }

        public void Dispose()
        {
        }
    }

    public sealed class SPWebCollection : ReadOnlyCollection<SPWeb>
    {
        private readonly SPWeb _parent;

        internal SPWebCollection(SPWeb parent) : base(new List<SPWeb>())
        {
            _parent = parent;
        }

        /// <summary>Makes a sub-web at the URL relative to the parent web, e.g. "copy".</summary>
        public SPWeb Add(string strWebUrl)
        {
            var url = SPUrlUtility.CombineUrl(_parent.ServerRelativeUrl, strWebUrl);
            if (_parent.Site.AllWebs.Any(web => string.Equals(web.ServerRelativeUrl, url, StringComparison.OrdinalIgnoreCase)))
                throw new SPException("The Web site address \"" + url + "\" is already in use.");
            var added = new SPWeb(_parent.Site, strWebUrl, url);
            Items.Add(added);
            return added;
        }
    }

    /// <summary>The one user: the process account, a site administrator.</summary>
    public sealed class SPUser
    {
        internal static readonly SPUser Current = new SPUser();

        private SPUser()
        {
        }

        public string LoginName { get; } = Environment.UserDomainName + "\\" + Environment.UserName;

        public bool IsSiteAdmin { get { return true; } }

        public bool IsDomainGroup { get { return false; } }
    }

    public sealed class SPUserCollection : ReadOnlyCollection<SPUser>
    {
        internal SPUserCollection(IList<SPUser> list) : base(list)
        {
        }
    }

    /// <summary>Keys are case-insensitive; a missing key gives null.</summary>
    public sealed class SPPropertyBag : StringDictionary
    {
        public void Update()
        {
        }
    }

    /// <summary>
    /// The context of the current request (null without one), kept in HttpContext.Items for the request.
    /// Site is the content site collection and Web the web holding List, else its root web. Host pages say
    /// what they show in the query string: List=&lt;list id&gt; gives List (in any web); ID=&lt;item id&gt;
    /// gives ItemId and ListItem (that item, read once per request); Mode=New|Edit|Display gives FormMode
    /// (Display when absent). With Mode=New and no ID, ListItem is a new item, made once per request, that
    /// the page saves with ListItem.Update(). Code may also set FormMode, which then wins over the query string.
    /// </summary>
    public sealed class SPContext
    {
        private readonly HttpContext _context;
        private SPListItem _item;
        private SPControlMode? _mode;

        private SPContext(HttpContext context)
        {
            _context = context;
        }

        public static SPContext Current
        {
            get { return HttpContext.Current == null ? null : GetContext(HttpContext.Current); }
        }

        public static SPContext GetContext(HttpContext context)
        {
            var current = context.Items[typeof(SPContext)] as SPContext;
            if (current == null)
                context.Items[typeof(SPContext)] = current = new SPContext(context);
            return current;
        }

        public SPSite Site { get { return SPWebService.ContentService.WebApplications[0].Sites[0]; } }

        public SPWeb Web
        {
            get
            {
                var list = List;
                return list == null ? Site.RootWeb : list.ParentWeb;
            }
        }

        public SPList List
        {
            get
            {
                var id = _context.Request.QueryString["List"];
                return string.IsNullOrEmpty(id) ? null : Site.AllWebs.SelectMany(web => web.Lists).First(list => list.ID == new Guid(id));
            }
        }

        public int ItemId
        {
            get
            {
                int id;
                int.TryParse(_context.Request.QueryString["ID"], out id);
                return id;
            }
        }

        public SPListItem ListItem
        {
            get
            {
                var list = List;
                if (_item == null && list != null)
                    _item = ItemId != 0 ? list.GetItemById(ItemId) : FormMode == SPControlMode.New ? list.AddItem() : null;
                return _item;
            }
        }

        public SPControlMode FormMode
        {
            get
            {
                SPControlMode mode;
                if (_mode == null)
                    _mode = Enum.TryParse(_context.Request.QueryString["Mode"], true, out mode) ? mode : SPControlMode.Display;
                return _mode.Value;
            }
            set { _mode = value; }
        }
    }

    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();

        /// <summary>Runs the code: the one user is already a site administrator.</summary>
        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode)
        {
            secureCode();
        }
    }

    [Flags]
    public enum SPBasePermissions : ulong
    {
        EmptyMask = 0,
        ViewListItems = 1,
        AddListItems = 2,
        EditListItems = 4,
        DeleteListItems = 8
    }

    public class SPException : Exception
    {
        public SPException(string message) : base(message)
        {
        }

        public SPException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
