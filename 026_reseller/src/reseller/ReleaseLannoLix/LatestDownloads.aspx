<%@ Page Language="C#" AutoEventWireup="true" Inherits="reseller.ReleaseLannoLix.LatestDownloads" %>
<!DOCTYPE html>
<html>
<head>
    <title>Latest downloads</title>
</head>
<body>
    <asp:Localize ID="LocNotAva" runat="server" Text="Not Available" Visible="false" />
    <asp:Panel ID="pnlError" runat="server"><p>No release is available yet.</p></asp:Panel>
    <asp:Panel ID="pnlLive" runat="server">
        <h1>Release <asp:Literal ID="LtlReleaseNumber" runat="server" /> (build <asp:Literal ID="ltlBuildNumber" runat="server" />)</h1>
        <p><asp:Localize ID="LocItIsRecThaYouInsApp" runat="server" Text="It is recommended that you install [$APPNAME$] on every machine." /></p>
        <p><asp:HyperLink ID="LnkCS1" runat="server" /></p>
        <ul>
            <li>Upgrade package: <asp:HyperLink ID="LnkUpgrade" runat="server" /></li>
            <li>Standalone package: <asp:HyperLink ID="LnkStandalone" runat="server" /></li>
            <li>Windows package: <asp:HyperLink ID="LnkAutoUpgrade" runat="server" /></li>
            <li>Windows client: <asp:HyperLink ID="LnkWindowsClient1" runat="server" /></li>
            <li>Windows client: <asp:HyperLink ID="LnkWindowsClient2" runat="server" /></li>
            <li>Server agent: <asp:HyperLink ID="LnkServerAgent1" runat="server" /></li>
            <li>Server agent: <asp:HyperLink ID="LnkServerAgent2" runat="server" /></li>
            <li>Mac client: <asp:HyperLink ID="LnkMacClient1" runat="server" /></li>
            <li>Mac client: <asp:HyperLink ID="LnkMacClient2" runat="server" /></li>
        </ul>
        <p><asp:HyperLink ID="LnkCS2" runat="server" /></p>
    </asp:Panel>
</body>
</html>
