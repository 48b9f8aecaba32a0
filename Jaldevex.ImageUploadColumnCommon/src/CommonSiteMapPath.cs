/*
 * Renders a breadcrumb trail for list pages. After the base class builds its trail from the site
 * map, the last control the base added is hidden and fixed items are appended: the current list's
 * title linking to its default view, a link to the list settings page, and optionally a plain
 * current-page title. Each item is a SiteMapPathNode built by CreateItem and filled by
 * InitializeItem, which uses the inherited templates and styles or falls back to encoded text or a
 * hyperlink. The page title and relative type live in view state. Only the list-settings trail is
 * supported, and a list must exist in the current SharePoint context.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using System;
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Jaldevex.ImageUploadColumnCommon
{
    /// <summary>
    /// Site map path for list related pages.
    /// </summary>
    public class CommonSiteMapPath : SiteMapPath
    {
        #region Properties...

        /// <summary>
        /// The page title of the current printing page.
        /// </summary>
        public virtual string CurrentPageTitle
        {
            // Read from view state under the key "CurrentPageTitle" with the empty string as
            // default, so an unset title reads as empty and suppresses the final breadcrumb item.
            get
            {
                return ControlUtility.GetViewStateValue<string>(this.ViewState, "CurrentPageTitle", "");
            }
            set
            {
                ControlUtility.SetViewStateValue<string>(this.ViewState, "CurrentPageTitle", value, "");
            }
        }

        /// <summary>
        /// Relative type of this navigation.
        /// </summary>
        [DefaultValue(SiteMapPathRelative.ListSettings)]
        public virtual SiteMapPathRelative RelativeType
        {
            get
            {
                // Stored as an int in view state; the default is ListSettings, the enum's first
                // member, so an unset value reads as ListSettings.
                return (SiteMapPathRelative)ControlUtility.GetViewStateValue<int>(this.ViewState, "RelativeType", (int)SiteMapPathRelative.ListSettings);
            }
            set
            {
                ControlUtility.SetViewStateValue<int>(this.ViewState, "RelativeType", (int)value, (int)SiteMapPathRelative.ListSettings);
            }
        }
        #endregion Properties...

        #region Render methods...

        protected override void CreateControlHierarchy()
        {
            // The base trail is built first, so everything added below comes after those controls.
            base.CreateControlHierarchy();

            //---------------------------
            // Get context info
            //---------------------------
            if (this.RelativeType != SiteMapPathRelative.ListSettings)
            {
                // Only the list-settings trail is built; any other value, such as an arbitrary int
                // cast to this enum, stops rendering with this exception.
                throw new NotImplementedException();
            }
            // Hides the last control the base added so the appended items end the trail; an empty
            // base trail is left as it is.
            if (0 < this.Controls.Count)
            {
                this.Controls[this.Controls.Count - 1].Visible = false;
            }
            // The first appended link goes to the list's default view and shows the list title.
            SPList list = SPContext.Current.List;
            this.CreateItem(SiteMapNodeItemType.Parent, list.Title, list.DefaultViewUrl);
            this.CreateSeparator();
            // The list ID is URL-encoded as a query value, and the link is rooted at the parent
            // web's server-relative URL (its trailing slash dropped, so the root web "/" gives no
            // "//"), so it resolves from any subsite.
            string currentPageURL = string.Format("{0}/_layouts/listedit.aspx?List={1}", list.ParentWeb.ServerRelativeUrl.TrimEnd('/'), SPHttpUtility.UrlKeyValueEncode(list.ID));
            // The settings link text is looked up by resource key rather than written as a fixed
            // string.
            this.CreateItem(SiteMapNodeItemType.Parent, ResourceUtility.GetResourceString("lstsetng_settings"), currentPageURL);

            // With an empty title the trail ends at the settings link; otherwise a separator and a
            // non-link current item close it.
            if (!string.IsNullOrEmpty(this.CurrentPageTitle))
            {
                this.CreateSeparator();
                this.CreateItem(SiteMapNodeItemType.Current, this.CurrentPageTitle, "");
            }
        }

        //-----------------------------------------------------------
        /// <summary>
        /// Create item.
        /// </summary>
        /// <param name="itemType">Item type.</param>
        /// <param name="title">Title.</param>
        /// <param name="url">URL.</param>
        /// <returns>Created item.</returns>
        //-----------------------------------------------------------
        private SiteMapPathNode CreateItem(SiteMapNodeItemType itemType, string title, string url)
        {
            SiteMapPathNode item = new SiteMapPathNode()
            {
                Title = title,
                ItemType = itemType,
                Url = url,
            };

            // The node's content is built before the node joins the control tree, so the template
            // or link is already in place when it is added.
            this.InitializeItem(item);

            this.Controls.Add(item);
            // These items are recreated from the list each time the hierarchy is built, so they
            // keep no view state of their own.
            item.EnableViewState = false;
            return item;
        }

        //-------------------------------------------------------------
        /// <summary>
        /// Create separator.
        /// </summary>
        /// <returns>Added control.</returns>
        //-------------------------------------------------------------
        private SiteMapPathNode CreateSeparator()
        {
            // Separators carry no title or URL; InitializeItem renders them from
            // PathSeparatorTemplate or the PathSeparator text.
            return this.CreateItem(SiteMapNodeItemType.PathSeparator, "", "");
        }

        protected virtual void InitializeItem(SiteMapPathNode item)
        {
            ITemplate itemTemplate = null;
            Style itemStyle = null;


            // Root and Current fall back to NodeTemplate when their own template is null; Parent
            // uses NodeTemplate alone, and PathSeparator has no fallback, so a null there leads to
            // the generated content below.
            switch (item.ItemType)
            {
                case SiteMapNodeItemType.Root:
                    itemTemplate = this.RootNodeTemplate != null ? this.RootNodeTemplate : this.NodeTemplate;
                    itemStyle = this.RootNodeStyle;
                    break;
                case SiteMapNodeItemType.Parent:
                    itemTemplate = this.NodeTemplate;
                    itemStyle = this.NodeStyle;
                    break;
                case SiteMapNodeItemType.Current:
                    itemTemplate = this.CurrentNodeTemplate != null ? this.CurrentNodeTemplate : this.NodeTemplate;
                    itemStyle = (this.CurrentNodeStyle);
                    break;
                case SiteMapNodeItemType.PathSeparator:
                    itemTemplate = this.PathSeparatorTemplate;
                    itemStyle = this.PathSeparatorStyle;
                    break;
            }

            // Without a template, content is generated: encoded separator text, encoded text for a
            // non-link current node, or a hyperlink for every other type.
            if (itemTemplate == null)
            {
                if (item.ItemType == SiteMapNodeItemType.PathSeparator)
                {
                    Literal separator = new Literal()
                    {
                        Mode = LiteralMode.Encode,
                        Text = PathSeparator
                    };
                    item.Controls.Add(separator);
                    item.ApplyStyle(itemStyle);
                }
                else if (item.ItemType == SiteMapNodeItemType.Current && this.RenderCurrentNodeAsLink == false)
                {
                    // Because RenderCurrentNodeAsLink returns false in this class, a Current item
                    // without a template takes this branch and shows as encoded text.
                    Literal itemLiteral = new Literal()
                    {
                        Mode = LiteralMode.Encode,
                        Text = item.Title
                    };
                    item.Controls.Add(itemLiteral);
                    item.ApplyStyle(itemStyle);
                }
                else
                {
                    HyperLink link = new HyperLink();
                    if (itemStyle != null)
                    {
                        // Underline is cleared before the style is applied, so it stays off unless
                        // the style itself sets Font.Underline.
                        link.Font.Underline = false;
                    }
                    link.EnableTheming = false;
                    link.Enabled = this.Enabled;

                    // A URL beginning with two backslashes is resolved and encoded but not passed
                    // through ApplyAppPathModifier; for example, a space in the path becomes %20
                    // after UrlPathEncode.
                    if (item.Url.StartsWith(@"\\", StringComparison.Ordinal))
                    {
                        link.NavigateUrl = this.ResolveClientUrl(HttpUtility.UrlPathEncode(item.Url));
                    }
                    else
                    {
                        // Other URLs also go through ApplyAppPathModifier, which can add session
                        // data to the path; with no HTTP context the raw URL is used unchanged.
                        link.NavigateUrl = this.Context != null ? this.Context.Response.ApplyAppPathModifier(this.ResolveClientUrl(HttpUtility.UrlPathEncode(item.Url))) : item.Url;
                    }

                    link.Text = HttpUtility.HtmlEncode(item.Title);
                    if (this.ShowToolTips)
                    {
                        link.ToolTip = item.Description;
                    }
                    item.Controls.Add(link);
                    // In this branch the style goes on the HyperLink rather than on the node,
                    // unlike the other branches.
                    link.ApplyStyle(itemStyle);
                }
            }
            else
            {
                // A template replaces all generated content, and the node itself receives the
                // style.
                itemTemplate.InstantiateIn(item);
                item.ApplyStyle(itemStyle);
            }
        }

        #endregion Render methods...

        #region Embedded classes...

        /// <summary>
        /// Node.
        /// </summary>
        public class SiteMapPathNode : WebControl
        {
            /// <summary>
            /// Description.
            /// </summary>
            public string Description { get; set; }
            /// <summary>
            /// Item type.
            /// </summary>
            public SiteMapNodeItemType ItemType { get; set; }
            /// <summary>
            /// Site map node title.
            /// </summary>
            public string Title { get; set; }
            /// <summary>
            /// URL to the corresponding page.
            /// </summary>
            public string Url { get; set; }
        }

        /// <summary>
        /// ListSettings is the only member, with value 0.
        /// </summary>
        public enum SiteMapPathRelative
        {
            /// <summary>
            /// List Settings page
            /// </summary>
            ListSettings, 
        }
        #endregion Embedded classes...

        /// <summary>
        /// Override RenderCurrentNodeAsLink for always.
        /// </summary>
        public override bool RenderCurrentNodeAsLink
        {
            get
            {
                // The current node is never rendered as a link, whatever the markup or code
                // assigns.
                return false;
            }
            set
            {
                // Any assigned value is discarded.
                ; // Nothing
            }
        }
    }
}
