<%@ Page Language="C#" MasterPageFile="~/SiteMaster.master" AutoEventWireup="true" Inherits="cloudenterprise.QuickStart" %>
<asp:Content ContentPlaceHolderID="ContentTitle" runat="server">Quick start</asp:Content>
<asp:Content ContentPlaceHolderID="MainContent" runat="server"><h1>Quick start</h1></asp:Content>
