<%@ Page Language="C#" MasterPageFile="~/WebAppPanel.Master" AutoEventWireup="true" Inherits="WelreTor.MTDashboard" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
    <h2><%= m_ProductName %></h2>
    <% if (m_ShowUpdateBilling) { %><p><a href="/management/PartnerPackageMgrPage.aspx">Billing</a></p><% } %>
    <% if (m_ShowPrivate) { %>
    <h3>Self-hosted clusters</h3>
    <% if (m_NoSelfHosted) { %><p><asp:Localize ID="LocDldItlSlfHstCS" runat="server" Text="Download and install a self-hosted cluster, then register it here." /></p><% } %>
    <p><a href="MTRemoteRegister.aspx"><asp:Localize ID="LocDldItl" runat="server" Text="Register a cluster" /></a></p>
    <table id="clusters">
        <asp:Repeater ID="ClusterList" runat="server">
            <ItemTemplate>
                <tr><td><a href="MTClusterManage.aspx?aid=<%# Eval("AccountId") %>"><%# Eval("ClusterName") %></a></td>
                    <td><%# Eval("HostName") %></td><td><%# Eval("ExtDNS") %></td><td><%# Eval("AccountStatus") %></td><td><%# Eval("UserPlan") %></td></tr>
            </ItemTemplate>
        </asp:Repeater>
    </table>
    <% } %>
    <% if (m_ShowHosted) { %><p><a href="/management/TenantDashboard.aspx"><asp:Localize ID="LocAddNewTnt" runat="server" Text="Add a new tenant" /></a></p><% } %>
    <% if (ChannelCompanyGuid != System.Guid.Empty) { %><p><a href="/management/mylannolix/channel/List_ChannelCompanyUser.aspx?c=<%= ChannelCompanyGuid %>">Channel company</a></p><% } %>
</asp:Content>
