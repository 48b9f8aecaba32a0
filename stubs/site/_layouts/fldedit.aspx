<%-- Stands in for SharePoint's own column settings pages (fldnew.aspx, fldedit.aspx): ?List=<id>[&Field=<internal
     name>], a new column when Field is absent. Name, the required choice, then the field type's editor control
     (FieldEditorUserControl of the field-type XML under XML/); OK saves through the editor, Delete removes the column. --%>
<%@ Page Language="C#" MasterPageFile="~/_layouts/application.master" %>
<%@ Import Namespace="System.Xml" %>
<script runat="server">
    SPList list;
    SPField field;
    string typeName, typeClass;
    IFieldEditor editor;

    protected override void OnInit(EventArgs e)
    {
        base.OnInit(e);
        list = SPContext.Current.List;
        var name = Request.QueryString["Field"];
        field = string.IsNullOrEmpty(name) ? null : list.Fields.GetFieldByInternalName(name);
        foreach (var file in Directory.GetFiles(Server.MapPath("~/XML"), "fldtypes*.xml"))
        {
            var doc = new XmlDocument();
            doc.Load(file);
            foreach (XmlElement type in doc.GetElementsByTagName("FieldType"))
            {
                var values = type.GetElementsByTagName("Field").Cast<XmlElement>().ToDictionary(f => f.GetAttribute("Name"), f => f.InnerText);
                if (typeName == null && (field == null || field.TypeAsString == values["TypeName"]))
                {
                    typeName = values["TypeName"];
                    typeClass = values["FieldTypeClass"];
                    var control = LoadControl("~" + values["FieldEditorUserControl"]);
                    control.ID = "Editor";
                    EditorHolder.Controls.Add(control);
                    editor = (IFieldEditor)control;
                }
            }
        }
        if (editor != null)
            editor.InitializeWithField(field);
        if (!IsPostBack && field != null)
        {
            ColumnName.Text = field.Title;
            Required.SelectedValue = field.Required ? "Yes" : "No";
        }
        Delete.Visible = field != null;
    }

    protected void OK_Click(object sender, EventArgs e)
    {
        Validate();
        if (!IsValid)
            return;
        var required = Required.SelectedValue == "Yes";
        if (field == null)
        {
            var created = (SPField)Activator.CreateInstance(Type.GetType(typeClass, true), list.Fields, typeName, ColumnName.Text);
            created.Required = required;
            editor.OnSaveChange(created, true);
            list.Fields.Add(created);
        }
        else
        {
            if (editor != null)
                editor.OnSaveChange(field, false);
            field.Title = ColumnName.Text;
            field.Required = required;
            field.Update();
        }
        Response.Redirect(list.DefaultViewUrl);
    }

    protected void Delete_Click(object sender, EventArgs e)
    {
        list.Fields.Delete(field.InternalName);
        Response.Redirect(list.DefaultViewUrl);
    }
</script>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server">Column settings</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server"><%: list.Title %>: <%: field == null ? "Create Column" : "Change Column" %></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
<table cellpadding="3">
    <tr><td>Column name:</td><td><asp:TextBox ID="ColumnName" runat="server" /></td></tr>
    <tr>
        <td>Require that this column contains information:</td>
        <td><asp:RadioButtonList ID="Required" runat="server" RepeatDirection="Horizontal"><asp:ListItem>Yes</asp:ListItem><asp:ListItem Selected="True">No</asp:ListItem></asp:RadioButtonList></td>
    </tr>
</table>
<asp:PlaceHolder ID="EditorHolder" runat="server" />
<p>
    <asp:Button ID="OK" runat="server" Text="OK" OnClick="OK_Click" />
    <asp:Button ID="Delete" runat="server" Text="Delete" OnClick="Delete_Click" CausesValidation="false" />
    <a href="<%= list.DefaultViewUrl %>">Cancel</a>
</p>
</asp:Content>
