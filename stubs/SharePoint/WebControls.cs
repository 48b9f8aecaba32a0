// Stands in for SharePoint 2010's object model: the WebControls base classes and helpers the column
// uses (field control, form section, validator, script registration, field editor, layouts page).
// BaseFieldControl also covers a Mono gap: see DisableItems.
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

namespace Microsoft.SharePoint.WebControls
{
    public enum SPControlMode
    {
        Invalid,
        Display,
        Edit,
        New
    }

    public class SPControl : Control
    {
        public static SPWeb GetContextWeb(HttpContext context)
        {
            return SPContext.GetContext(context).Web;
        }
    }

    /// <summary>
    /// A field's control on an item form. List, item and mode come from SPContext (see there);
    /// Field is the context list's field with the internal name FieldName.
    /// </summary>
    public class BaseFieldControl : SPControl, INamingContainer
    {
        private SPControlMode? _controlMode;
        private object _value;

        public string FieldName { get; set; }

        public SPList List { get { return SPContext.Current.List; } }

        public SPListItem ListItem { get { return SPContext.Current.ListItem; } }

        public SPField Field { get { return List.Fields.GetFieldByInternalName(FieldName); } }

        public SPControlMode ControlMode
        {
            get { return _controlMode ?? SPContext.Current.FormMode; }
            set { _controlMode = value; }
        }

        /// <summary>The field's value in the context item; null for a new item.</summary>
        public object ItemFieldValue
        {
            get { return ControlMode == SPControlMode.New || ListItem == null ? null : ListItem[Field.Id]; }
        }

        public bool IsValid { get; set; } = true;

        public string ErrorMessage { get; set; }

        public virtual object Value
        {
            get { return _value; }
            set { _value = value; }
        }

        /// <summary>Writes Value into the context item's field (the page then calls the item's Update).</summary>
        public virtual void UpdateFieldValueInItem()
        {
            ListItem[Field.Id] = Value;
        }

        public virtual void Validate()
        {
        }

        protected virtual void RenderFieldForDisplay(HtmlTextWriter output)
        {
            output.Write(Field.GetFieldValueAsHtml(ItemFieldValue));
        }

        /// <summary>
        /// Not SharePoint: covers a Mono gap. Mono's RadioButtonList renders every item enabled (only the
        /// list's own Enabled counts); .NET renders an item whose Enabled is false disabled. Mono copies an
        /// item's attributes onto its input, so such items get disabled="disabled" here.
        /// </summary>
        static void DisableItems(Control control)
        {
            foreach (Control child in control.Controls)
            {
                var list = child as RadioButtonList;
                if (list != null)
                    foreach (ListItem item in list.Items)
                        if (!item.Enabled)
                            item.Attributes["disabled"] = "disabled";
                DisableItems(child);
            }
        }

        protected override void Render(HtmlTextWriter output)
        {
            if (ControlMode == SPControlMode.Display)
            {
                RenderFieldForDisplay(output);
                return;
            }
            DisableItems(this);
            RenderChildren(output);
            if (!IsValid)
                output.Write("<br/><span class=\"ms-formvalidation\">" + SPHttpUtility.HtmlEncode(ErrorMessage) + "</span>");
        }
    }

    public static class ScriptLink
    {
        /// <summary>Remembers the script for this request (a name not starting with '/' is under /_layouts/).</summary>
        public static void Register(Page page, string name, bool localizable)
        {
            Add(Registered(HttpContext.Current), name.StartsWith("/") ? name : "/_layouts/" + name);
        }

        /// <summary>
        /// Stand-in only, for the master page: the script URLs to emit on this request, those registered
        /// first, then the ScriptLink custom actions of activated features.
        /// </summary>
        public static List<string> GetUrls(HttpContext context)
        {
            var urls = new List<string>(Registered(context));
            foreach (var definition in SPFarm.Local.FeatureDefinitions)
            {
                if (definition.Activated)
                {
                    foreach (var src in definition.ScriptLinks)
                        Add(urls, "/_layouts/" + src);
                }
            }
            return urls;
        }

        private static void Add(List<string> urls, string url)
        {
            if (!urls.Contains(url))
                urls.Add(url);
        }

        private static List<string> Registered(HttpContext context)
        {
            var urls = context.Items[typeof(ScriptLink)] as List<string>;
            if (urls == null)
                context.Items[typeof(ScriptLink)] = urls = new List<string>();
            return urls;
        }
    }

    public class InputFormCustomValidator : CustomValidator
    {
    }

    /// <summary>
    /// Base of the InputFormSection control template: it shows Title, Description and, in its PlaceHolder
    /// "InputFormControls", the controls of Template_InputFormControls (instantiated in OnInit; declared
    /// with TemplateInstance.Single, so they are fields of the user control that declares them).
    /// </summary>
    public abstract class InputFormSection : UserControl
    {
        public string Title
        {
            get { return (string)ViewState["Title"]; }
            set { ViewState["Title"] = value; }
        }

        public string Description
        {
            get { return (string)ViewState["Description"]; }
            set { ViewState["Description"] = value; }
        }

        [PersistenceMode(PersistenceMode.InnerProperty)]
        [TemplateInstance(TemplateInstance.Single)]
        public ITemplate Template_InputFormControls { get; set; }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            if (Template_InputFormControls != null)
                Template_InputFormControls.InstantiateIn(FindControl("InputFormControls"));
        }
    }

    public interface IFieldEditor
    {
        bool DisplayAsNewSection { get; }

        void InitializeWithField(SPField field);

        void OnSaveChange(SPField field, bool isNewField);
    }

    public class LayoutsPageBase : Page
    {
    }
}
