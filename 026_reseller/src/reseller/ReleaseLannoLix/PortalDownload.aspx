<%@ Page Language="C#" AutoEventWireup="true" Inherits="reseller.ReleaseLannoLix.PortalDownload" %>
<!DOCTYPE html>
<html>
<head>
    <title>Client downloads</title>
</head>
<body>
    <form id="Form1" runat="server">
        <ul>
            <li>Windows client (32-bit): <a id="ALnkWinClient32" runat="server" href="javascript:;">Windows client</a></li>
            <li>Windows client (64-bit): <a id="ALnkWinClient64" runat="server" href="javascript:;">Windows client</a></li>
            <li>Server agent (32-bit): <a id="ALnkSrvAgent32" runat="server" href="javascript:;">Server agent</a></li>
            <li>Server agent (64-bit): <a id="ALnkSrvAgent64" runat="server" href="javascript:;">Server agent</a></li>
            <li>Mac client (older): <a id="ALnkMacOld" runat="server" href="javascript:;">Mac client</a></li>
            <li>Mac client: <a id="ALnkMacNew" runat="server" href="javascript:;">Mac client</a></li>
        </ul>
        <asp:Panel ID="mobileLinksPanel" runat="server">
            <ul><asp:Literal ID="ltlMobileAppLinks" runat="server" /></ul>
        </asp:Panel>
    </form>
</body>
</html>
