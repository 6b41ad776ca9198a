<%@ Page Language="C#" MasterPageFile="~/WizardAppPanel.Master" AutoEventWireup="true" Inherits="WelreTor.PartnersPage" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
    <asp:Localize ID="LocQUAParFou" runat="server" Visible="false" Text="[$QUANT] partners found" />
    <asp:Localize ID="LocUnl" runat="server" Visible="false" Text="Unlimited" />
    <asp:Localize ID="LocFaiToLoaResLis" runat="server" Visible="false" Text="Failed to load the partner list" />
    <asp:Localize ID="LocInvPar" runat="server" Visible="false" Text="Invalid parameter" />
    <asp:Localize ID="LocNUMOfTOTParFou" runat="server" Visible="false" Text="[$NUM] of [$TOTNUM] partners found" />
    <p><asp:DropDownList ID="FieldList" runat="server" /> <asp:DropDownList ID="OpList" runat="server" />
       <asp:TextBox ID="Contains" runat="server" />
       <asp:Button ID="Button1" runat="server" Text="Search" OnClick="FileterUsers_Click" />
       <asp:LinkButton runat="server" Text="All partners" OnClick="Allresellers_Click" />
       <asp:LinkButton ID="MosTicketBtn" runat="server" Text="Most tickets" OnClick="MosTicketBtn_Click" /></p>
    <p><asp:Label ID="UserCount" runat="server" /> <asp:Label ID="ErrorMsg" runat="server" CssClass="error" /></p>
    <table id="partners">
        <asp:Repeater ID="UsersRepeater" runat="server">
            <ItemTemplate>
                <tr><td><a href="PartnerAssets.aspx?companyid=<%# Eval("CompanyId") %>"><%# Eval("CompanyName") %></a></td>
                    <td><%# Eval("ContactName") %></td><td><%# Eval("Email") %></td><td><%# Eval("CompanyId") %></td>
                    <td><%# Eval("GCEUserLine") %></td><td><%# Eval("TicketCount") %></td></tr>
            </ItemTemplate>
        </asp:Repeater>
    </table>
    <asp:HiddenField ID="PageDomainId" runat="server" />
    <asp:HiddenField ID="Admin" runat="server" />
    <asp:Button ID="ApproveReseller" runat="server" Text="Approve" OnClick="Approve_Click" />
    <asp:Button ID="DeleteTenant" runat="server" Text="Delete" OnClick="DeleteTenant_Click" />
</asp:Content>
