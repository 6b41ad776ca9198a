<%@ Page Language="C#" AutoEventWireup="true" Inherits="reseller.ReleaseLannoLix.AdminEditRelease" %>
<!DOCTYPE html>
<html>
<head>
    <title>Edit release</title>
    <style>.hideIt { display: none; } .relVisible { color: green; cursor: pointer; } .relHidden { color: gray; cursor: pointer; } .moreLink { cursor: pointer; color: blue; }</style>
</head>
<body>
    <asp:Panel ID="PnlError" runat="server" Visible="false"><p>The release was not found.</p></asp:Panel>
    <form id="form1" runat="server">
        <p id="successToast" style="display: none">The release is saved.</p>
        <p><a href="AdminHistory.aspx?p=<asp:Literal ID="LtlCurPg" runat="server" />">Release history</a></p>
        <span id="PKey" style="display: none"><asp:Literal ID="LtlPKey" runat="server" /></span>
        <asp:Repeater ID="RptReleasesList" runat="server" OnItemDataBound="RptReleasesList_ItemDataBound">
            <ItemTemplate>
        <div id="release_<%# Eval("PKey") %>">
            <p>Build number: <input id="BuildNumber" value="<%# Server.HtmlEncode(Convert.ToString(Eval("BuildNumber"))) %>" /></p>
            <p>Release date: <input id="ReleaseDate" value="<%# reseller.ReleaseLannoLix.ReleaseHelpers.FrmtDate(Eval("ReleaseDate")) %>" /></p>
            <p>Agent number: <input id="AgentNumber" value="<%# Server.HtmlEncode(Convert.ToString(Eval("AgentNumber"))) %>" /></p>
            <p>Mac client number: <input id="MacClientNumber" value="<%# Server.HtmlEncode(Convert.ToString(Eval("MacClientNumber"))) %>" /></p>
            <p>Download URL: <input id="DownloadURL" value="<%# Server.HtmlEncode(Convert.ToString(Eval("DownloadURL"))) %>" /></p>
            <p>Download text: <input id="DownloadText" value="<%# Server.HtmlEncode(Convert.ToString(Eval("DownloadText"))) %>" /></p>
            <p>Notes: <textarea id="Notes"><%# Server.HtmlEncode(Convert.ToString(Eval("Notes"))) %></textarea></p>
            <%# GetAdditionalNotes(Eval("Notes")) %>
            <p>What's new (empty a line to delete it):</p>
            <asp:Repeater ID="RptBullets" runat="server">
                <ItemTemplate><p class="<%# HideAfterThree(Container.ItemIndex + 1) %>"><input class="bullet" data-k="<%# Eval("PKey") %>" value="<%# Server.HtmlEncode(Convert.ToString(Eval("Description"))) %>" /></p></ItemTemplate>
            </asp:Repeater>
            <%# Eval("GetMoreLink") %>
        </div>
            </ItemTemplate>
        </asp:Repeater>
        <p>New lines (one per line): <textarea id="NewBullets"></textarea></p>
        <input type="button" value="Save" onclick="SaveRelease()" />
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
        function val(id) { return document.getElementById(id).value; }
        function showToast(id) { document.getElementById(id).style.display = ''; }
        function $(w) { return { scrollTop: function (y) { window.scrollTo(0, y); } }; }
        function toggleBullets(k) {
            var items = document.querySelectorAll('#release_' + k + ' .hideInitially');
            for (var i = 0; i < items.length; i++) items[i].classList.toggle('hideIt');
        }
        function SaveRelease() {
            var k = document.getElementById('PKey').innerHTML, ids = [];
            var d = { PKey: k, BuildNumber: val('BuildNumber'), ReleaseDate: val('ReleaseDate'), AgentNumber: val('AgentNumber'),
                MacClientNumber: val('MacClientNumber'), DownloadURL: val('DownloadURL'), DownloadText: val('DownloadText'),
                Notes: val('Notes'), NewBullets: val('NewBullets') };
            var bullets = document.querySelectorAll('.bullet');
            for (var i = 0; i < bullets.length; i++) {
                ids.push(bullets[i].getAttribute('data-k'));
                d['Bullet_' + bullets[i].getAttribute('data-k')] = bullets[i].value;
            }
            d.BulletIDS = ids.join(',');
            post('Ajax/SaveRelease.aspx', d, function () { location.href = 'AdminEditRelease.aspx?k=' + k + '&created=1'; });
        }
    </script>
    <script><asp:Literal ID="LtlScripts" runat="server" /></script>
</body>
</html>
