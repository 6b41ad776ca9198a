<%@ Page Language="C#" MasterPageFile="~/WizardAppPanel.Master" AutoEventWireup="true" Inherits="WelreTor.MyPatnerAccountsPage" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
    <asp:Localize ID="LocFaiToLoaResLis" runat="server" Visible="false" Text="Failed to load the partner list" />
    <asp:Localize ID="LocNUMOfTOTParFou" runat="server" Visible="false" Text="[$NUM] of [$TOTNUM] partners found" />
    <p><asp:Label ID="UserCount" runat="server" /> <asp:Label ID="ErrorMsg" runat="server" CssClass="error" /></p>
    <table id="partners">
        <asp:Repeater ID="UsersRepeater" runat="server">
            <ItemTemplate>
                <tr><td><a href="PartnerAssets.aspx?companyid=<%# Eval("CompanyId") %>"><%# Eval("CompanyName") %></a></td>
                    <td><%# Eval("ContactName") %></td><td><%# Eval("Email") %></td>
                    <td><%# Eval("GCEUserLine") %></td><td><%# Eval("TicketCount") %></td></tr>
            </ItemTemplate>
        </asp:Repeater>
    </table>
    <asp:HiddenField ID="PageDomainId" runat="server" />
    <asp:HiddenField ID="Admin" runat="server" />
</asp:Content>
