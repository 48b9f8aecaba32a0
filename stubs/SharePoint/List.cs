// Stands in for SharePoint 2010's object model: lists, items, attachments, queries, folders, files and
// list templates. In memory only: an item handle holds its own copy of the values until Update() stores them.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Microsoft.SharePoint.Utilities;

namespace Microsoft.SharePoint
{
    public sealed class SPListCollection : ReadOnlyCollection<SPList>
    {
        private readonly SPWeb _web;

        internal SPListCollection(SPWeb web, IList<SPList> list) : base(list)
        {
            _web = web;
        }

        /// <summary>Makes the list again in this web from the template, at the template's list URL; answers its id.</summary>
        public Guid Add(string title, string description, SPListTemplate template)
        {
            // The description argument is ignored in this stub, whereas SharePoint stores it as
            // the new list's Description.
            return template.Create(_web, title).ID;
        }

        public SPList this[Guid uniqueID]
        {
            get
            {
                foreach (var list in this)
                {
                    if (list.ID == uniqueID)
                        return list;
                }
                throw new ArgumentException("There is no list with the id " + uniqueID + ".");
            }
        }

        public SPList this[string strListName]
        {
            get
            {
                foreach (var list in this)
                {
                    if (string.Equals(list.Title, strListName, StringComparison.OrdinalIgnoreCase))
                        return list;
                }
                throw new ArgumentException("There is no list titled " + strListName + ".");
            }
        }
    }

    public sealed class SPList
    {
        private readonly List<SPListItem> _items = new List<SPListItem>();
        private int _lastId;

        /// <summary>A custom list at the web-relative url, with a Title field.</summary>
        internal SPList(SPWeb web, string title, string url)
        {
            ParentWeb = web;
            Title = title;
            var folder = web.RootFolder;
            foreach (var name in url.Split('/'))
                folder = folder.SubFolders.Add(name);
            RootFolder = folder;
            Fields = new SPFieldCollection(this);
            web.ListData.Add(this);
            Fields.Add(new SPFieldText(Fields, "Text", "Title"));
        }

        public Guid ID { get; } = Guid.NewGuid();

        public string Title { get; set; }

        public SPWeb ParentWeb { get; }

        public SPFolder RootFolder { get; }

        public SPFieldCollection Fields { get; }

        public SPListItemCollection Items { get { return GetItems(null); } }

        public SPEventReceiverDefinitionCollection EventReceivers { get; } = new SPEventReceiverDefinitionCollection();

        public bool EnableAttachments { get; set; }

        /// <summary>The stand-in's list view page.</summary>
        public string DefaultViewUrl { get { return "/_layouts/listview.aspx?List=" + SPHttpUtility.UrlKeyValueEncode(ID); } }

        public SPListItem GetItemById(int id)
        {
            foreach (var item in _items)
            {
                if (item.ID == id)
                    return item.Copy();
            }
            throw new ArgumentException("Item does not exist. It may have been deleted by another user.");
        }

        /// <summary>Every item: the query's CAML is not evaluated.</summary>
        public SPListItemCollection GetItems(SPQuery query)
        {
            return new SPListItemCollection(_items.ConvertAll(item => item.Copy()));
        }

        /// <summary>A new item, stored (and given an ID) by its Update().</summary>
        public SPListItem AddItem()
        {
            return new SPListItem(this, 0, new Dictionary<string, string>(), null);
        }

        public bool DoesUserHavePermissions(SPBasePermissions permissionMask)
        {
            // This stub always returns true. SharePoint checks the mask against the current user's
            // rights on the list.
            return true;
        }

        public bool DoesUserHavePermissions(SPUser user, SPBasePermissions permissionMask)
        {
            // This stub returns true for any user and mask, whereas SharePoint checks the given
            // user's rights on the list.
            return true;
        }

        /// <summary>
        /// This stub's body is empty. In SharePoint, Update writes changed list properties, such as
        /// Title or EnableAttachments, to the content database.
        /// </summary>
        public void Update()
        {
        }

        /// <summary>Keeps the list in the site collection's templates under strName (replacing one of that name), with its content when bSaveData.</summary>
        public void SaveAsTemplate(string strFileName, string strName, string strDescription, bool bSaveData)
        {
            // strFileName and strDescription are ignored here, whereas SharePoint saves the
            // template as an .stp file of that name, with that description, in the site
            // collection's List Template Gallery.
            var templates = ParentWeb.Site.Templates;
            templates.RemoveAll(template => template.Name == strName);
            templates.Add(new SPListTemplate(this, strName, bSaveData));
        }

        internal void Store(SPListItem item)
        {
            if (item.ID == 0)
            {
                item.ID = ++_lastId;
                _items.Add(item.Copy());
                return;
            }
            var i = _items.FindIndex(stored => stored.ID == item.ID);
            if (i < 0)
                throw new ArgumentException("Item does not exist. It may have been deleted by another user.");
            _items[i] = item.Copy();
        }

        internal void Remove(int id)
        {
            _items.RemoveAll(item => item.ID == id);
        }

        internal void RemoveValues(string internalName)
        {
            foreach (var item in _items)
                item.Values.Remove(internalName);
        }
    }

    public sealed class SPListItem
    {
        internal readonly Dictionary<string, string> Values;

        internal SPListItem(SPList list, int id, Dictionary<string, string> values, SPAttachmentCollection attachments)
        {
            ParentList = list;
            ID = id;
            Values = values;
            Attachments = attachments ?? new SPAttachmentCollection(this);
        }

        internal SPListItem Copy()
        {
            return new SPListItem(ParentList, ID, new Dictionary<string, string>(Values), Attachments);
        }

        public int ID { get; internal set; }

        public SPList ParentList { get; }

        public SPFieldCollection Fields { get { return ParentList.Fields; } }

        /// <summary>Shared by every handle on the item; changes take effect at once.</summary>
        public SPAttachmentCollection Attachments { get; }

        /// <summary>Reading gives field.GetFieldValue(stored text); writing stores value.ToString() (null clears).</summary>
        public object this[Guid fieldId]
        {
            get { return Get(Fields[fieldId]); }
            set { Set(Fields[fieldId].InternalName, value); }
        }

        /// <summary>By internal name, else by title.</summary>
        public object this[string fieldName]
        {
            get
            {
                var field = Fields.Find(fieldName);
                // A name that matches no field gives null in this stub, whereas SharePoint throws
                // ArgumentException.
                return field == null ? null : Get(field);
            }
            set
            {
                var field = Fields.Find(fieldName);
                // If no field matches, the value is still stored under the given name, whereas
                // SharePoint throws ArgumentException.
                Set(field == null ? fieldName : field.InternalName, value);
            }
        }

        private object Get(SPField field)
        {
            string text;
            return Values.TryGetValue(field.InternalName, out text) ? field.GetFieldValue(text) : null;
        }

        private void Set(string internalName, object value)
        {
            if (value == null)
                Values.Remove(internalName);
            else
                Values[internalName] = value.ToString();
        }

        /// <summary>
        /// Fires ItemAdding (new item, ListItemId 0) or ItemUpdating with AfterProperties holding the
        /// values by internal name, writes AfterProperties back, then stores the item.
        /// </summary>
        public void Update()
        {
            var adding = ID == 0;
            var properties = new SPItemEventProperties(ParentList, ID);
            foreach (var value in Values)
                properties.AfterProperties[value.Key] = value.Value;
            SPEventReceiverBase.Fire(ParentList.EventReceivers, adding ? SPEventReceiverType.ItemAdding : SPEventReceiverType.ItemUpdating, r =>
            {
                if (adding)
                    ((SPItemEventReceiver)r).ItemAdding(properties);
                else
                    ((SPItemEventReceiver)r).ItemUpdating(properties);
            });
            foreach (var value in properties.AfterProperties.Data)
                this[value.Key] = value.Value;
            ParentList.Store(this);
        }

        /// <summary>Stores the item without events.</summary>
        public void SystemUpdate(bool incrementListItemVersion)
        {
            // This stub ignores incrementListItemVersion and keeps no version history, whereas in
            // SharePoint the argument decides whether a new item version is created.
            ParentList.Store(this);
        }

        /// <summary>Fires ItemDeleting, then removes the item.</summary>
        public void Delete()
        {
            SPEventReceiverBase.Fire(ParentList.EventReceivers, SPEventReceiverType.ItemDeleting, r => ((SPItemEventReceiver)r).ItemDeleting(new SPItemEventProperties(ParentList, ID)));
            ParentList.Remove(ID);
        }

        public bool DoesUserHavePermissions(SPBasePermissions permissionMask)
        {
            // This stub always returns true. SharePoint checks the current user's rights on the
            // item.
            return true;
        }
    }

    public sealed class SPListItemCollection : ReadOnlyCollection<SPListItem>
    {
        internal SPListItemCollection(IList<SPListItem> list) : base(list)
        {
        }
    }

    public sealed class SPQuery
    {
        public string Query { get; set; }

        public string ViewFields { get; set; }
    }

    /// <summary>The item's attachment file names.</summary>
    public sealed class SPAttachmentCollection : ReadOnlyCollection<string>
    {
        private readonly SPListItem _item;
        private readonly Dictionary<string, byte[]> _data = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

        internal SPAttachmentCollection(SPListItem item) : base(new List<string>())
        {
            _item = item;
        }

        /// <summary>Stores the file and fires ItemAttachmentAdded.</summary>
        public void Add(string leafName, byte[] data)
        {
            if (!_data.ContainsKey(leafName))
                Items.Add(leafName);
            _data[leafName] = data;
            SPEventReceiverBase.Fire(_item.ParentList.EventReceivers, SPEventReceiverType.ItemAttachmentAdded, r => ((SPItemEventReceiver)r).ItemAttachmentAdded(new SPItemEventProperties(_item.ParentList, _item.ID)));
        }

        public void Delete(string leafName)
        {
            if (_data.Remove(leafName))
                ((List<string>)Items).RemoveAll(name => string.Equals(name, leafName, StringComparison.OrdinalIgnoreCase));
        }
    }

    public sealed class SPFolder
    {
        private readonly SPFolder _parent;

        internal SPFolder(SPWeb web, SPFolder parent, string name)
        {
            ParentWeb = web;
            _parent = parent;
            Name = name;
            SubFolders = new SPFolderCollection(this);
            Files = new SPFileCollection(this);
        }

        public string Name { get; }

        /// <summary>Web-relative, e.g. Lists/Pictures/UploadImages.</summary>
        public string Url { get { return _parent == null ? "" : Join(_parent.Url, Name); } }

        public string ServerRelativeUrl { get { return SPUrlUtility.CombineUrl(ParentWeb.ServerRelativeUrl, Url); } }

        public SPWeb ParentWeb { get; }

        public SPFolderCollection SubFolders { get; }

        public SPFileCollection Files { get; }

        /// <summary>Removes the folder with everything in it.</summary>
        public void Delete()
        {
            _parent.SubFolders.Remove(this);
        }

        internal static string Join(string url, string name)
        {
            return url.Length == 0 ? name : url + "/" + name;
        }

        /// <summary>True when key is the name, the web-relative or the server-relative URL.</summary>
        internal static bool Is(string key, string name, string url, string serverRelativeUrl)
        {
            return string.Equals(key, name, StringComparison.OrdinalIgnoreCase) || string.Equals(key, url, StringComparison.OrdinalIgnoreCase)
                || string.Equals(key, serverRelativeUrl, StringComparison.OrdinalIgnoreCase);
        }
    }

    public sealed class SPFolderCollection : ReadOnlyCollection<SPFolder>
    {
        private readonly SPFolder _folder;

        internal SPFolderCollection(SPFolder folder) : base(new List<SPFolder>())
        {
            _folder = folder;
        }

        public SPFolder this[string url]
        {
            get { return Find(url) ?? throw new ArgumentException("There is no folder " + url + " in " + _folder.ServerRelativeUrl + "."); }
        }

        /// <summary>Creates the folder named by the URL's last segment, or gives the existing one.</summary>
        public SPFolder Add(string url)
        {
            var name = url.Substring(url.LastIndexOf('/') + 1);
            var folder = Find(name);
            if (folder == null)
                Items.Add(folder = new SPFolder(_folder.ParentWeb, _folder, name));
            return folder;
        }

        internal SPFolder Find(string url)
        {
            foreach (var folder in this)
            {
                if (SPFolder.Is(url, folder.Name, folder.Url, folder.ServerRelativeUrl))
                    return folder;
            }
            return null;
        }

        internal void Remove(SPFolder folder)
        {
            Items.Remove(folder);
        }
    }

    public sealed class SPFileCollection : ReadOnlyCollection<SPFile>
    {
        private readonly SPFolder _folder;

        internal SPFileCollection(SPFolder folder) : base(new List<SPFile>())
        {
            _folder = folder;
        }

        public SPFile this[string urlOfFile]
        {
            get { return Find(urlOfFile) ?? throw new ArgumentException("There is no file " + urlOfFile + " in " + _folder.ServerRelativeUrl + "."); }
        }

        /// <summary>Stores the bytes under the URL's last segment.</summary>
        public SPFile Add(string urlOfFile, byte[] file, bool overwrite)
        {
            var name = urlOfFile.Substring(urlOfFile.LastIndexOf('/') + 1);
            var stored = Find(name);
            if (stored != null && !overwrite)
                throw new SPException("A file with the name " + stored.ServerRelativeUrl + " already exists.");
            if (stored == null)
                Items.Add(stored = new SPFile(_folder, name));
            stored.Data = file;
            return stored;
        }

        public SPFile Add(string urlOfFile, Stream file, bool overwrite)
        {
            var bytes = new MemoryStream();
            file.CopyTo(bytes);
            return Add(urlOfFile, bytes.ToArray(), overwrite);
        }

        internal SPFile Find(string url)
        {
            foreach (var file in this)
            {
                if (SPFolder.Is(url, file.Name, file.Url, file.ServerRelativeUrl))
                    return file;
            }
            return null;
        }

        internal void Remove(SPFile file)
        {
            Items.Remove(file);
        }
    }

    public sealed class SPFile
    {
        internal byte[] Data;

        internal SPFile(SPFolder folder, string name)
        {
            ParentFolder = folder;
            Name = name;
        }

        public string Name { get; }

        /// <summary>Web-relative, e.g. Lists/Pictures/UploadImages/abc/a.png.</summary>
        public string Url { get { return SPFolder.Join(ParentFolder.Url, Name); } }

        public string ServerRelativeUrl { get { return SPUrlUtility.CombineUrl(ParentFolder.ParentWeb.ServerRelativeUrl, Url); } }

        public SPFolder ParentFolder { get; }

        public Stream OpenBinaryStream()
        {
            return new MemoryStream(Data, false);
        }

        public byte[] OpenBinary()
        {
            return (byte[])Data.Clone();
        }

        public void Delete()
        {
            ParentFolder.Files.Remove(this);
        }
    }

    /// <summary>
    /// A list saved as a template: its URL and columns (the field objects, with a copy of their custom
    /// properties) and, with content, each item's values as its columns write them for a template
    /// (GetFieldValueAsText during the save) and the files under its root folder.
    /// </summary>
    public sealed class SPListTemplate
    {
        private readonly string _url;
        private readonly bool _attachments;
        private readonly List<KeyValuePair<SPField, Dictionary<string, object>>> _columns = new List<KeyValuePair<SPField, Dictionary<string, object>>>();
        private readonly List<Dictionary<string, string>> _items = new List<Dictionary<string, string>>();
        private readonly Dictionary<string, byte[]> _files = new Dictionary<string, byte[]>();

        internal SPListTemplate(SPList list, string name, bool saveData)
        {
            Name = name;
            _url = list.RootFolder.Url;
            _attachments = list.EnableAttachments;
            foreach (var field in list.Fields)
                _columns.Add(new KeyValuePair<SPField, Dictionary<string, object>>(field, new Dictionary<string, object>(field.CustomProperties)));
            if (!saveData)
                return;
            foreach (var item in list.Items)
                _items.Add(list.Fields.ToDictionary(field => field.InternalName, field => field.GetFieldValueAsText(item[field.Id])));
            KeepFiles(list.RootFolder, "");
        }

        public string Name { get; }

        private void KeepFiles(SPFolder folder, string path)
        {
            foreach (var file in folder.Files)
                _files[path + file.Name] = file.Data;
            foreach (var sub in folder.SubFolders)
                KeepFiles(sub, path + sub.Name + "/");
        }

        /// <summary>
        /// The list again in the web: each column made through its field type and added (so its OnAdded
        /// runs), the files copied, then the items stored with the template's values.
        /// </summary>
        internal SPList Create(SPWeb web, string title)
        {
            var list = new SPList(web, title, _url) { EnableAttachments = _attachments };
            foreach (var column in _columns.Where(c => list.Fields.Find(c.Key.InternalName) == null))
            {
                var field = (SPField)Activator.CreateInstance(column.Key.GetType(), list.Fields, column.Key.TypeAsString, column.Key.Title);
                field.InternalName = column.Key.InternalName;
                field.Required = column.Key.Required;
                foreach (var property in column.Value)
                    field.SetCustomProperty(property.Key, property.Value);
                list.Fields.Add(field);
            }
            foreach (var file in _files)
            {
                var names = file.Key.Split('/');
                var folder = list.RootFolder;
                for (var i = 0; i < names.Length - 1; i++)
                    folder = folder.SubFolders.Add(names[i]);
                folder.Files.Add(names[names.Length - 1], file.Value, true);
            }
            foreach (var values in _items)
            {
                var item = list.AddItem();
                foreach (var value in values)
                    item[value.Key] = value.Value;
                item.SystemUpdate(false);
            }
            return list;
        }
    }

    public sealed class SPListTemplateCollection : ReadOnlyCollection<SPListTemplate>
    {
        internal SPListTemplateCollection(IList<SPListTemplate> list) : base(list)
        {
        }

        public SPListTemplate this[string strListTemplateName]
        {
            get { return this.First(template => template.Name == strListTemplateName); }
        }
    }
}
