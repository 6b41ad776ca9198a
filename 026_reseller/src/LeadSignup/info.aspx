<%@ Page Language="C#" MasterPageFile="~/SiteSignup.master" AutoEventWireup="true" Inherits="LeadSignup.info" %>
<asp:Content ContentPlaceHolderID="TitleContent" runat="server">About you</asp:Content>
<asp:Content ContentPlaceHolderID="BodyContent" runat="server">
    <h3>Tell us about your company</h3>
    <% if (!string.IsNullOrEmpty(ErrMsg)) { %><p class="error" id="ErrMsg"><%= HttpUtility.HtmlEncode(ErrMsg) %></p><% } %>
    <p>Company: <asp:TextBox ID="inputCompany" runat="server" /></p>
    <p>Your name: <asp:TextBox ID="inputName" runat="server" /></p>
    <p>Phone: <asp:TextBox ID="inputPhone" runat="server" /></p>
    <p>Password: <asp:TextBox ID="inputPassword" runat="server" TextMode="Password" /></p>
    <asp:Button ID="btnContinue" runat="server" Text="Continue" OnClick="btnContinue_Click" />
</asp:Content>
