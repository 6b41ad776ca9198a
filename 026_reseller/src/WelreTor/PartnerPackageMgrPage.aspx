<%@ Page Language="C#" MasterPageFile="~/WizardAppPanel.Master" AutoEventWireup="true" Inherits="WelreTor.PartnerPackageMgrPage" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
    <asp:Panel ID="FullBrandPanel" runat="server">
        <p>Your branded packages: <a href="<%= GetCurrentPageSrc() %>"><%= GetCurrentPageSrc() %></a></p>
    </asp:Panel>
    <asp:Panel ID="RequestBrandPanel" runat="server">
        <p>You have no branded packages yet.</p>
        <asp:Repeater ID="UsersRepeater" runat="server">
            <ItemTemplate><p><%# Eval("TaskType") %> <%# Eval("TaskStatus") %></p></ItemTemplate>
        </asp:Repeater>
    </asp:Panel>
    <asp:LinkButton ID="CreatePackage" runat="server" Text="Order branded packages" OnClick="CreatePackage_Click" />
</asp:Content>
