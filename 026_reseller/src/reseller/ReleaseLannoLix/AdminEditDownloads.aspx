<%@ Page Language="C#" AutoEventWireup="true" Inherits="reseller.ReleaseLannoLix.AdminEditDownloads" %>
<!DOCTYPE html>
<html>
<head>
    <title>Download links</title>
    <% if (_makeIECompatible == "true") { %><meta http-equiv="X-UA-Compatible" content="IE=edge" /><% } %>
    <style>.hideIt { display: none; } .relVisible { color: green; cursor: pointer; } .relHidden { color: gray; cursor: pointer; } .moreLink { cursor: pointer; color: blue; }</style>
</head>
<body>
    <form id="form1" runat="server">
        <p id="successToast" style="display: none">The download links are saved.</p>
        <p><a href="AdminHistory.aspx?p=<asp:Literal ID="LtlCurPg" runat="server" />">Release history</a></p>
        <h1>Download links of build <asp:Literal ID="LtlBuildNum" runat="server" /> (agent <asp:Literal ID="LtlAgentNum" runat="server" />)</h1>
        <span id="PKey" style="display: none"><asp:Literal ID="LtlPKey" runat="server" /></span>
        <p>Status: <asp:Literal ID="LtlStatus" runat="server" /> <asp:Button ID="btnMakeLive" runat="server" Text="Make live" OnClick="btnMakeLive_Click" /></p>
        <p>Bucket: <%= _bucketName %></p>
        <p>Upgrade: <input id="UpgradeTxt" value="<%= Server.HtmlEncode(_links.UpgradeTxt) %>" /> <input id="UpgradeURL" size="80" value="<%= Server.HtmlEncode(_links.UpgradeURL) %>" /></p>
        <p>Standalone: <input id="StandaloneTxt" value="<%= Server.HtmlEncode(_links.StandaloneTxt) %>" /> <input id="StandaloneURL" size="80" value="<%= Server.HtmlEncode(_links.StandaloneURL) %>" /></p>
        <p>AutoUpgrade: <input id="AutoUpgradeTxt" value="<%= Server.HtmlEncode(_links.AutoUpgradeTxt) %>" /> <input id="AutoUpgradeURL" size="80" value="<%= Server.HtmlEncode(_links.AutoUpgradeURL) %>" /></p>
        <p>WindowsClient1: <input id="WindowsClient1Txt" value="<%= Server.HtmlEncode(_links.WindowsClient1Txt) %>" /> <input id="WindowsClient1URL" size="80" value="<%= Server.HtmlEncode(_links.WindowsClient1URL) %>" /></p>
        <p>WindowsClient2: <input id="WindowsClient2Txt" value="<%= Server.HtmlEncode(_links.WindowsClient2Txt) %>" /> <input id="WindowsClient2URL" size="80" value="<%= Server.HtmlEncode(_links.WindowsClient2URL) %>" /></p>
        <p>ServerAgent1: <input id="ServerAgent1Txt" value="<%= Server.HtmlEncode(_links.ServerAgent1Txt) %>" /> <input id="ServerAgent1URL" size="80" value="<%= Server.HtmlEncode(_links.ServerAgent1URL) %>" /></p>
        <p>ServerAgent2: <input id="ServerAgent2Txt" value="<%= Server.HtmlEncode(_links.ServerAgent2Txt) %>" /> <input id="ServerAgent2URL" size="80" value="<%= Server.HtmlEncode(_links.ServerAgent2URL) %>" /></p>
        <p>MacClient1: <input id="MacClient1Txt" value="<%= Server.HtmlEncode(_links.MacClient1Txt) %>" /> <input id="MacClient1URL" size="80" value="<%= Server.HtmlEncode(_links.MacClient1URL) %>" /></p>
        <p>MacClient2: <input id="MacClient2Txt" value="<%= Server.HtmlEncode(_links.MacClient2Txt) %>" /> <input id="MacClient2URL" size="80" value="<%= Server.HtmlEncode(_links.MacClient2URL) %>" /></p>
        <input type="button" value="Save" onclick="SaveLinks()" />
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
        function SaveLinks() {
            var k = document.getElementById('PKey').innerHTML;
            var d = { ReleaseHistoryPKey: k, QType: '<%= _links.PKey > 0 ? "update" : "add" %>' };
            var names = ['Upgrade', 'Standalone', 'AutoUpgrade', 'WindowsClient1', 'WindowsClient2', 'ServerAgent1', 'ServerAgent2', 'MacClient1', 'MacClient2'];
            for (var i = 0; i < names.length; i++) {
                d[names[i] + 'URL'] = val(names[i] + 'URL');
                d[names[i] + 'Txt'] = val(names[i] + 'Txt');
            }
            post('Ajax/SaveLinks.aspx', d, function () { location.href = location.pathname + location.search.replace(/&created=1/, '') + '&created=1'; });
        }
    </script>
    <script><asp:Literal ID="LtlScripts" runat="server" /></script>
</body>
</html>
