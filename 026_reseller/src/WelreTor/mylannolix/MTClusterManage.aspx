<%@ Page Language="C#" MasterPageFile="~/WizardAppPanel.Master" AutoEventWireup="true" Inherits="WelreTor.MTClusterManage" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
    <asp:Localize ID="LocMisPar" runat="server" Visible="false" Text="Missing parameter" />
    <asp:Localize ID="LocBadPar" runat="server" Visible="false" Text="Bad parameter" />
    <asp:Localize ID="LocMisExtURL" runat="server" Visible="false" Text="Missing external url" />
    <asp:Localize ID="LocMisExtAdmEma" runat="server" Visible="false" Text="Missing admin email" />
    <asp:Localize ID="LocMisExtAdmPas" runat="server" Visible="false" Text="Missing admin password" />
    <asp:Localize ID="LocMisCluNam" runat="server" Visible="false" Text="Missing cluster name" />
    <asp:Localize ID="LocFaiToAppSet" runat="server" Visible="false" Text="Failed to access the cluster, please check the url address, administrator email and password" />
    <asp:Localize ID="LocFaiToAppTheSet" runat="server" Visible="false" Text="Failed to update current server" />
    <asp:Localize ID="LocCanNotLocCluInf" runat="server" Visible="false" Text="Cannot locate the cluster" />
    <asp:Localize ID="LocCluHasAlrBeeReg" runat="server" Visible="false" Text="Cluster has already been registered by" />
    <asp:Localize ID="LocDay" runat="server" Visible="false" Text="days" />
    <h3><asp:Label ID="HostName" runat="server" /></h3>
    <asp:Label ID="ErrorMsg" runat="server" CssClass="error" />
    <asp:Panel ID="InfoPanel" runat="server">
        <asp:LinkButton ID="EditGeneralBtn" runat="server" Text="Edit" OnClick="EditGeneral_Click" />
        <p>Name: <asp:Label ID="ClusterName" runat="server" /></p>
        <p>Url: <asp:Label ID="ClusterUrl" runat="server" /></p>
        <p>Admin: <asp:Label ID="ClusterAdminEmail" runat="server" /></p>
        <asp:Panel ID="TrialPanel" runat="server" Visible="false">
            <p>Trial, <asp:Label ID="TrialLeft" runat="server" /> days left
               (<asp:Label ID="ProColor" runat="server" /> <asp:Label ID="ProPercent" runat="server" />%)</p>
            <asp:Button ID="Button1" runat="server" Text="Buy" OnClick="Button1_Click" />
        </asp:Panel>
        <asp:Panel ID="UnlicensedPanel" runat="server" Visible="false">
            <asp:Panel ID="Panel1" runat="server"><asp:Localize ID="LocPlsWat" runat="server" Text="Not licensed." /></asp:Panel>
            <asp:Button ID="ContinueBth" runat="server" Text="Upgrade" OnClick="UpgradeBtn_Click" />
        </asp:Panel>
        <asp:Panel ID="LicensePanel" runat="server" Visible="false">
            <p><asp:Localize ID="asp_strlic" runat="server" Text="Licenses" />: <asp:Label ID="UsedLicenseCount" runat="server" /> / <asp:Label ID="LicenseCount" runat="server" />
               <asp:Label ID="SEdition" runat="server" /> <asp:LinkButton ID="UpgradeBtn" runat="server" Text="Upgrade" OnClick="UpgradeBtn_Click" /></p>
            <asp:Panel ID="LicenseStringPanel" runat="server">
                <p><asp:Label ID="LicenseStringDisplay" runat="server" />, <asp:Label ID="LicExpiration" runat="server" />, <asp:Label ID="LicTo" runat="server" /></p>
            </asp:Panel>
            <asp:Button ID="Button2" runat="server" Text="Upgrade" OnClick="UpgradeBtn_Click" />
        </asp:Panel>
    </asp:Panel>
    <asp:Panel ID="EditGeneral" runat="server" Visible="false">
        <p><asp:Localize ID="str_curl" runat="server" Text="Cluster url" />: <asp:TextBox ID="NewClusterUrl" runat="server" /></p>
        <p><asp:Localize ID="str_cname" runat="server" Text="Cluster name" />: <asp:TextBox ID="NewClusterName" runat="server" /></p>
        <p>Admin email: <asp:TextBox ID="NewClusterAdminEmail" runat="server" /></p>
        <p>Admin password: <asp:TextBox ID="ClusterAdminPassword" runat="server" TextMode="Password" /></p>
        <asp:Label ID="ErrorMessage" runat="server" CssClass="error" />
        <asp:Button ID="UpgradeNow" runat="server" Text="Apply" OnClick="UpgradeNow_Click" />
        <asp:Button ID="CancelChange" runat="server" Text="Cancel" OnClick="CancelUpgrade_Click" />
    </asp:Panel>
    <asp:HiddenField ID="AcctId" runat="server" />
    <asp:HiddenField ID="OrigUserCount" runat="server" />
</asp:Content>
