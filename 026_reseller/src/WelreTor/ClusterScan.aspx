<%@ Page Language="C#" MasterPageFile="~/WizardAppPanel.Master" AutoEventWireup="true" Inherits="WelreTor.ClusterScan" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
    <asp:Localize ID="LocAppPooNam" runat="server" Visible="false" Text="Application pool" />
    <asp:Localize ID="LocAppPooSto" runat="server" Visible="false" Text="Application pool state" />
    <asp:Localize ID="LocWorNod" runat="server" Visible="false" Text="Worker node" />
    <asp:Localize ID="LocDat" runat="server" Visible="false" Text="Database" />
    <asp:Localize ID="LocLic" runat="server" Visible="false" Text="License" />
    <asp:Localize ID="LocDevSynSta" runat="server" Visible="false" Text="Device sync status" />
    <asp:Localize ID="LocSerAgeSta" runat="server" Visible="false" Text="Server agent status" />
    <asp:Localize ID="LocSerWorNodBui" runat="server" Visible="false" Text="Built-in worker node service" />
    <asp:Localize ID="LocEmaSer" runat="server" Visible="false" Text="Email service" />
    <asp:Localize ID="LocFaiToSca" runat="server" Visible="false" Text="Failed to scan" />
    <asp:Label ID="ErrorMsg" runat="server" CssClass="error" />
    <asp:Panel ID="InitialScanPanel" runat="server">
        <asp:LinkButton ID="InitailScan" runat="server" Text="Scan" OnClick="InitailScan_Click" />
    </asp:Panel>
    <asp:Panel ID="ResultPanel" runat="server" Visible="false">
        <asp:LinkButton ID="RefreshBtn" runat="server" Text="Refresh" OnClick="RefreshBtn_Click" />
        <table id="nodes">
            <asp:Repeater ID="NodeList" runat="server">
                <ItemTemplate>
                    <tr><td style="color: <%# Eval("StatusColor") %>"><%# Eval("StatusIcon") %></td><td><%# Eval("DisplayName") %></td>
                        <td><%# Eval("Status") %></td><td><%# Eval("Reason") %></td></tr>
                </ItemTemplate>
            </asp:Repeater>
        </table>
    </asp:Panel>
    <asp:HiddenField ID="HiddenAP" runat="server" />
</asp:Content>
