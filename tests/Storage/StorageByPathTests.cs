using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using FileServerSuite.Tests.Server;
using user;
using VelteZo;
using Xunit;
using static FileServerSuite.Tests.Storage.StorageNodeTests;

namespace FileServerSuite.Tests.Storage
{
    // The storage node's jobs that name a path rather than a ticket, so they go through the namespace service of the
    // running server (/namespace/n.svc): uploads (PUT, synced PUT, form POST, u.svc sessions), downloads and ZIPs, and
    // what the node reports back (size, change, last-modified time). A signed-in user of a tenant whose home storage is
    // a folder of this machine (file-server back-end).
    [Collection("Server")]
    public class StorageByPathTests
    {
        const string ns = "http://tempuri.org/";
        readonly ServerFixture server;
        readonly string root;
        readonly string token;
        readonly DBUser user;

        public StorageByPathTests(ServerFixture server)
        {
            this.server = server;
            string email = ServerFixture.NewFileServerUser(out root);
            user = UserTable.GetUserByEmail(email);
            token = SignIn(server, email, "Secret#1");
        }

        // The client core's sign-in at the namespace service; the reply's Cookie is the token the node takes.
        internal static string SignIn(ServerFixture server, string email, string password)
        {
            string body = "<XMLCloudLogin xmlns=\"" + ns + "\"><username>" + email + "</username><password>" + password + "</password></XMLCloudLogin>";
            Answer a = Send("POST", server.BaseUrl + "namespace/n.svc/xmlcloudlogin", Encoding.UTF8.GetBytes(body), "application/xml");
            return XElement.Parse(a.Text).Descendants().First(e => e.Name.LocalName == "Cookie").Value;
        }

        string Home(params string[] path)
        {
            return Path.Combine(new[] { root, Common.HomeStorageServiceString, user.UserGuid.ToString() }.Concat(path).ToArray());
        }

        static byte[] Bytes(string s)
        {
            return Encoding.UTF8.GetBytes(s);
        }

        internal static void WaitFor(Func<bool> done)
        {
            for (int i = 0; i < 100 && !done(); i++)
                Thread.Sleep(200);
            Assert.True(done());
        }

        string Node(string handler)
        {
            return server.BaseUrl + "storage/" + handler;
        }

        // A u.svc call as the client sends it: the operation's element, the reply's members without a namespace.
        XElement Proxy(string op, string members)
        {
            Answer a = Send("POST", Node("u.svc/" + op.ToLower()), Bytes("<" + op + " xmlns=\"" + ns + "\">" + members + "</" + op + ">"),
                "application/xml; charset=utf-8", "x-glad-token", token);
            Assert.Equal(200, a.Status);
            return XElement.Parse(a.Text).Descendants().First(e => e.Name.LocalName == op + "Result");
        }

        static string Field(XElement e, string name)
        {
            return e.Elements().First(x => x.Name.LocalName == name).Value;
        }

        // The PUT is carried to the storage the namespace names; the node then books the size on the user's quota, records
        // the change in the change log and sets the client's last-modified time (the size and time are posted unawaited).
        [Fact]
        public void PutUploadByPathReportsToTheNamespace()
        {
            Answer a = Send("PUT", Node("proxiedupload.up"), Bytes("put by path"), null,
                "x-glad-token", token, "x-glad-altpath", "up/put.txt", "x-glad-lastdate", "2020-01-02 03:04:05Z");
            Assert.Equal(200, a.Status);
            Assert.Equal("put by path", File.ReadAllText(Home("up", "put.txt")));
            WaitFor(() => QuotaTable.GetUserQuota(user.UserGuid).Used == 11);
            WaitFor(() => File.GetLastWriteTimeUtc(Home("up", "put.txt")) == new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc));
            WaitFor(() => (GladReadOnlyLogginDB.GetUserFolderChanges(user.DomainId, user.UserGuid, 10, 0, "up") ?? new List<FenraTra>())
                .Any(c => c.Action == "updatefile" && c.ResolvedFileName.TrimStart('/') == "up/put.txt"));
        }

        // A manifest header on a storage whose upload URL names no container is refused, not left unanswered.
        [Fact]
        public void PutUploadWithAManifestTheStorageCannotTakeIsRefused()
        {
            Assert.Equal(400, Send("PUT", Node("proxiedupload.up"), Bytes("part"), null,
                "x-glad-token", token, "x-glad-altpath", "up/seg.txt", "X-Object-Manifest", "up/segs").Status);
        }

        // A source (x-glad-fileuri) whose body ends before its length fails the upload; nothing is stored.
        [Fact]
        public void PutUploadFromASourceCutShortFails()
        {
            TcpListener source = new TcpListener(IPAddress.Loopback, 0);
            source.Start();
            source.AcceptSocketAsync().ContinueWith(t =>
            {
                t.Result.Receive(new byte[4096]);
                t.Result.Send(Bytes("HTTP/1.1 200 OK\r\nContent-Length: 100\r\n\r\nshort"));
                t.Result.Close();
            });
            Stopwatch watch = Stopwatch.StartNew();
            Assert.Equal(500, Send("PUT", Node("proxiedupload.up"), Bytes(""), null, "x-glad-token", token, "x-glad-altpath", "up/short.txt",
                "x-glad-fileuri", "http://127.0.0.1:" + ((IPEndPoint)source.LocalEndpoint).Port + "/f").Status);
            // At once, not when the storage's side gives up waiting for the bytes that never come (a minute here).
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30));
            source.Stop();
            Assert.False(File.Exists(Home("up", "short.txt")));
        }

        [Fact]
        public void SyncedPutUploadByPathStoresTheFile()
        {
            Assert.Equal(200, Send("PUT", Node("syncedupload.up"), Bytes("synced"), null, "x-glad-token", token, "x-glad-altpath", "up/synced.txt").Status);
            Assert.Equal("synced", File.ReadAllText(Home("up", "synced.txt")));
        }

        // The image parameter names a web editor's picture: a local file or a page of this machine is refused, nothing stored.
        [Fact]
        public void UploadTakesNoImageFromThisMachine()
        {
            string local = Path.GetTempFileName();
            File.WriteAllText(local, "local");
            Assert.Equal(400, Send("PUT", Node("proxiedupload.up?image=" + Uri.EscapeDataString(new Uri(local).AbsoluteUri)), Bytes(""), null,
                "x-glad-token", token, "x-glad-altpath", "up/file.txt").Status);
            Assert.Equal(428, Send("PUT", Node("syncedupload.up?image=" + Uri.EscapeDataString(Node("u.svc/helloworld"))), Bytes(""), null,
                "x-glad-token", token, "x-glad-altpath", "up/page.txt").Status);
            Assert.False(File.Exists(Home("up", "file.txt")) || File.Exists(Home("up", "page.txt")));
        }

        [Fact]
        public void FormPostUploadStoresTheFile()
        {
            string form = "--b0\r\nContent-Disposition: form-data; name=\"x_glad_token\"\r\n\r\n" + token + "\r\n"
                + "--b0\r\nContent-Disposition: form-data; name=\"x_glad_altpath\"\r\n\r\nup/posted.txt\r\n"
                + "--b0\r\nContent-Disposition: form-data; name=\"file\"; filename=\"x.txt\"\r\nContent-Type: text/plain\r\n\r\nposted\r\n--b0--\r\n";
            Assert.Equal(200, Send("POST", Node("postupload.up"), Bytes(form), "multipart/form-data; boundary=b0").Status);
            Assert.Equal("posted", File.ReadAllText(Home("up", "posted.txt")));
        }

        // A quoted boundary and a parameter after it, as some clients send the content type.
        [Fact]
        public void FormPostUploadTakesAQuotedBoundary()
        {
            string form = "--b0\r\nContent-Disposition: form-data; name=\"x_glad_token\"\r\n\r\n" + token + "\r\n"
                + "--b0\r\nContent-Disposition: form-data; name=\"x_glad_altpath\"\r\n\r\nup/quoted.txt\r\n"
                + "--b0\r\nContent-Disposition: form-data; name=\"file\"; filename=\"x.txt\"\r\n\r\nquoted\r\n--b0--\r\n";
            Assert.Equal(200, Send("POST", Node("postupload.up"), Bytes(form), "multipart/form-data; boundary=\"b0\"; charset=utf-8").Status);
            Assert.Equal("quoted", File.ReadAllText(Home("up", "quoted.txt")));
        }

        // Without a token every upload handler answers 401 (its Status line is "401 Unauthorized").
        [Fact]
        public void UploadsWithoutTokenOrToAnotherUsersTokenAreRefused()
        {
            Assert.Equal(401, Send("PUT", Node("proxiedupload.up"), Bytes("x"), null, "x-glad-altpath", "up/no.txt").Status);
            Assert.Equal(401, Send("PUT", Node("syncedupload.up"), Bytes("x"), null, "x-glad-altpath", "up/no.txt").Status);
            string form = "--b0\r\nContent-Disposition: form-data; name=\"x_glad_altpath\"\r\n\r\nup/no.txt\r\n"
                + "--b0\r\nContent-Disposition: form-data; name=\"file\"; filename=\"x.txt\"\r\n\r\nx\r\n--b0--\r\n";
            Assert.Equal(401, Send("POST", Node("postupload.up"), Bytes(form), "multipart/form-data; boundary=b0").Status);
            Assert.Equal(401, Send("PUT", Node("proxiedupload.up"), Bytes("x"), null, "x-glad-token", "bogus", "x-glad-altpath", "up/no.txt").Status);
            Assert.Equal(400, Send("PUT", Node("proxiedupload.up"), Bytes("x"), null, "x-glad-token", token).Status);
            Assert.False(File.Exists(Home("up", "no.txt")));
        }

        [Fact]
        public void DownloadByPathStreamsTheFile()
        {
            Directory.CreateDirectory(Home("dl"));
            File.WriteAllText(Home("dl", "a.txt"), "download me");
            Answer a = Send("GET", Node("download.dn?f=dl/a.txt"), null, null, "x-glad-token", token);
            Assert.Equal(200, a.Status);
            Assert.Equal("download me", a.Text);
            // The storage's reason comes back as the body; without a token the node asks nobody.
            Answer none = Send("GET", Node("download.dn?f=dl/none.txt"), null, null, "x-glad-token", token);
            Assert.Equal(500, none.Status);
            Assert.Equal(FAILED_REASON.NOT_FOUND.ToString(), none.Text);
            Answer anon = Send("GET", Node("download.dn?f=dl/a.txt"), null, null);
            Assert.Equal(401, anon.Status);
            Assert.Equal(FAILED_REASON.WRONG_TOKEN_OR_EXPIRED.ToString(), anon.Text);
        }

        static Dictionary<string, string> Unzip(byte[] zip)
        {
            using (ZipArchive archive = new ZipArchive(new MemoryStream(zip)))
                return archive.Entries.ToDictionary(e => e.FullName, e => new StreamReader(e.Open()).ReadToEnd());
        }

        void Tree()
        {
            Directory.CreateDirectory(Home("tree", "sub"));
            File.WriteAllText(Home("tree", "a.txt"), "A");
            File.WriteAllText(Home("tree", "sub", "b.txt"), "BB");
        }

        [Fact]
        public void FolderComesAsZip()
        {
            Tree();
            Answer a = Send("GET", Node("zip.dn?f=tree"), null, null, "x-glad-token", token);
            Assert.Equal(200, a.Status);
            Dictionary<string, string> files = Unzip(a.Body);
            Assert.Equal("A", files["tree/a.txt"]);
            Assert.Equal("BB", files["tree/sub/b.txt"]);
            // The zip64 end locator names its one disk (readers such as Info-ZIP refuse 0).
            int locator = a.Body.Length - 22 - 20;
            Assert.Equal(0x07064b50u, BitConverter.ToUInt32(a.Body, locator));
            Assert.Equal(1u, BitConverter.ToUInt32(a.Body, locator + 16));
        }

        // A list of files and folders is registered (multireq.dn) and its ticket fetched as one ZIP (multi.dn).
        [Fact]
        public void SelectedFilesComeAsOneZip()
        {
            Tree();
            string list = Convert.ToBase64String(Bytes("tree\na.txt\t0\t1\nsub\t1\t0"));
            Answer ticket = Send("POST", Node("multireq.dn"), Bytes("list=" + Uri.EscapeDataString(list)), "application/x-www-form-urlencoded", "x-glad-token", token);
            Assert.Equal(200, ticket.Status);
            Answer zip = Send("GET", Node("multi.dn?f=" + ticket.Text), null, null, "x-glad-token", token);
            Assert.Equal(200, zip.Status);
            Dictionary<string, string> files = Unzip(zip.Body);
            Assert.Equal("A", files["a.txt"]);
            Assert.Equal("BB", files["sub/b.txt"]);

            // An unknown ticket is refused (403) with the reason in the body.
            Assert.Equal("Access is denied: bad ticket", Send("GET", Node("multi.dn?f=" + Guid.NewGuid()), null, null, "x-glad-token", token).Text);
            Assert.Equal(403, Send("GET", Node("multi.dn?f=" + ticket.Text), null, null).Status);
            Assert.Equal(403, Send("POST", Node("multireq.dn"), Bytes("list=" + Uri.EscapeDataString(list)), "application/x-www-form-urlencoded", "x-glad-token", "bogus").Status);
        }

        // u.svc's session: the namespace names the route (file server: chunks by ticket), chunks go to part.up, the end
        // commits the file and sets the last-modified time the session began with.
        [Fact]
        public void UploadSessionByPathEndsInTheFile()
        {
            XElement begin = Proxy("BeginUploadSessionXML", "<Path>up/session.txt</Path><Size>12</Size><OrigSize>0</OrigSize><LastModified>2021-05-06 07:08:09Z</LastModified>");
            Assert.Equal("true", Field(begin, "Success"));
            string sid = Field(begin, "SessionId");
            Assert.Equal(200, Send("PUT", Node("part.up"), Bytes("chunked "), null, "x-glad-sessionid", sid, "x-glad-offset", "0").Status);
            Assert.Equal(200, Send("PUT", Node("part.up"), Bytes("file"), null, "x-glad-sessionid", sid, "x-glad-offset", "8").Status);
            Assert.Equal("true", Field(Proxy("EndUploadSessionXML", "<SessionId>" + sid + "</SessionId>"), "Success"));
            Assert.Equal("chunked file", File.ReadAllText(Home("up", "session.txt")));
            WaitFor(() => File.GetLastWriteTimeUtc(Home("up", "session.txt")) == new DateTime(2021, 5, 6, 7, 8, 9, DateTimeKind.Utc));

            XElement none = Proxy("BeginUploadSessionXML", "<Path></Path><Size>1</Size><OrigSize>0</OrigSize><LastModified></LastModified>");
            Assert.Equal("false", Field(none, "Success"));
            Assert.Equal(FAILED_REASON.INVALID_PATH.ToString(), Field(none, "Reason"));
        }

        static readonly byte[] eicar = Bytes(@"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-" + "STANDARD-ANTIVIRUS-TEST-FILE!$H+H*");

        // The antivirus filter of the upload path (FilterAlvovio, chosen by the AntivirusEngine setting) against the ICAP
        // stand-in, for the uploads given.
        void WithVirusScan(Action uploads)
        {
            IcapEngine.IcapServer engine = new IcapEngine.IcapServer(0);
            engine.Start();
            ClusterSettings.AddOrUpdateSetting("AlvovioAddr", "127.0.0.1", "group_policy");
            ClusterSettings.AddOrUpdateSetting("AlvovioPort", "" + engine.Port, "group_policy");
            ClusterSettings.AddOrUpdateSetting("AntivirusEngine", "D22F1E36-C4F3-497B-8018-B61A3E94F677", "group_policy");
            // The server keeps the cluster's settings in its cache until the cluster's change number moves, as another
            // node's change of them does; it sees the move at its next scan.
            GladCloudDomain.OnTeamConfigureChanged(Common.ClusterSettingId);
            WaitFor(() => Send("PUT", Node("syncedupload.up"), eicar, null, "x-glad-token", token, "x-glad-altpath", "av/probe.txt").Status == 403);
            try
            {
                uploads();
            }
            finally
            {
                ClusterSettings.DeleteSetting("AntivirusEngine", "group_policy");
                ClusterSettings.DeleteSetting("AlvovioAddr", "group_policy");
                ClusterSettings.DeleteSetting("AlvovioPort", "group_policy");
                GladCloudDomain.OnTeamConfigureChanged(Common.ClusterSettingId);
                WaitFor(() => Send("PUT", Node("syncedupload.up"), eicar, null, "x-glad-token", token, "x-glad-altpath", "av/probe.txt").Status == 200);
                engine.Stop();
            }
        }

        // A clean stream is stored, a stream holding the EICAR test string is refused. The synced PUT holds the bytes
        // until the verdict; the streaming PUT answers 422 once the verdict comes after its last write.
        [Fact]
        public void UploadsPassTheVirusScan()
        {
            WithVirusScan(() =>
            {
                Assert.Equal(200, Send("PUT", Node("syncedupload.up"), Bytes("clean"), null, "x-glad-token", token, "x-glad-altpath", "av/clean.txt").Status);
                Assert.Equal("clean", File.ReadAllText(Home("av", "clean.txt")));
                Assert.Equal(403, Send("PUT", Node("syncedupload.up"), eicar, null, "x-glad-token", token, "x-glad-altpath", "av/eicar.txt").Status);
                Assert.False(File.Exists(Home("av", "eicar.txt")));
                Assert.Equal(200, Send("PUT", Node("proxiedupload.up"), Bytes("clean too"), null, "x-glad-token", token, "x-glad-altpath", "av/clean2.txt").Status);
                Assert.Equal(422, Send("PUT", Node("proxiedupload.up"), eicar, null, "x-glad-token", token, "x-glad-altpath", "av/eicar2.txt").Status);
            });
        }

        // A synced PUT larger than the copy's 256 KB buffer is scanned block by block: a clean 600 KB file is stored, one
        // with the EICAR string in its last block is refused; the streaming PUT of it, many writes, answers 422.
        [Fact]
        public void LargeUploadsAreScannedBlockByBlock()
        {
            byte[] clean = Bytes(new string('a', 600 * 1024));
            byte[] infected = (byte[])clean.Clone();
            Buffer.BlockCopy(eicar, 0, infected, infected.Length - eicar.Length, eicar.Length);
            WithVirusScan(() =>
            {
                Assert.Equal(200, Send("PUT", Node("syncedupload.up"), clean, null, "x-glad-token", token, "x-glad-altpath", "av/large.txt").Status);
                Assert.Equal(clean, File.ReadAllBytes(Home("av", "large.txt")));
                Assert.Equal(403, Send("PUT", Node("syncedupload.up"), infected, null, "x-glad-token", token, "x-glad-altpath", "av/large-eicar.txt").Status);
                Assert.False(File.Exists(Home("av", "large-eicar.txt")));
                Assert.Equal(422, Send("PUT", Node("proxiedupload.up"), infected, null, "x-glad-token", token, "x-glad-altpath", "av/large-eicar2.txt").Status);
            });
        }

        // SyncedFilePreviewer.ashx renders a stored file as a JPEG of the asked size: a PDF's page through Debian's gs,
        // with the document's page count (a session renders every page).
        [Fact]
        public void PdfPagePreviewCarriesThePageCount()
        {
            string pdf = "%PDF-1.1\n1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj 2 0 obj<</Type/Pages/Kids[3 0 R 3 0 R]/Count 2"
                + "/MediaBox[0 0 200 100]>>endobj 3 0 obj<</Type/Page/Parent 2 0 R>>endobj trailer<</Root 1 0 R>>";
            Assert.Equal(200, Send("PUT", Node("proxiedupload.up"), Bytes(pdf), null, "x-glad-token", token, "x-glad-altpath", "prev/two.pdf").Status);
            Answer a = Send("GET", Node("SyncedFilePreviewer.ashx?f=prev/two.pdf&sid=" + Guid.NewGuid() + "&p=1&w=200&h=150"), null, null, "x-glad-token", token);
            Assert.Equal("2", a.Headers["x-glad-pagecount"]);
            using (Bitmap page = new Bitmap(new MemoryStream(a.Body)))
                Assert.Equal(new Size(200, 150), page.Size);
        }

        // A preview shows a private file: shared caches may not keep it, only the user's own browser.
        [Fact]
        public void PreviewsAreCachedForTheUserOnly()
        {
            string pdf = "%PDF-1.1\n1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj 2 0 obj<</Type/Pages/Kids[3 0 R]/Count 1"
                + "/MediaBox[0 0 200 100]>>endobj 3 0 obj<</Type/Page/Parent 2 0 R>>endobj trailer<</Root 1 0 R>>";
            Assert.Equal(200, Send("PUT", Node("proxiedupload.up"), Bytes(pdf), null, "x-glad-token", token, "x-glad-altpath", "prev/one.pdf").Status);
            foreach (string preview in new[] { "SyncedFilePreviewer.ashx", "preview.dn" })
            {
                Answer a = Send("GET", Node(preview + "?f=prev/one.pdf&w=200&h=150"), null, null, "x-glad-token", token);
                Assert.Equal(200, a.Status);
                Assert.StartsWith("private", a.Headers["Cache-Control"]);
            }
        }

        // A video's preview is its first frame, which ffmpeg reads from this node's own download of the file.
        [Fact]
        public void VideoPreviewIsItsFirstFrame()
        {
            string clip = Path.Combine(root, "clip.mp4");
            Process.Start(new ProcessStartInfo("ffmpeg", "-v error -f lavfi -i testsrc=duration=2:size=320x240:rate=10 " + clip) { UseShellExecute = false }).WaitForExit();
            Assert.Equal(200, Send("PUT", Node("proxiedupload.up"), File.ReadAllBytes(clip), null, "x-glad-token", token, "x-glad-altpath", "prev/clip.mp4").Status);
            Answer a = Send("GET", Node("SyncedFilePreviewer.ashx?f=prev/clip.mp4"), null, null, "x-glad-token", token);
            using (Bitmap frame = new Bitmap(new MemoryStream(a.Body)))
                Assert.Equal(new Size(320, 240), frame.Size);
        }

        // The change numbers a node that is not the namespace asks for (GladConfigChangeNotificationMgr's REST calls):
        // one kept per id, a new one on set, and the recent list with it.
        [Fact]
        public void ChangeNumbersComeFromTheNamespace()
        {
            WcfClientLibStorage nsc = new WcfClientLibStorage();
            nsc.UserEndPoint = server.BaseUrl + "namespace/n.svc/";
            Guid id = Guid.NewGuid();
            DateTime before = DateTime.UtcNow.AddSeconds(-1);
            long first = nsc.Storage_GetChangeNumber(id);
            Assert.NotEqual(0L, first);
            Assert.Equal(first, nsc.Storage_GetChangeNumber(id));
            long second = nsc.Storage_SetChangeNumber(id);
            Assert.True(second > first);
            Assert.Equal(second, nsc.Storage_GetChangeNumber(id));
            WaitFor(() => (nsc.Storage_LoadRecentChangeNumber(before.Ticks.ToString()).Changes ?? new List<ChangeNotificationItem>())
                .Any(c => c.Id == id && c.ChangeNo == second));
            Assert.False(nsc.Storage_LoadRecentChangeNumber("not ticks").Success);
        }
    }
}
