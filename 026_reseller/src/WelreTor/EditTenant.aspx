<%@ Page Language="C#" MasterPageFile="~/WizardAppPanel.Master" AutoEventWireup="true" Inherits="WelreTor.EditTenant" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
    <asp:Localize ID="LocNotFou" runat="server" Visible="false" Text="Tenant not found" />
    <asp:Localize ID="LocFaiToApp" runat="server" Visible="false" Text="Failed to apply the change" />
    <h3><asp:Label ID="GCEName" runat="server" /></h3>
    <asp:Label ID="ErrorMsg" runat="server" CssClass="error" />
    <p>Access point: <asp:TextBox ID="NewAccessPoint" runat="server" /></p>
    <p>Users: <asp:TextBox ID="NewUserLic" runat="server" /></p>
    <p>Storage (GB): <asp:TextBox ID="NewStorageLine" runat="server" /></p>
    <p>Status: <asp:DropDownList ID="NewGCEStatus" runat="server" /></p>
    <p>Trial days: <asp:TextBox ID="NewTrialTime" runat="server" /></p>
    <asp:LinkButton ID="ApplyBtn" runat="server" Text="Apply" OnClick="ApplyBtn_Click" />
    <asp:LinkButton ID="CancelBtn" runat="server" Text="Cancel" OnClick="CancelBtn_Click" />
    <asp:HiddenField ID="HiddenAID" runat="server" />
    <asp:HiddenField ID="HiddenPID" runat="server" />
    <asp:HiddenField ID="HiddenAC" runat="server" />
</asp:Content>
