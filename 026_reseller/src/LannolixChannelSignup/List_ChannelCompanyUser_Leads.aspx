<%@ Page Language="C#" AutoEventWireup="true" Inherits="LannolixChannelSignup.ListChannelCompanyUserLeads" %>
<!DOCTYPE html>
<html>
<head><title>Leads of the channel user</title></head>
<body>
    <form id="form1" runat="server">
        <h3>Leads registered by <%= HttpUtility.HtmlEncode(ChanCompanyUserName) %></h3>
        <table id="leads">
            <tr><th><asp:LinkButton ID="lbCompany" runat="server" Text="Company" OnClick="ColumnSortClicked" /> <asp:LinkButton ID="ButtonSortByCompany" runat="server" /></th>
                <th><asp:LinkButton ID="lbUrl" runat="server" Text="Url" OnClick="ColumnSortClicked" /> <asp:LinkButton ID="ButtonSortByURL" runat="server" /></th>
                <th><asp:LinkButton ID="lbContactName" runat="server" Text="Name" OnClick="ColumnSortClicked" /> <asp:LinkButton ID="ButtonSortByContactName" runat="server" /></th>
                <th><asp:LinkButton ID="lbContactEmail" runat="server" Text="Email" OnClick="ColumnSortClicked" /> <asp:LinkButton ID="ButtonSortByContactEmail" runat="server" /></th>
                <th>Deal</th></tr>
            <asp:Repeater ID="rptChannelLeads" runat="server" OnItemDataBound="rptChannelLeads_ItemDataBound">
                <ItemTemplate>
                    <tr><td><%# Eval("CompanyName") %> <asp:Label ID="leadID" runat="server" Visible="false" Text='<%# Eval("CompanyId") %>' /></td>
                        <td><%# Eval("Url") %></td><td><%# Eval("ContactName") %></td><td><%# Eval("Email") %></td>
                        <td><asp:Repeater ID="rptChannelLeadsPD" runat="server">
                                <ItemTemplate><span class="deal">#<%# Eval("id") %> <%# Eval("status") %> <%# Eval("add_time") %></span></ItemTemplate>
                            </asp:Repeater></td></tr>
                </ItemTemplate>
            </asp:Repeater>
        </table>
        <p><asp:Repeater ID="rptChannelLeadsPaging" runat="server" OnItemDataBound="rptChannelLeadsPaging_ItemDataBound" OnItemCommand="rptChannelLeadsPaging_ItemCommand">
            <ItemTemplate><asp:LinkButton ID="lnkPage" runat="server" CommandArgument='<%# Container.DataItem %>' Text='<%# Container.DataItem %>' /></ItemTemplate>
        </asp:Repeater></p>
        <asp:HyperLink ID="HyperLink1" runat="server" NavigateUrl="ListChannelCompany.aspx" Text="Channel companies" />
    </form>
</body>
</html>
