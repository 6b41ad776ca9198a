<%@ Page Language="C#" MasterPageFile="~/SiteMaster.master" AutoEventWireup="true" Inherits="cloudenterprise.BrandingGuide" %>
<asp:Content ContentPlaceHolderID="ContentTitle" runat="server">Branding guide</asp:Content>
<asp:Content ContentPlaceHolderID="MainContent" runat="server"><h1>Branding guide</h1></asp:Content>
