<%@ Page Language="C#" MasterPageFile="~/WizardAppPanel.Master" AutoEventWireup="true" Inherits="WelreTor.CreateUserOption" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
    <asp:Localize ID="LocUseInfIsMis" runat="server" Visible="false" Text="User information is missing" />
    <asp:Localize ID="LocUseCre" runat="server" Visible="false" Text="Created" />
    <asp:Localize ID="LocFaiToCreUse" runat="server" Visible="false" Text="Failed to create the user" />
    <h3><asp:Localize ID="Localize1" runat="server" Text="New users" /></h3>
    <asp:Label ID="ErrorMsg" runat="server" CssClass="error" />
    <table id="users">
        <asp:Repeater ID="UserList" runat="server">
            <ItemTemplate>
                <tr><td><%# HttpUtility.HtmlEncode(Eval("Key")) %></td><td><%# HttpUtility.HtmlEncode(Eval("Value")) %></td></tr>
            </ItemTemplate>
        </asp:Repeater>
    </table>
</asp:Content>
