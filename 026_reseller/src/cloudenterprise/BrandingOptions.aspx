<%@ Page Language="C#" MasterPageFile="~/SiteMaster.master" AutoEventWireup="true" Inherits="cloudenterprise.BrandingOptions" %>
<asp:Content ContentPlaceHolderID="ContentTitle" runat="server">Branding options</asp:Content>
<asp:Content ContentPlaceHolderID="MainContent" runat="server"><h1>Branding options</h1></asp:Content>
