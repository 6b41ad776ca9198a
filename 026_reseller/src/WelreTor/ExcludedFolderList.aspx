<%@ Page Language="C#" MasterPageFile="~/WizardAppPanel.Master" AutoEventWireup="true" Inherits="WelreTor.ExcludedFolderList" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
    <asp:Localize ID="LocFaiToLoaFol" runat="server" Visible="false" Text="Failed to load the folders" />
    <h3><asp:Localize ID="Localize1" runat="server" Text="Excluded folders" /></h3>
    <asp:Label ID="ErrorMsg" runat="server" CssClass="error" />
    <table id="folders">
        <asp:Repeater ID="FolderList" runat="server">
            <ItemTemplate>
                <tr><td><%# HttpUtility.HtmlEncode(Container.DataItem) %></td></tr>
            </ItemTemplate>
        </asp:Repeater>
    </table>
    <p><asp:HyperLink ID="AddLink" runat="server" Text="Add an excluded folder" /></p>
</asp:Content>
