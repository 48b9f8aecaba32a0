<%-- Stands in for SharePoint's own "Save as Template" page (savetmpl.aspx?List=<id>), with content: it shows the text each
     image column gives for each item while the list is being saved as a template. Plain posted fields, as on the list
     view: save with name keeps the list as a template (then a redirect back here); create=<template name> with webUrl
     makes a sub-web of the root web at that URL and the list again in it, and links to its list view (a#copy). --%>
<%@ Page Language="C#" MasterPageFile="~/_layouts/application.master" %>
<script runat="server">
    SPList list, created;

    IEnumerable<SPField> Columns { get { return list.Fields.Where(f => f is Jaldevex.ImageUploadColumn.ImageUploadField); } }

    protected void Page_Load(object sender, EventArgs e)
    {
        list = SPContext.Current.List;
        var form = Request.Form;
        if (form["save"] != null)
        {
            list.SaveAsTemplate(form["name"] + ".stp", form["name"], "", true);
            Response.Redirect(Request.RawUrl);
        }
        if (form["create"] != null)
        {
            var web = list.ParentWeb.Site.RootWeb.Webs.Add(form["webUrl"].Trim('/'));
            created = web.Lists[web.Lists.Add(list.Title, "", web.Site.GetCustomListTemplates(web)[form["create"]])];
        }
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
<p>Template name: <input type="text" name="name" value="<%: list.Title %>" /> <button type="submit" name="save" value="1">Save</button></p>
<table id="templates" border="1" cellpadding="3">
<% foreach (var template in list.ParentWeb.Site.GetCustomListTemplates(list.ParentWeb)) { %>
    <tr><td><%: template.Name %></td><td><button type="submit" name="create" value="<%: template.Name %>">Create a list from the template</button></td></tr>
<% } %>
</table>
<p>Site URL of the new list: <input type="text" name="webUrl" value="/copy" /></p>
<% if (created != null) { %><p>Created: <a id="copy" href="<%= created.DefaultViewUrl %>"><%: created.RootFolder.ServerRelativeUrl %></a></p><% } %>
<a href="<%= list.DefaultViewUrl %>">Back to the list</a>
</asp:Content>
