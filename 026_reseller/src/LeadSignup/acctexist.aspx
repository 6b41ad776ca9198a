<%@ Page Language="C#" MasterPageFile="~/SiteSignup.master" AutoEventWireup="true" Inherits="LeadSignup.acctexist" %>
<asp:Content ContentPlaceHolderID="TitleContent" runat="server">Account exists</asp:Content>
<asp:Content ContentPlaceHolderID="BodyContent" runat="server">
    <p>A partner account already exists for <b><%= HttpUtility.HtmlEncode(labelEmail) %></b>.</p>
    <asp:Button ID="btnGotoLogin" runat="server" Text="Sign in" OnClick="btnGotoLogin_Click" />
</asp:Content>
