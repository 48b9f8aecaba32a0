<%-- Stands in for SharePoint's own "Save as Template" page (savetmpl.aspx?List=<id>): it shows the text each image
     column gives for each item while the list is being saved as a template. --%>
<%@ Page Language="C#" MasterPageFile="~/_layouts/application.master" %>
<script runat="server">
    SPList list;

    IEnumerable<SPField> Columns { get { return list.Fields.Where(f => f is Jaldevex.ImageUploadColumn.ImageUploadField); } }

    protected void Page_Load(object sender, EventArgs e)
    {
        list = SPContext.Current.List;
    }
</script>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server">Save as Template</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server"><%: list.Title %>: Save as Template</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
<p>Saving as template: <%= Jaldevex.ImageUploadColumnCommon.CommonFieldHelper.InSavedToTemplateState %></p>
<table id="values" border="1" cellpadding="3">
    <tr><th>ID</th><% foreach (var field in Columns) { %><th><%: field.Title %></th><% } %></tr>
<% foreach (SPListItem item in list.Items) { %>
    <tr><td><%= item.ID %></td><% foreach (var field in Columns) { %><td><%: field.GetFieldValueAsText(item[field.Id]) %></td><% } %></tr>
<% } %>
</table>
<a href="<%= list.DefaultViewUrl %>">Back to the list</a>
</asp:Content>
