<%@ Page Language="C#" MasterPageFile="~/SiteMaster.master" AutoEventWireup="true" Inherits="cloudenterprise.Config" %>
<asp:Content ContentPlaceHolderID="ContentTitle" runat="server">Configuration</asp:Content>
<asp:Content ContentPlaceHolderID="MainContent" runat="server"><h1>Configuration</h1></asp:Content>
