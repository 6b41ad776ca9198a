<%@ Page Language="C#" AutoEventWireup="true" Inherits="reseller.mylannolix.channel.ListTallanorUsers" %>
<!DOCTYPE html>
<html>
<head>
    <title>Staff accounts</title>
</head>
<body>
    <form id="form1" runat="server">
        <h1>Staff accounts</h1>
        <asp:Repeater ID="rptTallanorUsers" runat="server" OnItemCommand="rptTallanorUsers_ItemCommand">
            <HeaderTemplate><table><tr><th>Name</th><th>Email</th><th>Rights</th><th></th></tr></HeaderTemplate>
            <ItemTemplate>
                <tr><td><%# Eval("ContactName") %></td><td><%# Eval("Email") %></td><td><%# Eval("Rights") %></td>
                    <td><asp:LinkButton ID="lnkUpdate" runat="server" CommandName="update" CommandArgument='<%# Eval("CompanyId") %>' Text="Give the manage right" /></td></tr>
            </ItemTemplate>
            <FooterTemplate></table></FooterTemplate>
        </asp:Repeater>
    </form>
</body>
</html>
