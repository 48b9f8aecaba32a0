<%-- Stands in for SharePoint's own item forms (NewForm, EditForm, DispForm): ?List=<id>&ID=<item id>&Mode=New|Edit|Display.
     Title, then each other field's FieldRenderingControl (ID "Field_<internal name>"); Save validates the controls,
     writes their values into the item and stores it. --%>
<%@ Page Language="C#" MasterPageFile="~/_layouts/application.master" %>
<script runat="server">
    SPList list;
    List<BaseFieldControl> controls = new List<BaseFieldControl>();

    bool Display { get { return SPContext.Current.FormMode == SPControlMode.Display; } }

    protected override void OnInit(EventArgs e)
    {
        base.OnInit(e);
        list = SPContext.Current.List;
        foreach (var field in list.Fields)
        {
            var control = field.FieldRenderingControl;
            if (control == null)
                continue;
            control.ID = "Field_" + field.InternalName;
            controls.Add(control);
            Fields.Controls.Add(new LiteralControl("<tr><td>" + HttpUtility.HtmlEncode(field.Title) + (field.Required ? " *" : "") + "</td><td>"));
            Fields.Controls.Add(control);
            Fields.Controls.Add(new LiteralControl("</td></tr>"));
        }
        if (!IsPostBack && SPContext.Current.ListItem != null)
            TitleBox.Text = (string)SPContext.Current.ListItem["Title"];
        TitleBox.Visible = Save.Visible = !Display;
    }

    protected void Save_Click(object sender, EventArgs e)
    {
        foreach (var control in controls)
            control.Validate();
        if (controls.Any(c => !c.IsValid))
            return;
        foreach (var control in controls)
            control.UpdateFieldValueInItem();
        var item = SPContext.Current.ListItem;
        item["Title"] = TitleBox.Text;
        item.Update();
        Response.Redirect(list.DefaultViewUrl);
    }
</script>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server"><%: list.Title %></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server"><%: list.Title %>: <%= SPContext.Current.FormMode %></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
<table id="form" border="1" cellpadding="3">
    <tr><td>Title</td><td><asp:TextBox ID="TitleBox" runat="server" /><%: Display ? TitleBox.Text : "" %></td></tr>
    <asp:PlaceHolder ID="Fields" runat="server" />
</table>
<asp:Button ID="Save" runat="server" Text="Save" OnClick="Save_Click" />
<a href="<%= list.DefaultViewUrl %>">Back to the list</a>
<% if (Display) { %><a href="listform.aspx?List=<%= list.ID %>&amp;ID=<%= SPContext.Current.ItemId %>&amp;Mode=Edit">Edit</a><% } %>
</asp:Content>
