<%@ Page Language="C#" MasterPageFile="~/WizardAppPanel.Master" AutoEventWireup="true" Inherits="WelreTor.EditCluster" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
    <asp:Localize ID="LocNotFou" runat="server" Visible="false" Text="Cluster not found" />
    <h3><asp:Label ID="GCEName" runat="server" /></h3>
    <asp:Label ID="ErrorMsg" runat="server" CssClass="error" />
    <p>Access point: <asp:TextBox ID="NewAccessPoint" runat="server" /></p>
    <p>Licenses: <asp:TextBox ID="NewSelfHostLic" runat="server" /></p>
    <p>Memo: <asp:TextBox ID="NewMemo" runat="server" /></p>
    <p>Status: <asp:DropDownList ID="NewGCEStatus" runat="server" /></p>
    <p>Trial time: <asp:TextBox ID="NewTrialTime" runat="server" /></p>
    <asp:LinkButton ID="ApplyBtn" runat="server" Text="Apply" OnClick="ApplyBtn_Click" />
    <asp:LinkButton ID="CancelBtn" runat="server" Text="Cancel" OnClick="CancelBtn_Click" />
    <asp:HiddenField ID="HiddenClusterId" runat="server" />
</asp:Content>
