<%@ Page Language="C#" AutoEventWireup="true" Inherits="LannolixChannelSignup.ListChannelCompanyLeads" %>
<!DOCTYPE html>
<html>
<head><title>Leads of the channel company</title></head>
<body>
    <form id="form1" runat="server">
        <h3>Registered leads</h3>
        <table id="leads">
            <asp:Repeater ID="rptChannelCompanies" runat="server">
                <ItemTemplate>
                    <tr><td><%# Eval("CompanyName") %></td><td><%# Eval("ContactName") %></td><td><%# Eval("Email") %></td>
                        <td><%# Eval("Url") %></td><td><%# Eval("CreateDate") %></td></tr>
                </ItemTemplate>
            </asp:Repeater>
        </table>
    </form>
</body>
</html>
