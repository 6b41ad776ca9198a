<%@ Page Language="C#" MasterPageFile="~/WizardAppPanel.Master" AutoEventWireup="true" Inherits="WelreTor.AddUserType" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
    <h3><asp:Localize ID="Localize1" runat="server" Text="Add users" /></h3>
    <p><asp:HyperLink ID="NativeUserLink" runat="server" Text="New users, one a line" /></p>
</asp:Content>
