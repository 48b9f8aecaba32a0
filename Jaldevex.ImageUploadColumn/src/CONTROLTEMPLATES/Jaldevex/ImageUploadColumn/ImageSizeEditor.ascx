<%@ Control Language="C#" Inherits="Jaldevex.ImageUploadColumn.CONTROLTEMPLATES.Jaldevex.ImageUploadColumn.ImageSizeEditor, Jaldevex.ImageUploadColumn" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<table cellpadding="0" cellspacing="2" class="ms-authoringcontrols">
    <tr>
        <td><asp:RadioButton ID="RadioDefaultSize" runat="server" GroupName="ImageSize" /></td>
    </tr>
    <tr>
        <td>
            <asp:RadioButton ID="RadioSpecifySize" runat="server" GroupName="ImageSize" />
            <table id="TableSpecifySizeContent" runat="server" cellpadding="0" cellspacing="2">
                <tr>
                    <td><asp:Literal ID="LiteralWidth" runat="server" /></td>
                    <td><asp:TextBox ID="TextImageWidth" runat="server" Columns="5" /></td>
                </tr>
                <tr>
                    <td><asp:Literal ID="LiteralHeight" runat="server" /></td>
                    <td><asp:TextBox ID="TextImageHeight" runat="server" Columns="5" /></td>
                </tr>
            </table>
            <SharePoint:InputFormCustomValidator ID="ValidatorImageSize" runat="server" Display="Dynamic" OnServerValidate="ValidateImageSize" />
        </td>
    </tr>
    <tr>
        <td>
            <asp:RadioButton ID="RadioLimitSize" runat="server" GroupName="ImageSize" />
            <table id="TableLimitSizeContent" runat="server" cellpadding="0" cellspacing="2">
                <tr>
                    <td><asp:Literal ID="LiteralMaxWidth" runat="server" /></td>
                    <td><asp:TextBox ID="TextImageMaxWidth" runat="server" Columns="5" /></td>
                </tr>
                <tr>
                    <td><asp:Literal ID="LiteralMaxHeight" runat="server" /></td>
                    <td><asp:TextBox ID="TextImageMaxHeight" runat="server" Columns="5" /></td>
                </tr>
            </table>
            <SharePoint:InputFormCustomValidator ID="ValidatorImageMaxSize" runat="server" Display="Dynamic" OnServerValidate="ValidateImageMaxSize" />
        </td>
    </tr>
    <tr id="TRImageSizeAsInListViews" runat="server">
        <td><asp:RadioButton ID="RadioUseTheSameAsInListViews" runat="server" GroupName="ImageSize" /></td>
    </tr>
</table>
