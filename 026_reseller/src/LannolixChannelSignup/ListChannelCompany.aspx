<%@ Page Language="C#" AutoEventWireup="true" Inherits="LannolixChannelSignup.ListChannelCompany" %>
<!DOCTYPE html>
<html>
<head><title>Channel companies</title></head>
<body>
    <form id="form1" runat="server">
        <h3>Channel companies</h3>
        <p><a href="Register_ChannelCompany.aspx">Register a channel company</a></p>
        <table id="companies">
            <tr><th><asp:LinkButton ID="lbCompany" runat="server" Text="Company" OnClick="ColumnSortClicked" /> <asp:LinkButton ID="ButtonSortByCompany" runat="server" OnClick="OnDummyButtonClicked" /></th>
                <th><asp:LinkButton ID="lbUrl" runat="server" Text="Url" OnClick="ColumnSortClicked" /> <asp:LinkButton ID="ButtonSortByURL" runat="server" OnClick="OnDummyButtonClicked" /></th>
                <th><asp:LinkButton ID="lbCreateDate" runat="server" Text="Created" OnClick="ColumnSortClicked" /> <asp:LinkButton ID="ButtonSortByDate" runat="server" OnClick="OnDummyButtonClicked" /></th>
                <th></th></tr>
            <asp:Repeater ID="rptChannelCompanies" runat="server">
                <ItemTemplate>
                    <tr><td><a href="List_ChannelCompanyUser.aspx?c=<%# Eval("CompanyId") %>"><%# Eval("CompanyName") %></a></td>
                        <td><%# Eval("Url") %></td><td><%# Eval("CreateDate") %></td>
                        <td><a href="ListChannelCompanyLeads.aspx?c=<%# Eval("CompanyId") %>">Leads</a></td></tr>
                </ItemTemplate>
            </asp:Repeater>
        </table>
    </form>
</body>
</html>
