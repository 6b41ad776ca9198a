<%@ Page Language="C#" MasterPageFile="~/WizardAppPanel.Master" AutoEventWireup="true" Inherits="WelreTor.AddExcludedFolder" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
    <asp:Localize ID="LocFaiToAddTas" runat="server" Visible="false" Text="Failed to add the task" />
    <asp:Localize ID="LocFaiToAddExcFol" runat="server" Visible="false" Text="Failed to add the excluded folder" />
    <asp:Localize ID="LocFaiToLoaFol" runat="server" Visible="false" Text="Failed to load the folders" />
    <h3><asp:Localize ID="Localize1" runat="server" Text="Add an excluded folder" /></h3>
    <asp:Label ID="ErrorMsg" runat="server" CssClass="error" />
    <p><asp:TextBox ID="Location" runat="server" /> <asp:Button ID="Browse" runat="server" Text="Browse" CausesValidation="false" OnClick="Browse_Click" /></p>
    <p><a href="AddExcludedFolder.aspx?id=<%= InstanceId.Value %>&amp;path=<%= HttpUtility.UrlEncode(PrevParent) %>">..</a></p>
    <table id="folders">
        <asp:Repeater ID="FolderList" runat="server">
            <ItemTemplate>
                <tr><td><a href="AddExcludedFolder.aspx?id=<%# InstanceId.Value %>&amp;path=<%# HttpUtility.UrlEncode(CurParent + Eval("Key")) %>"><%# Eval("Key") %></a></td></tr>
            </ItemTemplate>
        </asp:Repeater>
    </table>
    <asp:Button ID="OkBtn" runat="server" Text="OK" CausesValidation="false" OnClick="OkBtn_Click" />
    <asp:Button ID="CancelBTn" runat="server" Text="Cancel" CausesValidation="false" OnClick="CancelBTn_Click" />
    <h4><asp:Localize ID="Localize2" runat="server" Text="New folder" /></h4>
    <asp:HiddenField ID="CurrentParentFolder" runat="server" />
    <p><asp:Localize ID="Localize3" runat="server" Text="Name" />: <asp:TextBox ID="NewFolderName" runat="server" />
       <asp:RequiredFieldValidator ID="reqName" runat="server" ControlToValidate="NewFolderName" Text="*" />
       <asp:Button ID="CreateButtonNow" runat="server" Text="Create" OnClick="CreateButtonNow_Click" />
       <asp:Button ID="CancelChange" runat="server" Text="Cancel" CausesValidation="false" OnClick="Browse_Click" /></p>
    <asp:HiddenField ID="InstanceId" runat="server" />
    <asp:HiddenField ID="AttachFolderName" runat="server" />
</asp:Content>
