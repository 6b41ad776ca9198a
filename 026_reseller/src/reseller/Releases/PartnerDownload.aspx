<%@ Page Language="C#" AutoEventWireup="true" Inherits="reseller.Releases.PartnerDownload" %>
<!DOCTYPE html>
<html>
<head>
    <title>Downloads</title>
    <asp:Literal ID="ltlGoogleTagHead" runat="server" />
</head>
<body>
    <asp:Literal ID="ltlGoogleTagBody" runat="server" />
    <form id="Form1" runat="server">
        <asp:Localize ID="LocDowVer" runat="server" Text="Download version $Version$" Visible="false" />
        <p><a id="ALnkInstallCGE1" runat="server" href="javascript:;">Installer</a></p>
        <ul>
            <li>Installer: <a id="ALnkInstallCGE" runat="server" href="javascript:;">Not available</a></li>
            <li>Upgrade package: <a id="ALnkUpgradePkg" runat="server" href="javascript:;">Not available</a></li>
        <li>ISO image: <a id="ALnkIso" runat="server" href="javascript:;">Not available</a></li>
        </ul>
    </form>
</body>
</html>
