using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using user;
using Xunit;

namespace FileServerSuite.Tests.Server
{
    // The file-server storage back-end (gladfilesvr/f.svc, 015) called over HTTP as a remote storage
    // client calls it: the storage descriptor in x-glad-storeconfig, the path in the URL.
    [Collection("Server")]
    public class FileServerBackEndTests : IDisposable
    {
        readonly ServerFixture m_Server;
        readonly string m_Root = Path.Combine(Path.GetTempPath(), "suite-filesvr-" + Guid.NewGuid().ToString("N"));

        public FileServerBackEndTests(ServerFixture server)
        {
            m_Server = server;
            Directory.CreateDirectory(Path.Combine(m_Root, "docs"));
            File.WriteAllText(Path.Combine(m_Root, "docs", "a.txt"), "hello");
        }

        public void Dispose()
        {
            Directory.Delete(m_Root, true);
        }

        string StoreConfig()
        {
            VelteZoDescriptor d = new VelteZoDescriptor();
            d.Name = "Home Storage";
            d.UserName = "alice";
            d.AccessPoint = m_Root;
            d.Endpoint = m_Server.BaseUrl + "gladfilesvr/f.svc/";
            return Uri.EscapeDataString(d.toXml());
        }

        XElement Call(string method, string pathAndQuery, string storeConfig, params string[] headers)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(m_Server.BaseUrl + "gladfilesvr/f.svc/" + pathAndQuery);
            req.Method = method;
            if (storeConfig != null)
                req.Headers["x-glad-storeconfig"] = storeConfig;
            for (int i = 0; i < headers.Length; i += 2)
                req.Headers[headers[i]] = headers[i + 1];
            if (method == "PUT")
                req.ContentLength = 0;
            using (WebResponse resp = req.GetResponse())
            using (Stream s = resp.GetResponseStream())
                return XElement.Load(s);
        }

        static string Field(XElement result, string name)
        {
            return result.Descendants().First(e => e.Name.LocalName == name).Value;
        }

        [Fact]
        public void StorageJobRunsThroughTheFileServerBackEnd()
        {
            string sc = StoreConfig();
            Assert.Equal("true", Field(Call("PUT", "dir/docs/sub", sc), "Success"));
            Assert.True(Directory.Exists(Path.Combine(m_Root, "docs", "sub")));

            XElement dir = Call("GET", "dir/docs?f=false", sc);
            string[] keys = dir.Descendants().Where(e => e.Name.LocalName == "Key").Select(e => e.Value).ToArray();
            Assert.Contains("a.txt", keys);
            Assert.Contains("sub", keys);

            Assert.Equal("true", Field(Call("PUT", "rename/docs/a.txt?name=b.txt", sc, "x-glad-newname", "b.txt"), "Success"));
            Assert.Equal("true", Field(Call("PUT", "movefile/docs/b.txt", sc, "x-glad-newname", "docs/sub/b.txt"), "Success"));
            Assert.Equal("hello", File.ReadAllText(Path.Combine(m_Root, "docs", "sub", "b.txt")));

            XElement info = Call("GET", "fileinfo/docs/sub/b.txt", sc);
            Assert.Equal("true", Field(info, "FileExist"));
            Assert.Equal("5", Field(info, "Size"));

            // The sessions hand out one-time tickets for the storage node's handlers; the ticket names the real file.
            string upload = Field(Call("PUT", "session/docs/c.txt?u=test", sc), "Url");
            Assert.Contains("/storage/filesvr.up?t=", upload);
            string[] ticket = FileSysWorker.GetFileDownloadUploadTicketInfo(
                upload.Substring(upload.IndexOf("?t=") + 3).Replace(':', '+').Replace('|', '/'));
            Assert.Equal(Path.Combine(m_Root, "docs", "c.txt"), ticket[0].Replace('\\', '/'));
            string download = Field(Call("GET", "session/docs/sub/b.txt", sc), "Url");
            Assert.Contains("/storage/filesvr.dn?t=", download);

            Assert.Equal("true", Field(Call("DELETE", "file/docs/sub/b.txt", sc), "Success"));
            Assert.False(File.Exists(Path.Combine(m_Root, "docs", "sub", "b.txt")));
            Assert.True(File.Exists(Path.Combine(m_Root, "g_trashbin", "docs", "sub", "b.txt")));
        }

        [Fact]
        public void AFolderNamedLikeTheTemplatePrefixKeepsItsName()
        {
            Directory.CreateDirectory(Path.Combine(m_Root, "dir", "x"));
            XElement dir = Call("GET", "dir/dir?f=false", StoreConfig());
            Assert.Equal("true", Field(dir, "Success"));
            Assert.Contains("x", dir.Descendants().Where(e => e.Name.LocalName == "Key").Select(e => e.Value));
        }

        [Fact]
        public void RequestsOutsideTheStorageOrWithoutItAreRefused()
        {
            XElement noStore = Call("GET", "dir/docs?f=false", null);
            Assert.Equal("false", Field(noStore, "Success"));
            Assert.Equal("STORAGE_INFO", Field(noStore, "Reason"));

            WebException up = Assert.Throws<WebException>(() => Call("GET", "dir/docs?f=false", StoreConfig(), "x-glad-altpath", "docs/../.."));
            Assert.Equal(HttpStatusCode.InternalServerError, ((HttpWebResponse)up.Response).StatusCode);
            Assert.Contains("ACCESS_VIOLATION", new StreamReader(up.Response.GetResponseStream()).ReadToEnd());

            XElement noName = Call("PUT", "movefile/docs/a.txt", StoreConfig());
            Assert.Equal("Parameter missing", Field(noName, "Reason"));
            Assert.True(File.Exists(Path.Combine(m_Root, "docs", "a.txt")));
        }

        [Fact]
        public void AnUnknownOperationAnswers404AndABadArgumentLeavesTheServerUp()
        {
            WebException e = Assert.Throws<WebException>(() => Call("GET", "nosuch/x", StoreConfig()));
            Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)e.Response).StatusCode);
            e = Assert.Throws<WebException>(() => Call("GET", "dir/docs?f=maybe", StoreConfig()));
            Assert.Equal(HttpStatusCode.InternalServerError, ((HttpWebResponse)e.Response).StatusCode);
            Assert.Equal("true", Field(Call("GET", "dir/docs?f=false", StoreConfig()), "Success"));
        }
    }
}
