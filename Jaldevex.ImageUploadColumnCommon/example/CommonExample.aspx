<%@ Page Language="C#" ValidateRequest="false" %>
<%@ Import Namespace="System.IO" %>
<%@ Import Namespace="Microsoft.SharePoint.Administration" %>
<%@ Import Namespace="Jaldevex.ImageUploadColumnCommon" %>
<%@ Import Namespace="Jaldevex.ImageUploadColumnCommon.AD" %>
<%@ Register TagPrefix="common" Namespace="Jaldevex.ImageUploadColumnCommon" Assembly="Jaldevex.ImageUploadColumnCommon" %>
<%-- An example of calling the Common library (Jaldevex.ImageUploadColumnCommon): CommonSiteMapPath,
     ConvertUtility, ADException and WebConfigChanges, each on what the user types.
     Served at /_layouts/CommonExample.aspx?List=<list id>. --%>
<script runat="server">
    // The site has no site map, so the trail comes from the list alone.
    class NoSiteMap : SiteMapProvider
    {
        public override SiteMapNode FindSiteMapNode(string rawUrl) { return null; }
        public override SiteMapNodeCollection GetChildNodes(SiteMapNode node) { return null; }
        public override SiteMapNode GetParentNode(SiteMapNode node) { return null; }
        protected override SiteMapNode GetRootNodeCore() { return null; }
    }

    protected void Page_Init(object sender, EventArgs e)
    {
        Trail.Provider = new NoSiteMap();
        Trail.Visible = SPContext.Current.List != null;
        NoList.Visible = !Trail.Visible;
        NoList.NavigateUrl = "CommonExample.aspx?List=" + SPContext.Current.Web.Lists["Pictures"].ID;
    }

    protected void Page_Load(object sender, EventArgs e)
    {
        if (IsPostBack)
            return;
        var dir = Path.Combine(Path.GetTempPath(), "CommonExample");
        Directory.CreateDirectory(dir);
        if (!File.Exists(Path.Combine(dir, "web.config")))
            File.WriteAllText(Path.Combine(dir, "web.config"), "<configuration><appSettings><add key=\"first\" value=\"1\" /></appSettings></configuration>");
        Folder.Text = dir;
        ModValue.Text = "<add key=\"example\" value=\"2\" />";
    }

    protected void Convert_Click(object sender, EventArgs e)
    {
        var web = SPContext.Current.Web;
        var text = NumberText.Text;
        double number;
        DateTime date;
        var isNumber = ConvertUtility.TryConvertClientTextToDouble(web, text, out number);
        ConvertResult.Text = HttpUtility.HtmlEncode(string.Format("double: {0}; as percent: {1}; integer (default -1): {2}; date: {3}; IsGuid: {4}",
            isNumber ? ConvertUtility.ConvertDoubleToClientText(web, number) : "not a number",
            isNumber ? ConvertUtility.ConvertPercentToClientText(web, number) + "%" : "-",
            ConvertUtility.ConvertStringToInteger(text, -1),
            ConvertUtility.TryDateTimeParse(text, out date) ? date.ToString("yyyy-MM-dd HH:mm:ss") : "not a date",
            ConvertUtility.IsGuid(text)));
    }

    protected void Classify_Click(object sender, EventArgs e)
    {
        var ex = new ADException(new Exception(AdText.Text));
        AdResult.Text = HttpUtility.HtmlEncode(ex.PasswordExceptionType + ": " + ex.Message);
    }

    protected void WebConfig_Command(object sender, CommandEventArgs e)
    {
        var dir = new DirectoryInfo(Folder.Text.Trim());
        var file = Path.Combine(dir.FullName, "web.config");
        if (!File.Exists(file) || dir.FullName.TrimEnd('/') == Request.PhysicalApplicationPath.TrimEnd('/'))
        {
            WebConfigResult.Text = "Give a folder with a web.config, other than this site's own.";
            return;
        }
        // The web application's IIS folder becomes this one: its modifications go to this web.config.
        var app = SPWebService.ContentService.WebApplications[0];
        app.IisSettings[SPUrlZone.Default].Path = dir;
        // The same object for the same path, name and value, so Remove finds what Add registered.
        var key = "CommonExample|" + ModPath.Text + "|" + ModName.Text + "|" + ModValue.Text;
        var mod = Application[key] as WebConfigModification;
        if (mod == null)
            Application[key] = mod = new WebConfigModification(ModPath.Text, ModName.Text, ModValue.Text);
        var changes = new WebConfigChanges();
        switch (e.CommandName)
        {
            case "Add": changes.Add(mod); break;
            case "Remove": changes.Remove(mod); break;
            case "Insert": changes.InsertAsXmlNode(mod, Before.Text); break;
            default: changes.RemoveAsXmlNode(mod); break;
        }
        try
        {
            changes.Apply(app);
            WebConfigResult.Text = HttpUtility.HtmlEncode(File.ReadAllText(file));
        }
        catch (Exception ex)
        {
            WebConfigResult.Text = HttpUtility.HtmlEncode(ex.GetType().Name + ": " + ex.Message);
        }
    }
</script>
<html>
<head><title>Common library example</title></head>
<body>
<form id="form1" runat="server">
<common:CommonSiteMapPath ID="Trail" runat="server" CurrentPageTitle="Common library example" />
<asp:HyperLink ID="NoList" runat="server" Text="Open this page for the list Pictures (its id in ?List=)" />
<h1>Common library example</h1>
<p>An example of calling the Common library: the trail above is a CommonSiteMapPath; each box below calls one class.</p>
<fieldset><legend>ConvertUtility</legend>
    Text <asp:TextBox ID="NumberText" runat="server" Text="12.5%" />
    <asp:Button ID="ConvertButton" runat="server" Text="Convert" OnClick="Convert_Click" />
    <p><asp:Literal ID="ConvertResult" runat="server" /></p>
</fieldset>
<fieldset><legend>ADException</legend>
    Message <asp:TextBox ID="AdText" runat="server" Columns="80" Text="The password is wrong. (Exception from HRESULT: 0x80070056)" />
    <asp:Button ID="ClassifyButton" runat="server" Text="Classify" OnClick="Classify_Click" />
    <p><asp:Literal ID="AdResult" runat="server" /></p>
</fieldset>
<fieldset><legend>WebConfigChanges</legend>
    Folder <asp:TextBox ID="Folder" runat="server" Columns="60" /><br />
    Path <asp:TextBox ID="ModPath" runat="server" Text="configuration/appSettings" />
    Name <asp:TextBox ID="ModName" runat="server" Text="add[@key='example']" />
    Value <asp:TextBox ID="ModValue" runat="server" Columns="40" />
    Insert before <asp:TextBox ID="Before" runat="server" Text="add[@key='first']" /><br />
    <asp:Button ID="AddButton" runat="server" Text="Add" CommandName="Add" OnCommand="WebConfig_Command" />
    <asp:Button ID="RemoveButton" runat="server" Text="Remove" CommandName="Remove" OnCommand="WebConfig_Command" />
    <asp:Button ID="InsertButton" runat="server" Text="InsertAsXmlNode" CommandName="Insert" OnCommand="WebConfig_Command" />
    <asp:Button ID="RemoveNodeButton" runat="server" Text="RemoveAsXmlNode" CommandName="RemoveNode" OnCommand="WebConfig_Command" />
    <pre><asp:Literal ID="WebConfigResult" runat="server" /></pre>
</fieldset>
</form>
</body>
</html>
