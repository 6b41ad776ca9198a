<%@ Page Language="C#" MasterPageFile="~/WebAppPanel.Master" AutoEventWireup="true" Inherits="WelreTor.PartnerAccountMgr" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
    <p><a href="PartnersPage.aspx"><asp:Localize ID="page_1_text" runat="server" Text="Partners" /></a> |
       <a href="MyPatnerAccountsPage.aspx"><asp:Localize ID="page_2_text" runat="server" Text="My partner accounts" /></a> |
       <a href="PartnerPackageMgrPage.aspx"><asp:Localize ID="page_3_text" runat="server" Text="Packages" /></a> |
       <a href="/management/mylannolix/channel/ListChannelCompany.aspx"><asp:Localize ID="page_4_text" runat="server" Text="Channel companies" /></a></p>
    <iframe id="PartnerFrame" src="<%= m_InitPage %>" style="width: 100%; height: 600px; border: 0"></iframe>
</asp:Content>
