<%@ Page Language="C#" MasterPageFile="~/WebAppPanel.Master" AutoEventWireup="true" Inherits="WelreTor.TenantDashboard" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
    <h3>Tenant dashboard</h3>
    <asp:HiddenField ID="TargetDomainId" runat="server" />
    <asp:HiddenField ID="TargetAdminId" runat="server" />
</asp:Content>
