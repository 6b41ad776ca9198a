<%@ Page Language="C#" AutoEventWireup="true" Inherits="reseller.ReleaseLannoLix.PartnerDownload" %>
<!DOCTYPE html>
<html>
<head>
    <title>Downloads</title>
</head>
<body>
    <form id="Form1" runat="server">
        <asp:Localize ID="LocDowVer" runat="server" Text="Download version $Version$" Visible="false" />
        <p><a id="ALnkInstallCGE1" runat="server" href="javascript:;">Installer</a></p>
        <ul>
            <li>Installer: <a id="ALnkInstallCGE" runat="server" href="javascript:;">Not available</a></li>
            <li>Upgrade package: <a id="ALnkUpgradePkg" runat="server" href="javascript:;">Not available</a></li>
        </ul>
    </form>
</body>
</html>
