<%@ Page Language="C#" MasterPageFile="~/WizardAppPanel.Master" AutoEventWireup="true" Inherits="WelreTor.Marketing" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
    <p>Marketing is not enabled for this account.</p>
</asp:Content>
