<%@ Page Language="C#" MasterPageFile="~/SiteMaster.master" AutoEventWireup="true" Inherits="cloudenterprise.ClientDeployment" %>
<asp:Content ContentPlaceHolderID="ContentTitle" runat="server">Client deployment</asp:Content>
<asp:Content ContentPlaceHolderID="MainContent" runat="server"><h1>Client deployment</h1></asp:Content>
