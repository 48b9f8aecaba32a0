<%-- Stands in for SharePoint's InputFormSection control template: a titled section whose settings come from Template_InputFormControls. --%>
<%@ Control Language="C#" Inherits="Microsoft.SharePoint.WebControls.InputFormSection, Microsoft.SharePoint" %>
<table class="ms-inputformsection" cellpadding="0" cellspacing="0" width="100%">
    <tr>
        <td class="ms-sectionheader" valign="top" width="40%">
            <h3><%= Title %></h3>
            <div class="ms-descriptiontext"><%= Description %></div>
        </td>
        <td class="ms-authoringcontrols" valign="top">
            <asp:PlaceHolder ID="InputFormControls" runat="server" />
        </td>
    </tr>
</table>
