// Not SharePoint: this covers a Mono gap. Mono's CheckBoxList asks for the posted data of only the items
// that were checked when it rendered, so an item left unchecked keeps whatever state the page gives it
// before the postback is read; .NET asks for every item, so the posted boxes decide. The column's settings
// editor rebuilds its extension list with every item checked and relies on the posted boxes, so the
// stand-in's web.config maps asp:CheckBoxList to this class (tagMapping), which asks for the other items too.
using System;
using System.Globalization;
using System.Web.UI;

namespace Microsoft.SharePoint.StandIn
{
    public class CheckBoxList : System.Web.UI.WebControls.CheckBoxList
    {
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            // Mono renders every item through its one child check box, named by the item's index.
            var box = Controls[0];
            for (var i = 0; i < Items.Count; i++)
            {
                if (Items[i].Selected || Page == null)
                    continue;
                box.ID = i.ToString(CultureInfo.InvariantCulture);
                Page.RegisterRequiresPostBack(box);
            }
        }
    }
}
