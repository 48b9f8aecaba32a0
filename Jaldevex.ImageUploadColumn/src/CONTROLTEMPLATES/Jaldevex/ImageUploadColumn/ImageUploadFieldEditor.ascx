<%@ Control Language="C#" Inherits="Jaldevex.ImageUploadColumn.CONTROLTEMPLATES.Jaldevex.ImageUploadColumn.ImageUploadFieldEditor, Jaldevex.ImageUploadColumn" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%@ Register TagPrefix="wssuc" TagName="InputFormSection" Src="~/_controltemplates/InputFormSection.ascx" %>
<script type="text/javascript" src="/_layouts/Jaldevex.ImageUploadColumn/imageupload.js"></script>
<asp:Literal ID="LicenseStatus" runat="server" />
<input type="hidden" id="lblLicenseCheck" runat="server" />
<wssuc:InputFormSection runat="server" id="ifsImageUploadColumnSettings">
    <Template_InputFormControls>
        <table cellpadding="0" cellspacing="4" class="ms-authoringcontrols">
            <tr>
                <td>
                    <asp:CheckBox ID="CheckBoxUseFilter" runat="server" />
                    <div id="DivFileExtensions" runat="server" style="padding-left:20px">
                        <asp:Label ID="lbChoiseFileExtensions" runat="server" /><br />
                        <asp:CheckBoxList ID="CheckBoxList" runat="server" RepeatColumns="3" EnableViewState="false" /><br />
                        <asp:Label ID="lbAdditionalFileExtensions" runat="server" /><br />
                        <asp:TextBox ID="TextBoxAdditionalExtensions" runat="server" Columns="30" /><br />
                        <asp:Label ID="lbExample" runat="server" />
                    </div>
                </td>
            </tr>
            <tr>
                <td>
                    <asp:Literal ID="LiteralImageSize" runat="server" />
                    <div id="contImageSize" runat="server"></div>
                </td>
            </tr>
            <tr>
                <td>
                    <asp:Literal ID="LiteralImageSizeInItemForm" runat="server" />
                    <div id="contImageSizeInItemForm" runat="server"></div>
                </td>
            </tr>
            <tr>
                <td>
                    <asp:Literal ID="LiteralResizeImage" runat="server" /><br />
                    <asp:RadioButton ID="RadioResizeNo" runat="server" GroupName="ResizeImage" /><br />
                    <asp:RadioButton ID="RadioResizeYes" runat="server" GroupName="ResizeImage" />
                    <table id="TableMaxSizeContent" runat="server" cellpadding="0" cellspacing="2">
                        <tr>
                            <td><asp:Literal ID="LiteralMaxWidth" runat="server" /></td>
                            <td><asp:TextBox ID="TextMaxWidth" runat="server" Columns="5" /></td>
                        </tr>
                        <tr>
                            <td><asp:Literal ID="LiteralMaxHeight" runat="server" /></td>
                            <td><asp:TextBox ID="TextMaxHeight" runat="server" Columns="5" /></td>
                        </tr>
                    </table>
                    <SharePoint:InputFormCustomValidator ID="ValidatorMaxSize" runat="server" Display="Dynamic" OnServerValidate="ValidateMaxSize" />
                </td>
            </tr>
            <tr>
                <td><asp:CheckBox ID="CheckShowAsLink" runat="server" /></td>
            </tr>
        </table>
    </Template_InputFormControls>
</wssuc:InputFormSection>
