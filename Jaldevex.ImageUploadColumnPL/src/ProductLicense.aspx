<%@ Page Language="C#" AutoEventWireup="true" Inherits="Jaldevex.ImageUploadColumnPL.Layouts.Jaldevex.ImageUploadColumnPL.ProductLicense, Jaldevex.ImageUploadColumnPL" MasterPageFile="~/_layouts/application.master" %>

<asp:Content ID="PageTitle" ContentPlaceHolderID="PlaceHolderPageTitle" runat="server">Product License</asp:Content>

<asp:Content ID="PageTitleInTitleArea" ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server">Product License</asp:Content>

<asp:Content ID="PageHead" ContentPlaceHolderID="PlaceHolderAdditionalPageHead" runat="server">
<script type="text/javascript">
    // Called by the code-behind's startup scripts with the outcome of an activation.
    function message(code) {
        var texts = {
            'Activated': 'The license has been activated.',
            'NotRegistered': 'The license key is not valid.',
            'AlreadyActivated': 'This license key is already activated.'
        };
        var el = document.getElementById('licenseMessage');
        el.style.color = code == 'Activated' ? 'green' : 'red';
        el.innerHTML = '';
        el.appendChild(document.createTextNode(texts[code] || code));
    }
    // Used as a "javascript:" link, so it must return nothing (a value would replace the page).
    function ShowDialog(url) {
        if (window.SP && SP.UI && SP.UI.ModalDialog)
            SP.UI.ModalDialog.showModalDialog({ url: url, title: 'License Details', width: 600, height: 400 });
        else
            window.open(url);
    }
</script>
</asp:Content>

<asp:Content ID="Main" ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <table>
        <tr><td>Product:</td><td><asp:Label ID="lblProductName" runat="server" /></td></tr>
        <tr><td>Version:</td><td><asp:Label ID="lblVersion" runat="server" /></td></tr>
        <tr><td>Description:</td><td><asp:Label ID="lblDescription" runat="server" /></td></tr>
    </table>

    <h3>Farm Licenses</h3>
    <asp:GridView ID="gvFarm" runat="server" AutoGenerateColumns="true" EmptyDataText="None" />
    <h3>Server Licenses</h3>
    <asp:GridView ID="gvServers" runat="server" AutoGenerateColumns="true" EmptyDataText="None" />
    <h3>Site Collection Licenses</h3>
    <asp:GridView ID="gvSiteCollections" runat="server" AutoGenerateColumns="true" EmptyDataText="None" OnRowDataBound="gvSiteCollections_RowDataBound" />

    <h3>Activate a License</h3>
    <div id="licenseMessage"></div>
    <%-- The startup scripts that call message() are registered through Page.ClientScript, which
         an asynchronous postback does not send, so Activate posts the whole page. --%>
    <asp:UpdatePanel ID="UpdatePanel1" runat="server">
        <Triggers>
            <asp:PostBackTrigger ControlID="btnActivate" />
        </Triggers>
        <ContentTemplate>
            <table>
                <tr>
                    <td>License type:</td>
                    <td>
                        <asp:DropDownList ID="ddlLicenseType" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlLicenseType_SelectedIndexChanged">
                            <asp:ListItem>Farm</asp:ListItem>
                            <asp:ListItem>Server</asp:ListItem>
                            <asp:ListItem>Site Collection</asp:ListItem>
                        </asp:DropDownList>
                        <asp:HyperLink ID="link" runat="server" Text="License details" />
                    </td>
                </tr>
            </table>
            <table id="tblSitecollections" runat="server">
                <tr>
                    <td>Web application:</td>
                    <td><asp:DropDownList ID="ddlWebApplication" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlWebApplication_SelectedIndexChanged" /></td>
                </tr>
                <tr>
                    <td>Site collection:</td>
                    <td>
                        <asp:DropDownList ID="ddlSiteCollection" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlSiteCollection_SelectedIndexChanged" />
                        <asp:HyperLink ID="link1" runat="server" Text="License details" />
                    </td>
                </tr>
            </table>
            <table>
                <tr>
                    <td>License key:</td>
                    <td><asp:TextBox ID="txtLicenseKey" runat="server" Columns="80" /></td>
                </tr>
                <tr>
                    <td></td>
                    <td>
                        <asp:Button ID="btnActivate" runat="server" Text="Activate" OnClick="btnActivate_Click" />
                        <asp:Label ID="Label1" runat="server" />
                        <asp:Label ID="lblStatus" runat="server" />
                    </td>
                </tr>
            </table>
        </ContentTemplate>
    </asp:UpdatePanel>
</asp:Content>
