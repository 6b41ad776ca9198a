<%@ Page Language="C#" MasterPageFile="~/WizardAppPanel.Master" AutoEventWireup="true" Inherits="WelreTor.PartnerLoginPage" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
    <h3>Partner sign-in</h3>
    <asp:Label ID="ErrorMsg" runat="server" CssClass="error" />
    <p>Email: <asp:TextBox ID="Email" runat="server" /></p>
    <p>Password: <asp:TextBox ID="Password" runat="server" TextMode="Password" /></p>
    <asp:Button ID="LoginBtn" runat="server" Text="Sign in" OnClick="LoginBtn_Click" />
</asp:Content>
