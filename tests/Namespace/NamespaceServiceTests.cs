using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using FileServerSuite.Tests.Server;
using user;
using VelteZo;
using Xunit;

namespace FileServerSuite.Tests.Namespace
{
    // The namespace service stand-in (/namespace/n.svc) in the running server web app, called the way its callers call
    // it: the client core's XML posts (PelleNex PostRequest), the cmdlets' XML-in/JSON-out requests (WcfClientLibGCE2),
    // WcfClientLibStorage, PerfMonitor's nodeperf and ClusterScan's sysscan.
    [Collection("Server")]
    public class NamespaceServiceTests
    {
        const string ns = "http://tempuri.org/";
        readonly ServerFixture server;
        readonly string Svc;

        public NamespaceServiceTests(ServerFixture server)
        {
            this.server = server;
            Svc = server.BaseUrl + "namespace/n.svc/";
        }

        static string NewEmail()
        {
            return "n" + Guid.NewGuid().ToString("N").Substring(0, 10) + "@test.example";
        }

        // PelleNex PostRequest: <Func xmlns=tempuri><para>value</para>...</Func>, the reply read from <FuncResult>.
        T Post<T>(string webFunc, string func, string[] paras, params string[] headers) where T : class
        {
            return PostTo<T>(Svc + webFunc, func, paras, headers);
        }

        internal static T PostTo<T>(string url, string func, string[] paras, params string[] headers) where T : class
        {
            StringBuilder body = new StringBuilder();
            using (XmlWriter w = XmlWriter.Create(body))
            {
                w.WriteStartElement(func, ns);
                for (int i = 0; i < paras.Length; i += 2)
                    w.WriteElementString(paras[i], paras[i + 1]);
                w.WriteEndElement();
            }
            WebRequest req = WebRequest.Create(url);
            req.Method = "POST";
            req.Timeout = 200000;
            req.ContentType = "application/xml; charset=utf-8";
            for (int i = 0; i < headers.Length; i += 2)
                req.Headers[headers[i]] = headers[i + 1];
            byte[] data = Encoding.UTF8.GetBytes(body.ToString());
            using (Stream s = req.GetRequestStream())
                s.Write(data, 0, data.Length);
            return ReadResult<T>(req, func + "Result");
        }

        static T ReadResult<T>(WebRequest req, string tag) where T : class
        {
            WebResponse resp;
            try
            {
                resp = req.GetResponse();
            }
            catch (WebException e) when (e.Response != null)
            {
                throw new Exception(new StreamReader(e.Response.GetResponseStream()).ReadToEnd(), e);
            }
            using (resp)
            using (XmlTextReader reader = new XmlTextReader(resp.GetResponseStream()))
            {
                while (reader.Read())
                    if (reader.IsStartElement(tag))
                        break;
                return new DataContractSerializer(typeof(T), tag, ns).ReadObject(reader) as T;
            }
        }

        // WcfClientLibGCE2: an XML request (or none) with the client's headers, a JSON reply read by JsonParser/FromJson.
        T Cmdlet<T>(string method, string verb, string body, params string[] headers) where T : Result, new()
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Svc + method);
            req.Method = verb;
            req.ContentType = "application/xml; charset=utf-8";
            for (int i = 0; i < headers.Length; i += 2)
                req.Headers[headers[i]] = headers[i + 1];
            if (verb == "POST" || verb == "PUT")
            {
                byte[] data = Encoding.UTF8.GetBytes(body ?? "");
                req.ContentLength = data.Length;
                using (Stream s = req.GetRequestStream())
                    s.Write(data, 0, data.Length);
            }
            using (WebResponse resp = req.GetResponse())
            {
                string json = new StreamReader(resp.GetResponseStream()).ReadToEnd();
                T ret = new T();
                try
                {
                    ret.FromJson((Dictionary<string, object>)new JsonParser(json, false).Decode());
                }
                catch (Exception e)
                {
                    // As the cmdlets' RequestService does.
                    ret.Success = false;
                    ret.Reason = e.Message;
                }
                return ret;
            }
        }

        LoginResult Login(string email, string password)
        {
            return Post<LoginResult>("xmlcloudlogin", "XMLCloudLogin", new[] { "username", email, "password", password },
                "x-glad-agent", "test", "x-glad-devcap", "backup");
        }

        [Fact]
        public void ClientSignsInAndKeepsItsSettings()
        {
            string root;
            string email = ServerFixture.NewFileServerUser(out root);
            LoginResult lr = Login(email, "Secret#1");
            Assert.True(lr.Success, lr.Reason);
            Assert.Equal(email, lr.User.Email);

            Assert.False(Login(email, "wrong").Success);
            Assert.Equal(FAILED_REASON.USERNAME_OR_PASSWORD_INVALID.ToString(), Login(NewEmail(), "Secret#1").Reason);
            Assert.True(Post<LoginResult>("xmltokenlogin", "XMLTokenLogin", new[] { "Token", lr.Cookie }).Success);
            Assert.Equal(FAILED_REASON.INVALID_TICKET.ToString(), Post<LoginResult>("xmltokenlogin", "XMLTokenLogin", new[] { "Token", "bogus" }).Reason);

            string tok = lr.Cookie;
            Assert.True(Post<Result>("xasetusersetting", "XASetUserSetting", new[] { "Name", "Color", "Value", "blue", "Tag", "prefs", "ChangeTime", "1" }, "x-glad-token", tok).Success);
            MetaResult m = Post<MetaResult>("xagetusersettings", "XAGetUserSettings", new[] { "Tag", "prefs" }, "x-glad-token", tok);
            Assert.Equal("blue", m.MetaList.Find(nv => nv.Name == "Color").Value);
            Assert.True(Post<Result>("xadeleteusersetting", "XADeleteUserSetting", new[] { "Name", "Color", "Tag", "prefs", "ChangeTime", "2" }, "x-glad-token", tok).Success);
            Assert.True(Post<MetaResult>("xagetusersettings", "XAGetUserSettings", new[] { "Tag", "prefs" }, "x-glad-token", tok).Empty);

            // A made-up token, or none, is refused.
            Assert.Equal(FAILED_REASON.INVALID_TICKET.ToString(), Post<MetaResult>("xagetusersettings", "XAGetUserSettings", new[] { "Tag", "prefs" }, "x-glad-token", "bogus").Reason);
            Assert.Equal(FAILED_REASON.INVALID_TICKET.ToString(), Post<MetaResult>("xagetusersettings", "XAGetUserSettings", new[] { "Tag", "prefs" }).Reason);
        }

        [Fact]
        public void FilesThroughTheStorageClient()
        {
            string root;
            string email = ServerFixture.NewFileServerUser(out root);
            LoginResult lr = Login(email, "Secret#1");
            WcfClientLibStorage c = new WcfClientLibStorage();
            c.UserEndPoint = Svc;
            c.x_glad_token = lr.Cookie;

            Assert.True(c.Storage_MkDir("Docs/Sub").Success || c.Storage_MkDir("Docs").Success && c.Storage_MkDir("Docs/Sub").Success);
            string home = Directory.GetDirectories(Path.Combine(root, Common.HomeStorageServiceString))[0];
            File.WriteAllText(Path.Combine(home, "Docs", "a.txt"), "hello");

            DirResult dr = c.Storage_Dir("Docs");
            Assert.True(dr.Success, dr.Reason);
            Assert.Contains(dr.Contents, f => f.Key == "a.txt" && f.Size == 5);
            Assert.Contains(dr.Contents, f => f.Key == "Sub" && f.IsFolder);

            BasicFileInfo fi = c.Storage_GetBasicFileInfo("Docs/a.txt");
            Assert.True(fi.FileExist);
            Assert.True(c.Storage_Rename("Docs/a.txt", "b.txt").Success);
            Assert.True(File.Exists(Path.Combine(home, "Docs", "b.txt")));

            DownloadResult dl = c.Storage_CreateDownloadSession("Docs/b.txt");
            Assert.True(dl.Success, dl.Reason);
            Assert.Contains("/storage/", dl.Url);
            Assert.False(c.Storage_CreateDownloadSession("Docs/none.txt").Success);

            Assert.True(c.Storage_DeleteFile("Docs/b.txt").Success);
            Assert.False(File.Exists(Path.Combine(home, "Docs", "b.txt")));

            // The client core's listing of the same folder, and an upload session's URL.
            DirResult x = Post<DirResult>("xadir", "XADir", new[] { "path", "/Docs", "folderonly", "False" }, "x-glad-token", lr.Cookie);
            Assert.True(x.Success, x.Reason);
            Assert.Contains(x.Contents, f => f.Key == "Sub");
            UploadResult up = Post<UploadResult>("xauploadfile", "XACreateFileUploadSession", new[] { "FilePath", "/Docs/new.txt", "FileHash", "" }, "x-glad-token", lr.Cookie);
            Assert.True(up.Success, up.Reason);
            Assert.Contains("/storage/filesvr.up?t=", up.Url);

            c.x_glad_token = "bogus";
            Assert.Equal(FAILED_REASON.INVALID_TICKET.ToString(), c.Storage_Dir("Docs").Reason);
            Directory.Delete(root, true);
        }

        [Fact]
        public void CmdletManagesUsersAndTeamFolders()
        {
            string root;
            string email = ServerFixture.NewFileServerUser(out root);
            DBUser user = UserTable.GetUserByEmail(email);
            string admin = GladCloudDomain.GetDomainAdminId(user.DomainId.ToString());
            string adminEmail = UserTable.GetUserEmailById(new Guid(admin));
            string body = "<JsonLogin xmlns=\"" + ns + "\"><username>" + adminEmail + "</username><password>AdminPass1</password></JsonLogin>";
            LoginResult lr = Cmdlet<LoginResult>("jsonlogin", "POST", body);
            Assert.True(lr.Success, lr.Reason);
            Assert.False(Cmdlet<LoginResult>("jsonlogin", "POST", body.Replace("AdminPass1", "nope")).Success);
            string tok = lr.Cookie, tenant = user.DomainId.ToString();

            EnumUserResult users = Cmdlet<EnumUserResult>("jsonenumuser/" + tenant, "GET", null, "x-glad-token", tok);
            Assert.True(users.Success, users.Reason);
            Assert.Contains(users.UserList, u => u.Email == email);
            Assert.Equal("Bob", Cmdlet<QueryUserResult>("jsonqueryuser", "POST",
                "<JsonQueryUserInformation xmlns=\"" + ns + "\"><UserGuid>" + user.UserGuid + "</UserGuid></JsonQueryUserInformation>", "x-glad-token", tok).FirstName);

            // A team folder the user may read shows in the user's namespace.
            GuidResult tf = Cmdlet<GuidResult>("jsoncreateteamfolderfortenant", "POST", "<CreateTeamFolderForTenant xmlns=\"" + ns + "\"><TenantId>" + tenant +
                "</TenantId><TeamFolderName>Team</TeamFolderName></CreateTeamFolderForTenant>", "x-glad-token", tok);
            Assert.True(tf.Success, tf.Reason);
            Assert.True(Cmdlet<Result>("jsonaddteamfolderaclfortenant", "POST", "<AddTeamFolderAclForTenant xmlns=\"" + ns + "\"><TenantId>" + tenant +
                "</TenantId><TeamFolderName>Team</TeamFolderName><UserGuid>" + user.UserGuid + "</UserGuid><Owner>false</Owner><CanRead>true</CanRead><CanWrite>true</CanWrite></AddTeamFolderAclForTenant>",
                "x-glad-token", tok).Success);
            string utok = Login(email, "Secret#1").Cookie;
            Assert.True(Cmdlet<Result>("jsondir", "PUT", null, "x-glad-token", utok, "x-glad-altpath", Uri.EscapeDataString("/Team/Plans")).Success);
            Assert.True(Directory.Exists(Path.Combine(root, "Team", "Plans")));
            DirResult dr = Cmdlet<DirResult>("jsondir", "GET", null, "x-glad-token", utok, "x-glad-altpath", Uri.EscapeDataString("/"));
            Assert.Contains(dr.Contents, f => f.Key == "Team" && f.IsFolder);

            // The user is no admin of the tenant, and a disabled user's token stops working.
            Assert.False(Cmdlet<EnumUserResult>("jsonenumuser/" + tenant, "GET", null, "x-glad-token", utok).Success);
            Assert.True(Cmdlet<Result>("jsondisableuser", "POST", "<DisableUser xmlns=\"" + ns + "\"><UserId>" + user.UserGuid + "</UserId></DisableUser>", "x-glad-token", tok).Success);
            Assert.Equal(FAILED_REASON.INVALID_TICKET.ToString(), Cmdlet<DirResult>("jsondir", "GET", null, "x-glad-token", utok, "x-glad-altpath", "%2f").Reason);
            Directory.Delete(root, true);
        }

        [Fact]
        public void LocksKeepOtherHostsOut()
        {
            string root;
            string email = ServerFixture.NewFileServerUser(out root);
            string tok = Login(email, "Secret#1").Cookie;
            Func<string, string, Result> lockAs = (host, path) => Post<Result>("xmllockfileex", "XMLDistributedLockFileEx",
                new[] { "Path", path, "HostId", host, "HostName", "pc-" + host }, "x-glad-token", tok);

            Result first = lockAs("h1", "/Docs/a.txt");
            Assert.True(first.Success, first.Reason);
            Assert.True(lockAs("h1", "/Docs/a.txt").Success);
            Result other = lockAs("h2", "/Docs/a.txt");
            Assert.Equal(FAILED_REASON.FILE_LOCKED.ToString(), other.Reason);
            Assert.Contains("pc-h1", other.Context);
            Assert.Contains("pc-h1", Post<Result>("whohaslock", "WhoHasLockFile", new[] { "Path", "/Docs/a.txt", "HostId", "h2" }, "x-glad-token", tok).Reason);

            Result all = Post<Result>("xagetdistributedlocks", "XAGetDistributedLocks", new string[0], "x-glad-token", tok);
            List<NamedValue> locks = Newtonsoft.Json.JsonConvert.DeserializeObject<List<NamedValue>>(all.Context);
            Assert.Equal("h1:/Docs/a.txt", locks[0].Name);
            Assert.Equal("ownedlock", locks[0].Value.Split('\n')[5]);

            Assert.False(Post<Result>("unlockfile", "UnLockFile", new[] { "Path", "/Docs/a.txt" }, "x-glad-token", tok, "x-glad-hostid", "h2").Success);
            Assert.True(Post<Result>("xmlunlockfileex", "XMLDistributedUnLockFileEx", new[] { "Path", "/Docs/a.txt", "HostId", "h1" }, "x-glad-token", tok).Success);
            Assert.True(lockAs("h2", "/Docs/a.txt").Success);
            Directory.Delete(root, true);
        }

        [Fact]
        public void NodePerformanceAndSystemScan()
        {
            // PerfMonitor and TallanorCloudDiag read <GetNodePerformanceResult>, ClusterScan <SystemScanResult>.
            NodePerformanceResult before = ReadResult<NodePerformanceResult>(WebRequest.Create(Svc + "nodeperf"), "GetNodePerformanceResult");
            Assert.True(before.Success);
            Login("nobody@test.example", "x");
            NodePerformanceResult after = ReadResult<NodePerformanceResult>(WebRequest.Create(Svc + "nodeperf"), "GetNodePerformanceResult");
            Assert.True(after.TotalRequestCount >= before.TotalRequestCount + 2);

            SysInfoResult scan = ReadResult<SysInfoResult>(WebRequest.Create(Svc + "sysscan"), "SystemScanResult");
            Assert.True(scan.Success, scan.Reason);
            Assert.Equal(SysInfoStatus.good, scan.InfoNodes.Find(n => n.Name == SysInfoName.database).Status);
        }
    }
}
