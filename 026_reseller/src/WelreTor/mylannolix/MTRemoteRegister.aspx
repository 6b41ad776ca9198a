<%@ Page Language="C#" MasterPageFile="~/WizardAppPanel.Master" AutoEventWireup="true" Inherits="WelreTor.MTRemoteRegister" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
    <asp:Localize ID="LocMisExtURL" runat="server" Visible="false" Text="Missing external url" />
    <asp:Localize ID="LocMisExtAdmEma" runat="server" Visible="false" Text="Missing admin email" />
    <asp:Localize ID="LocMisExtAdmPas" runat="server" Visible="false" Text="Missing admin password" />
    <asp:Localize ID="LocMisCluNam" runat="server" Visible="false" Text="Missing cluster name" />
    <asp:Localize ID="LocFaiToAppSet" runat="server" Visible="false" Text="Failed to access the cluster, please check the url address, administrator email and password" />
    <asp:Localize ID="LocFaiToAppTheSet" runat="server" Visible="false" Text="Failed to update current server" />
    <asp:Localize ID="LocCanNotLocCluInf" runat="server" Visible="false" Text="Cannot locate the cluster" />
    <asp:Localize ID="LocCluHasAlrBeeReg" runat="server" Visible="false" Text="Cluster has already been registered by" />
    <h3>Register a cluster</h3>
    <p><asp:Localize ID="str_curl" runat="server" Text="Cluster url" />: <asp:TextBox ID="ClusterUrl" runat="server" /></p>
    <p><asp:Localize ID="str_cname" runat="server" Text="Cluster name" />: <asp:TextBox ID="ClusterName" runat="server" /></p>
    <p>Admin email: <asp:TextBox ID="ClusterAdminEmail" runat="server" /></p>
    <p>Admin password: <asp:TextBox ID="ClusterAdminPassword" runat="server" TextMode="Password" /></p>
    <asp:Label ID="ErrorMessage" runat="server" CssClass="error" />
    <asp:Button ID="UpgradeNow" runat="server" Text="Register" OnClick="UpgradeNow_Click" />
    <asp:Button ID="CancelChange" runat="server" Text="Cancel" OnClick="CancelChange_Click" />
    <asp:HiddenField ID="AdminUserId" runat="server" />
    <asp:HiddenField ID="OrigUserCount" runat="server" />
</asp:Content>
