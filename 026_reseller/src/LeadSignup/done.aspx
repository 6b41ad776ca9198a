<%@ Page Language="C#" MasterPageFile="~/SiteSignup.master" %>
<asp:Content ContentPlaceHolderID="TitleContent" runat="server">Account verified</asp:Content>
<asp:Content ContentPlaceHolderID="BodyContent" runat="server">
    <p>Your partner account is verified. <a href="/management/PartnerLoginPage.aspx">Sign in</a></p>
</asp:Content>
