<%-- Stands in for SharePoint's own list view page and site actions: the items with each column's value, the item
     forms, attachments, feature activation, columns, moving the site, saving as a template, the licence page, and the
     files stored under the list's root folder.
     Forms post plain fields: activate, deleteItem=<id>, attach=<id> with the file attachment<id>,
     deleteField=<internal name>, move with newUrl. Each POST answers with a redirect back here. --%>
<%@ Page Language="C#" MasterPageFile="~/_layouts/application.master" %>
<script runat="server">
    SPList list;

    IEnumerable<SPField> Columns { get { return list.Fields.Where(f => f.InternalName != "Title"); } }

    /// <summary>Server-relative URLs of the files under the folder.</summary>
    IEnumerable<string> Files(SPFolder folder)
    {
        return folder.Files.Select(f => f.ServerRelativeUrl).Concat(folder.SubFolders.SelectMany(sub => Files(sub)));
    }

    string Form(SPListItem item, string mode)
    {
        return "listform.aspx?List=" + list.ID + "&amp;ID=" + item.ID + "&amp;Mode=" + mode;
    }

    protected void Page_Load(object sender, EventArgs e)
    {
        list = SPContext.Current.List;
        if (list == null)
            Response.Redirect(SPContext.Current.Web.Lists["Pictures"].DefaultViewUrl);
        if (Request.HttpMethod != "POST")
            return;
        var form = Request.Form;
        if (form["activate"] != null)
            SPFarm.Local.FeatureDefinitions[new Guid("1500de69-20d7-4efe-8744-e4f416a891be")].Activate();
        if (form["deleteItem"] != null)
            list.GetItemById(int.Parse(form["deleteItem"])).Delete();
        if (form["deleteField"] != null)
            list.Fields.Delete(form["deleteField"]);
        var file = Request.Files["attachment" + form["attach"]];
        if (form["attach"] != null && file != null && file.ContentLength > 0)
        {
            var data = new BinaryReader(file.InputStream).ReadBytes(file.ContentLength);
            list.GetItemById(int.Parse(form["attach"])).Attachments.Add(Path.GetFileName(file.FileName), data);
        }
        if (form["move"] != null)
        {
            list.ParentWeb.ServerRelativeUrl = form["newUrl"];
            list.ParentWeb.Update();
        }
        Response.Redirect(Request.RawUrl);
    }
</script>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server"><%: list.Title %></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server"><%: list.Title %></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
<p>
    <a id="newItem" href="listform.aspx?List=<%= list.ID %>&amp;Mode=New">New item</a> |
    <a id="addColumn" href="fldedit.aspx?List=<%= list.ID %>">Add column</a> |
    <a id="saveTemplate" href="savetmpl.aspx?List=<%= list.ID %>">Save list as template</a> |
    <a id="license" href="/_admin/Jaldevex.ImageUploadColumnPL/ProductLicense.aspx?fid=1500de69-20d7-4efe-8744-e4f416a891be">Product licence</a>
</p>
<p>
    Site URL: <input type="text" id="newUrl" name="newUrl" value="<%: list.ParentWeb.ServerRelativeUrl %>" />
    <button type="submit" id="move" name="move" value="1">Move site</button>
    <button type="submit" id="activate" name="activate" value="1">Activate feature</button>
</p>
<table id="columns" border="1" cellpadding="3">
    <tr><th>Column</th><th>Type</th><th>Required</th><th></th></tr>
<% foreach (var field in Columns) { %>
    <tr>
        <td><%: field.Title %></td><td><%: field.TypeAsString %></td><td><%= field.Required %></td>
        <td>
            <a href="fldedit.aspx?List=<%= list.ID %>&amp;Field=<%: field.InternalName %>">Edit</a>
            <button type="submit" name="deleteField" value="<%: field.InternalName %>">Delete</button>
        </td>
    </tr>
<% } %>
</table>
<br />
<table id="items" border="1" cellpadding="3">
    <tr><th>ID</th><th>Title</th><% foreach (var field in Columns) { %><th><%: field.Title %></th><% } %><th>Attachments</th><th></th></tr>
<% foreach (SPListItem item in list.Items) { %>
    <tr>
        <td><%= item.ID %></td><td><%: item["Title"] %></td>
<% foreach (var field in Columns) { %>
        <td><%= field.GetFieldValueAsHtml(item[field.Id]) %></td>
<% } %>
        <td>
            <%: string.Join(", ", item.Attachments) %>
            <input type="file" name="attachment<%= item.ID %>" />
            <button type="submit" name="attach" value="<%= item.ID %>">Add attachment</button>
        </td>
        <td>
            <a href="<%= Form(item, "Display") %>">Display</a> <a href="<%= Form(item, "Edit") %>">Edit</a>
            <button type="submit" name="deleteItem" value="<%= item.ID %>">Delete</button>
        </td>
    </tr>
<% } %>
</table>
<p id="farmProperties">Farm properties:
<% foreach (DictionaryEntry p in SPFarm.Local.Properties) { %> <%: p.Key %>=<%: p.Value %>;<% } %></p>
<p id="files">Files: <%: string.Join(" ", Files(list.RootFolder)) %></p>
<p id="receivers">Receivers: list <%: string.Join(", ", list.EventReceivers.Select(r => r.Type)) %>;
    web <%: string.Join(", ", list.ParentWeb.EventReceivers.Select(r => r.Type)) %>;
    ImageUpload_Lists=<%: list.ParentWeb.Properties["ImageUpload_Lists"] %></p>
</asp:Content>
