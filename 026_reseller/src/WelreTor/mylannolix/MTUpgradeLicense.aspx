<%@ Page Language="C#" MasterPageFile="~/WizardAppPanel.Master" AutoEventWireup="true" Inherits="WelreTor.MTUpgradeLicense" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
    <asp:Localize ID="LocMisPar" runat="server" Visible="false" Text="Missing parameter" />
    <asp:Localize ID="LocBadPar" runat="server" Visible="false" Text="Bad parameter" />
    <asp:Localize ID="LocFaiToUpg" runat="server" Visible="false" Text="Failed to upgrade the license" />
    <asp:Localize ID="LocLicUpg" runat="server" Visible="false" Text="The license is upgraded" />
    <h3><asp:Localize ID="Localize1" runat="server" Text="Upgrade the license" /></h3>
    <asp:Label ID="ErrorMsg" runat="server" CssClass="error" />
    <p><asp:Localize ID="Localize2" runat="server" Text="Edition" />:
       <asp:DropDownList ID="Edition" runat="server">
           <asp:ListItem>office</asp:ListItem>
           <asp:ListItem>business</asp:ListItem>
           <asp:ListItem>enterprise</asp:ListItem>
       </asp:DropDownList></p>
    <p><asp:Localize ID="Localize3" runat="server" Text="Extra licenses" />: <asp:TextBox ID="ExtraCount" runat="server" Text="0" /></p>
    <asp:Button ID="UpgradeBtn" runat="server" Text="Upgrade" OnClick="UpgradeBtn_Click" />
    <asp:HiddenField ID="AcctId" runat="server" />
</asp:Content>
