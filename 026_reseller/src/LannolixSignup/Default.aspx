<%@ Page Language="C#" MasterPageFile="~/SiteSignup.master" AutoEventWireup="true" Inherits="LannolixSignup.Default" %>
<asp:Content ContentPlaceHolderID="TitleContent" runat="server">Partner signup</asp:Content>
<asp:Content ContentPlaceHolderID="BodyContent" runat="server">
    <h3>Become a partner</h3>
    <% if (!string.IsNullOrEmpty(ErrMsg)) { %><p class="error" id="ErrMsg"><%= HttpUtility.HtmlEncode(ErrMsg) %></p><% } %>
    <p>Business email: <asp:TextBox ID="inputEmail" runat="server" />
       <asp:CustomValidator ID="validateEmail" runat="server" ControlToValidate="inputEmail" ValidateEmptyText="true"
           OnServerValidate="validateEmail_ServerValidate" Text="Please enter your business email address." /></p>
    <asp:Button ID="btnRegister" runat="server" Text="Sign up" OnClick="btnRegister_Click" />
    <asp:HiddenField ID="HiddenField_Tallanor_Referer" runat="server" />
    <asp:HiddenField ID="HiddenField_Tallanor_GA_ClientID" runat="server" />
</asp:Content>
