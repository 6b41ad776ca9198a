<%@ Page Language="C#" AutoEventWireup="true" Inherits="reseller.ReleaseLannoLix.AdminCreateRelease" %>
<!DOCTYPE html>
<html>
<head>
    <title>New release</title>
    <% if (_makeIECompatible == "true") { %><meta http-equiv="X-UA-Compatible" content="IE=edge" /><% } %>
    <style>.hideIt { display: none; } .relVisible { color: green; cursor: pointer; } .relHidden { color: gray; cursor: pointer; } .moreLink { cursor: pointer; color: blue; }</style>
</head>
<body>
    <form id="form1" runat="server">
        <asp:Literal ID="ltlError" runat="server" />
        <h1>New release</h1>
        <p><a href="AdminHistory.aspx">Release history</a></p>
        <p>Build folder on the build server: <input id="BuildUrl" size="80" /></p>
        <p><a href="UPDATEAWSCREDENTIALS.aspx">S3 keys and bucket</a></p>
        <p>Version: <input id="Version" value="<%= _mostRecentFullyCompiledBuild %>" /></p>
        <p>Release date: <input id="ReleaseDate" value="<%= DateTime.Now.ToString("MM/dd/yyyy") %>" /></p>
        <p>What's new (one per line): <textarea id="NewBullets"></textarea></p>
        <p>Notes: <textarea id="Notes"></textarea></p>
        <input type="button" value="Build the release" onclick="BuildRelease()" />
        <div id="progress"></div>
        <asp:Literal ID="ltlOutput" runat="server" />
    </form>
    <script>
        function get(url, done) {
            var x = new XMLHttpRequest();
            x.open('GET', url);
            x.onload = function () { done(x.status == 200 ? x.responseText : 'ERROR ' + x.status); };
            x.send();
        }
        function post(url, data, done) {
            var x = new XMLHttpRequest(), body = [];
            for (var k in data) body.push(encodeURIComponent(k) + '=' + encodeURIComponent(data[k]));
            x.open('POST', url);
            x.setRequestHeader('Content-Type', 'application/x-www-form-urlencoded');
            x.onload = function () { done(x.status == 200 ? x.responseText : 'ERROR ' + x.status); };
            x.send(body.join('&'));
        }
        function val(id) { return document.getElementById(id).value; }
        function BuildRelease() {
            var v = val('Version');
            get('Ajax/GetAllVersionNumbers.aspx?gcbuildurl=' + encodeURIComponent(val('BuildUrl')), function (t) {
                if (t.indexOf('extracted successfully') < 0) { show('ERROR: no build at ' + val('BuildUrl')); return; }
                get('Ajax/DownloadFolder.aspx?v=' + encodeURIComponent(v), function (t) {
                    show(t);
                    poll('Ajax/GetDownloadProgress.aspx', 'Downloaded All Files Successfully', function () { Upload(v); });
                });
            });
        }
        function Upload(v) {
            var timer = setInterval(function () { get('Ajax/GetUploadProgress.aspx', function (t) { if (t) show(t); }); }, 2000);
            get('Ajax/UploadFolder.aspx', function (t) {
                clearInterval(timer);
                show(t);
                if (t.indexOf('Upload completed') < 0) return;
                post('Ajax/SaveRelease.aspx', { PKey: 0, BuildNumber: v, ReleaseDate: val('ReleaseDate'), NewBullets: val('NewBullets'), Notes: val('Notes') }, function (t) {
                    var k = t.indexOf('{') == 0 ? JSON.parse(t).CreatedPKey : '-1';
                    if (k == '-1') { show('ERROR: the release was not saved'); return; }
                    location.href = 'AdminEditRelease.aspx?k=' + k + '&created=1';
                });
            });
        }
        function show(t) { document.getElementById('progress').innerHTML = t; }
        function poll(url, doneText, next) {
            get(url, function (t) {
                show(t);
                if (t.indexOf(doneText) >= 0) next();
                else setTimeout(function () { poll(url, doneText, next); }, 2000);
            });
        }
    </script>
</body>
</html>
