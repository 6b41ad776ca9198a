<%@ Page Language="C#" AutoEventWireup="true" Inherits="reseller.Releases.History" %>
<!DOCTYPE html>
<html>
<head>
    <title>Release history</title>
    <style>.hideIt { display: none; } .relVisible { color: green; cursor: pointer; } .relHidden { color: gray; cursor: pointer; } .moreLink { cursor: pointer; color: blue; }</style>
</head>
<body>
    <form id="form1" runat="server">
        <h1>Release history</h1>
        <asp:Repeater ID="RptReleasesList" runat="server" OnItemDataBound="RptReleasesList_ItemDataBound">
            <ItemTemplate>
        <div id="release_<%# Eval("PKey") %>">
            <h3>Build <%# Eval("BuildNumber") %> (<%# Eval("GetReleaseDateStr") %>)</h3>
            <p><a href="<%# Eval("DownloadURL") %>"><%# Eval("DownloadText") %></a></p>
            <ul>
                <asp:Repeater ID="RptBullets" runat="server">
                    <ItemTemplate><li class="list-group-item <%# HideAfterThree(Container.ItemIndex + 1) %>"><%# Eval("Description") %></li></ItemTemplate>
                </asp:Repeater>
                <%# GetAdditionalNotes(Eval("Notes")) %>
            </ul>
            <%# Eval("GetMoreLink") %>
        </div>
            </ItemTemplate>
        </asp:Repeater>
        <ul><asp:Literal ID="ltlPageLinks" runat="server" /></ul>
        <p>Page <asp:Literal ID="LtlCurPage" runat="server" Text="1" /> of <asp:Literal ID="LtlLastPage" runat="server" /></p>
    </form>
    <script>
        function toggleBullets(k) {
            var items = document.querySelectorAll('#release_' + k + ' .hideInitially');
            for (var i = 0; i < items.length; i++) items[i].classList.toggle('hideIt');
        }
        function showToast(id) { document.getElementById(id).style.display = ''; }
        function $(w) { return { scrollTop: function (y) { window.scrollTo(0, y); } }; }
    </script>
    <script><asp:Literal ID="LtlScripts" runat="server" /></script>
</body>
</html>
