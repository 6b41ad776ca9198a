<%@ Page Language="C#" AutoEventWireup="true" Inherits="reseller.ReleaseLannoLix.AdminHistory" %>
<!DOCTYPE html>
<html>
<head>
    <title>Release history (admin)</title>
    <% if (_makeIECompatible == "true") { %><meta http-equiv="X-UA-Compatible" content="IE=edge" /><% } %>
    <style>.hideIt { display: none; } .relVisible { color: green; cursor: pointer; } .relHidden { color: gray; cursor: pointer; } .moreLink { cursor: pointer; color: blue; }</style>
</head>
<body>
    <form id="form1" runat="server">
        <h1>Release history</h1>
        <p><a href="AdminCreateRelease.aspx">New release</a></p>
        <asp:Panel ID="PnlForm" runat="server" Visible="false">
            <p>Live download links: <%= _liveLinksPKey %></p>
        </asp:Panel>
        <asp:Repeater ID="RptReleasesList" runat="server" OnItemDataBound="RptReleasesList_ItemDataBound">
            <ItemTemplate>
        <div id="release_<%# Eval("PKey") %>">
            <h3>Build <%# Eval("BuildNumber") %> (<%# Eval("GetReleaseDateStr") %>) <%# GetStatus(Eval("PKey"), Eval("IsLive")) %></h3>
            <p><a href="AdminEditRelease.aspx?k=<%# Eval("PKey") %>">Edit</a>
                <a href="AdminEditDownloads.aspx?k=<%# Eval("PKey") %>&amp;b=<%# Server.UrlEncode(Convert.ToString(Eval("BuildNumber"))) %>&amp;a=<%# Server.UrlEncode(Convert.ToString(Eval("AgentNumber"))) %>">Download links</a>
                <a href="javascript:;" onclick="DeleteRelease(<%# Eval("PKey") %>)">Delete</a></p>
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
        <p>Page <asp:Literal ID="LtlCurPage" runat="server" /> of <asp:Literal ID="LtlLastPage" runat="server" /></p>
    </form>
    <script>
        function post(url, data, done) {
            var x = new XMLHttpRequest(), body = [];
            for (var k in data) body.push(encodeURIComponent(k) + '=' + encodeURIComponent(data[k]));
            x.open('POST', url);
            x.setRequestHeader('Content-Type', 'application/x-www-form-urlencoded');
            x.onload = function () { done(x.status == 200 ? x.responseText : 'ERROR ' + x.status); };
            x.send(body.join('&'));
        }
        function toggleBullets(k) {
            var items = document.querySelectorAll('#release_' + k + ' .hideInitially');
            for (var i = 0; i < items.length; i++) items[i].classList.toggle('hideIt');
        }
        function showToast(id) { document.getElementById(id).style.display = ''; }
        function $(w) { return { scrollTop: function (y) { window.scrollTo(0, y); } }; }
        function GetPkeyAndChangeStatus(el) {
            post('Ajax/ChangeReleaseHistoryStatus.aspx', { PKey: el.id.split('_')[1], IsLive: el.innerHTML == 'HIDDEN' ? 1 : 0 }, function (r) {
                var s = JSON.parse(r).NewStatus;
                if (s == '1') { el.innerHTML = 'VISIBLE'; el.className = 'relVisible'; }
                if (s == '0') { el.innerHTML = 'HIDDEN'; el.className = 'relHidden'; }
            });
        }
        function DeleteRelease(k) {
            if (!confirm('Delete this release?')) return;
            post('Ajax/DeleteRelease.aspx', { PKey: k }, function (r) {
                if (JSON.parse(r).Success == '1') { var d = document.getElementById('release_' + k); d.parentNode.removeChild(d); }
            });
        }
    </script>
    <script><asp:Literal ID="LtlScripts" runat="server" /></script>
</body>
</html>
