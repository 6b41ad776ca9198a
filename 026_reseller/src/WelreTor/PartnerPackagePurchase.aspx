<%@ Page Language="C#" MasterPageFile="~/WizardAppPanel.Master" AutoEventWireup="true" Inherits="WelreTor.PartnerPackagePurchase" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
    <asp:Localize ID="LocPleCheTheTerOfSerAgrChe" runat="server" Visible="false" Text="Please check the terms of service agreement check box" />
    <asp:Localize ID="LocNoCliIsSel" runat="server" Visible="false" Text="No client is selected" />
    <asp:Localize ID="LocFaiToSchBraTasPleConSup" runat="server" Visible="false" Text="Failed to schedule the branding task, please contact support" />
    <h3>Branded packages</h3>
    <p><asp:CheckBox ID="BrandWin" runat="server" Text="Windows Client" /></p>
    <p><asp:CheckBox ID="BrandSA" runat="server" Text="Server Agent" /></p>
    <p><asp:CheckBox ID="BrandA" runat="server" Text="Android" /></p>
    <p><asp:CheckBox ID="BrandWP" runat="server" Text="Windows Phone" /></p>
    <asp:Label ID="ErrorMsg" runat="server" CssClass="error" />
    <asp:Panel ID="PanelErr2" runat="server" Visible="false">
        <asp:Image ID="ImageIdea" runat="server" AlternateText="!" /> <asp:Label ID="ErrorMsg2" runat="server" CssClass="error" />
    </asp:Panel>
    <p><asp:CheckBox ID="CheckBoxTerm" runat="server" Text="I agree to the terms of service" /></p>
    <asp:LinkButton ID="LinkButton3" runat="server" Text="Continue" OnClick="LinkButton1_Click" />
</asp:Content>
