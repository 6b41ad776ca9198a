<%@ Page Language="C#" AutoEventWireup="true" Inherits="LannolixChannelSignup.ListChannelCompanyUser" %>
<!DOCTYPE html>
<html>
<head><title>Users of the channel company</title></head>
<body>
    <form id="form1" runat="server">
        <h3>Users of <%= HttpUtility.HtmlEncode(ChanCompanyName) %></h3>
        <table id="users">
            <tr><th><asp:LinkButton ID="lbCompany" runat="server" Text="Company" OnClick="ColumnSortClicked" /> <asp:LinkButton ID="ButtonSortByCompany" runat="server" /></th>
                <th><asp:LinkButton ID="lbContactName" runat="server" Text="Name" OnClick="ColumnSortClicked" /> <asp:LinkButton ID="ButtonSortByContactName" runat="server" /></th>
                <th><asp:LinkButton ID="lbContactEmail" runat="server" Text="Email" OnClick="ColumnSortClicked" /> <asp:LinkButton ID="ButtonSortByContactEmail" runat="server" /></th>
                <th></th></tr>
            <asp:Repeater ID="rptChannelCompanies" runat="server">
                <ItemTemplate>
                    <tr><td><%# Eval("CompanyName") %></td><td><%# Eval("ContactName") %></td><td><%# Eval("Email") %></td>
                        <td><a href="List_ChannelCompanyUser_Leads.aspx?u=<%# Eval("CompanyId") %>&amp;c=<%# ChannelCompanyGuid %>">Leads</a></td></tr>
                </ItemTemplate>
            </asp:Repeater>
        </table>
    </form>
</body>
</html>
