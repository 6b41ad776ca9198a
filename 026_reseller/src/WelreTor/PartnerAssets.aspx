<%@ Page Language="C#" MasterPageFile="~/WebAppPanel.Master" AutoEventWireup="true" Inherits="WelreTor.PartnerAssets" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
    <asp:Localize ID="LocFaiToLoaTic" runat="server" Visible="false" Text="Failed to load the tickets" />
    <asp:Localize ID="LocLocSto" runat="server" Visible="false" Text="Local storage" />
    <asp:Localize ID="LocS3Sto" runat="server" Visible="false" Text="S3 storage" />
    <asp:Localize ID="LocOpeSta" runat="server" Visible="false" Text="OpenStack" />
    <asp:Localize ID="LocGooCloSto" runat="server" Visible="false" Text="Google Cloud Storage" />
    <asp:Localize ID="LocWinAzu" runat="server" Visible="false" Text="Windows Azure" />
    <asp:Localize ID="LocS3Clo" runat="server" Visible="false" Text="S3 compatible" />
    <asp:Localize ID="LocWasSto" runat="server" Visible="false" Text="Wasabi storage" />
    <asp:Localize ID="LocNir" runat="server" Visible="false" Text="Nirvanix" />
    <asp:Localize ID="LocOpeStaWitKey" runat="server" Visible="false" Text="OpenStack with key" />
    <asp:Localize ID="LocEMCATM2" runat="server" Visible="false" Text="EMC Atmos" />
    <asp:Localize ID="LocFal" runat="server" Visible="false" Text="False" />
    <asp:Localize ID="LocGoo" runat="server" Visible="false" Text="Good" />
    <asp:Localize ID="LocPayFai" runat="server" Visible="false" Text="Payment Failed" />
    <asp:Localize ID="LocDis" runat="server" Visible="false" Text="Disabled" />
    <asp:Localize ID="LocSkiForSca" runat="server" Visible="false" Text="Skipped for scan" />
    <asp:Localize ID="LocFaiToLoa" runat="server" Visible="false" Text="Failed to load" />
    <asp:Localize ID="StrDaysAgo" runat="server" Visible="false" Text=" days ago" />
    <asp:Localize ID="StrHoursAgo" runat="server" Visible="false" Text=" hours ago" />
    <asp:Localize ID="StrMinsAgo" runat="server" Visible="false" Text=" minutes ago" />
    <asp:Localize ID="StrLessMin" runat="server" Visible="false" Text="less than a minute ago" />
    <asp:Localize ID="StrNever" runat="server" Visible="false" Text="never" />
    <asp:Label ID="ErrorMessage" runat="server" CssClass="error" />
    <table id="company">
        <tr><td>Company</td><td><asp:Label ID="CompanyName" runat="server" /></td></tr>
        <tr><td>Group</td><td><asp:Label ID="GroupName" runat="server" /></td></tr>
        <tr><td>Contact</td><td><asp:Label ID="ContactName" runat="server" /> <asp:Label ID="Phone" runat="server" /></td></tr>
        <tr><td>Email</td><td><asp:Label ID="Email" runat="server" /></td></tr>
        <tr><td>Self-hosted licenses</td><td><asp:Label ID="SelfHostedLicense" runat="server" /></td></tr>
        <tr><td>Hosted licenses</td><td><asp:Label ID="HostedLicense" runat="server" /></td></tr>
        <tr><td>Hosted storage</td><td><asp:Label ID="HostedStorage" runat="server" /></td></tr>
        <tr><td>Status</td><td><asp:Label ID="AccountStatus" runat="server" /></td></tr>
        <tr><td>Payment profile</td><td><asp:Label ID="PaypalId" runat="server" /></td></tr>
        <tr><td>Agent</td><td><asp:Label ID="AssignedAgent" runat="server" /></td></tr>
        <tr><td>Recent tickets</td><td><asp:Label ID="RecentTickets" runat="server" /></td></tr>
        <tr><td>Cloud backup</td><td><asp:Label ID="CloudBackupAllowed" runat="server" /></td></tr>
    </table>
    <table id="tickets">
        <asp:Repeater ID="TicketRepeater" runat="server">
            <ItemTemplate>
                <tr><td><%# Eval("id") %></td><td><%# Eval("subject") %></td><td><%# Eval("status") %></td>
                    <td><%# Eval("CreateTime") %></td><td><%# Eval("UpdateTime") %></td></tr>
            </ItemTemplate>
        </asp:Repeater>
    </table>
    <h3>Settings</h3>
    <p>Self-hosted licenses: <asp:TextBox ID="NewSelfHostLic" runat="server" /></p>
    <p>Hosted licenses: <asp:TextBox ID="NewHostLic" runat="server" /></p>
    <p>Hosted storage (GB): <asp:TextBox ID="NewStorageLic" runat="server" /></p>
    <p>Status: <asp:DropDownList ID="NewPartnerStatus" runat="server" /></p>
    <p>Group: <asp:TextBox ID="GroupId" runat="server" /></p>
    <p>Cloud backup: <asp:DropDownList ID="CloudBackupStatus" runat="server" /></p>
    <p>Agent: <asp:DropDownList ID="NewAgent" runat="server" /></p>
    <asp:LinkButton ID="ApplySettingBtn" runat="server" Text="Apply" OnClick="ApplySettingBtn_Click" />
    <h3>Clusters</h3>
    <table id="clusters">
        <asp:Repeater ID="UsersRepeater" runat="server">
            <ItemTemplate>
                <tr><td><a href="EditCluster.aspx?cid=<%# Eval("AccountId") %>"><%# Eval("HostName") %></a></td>
                    <td><%# Eval("ClusterName") %></td><td><%# Eval("AccountStatus") %></td><td><%# Eval("UserPlan") %></td></tr>
            </ItemTemplate>
        </asp:Repeater>
    </table>
    <h3>Hosted tenants</h3>
    <table id="tenants">
        <asp:Repeater ID="UsersRepeater1" runat="server">
            <ItemTemplate>
                <tr><td><%# Eval("Orgnization") %></td><td><%# Eval("Email") %></td><td><%# Eval("UserPlan") %></td>
                    <td><%# Eval("UsedString") %></td><td><%# Eval("StorageProviderId") %></td><td><%# Eval("CustDNS") %></td>
                    <td><%# Eval("HostedStatus") %></td></tr>
            </ItemTemplate>
        </asp:Repeater>
    </table>
    <asp:HiddenField ID="HiddenFieldCompanyId" runat="server" />
</asp:Content>
