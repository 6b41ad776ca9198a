<%@ Page Language="C#" AutoEventWireup="true" Inherits="reseller.ReleaseLannoLix.LatestPartnerDownloads" %>
<!DOCTYPE html>
<html>
<head>
    <title>Partner downloads</title>
</head>
<body>
    <asp:Localize ID="LocNotAva" runat="server" Text="Not Available" Visible="false" />
    <asp:Panel ID="pnlError" runat="server"><p>No downloads are available.</p></asp:Panel>
    <asp:Panel ID="pnlLive" runat="server">
        <h1>Downloads of <asp:Literal ID="ltlPartner" runat="server" />, build <asp:Literal ID="ltlBuildNumber" runat="server" /></h1>
        <ul><asp:Literal ID="ltl_msg" runat="server" /></ul>
    </asp:Panel>
</body>
</html>
