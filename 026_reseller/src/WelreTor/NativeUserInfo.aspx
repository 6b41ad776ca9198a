<%@ Page Language="C#" MasterPageFile="~/WizardAppPanel.Master" AutoEventWireup="true" Inherits="WelreTor.NativeUserInfo" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
    <script type="text/javascript">function TryReturnLast() { history.back(); } <asp:Localize ID="LtlScripts" runat="server" /></script>
    <asp:Localize ID="LocUseAlrExi" runat="server" Visible="false" Text="User already exists" />
    <asp:Localize ID="LocBadEmaFor" runat="server" Visible="false" Text="Bad email format" />
    <asp:Localize ID="LocInvUseInf" runat="server" Visible="false" Text="Invalid user information" />
    <asp:Localize ID="LocUseInfMis" runat="server" Visible="false" Text="User information missing" />
    <asp:Localize ID="LocUseInfIsMis" runat="server" Visible="false" Text="User information is missing" />
    <h3><asp:Localize ID="Localize1" runat="server" Text="New users" /></h3>
    <p><asp:Localize ID="Localize2" runat="server" Text="One user a line: first name,last name,email,password;" /></p>
    <asp:Label ID="ErrorMsg" runat="server" CssClass="error" />
    <p><asp:TextBox ID="BatchEmailInformation" runat="server" TextMode="MultiLine" Rows="6" Columns="60" /></p>
    <asp:Button ID="LinkButton1" runat="server" Text="Back" OnClick="LinkButton1_Click" />
    <asp:Button ID="ContinueBth" runat="server" Text="Continue" OnClick="ContinueBth_Click" />
    <asp:Button ID="LinkButtonCancel" runat="server" Text="Cancel" OnClick="LinkButtonCancel_Click" />
</asp:Content>
