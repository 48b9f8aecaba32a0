// Stands in for SharePoint 2010's object model: event receivers, their registrations and event
// properties. Receivers are created by name and run synchronously on the calling thread.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// Only five members, numbered from zero; SharePoint's enum has many more event types, with its
    /// own numbers (ItemAdding is 1).
    /// </summary>
    public enum SPEventReceiverType
    {
        ItemAdding,
        ItemUpdating,
        ItemDeleting,
        ItemAttachmentAdded,
        WebMoved
    }

    public class SPEventReceiverBase
    {
        [ThreadStatic]
        private static bool _disabled;

        protected SPEventReceiverBase()
        {
        }

        /// <summary>Per thread: while false, nothing fires on this thread.</summary>
        protected bool EventFiringEnabled
        {
            get { return !_disabled; }
            set { _disabled = !value; }
        }

        [Obsolete("Use the EventFiringEnabled property instead.")]
        protected void DisableEventFiring()
        {
            EventFiringEnabled = false;
        }

        [Obsolete("Use the EventFiringEnabled property instead.")]
        protected void EnableEventFiring()
        {
            EventFiringEnabled = true;
        }

        /// <summary>Creates each receiver of that type (Assembly.Load(assembly).GetType(class)) and calls it.</summary>
        internal static void Fire(SPEventReceiverDefinitionCollection receivers, SPEventReceiverType type, Action<SPEventReceiverBase> call)
        {
            // SharePoint runs after events such as ItemAttachmentAdded and WebMoved asynchronously
            // by default, but here they finish before the caller goes on.
            foreach (var definition in new List<SPEventReceiverDefinition>(receivers))
            {
                if (definition.Type == type && !_disabled)
                    call((SPEventReceiverBase)Activator.CreateInstance(Assembly.Load(definition.Assembly).GetType(definition.Class, true)));
            }
        }
    }

    public class SPItemEventReceiver : SPEventReceiverBase
    {
        public virtual void ItemAdding(SPItemEventProperties properties)
        {
        }

        public virtual void ItemUpdating(SPItemEventProperties properties)
        {
        }

        public virtual void ItemDeleting(SPItemEventProperties properties)
        {
        }

        public virtual void ItemAttachmentAdded(SPItemEventProperties properties)
        {
        }
    }

    public class SPWebEventReceiver : SPEventReceiverBase
    {
        public virtual void WebMoved(SPWebEventProperties properties)
        {
        }
    }

    public sealed class SPItemEventProperties
    {
        private readonly SPList _list;

        internal SPItemEventProperties(SPList list, int listItemId)
        {
            _list = list;
            ListItemId = listItemId;
        }

        public Guid ListId { get { return _list.ID; } }

        /// <summary>0 while a new item is being added.</summary>
        public int ListItemId { get; }

        public SPItemEventDataCollection AfterProperties { get; } = new SPItemEventDataCollection();

        public SPWeb Web { get { return _list.ParentWeb; } }

        /// <summary>
        /// Hands back the list's ParentWeb object itself, where SharePoint opens a new SPWeb that
        /// the caller must dispose.
        /// </summary>
        public SPWeb OpenWeb()
        {
            return _list.ParentWeb;
        }

        public Guid SiteId { get { return _list.ParentWeb.Site.ID; } }

        /// <summary>The stored item; null while it is being added.</summary>
        public SPListItem ListItem { get { return ListItemId == 0 ? null : _list.GetItemById(ListItemId); } }
    }

    public sealed class SPItemEventDataCollection
    {
        internal readonly Dictionary<string, object> Data = new Dictionary<string, object>();

        /// <summary>Null for a missing name.</summary>
        public object this[string fieldName]
        {
            get
            {
                object value;
                return Data.TryGetValue(fieldName, out value) ? value : null;
            }
            set { Data[fieldName] = value; }
        }
    }

    public sealed class SPWebEventProperties
    {
        internal SPWebEventProperties(SPWeb web)
        {
            Web = web;
        }

        public SPWeb Web { get; }
    }

    public sealed class SPEventReceiverDefinitionCollection : ReadOnlyCollection<SPEventReceiverDefinition>
    {
        internal SPEventReceiverDefinitionCollection() : base(new List<SPEventReceiverDefinition>())
        {
        }

        public void Add(SPEventReceiverType receiverType, string assembly, string className)
        {
            Items.Add(new SPEventReceiverDefinition(this, receiverType, assembly, className));
        }

        internal void Remove(SPEventReceiverDefinition definition)
        {
            Items.Remove(definition);
        }
    }

    public sealed class SPEventReceiverDefinition
    {
        private readonly SPEventReceiverDefinitionCollection _owner;

        internal SPEventReceiverDefinition(SPEventReceiverDefinitionCollection owner, SPEventReceiverType type, string assembly, string className)
        {
            _owner = owner;
            Type = type;
            Assembly = assembly;
            Class = className;
        }

        public SPEventReceiverType Type { get; }

        public string Assembly { get; }

        public string Class { get; }

        public void Delete()
        {
            _owner.Remove(this);
        }
    }
}
