using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using FileServerSuite.Tests.Server;
using user;
using VelteZo;
using Xunit;

namespace FileServerSuite.Tests.Storage
{
    // The storage node's handlers and its u.svc in the running server web app, over the file server back-end
    // (FileSysWorker) whose store is a folder of this machine. Tickets come from the user library in this
    // process, the way the namespace service hands them out; the server shares this run's database and registry.
    [Collection("Server")]
    public class StorageNodeTests
    {
        readonly ServerFixture server;
        readonly string root = Path.Combine(Path.GetTempPath(), "storage-node-" + Guid.NewGuid().ToString("N"));
        readonly WcfClientLibStorage client;
        readonly string token;

        public StorageNodeTests(ServerFixture server)
        {
            this.server = server;
            Directory.CreateDirectory(Path.Combine(root, "a"));
            VelteZoDescriptor store = new VelteZoDescriptor();
            store.Name = "files";
            store.Guid = Guid.NewGuid().ToString();
            store.Endpoint = "http://localhost:8080/gladfilesvr/f.svc/";
            store.AccessPoint = root;
            store.UserName = "user";
            store.SecretKey = AccessTicket.Encrypt("secret", 1);
            Guid userId = Guid.NewGuid();
            token = AccessTicket.GetIdentityTicketToken(0, userId);
            client = new WcfClientLibStorage(token, store.toXml());
            client.x_glad_userid = userId.ToString();
        }

        // The file server's URL on the test server (the back-end names this machine's own host).
        string OnServer(string url)
        {
            return server.BaseUrl + url.Substring(url.IndexOf("storage/"));
        }

        UploadResult UploadSession(string path)
        {
            UploadResult ur = client.Storage_CreateUploadSession(path, null);
            Assert.True(ur.Success, ur.Reason);
            return ur;
        }

        string DownloadUrl(string path)
        {
            DownloadResult dr = client.Storage_CreateDownloadSession(path);
            Assert.True(dr.Success, dr.Reason);
            return OnServer(dr.Url);
        }

        internal class Answer
        {
            public int Status;
            public byte[] Body;
            public WebHeaderCollection Headers;
            public string Text { get { return Encoding.UTF8.GetString(Body); } }
        }

        internal static Answer Send(string method, string url, byte[] body = null, string contentType = null, params string[] headers)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method;
            req.Timeout = 120000;
            for (int i = 0; i + 1 < headers.Length; i += 2)
            {
                if (headers[i] == "Range")
                    req.AddRange(int.Parse(headers[i + 1].Split('-')[0]), int.Parse(headers[i + 1].Split('-')[1]));
                else
                    req.Headers[headers[i]] = headers[i + 1];
            }
            if (contentType != null)
                req.ContentType = contentType;
            if (body != null)
                using (Stream s = req.GetRequestStream())
                    s.Write(body, 0, body.Length);
            HttpWebResponse resp;
            try
            {
                resp = (HttpWebResponse)req.GetResponse();
            }
            catch (WebException e) when (e.Response != null)
            {
                resp = (HttpWebResponse)e.Response;
            }
            using (resp)
            using (MemoryStream ms = new MemoryStream())
            {
                resp.GetResponseStream().CopyTo(ms);
                return new Answer { Status = (int)resp.StatusCode, Body = ms.ToArray(), Headers = resp.Headers };
            }
        }

        static byte[] Bytes(string s)
        {
            return Encoding.UTF8.GetBytes(s);
        }

        static string ProxyCall(string url, string op, string element, string value, string token = null)
        {
            string body = "<?xml version=\"1.0\" encoding=\"utf-8\"?><" + op + " xmlns=\"http://tempuri.org/\">" + element + "</" + op + ">";
            Answer a = token == null
                ? Send("POST", url + op.ToLower(), Bytes(body), "application/xml; charset=utf-8")
                : Send("POST", url + op.ToLower(), Bytes(body), "application/xml; charset=utf-8", "x-glad-token", token);
            Assert.Equal(200, a.Status);
            return a.Text;
        }

        [Fact]
        public void PutUploadStoresTheFile()
        {
            UploadResult ur = UploadSession("a/put.txt");
            Answer a = Send("PUT", OnServer(ur.Url), Bytes("put through the node"));
            Assert.Equal(200, a.Status);
            Assert.Equal("put through the node", File.ReadAllText(Path.Combine(root, "a", "put.txt")));
        }

        [Fact]
        public void MultipartPostStoresThePostedFile()
        {
            UploadResult ur = UploadSession("a/posted.txt");
            string form = "--b0\r\nContent-Disposition: form-data; name=\"file\"; filename=\"x.txt\"\r\nContent-Type: text/plain\r\n\r\n"
                + "posted content\r\n--b0--\r\n";
            Answer a = Send("POST", OnServer(ur.Url), Bytes(form), "multipart/form-data; boundary=b0");
            Assert.Equal(200, a.Status);
            Assert.Equal("posted content", File.ReadAllText(Path.Combine(root, "a", "posted.txt")));
        }

        // Chunks at offsets become the file only with the commit (offset -1); a commit with no chunk finds nothing.
        [Fact]
        public void ChunksAtOffsetsBecomeTheFileOnCommit()
        {
            string url = OnServer(UploadSession("a/chunks.txt").Url);
            string target = Path.Combine(root, "a", "chunks.txt");
            Assert.Equal(200, Send("PUT", url, Bytes("abc"), null, "x-glad-offset", "0").Status);
            Assert.Equal(200, Send("PUT", url, Bytes("def"), null, "x-glad-offset", "3").Status);
            Assert.False(File.Exists(target));
            Assert.Equal(200, Send("PUT", url, new byte[0], null, "x-glad-offset", "-1").Status);
            Assert.Equal("abcdef", File.ReadAllText(target));

            Answer none = Send("PUT", OnServer(UploadSession("a/never.txt").Url), new byte[0], null, "x-glad-offset", "-1");
            Assert.Equal(404, none.Status);
        }

        [Fact]
        public void DownloadStreamsTheFileOrItsRange()
        {
            File.WriteAllText(Path.Combine(root, "a", "get.txt"), "0123456789");
            Answer whole = Send("GET", DownloadUrl("a/get.txt"));
            Assert.Equal(200, whole.Status);
            Assert.Equal("0123456789", whole.Text);
            Assert.Contains("filename=\"get.txt\"", whole.Headers["Content-Disposition"]);

            Answer part = Send("GET", DownloadUrl("a/get.txt"), null, null, "Range", "2-4");
            Assert.Equal(206, part.Status);
            Assert.Equal("234", part.Text);
            Assert.Equal("bytes 2-4/10", part.Headers["Content-Range"]);
        }

        [Fact]
        public void BadTicketsAndMissingFilesAreRefused()
        {
            Assert.Equal(401, Send("PUT", server.BaseUrl + "storage/filesvr.up?t=bogus", Bytes("x")).Status);
            Assert.Equal(401, Send("GET", server.BaseUrl + "storage/filesvr.dn?t=bogus").Status);

            File.WriteAllText(Path.Combine(root, "a", "gone.txt"), "x");
            string url = DownloadUrl("a/gone.txt");
            File.Delete(Path.Combine(root, "a", "gone.txt"));
            Answer gone = Send("GET", url);
            Assert.Equal(404, gone.Status);
            Assert.Equal("NO_SUCH_FILE_OR_DIR", gone.Text);
        }

        // A file-server session as UploadSessionMgr.BeginUploadSession keeps it: chunks go to part.up, u.svc's
        // EndUploadSession commits the file and the session is gone.
        [Fact]
        public void ChunkedUploadSessionEndsInTheFile()
        {
            client.x_glad_uploadcap = "filesvrmultipart";
            UploadResult ur = UploadSession("a/session.txt");
            Assert.Equal("filesvrmultipart", ur.NextStep);
            VelteZo.SessionUploaderInterface session = new FileSyskUploadSession(ur, token, "a/session.txt", "12", "0", null);
            ClusterSettings.AddOrUpdateSetting(session.GetSessionId(), session.ToSessionString(), "session_upload_session");

            string part = server.BaseUrl + "storage/part.up";
            Assert.Equal(200, Send("PUT", part, Bytes("chunked "), null, "x-glad-sessionid", session.GetSessionId(), "x-glad-offset", "0").Status);
            Assert.Equal(200, Send("PUT", part, Bytes("file"), null, "x-glad-sessionid", session.GetSessionId(), "x-glad-offset", "8").Status);

            string end = ProxyCall(server.BaseUrl + "storage/u.svc/", "EndUploadSessionXML", "<SessionId>" + session.GetSessionId() + "</SessionId>", null);
            Assert.Contains(">true</Success>", end);
            Assert.Equal("chunked file", File.ReadAllText(Path.Combine(root, "a", "session.txt")));

            end = ProxyCall(server.BaseUrl + "storage/u.svc/", "EndUploadSessionXML", "<SessionId>" + session.GetSessionId() + "</SessionId>", null);
            Assert.Contains(">SESSION_ERROR</Reason>", end);
        }

        [Fact]
        public void SessionRequestsWithoutGoodSessionOrTokenAreRefused()
        {
            string part = server.BaseUrl + "storage/part.up";
            Assert.Equal(401, Send("PUT", part, Bytes("x"), null, "x-glad-offset", "0").Status);
            Assert.Equal(500, Send("PUT", part, Bytes("x"), null, "x-glad-sessionid", Guid.NewGuid().ToString(), "x-glad-offset", "0").Status);

            string begin = ProxyCall(server.BaseUrl + "storage/u.svc/", "BeginUploadSessionXML",
                "<Path>a/big.bin</Path><Size>100</Size><OrigSize>0</OrigSize><LastModified></LastModified>", "not a token");
            Assert.Contains(">false</Success>", begin);
            Assert.Contains(">no_comment_data</Reason>", begin);
        }

        [Fact]
        public void ProxyServiceAnswersAndCountsDownloads()
        {
            Answer hello = Send("GET", server.BaseUrl + "storage/u.svc/helloworld");
            Assert.Equal(200, hello.Status);
            Assert.Contains("Upload download proxy:" + server.BaseUrl + "storage/u.svc/helloworld", hello.Text);

            File.WriteAllText(Path.Combine(root, "a", "counted.txt"), "12345");
            string before = Send("GET", server.BaseUrl + "storage/u.svc/proxyperf").Text;
            Assert.Equal(200, Send("GET", DownloadUrl("a/counted.txt")).Status);
            string after = Send("GET", server.BaseUrl + "storage/u.svc/proxyperf").Text;
            Assert.Contains(">true</Success>", after);
            Assert.Equal(AsyncDownloads(before) + 1, AsyncDownloads(after));
        }

        static long AsyncDownloads(string perf)
        {
            XElement counter = XElement.Parse(perf).Descendants().First(e => e.Name.LocalName == "ASyncDownload");
            return long.Parse(counter.Elements().First(e => e.Name.LocalName == "TotalRequestCount").Value);
        }

        [Fact]
        public void CaptchaHandlerDrawsTheTextAsQrCode()
        {
            string words = AccessTicket.Encrypt("HELLO 42", 0).Replace('+', ':');
            Answer qr = Send("GET", server.BaseUrl + "storage/captcha.dn?b=1&f=" + Uri.EscapeDataString(words));
            Assert.Equal(200, qr.Status);
            using (Bitmap image = new Bitmap(new MemoryStream(qr.Body)))
                Assert.Equal("HELLO 42", new ZXing.BarcodeReader().Decode(image).Text);

            Assert.Empty(Send("GET", server.BaseUrl + "storage/captcha.dn?f=bad").Body);
        }

        // avatar.dn draws the user's picture (the address in the Avarta setting, here a captcha.dn picture) at the asked size;
        // a size that is no number keeps the default 96.
        [Fact]
        public void AvatarTakesTheDefaultForASizeThatIsNoNumber()
        {
            DBUser u = UserTable.GetUserByEmail(ServerFixture.NewFileServerUser(out string home));
            string words = AccessTicket.Encrypt("HELLO 42", 0).Replace('+', ':');
            ClusterSettings.AddOrUpdateUserSetting(u.UserGuid, "Avarta", server.BaseUrl + "storage/captcha.dn?b=1&f=" + Uri.EscapeDataString(words), "acct_info");
            Answer a = Send("GET", server.BaseUrl + "storage/avatar.dn?u=" + u.UserGuid + "&w=abc&h=48");
            using (Bitmap image = new Bitmap(new MemoryStream(a.Body)))
                Assert.Equal(new Size(96, 48), image.Size);
        }

        [Fact]
        public void PreviewPicturesComeFromTheTempFolderOnly()
        {
            string name = "glad" + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "glad_temp", name));
            File.WriteAllText(Path.Combine(Path.GetTempPath(), "glad_temp", name, "p.txt"), "page");
            Answer page = Send("GET", server.BaseUrl + "storage/t.dn?s=" + name + "\\p.txt");
            Assert.Equal(200, page.Status);
            Assert.Equal("page", page.Text);

            Assert.Equal(400, Send("GET", server.BaseUrl + "storage/t.dn?s=" + name + "\\..\\..\\passwd").Status);
            Assert.Equal(404, Send("GET", server.BaseUrl + "storage/t.dn?s=" + name + "\\none.txt").Status);
        }

        // preview.dn answers at once what it refuses: no file named, a type that is not a preview format.
        [Fact]
        public void PreviewRefusesWhatItCannotPreview()
        {
            Assert.Equal(400, Send("GET", server.BaseUrl + "storage/preview.dn").Status);
            Assert.Equal(400, Send("GET", server.BaseUrl + "storage/preview.dn?f=a/photo.jpg").Status);
        }

        // A tenant's download that waits for its next slice of the tenant's limit goes on when the limit is lifted (0).
        [Fact]
        public void LiftedTenantLimitReleasesAWaitingDownload()
        {
            Guid domain = Guid.NewGuid();
            GladTeamControl.SetDownloadSpeed(domain, "1");
            long total = 0;
            System.Threading.Thread download = new System.Threading.Thread(() =>
            {
                while (total < 20000)
                    total += BandwidthController.AcquireTenantDownloadToken(domain, 65536);
            });
            download.IsBackground = true;
            download.Start();
            System.Threading.Thread.Sleep(1500);
            GladTeamControl.SetDownloadSpeed(domain, "0");
            GladCloudDomain.OnTeamConfigureChanged(domain);
            Assert.True(download.Join(5000));
        }
    }
}
