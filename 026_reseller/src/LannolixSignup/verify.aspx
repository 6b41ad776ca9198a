<%@ Page Language="C#" MasterPageFile="~/SiteSignup.master" AutoEventWireup="true" Inherits="LannolixSignup.verify" %>
<asp:Content ContentPlaceHolderID="TitleContent" runat="server">Verify your email</asp:Content>
<asp:Content ContentPlaceHolderID="BodyContent" runat="server">
    <h3>Enter the verification code we sent you</h3>
    <% if (!string.IsNullOrEmpty(ErrMsg)) { %><p class="error" id="ErrMsg"><%= HttpUtility.HtmlEncode(ErrMsg) %></p><% } %>
    <% if (!string.IsNullOrEmpty(SuccessMsg)) { %><p id="SuccessMsg"><%= HttpUtility.HtmlEncode(SuccessMsg) %></p><% } %>
    <p>Email: <asp:TextBox ID="inputEmail" runat="server" ReadOnly="true" /></p>
    <p>Code: <asp:TextBox ID="inputCode" runat="server" />
       <asp:CustomValidator ID="validateEmail" runat="server" ControlToValidate="inputCode" ValidateEmptyText="true"
           OnServerValidate="validate6Code_ServerValidate" Text="The verification code is not correct." /></p>
    <asp:Button ID="btnVerify" runat="server" Text="Verify" OnClick="btnVerify_Click" />
    <asp:Button ID="btnResendCode" runat="server" Text="Send the code again" CausesValidation="false" OnClick="btnResendCode_Click" />
</asp:Content>
