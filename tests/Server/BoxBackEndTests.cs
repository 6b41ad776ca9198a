using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using BoxService;
using user;
using Xunit;

namespace FileServerSuite.Tests.Server
{
    // The Box storage back-end (gladbox/g.svc, 014) against the Box API stand-in on the port the server's
    // BoxApiUrl setting names. The storage descriptor names the user and the setting that holds the Box
    // refresh token, as the account page stores it.
    [Collection("Server")]
    public class BoxBackEndTests : IDisposable
    {
        readonly ServerFixture m_Server;
        readonly string m_Root = Path.Combine(Path.GetTempPath(), "suite-box-" + Guid.NewGuid().ToString("N"));
        readonly BoxServer m_Box;
        readonly Guid m_User = Guid.NewGuid();

        public BoxBackEndTests(ServerFixture server)
        {
            m_Server = server;
            m_Box = new BoxServer(m_Root, server.BoxPort, "refresh-1");
            m_Box.Start();
            ClusterSettings.AddOrUpdateUserSetting(m_User, "box1", "refresh-1", "acct_info");
        }

        public void Dispose()
        {
            m_Box.Stop();
            Directory.Delete(m_Root, true);
        }

        static string Send(HttpWebRequest req, byte[] body)
        {
            if (body != null)
            {
                req.ContentLength = body.Length;
                using (Stream s = req.GetRequestStream())
                    s.Write(body, 0, body.Length);
            }
            using (WebResponse resp = req.GetResponse())
            using (StreamReader r = new StreamReader(resp.GetResponseStream()))
                return r.ReadToEnd();
        }

        XElement Call(string method, string pathAndQuery, params string[] headers)
        {
            VelteZoDescriptor d = new VelteZoDescriptor();
            d.AccessKeyId = m_User.ToString();
            d.SecretKey = "box1";
            d.Endpoint = m_Server.BaseUrl + "gladbox/g.svc/";
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(m_Server.BaseUrl + "gladbox/g.svc/" + pathAndQuery);
            req.Method = method;
            req.Headers["x-glad-storeconfig"] = d.toXml();
            for (int i = 0; i < headers.Length; i += 2)
                req.Headers[headers[i]] = headers[i + 1];
            return XElement.Parse(Send(req, method == "PUT" ? new byte[0] : null));
        }

        static string Field(XElement result, string name)
        {
            return result.Descendants().First(e => e.Name.LocalName == name).Value;
        }

        static string[] NamedValues(XElement result, string list)
        {
            return result.Elements().First(e => e.Name.LocalName == list).Elements()
                .SelectMany(nv => new[] { Field(nv, "Name"), Field(nv, "Value") }).ToArray();
        }

        [Fact]
        public void StorageJobRunsThroughTheBoxBackEnd()
        {
            Assert.Equal("true", Field(Call("PUT", "dir/docs"), "Success"));
            Assert.True(Directory.Exists(Path.Combine(m_Root, "docs")));

            // The upload session is a form post to Box, with its token, the folder's id and the file field.
            XElement upload = Call("PUT", "session/docs/a.txt?u=test");
            Assert.Equal("UploadViaCloudStorageNode", Field(upload, "NextStep"));
            string[] meta = NamedValues(upload, "Meta"), fields = NamedValues(upload, "PostMeta");
            string boundary = "----" + Guid.NewGuid().ToString("N");
            StringBuilder form = new StringBuilder();
            for (int i = 0; i < fields.Length; i += 2)
                form.Append("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + fields[i] + "\"\r\n\r\n" + fields[i + 1] + "\r\n");
            form.Append("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + Field(upload, "FormPostFileField") + "\"; filename=\""
                + Field(upload, "FormPostFileName") + "\"\r\nContent-Type: text/plain\r\n\r\nhello box\r\n--" + boundary + "--\r\n");
            HttpWebRequest post = (HttpWebRequest)WebRequest.Create(Field(upload, "Url"));
            post.Method = Field(upload, "Method");
            post.ContentType = "multipart/form-data; boundary=" + boundary;
            post.Headers[meta[0]] = meta[1];
            Send(post, Encoding.UTF8.GetBytes(form.ToString()));

            XElement dir = Call("GET", "dir/docs?f=false");
            Assert.Equal("a.txt", Field(dir, "Key"));
            Assert.Equal("9", Field(dir, "Size"));

            Assert.Equal("true", Field(Call("PUT", "rename/docs/a.txt?name=b.txt", "x-glad-newname", "b.txt"), "Success"));
            // Box moves nothing (FileMove false): a move is refused as not supported, and the file stays.
            Assert.Equal("NOT_SUPPORT", Field(Call("PUT", "movefile/docs/b.txt", "x-glad-newname", "docs/c.txt"), "Reason"));
            XElement download = Call("GET", "session/docs/b.txt");
            HttpWebRequest get = (HttpWebRequest)WebRequest.Create(Field(download, "Url"));
            meta = NamedValues(download, "Meta");
            get.Headers[meta[0]] = meta[1];
            Assert.Equal("hello box", Send(get, null));

            Assert.Equal("true", Field(Call("DELETE", "file/docs/b.txt"), "Success"));
            Assert.False(File.Exists(Path.Combine(m_Root, "docs", "b.txt")));
            Assert.Equal("true", Field(Call("DELETE", "dir/docs"), "Success"));
            Assert.False(Directory.Exists(Path.Combine(m_Root, "docs")));

            // Box hands out a new refresh token with each access token; the back-end keeps it.
            Assert.NotEqual("refresh-1", ClusterSettings.GetSingleUserSetting(m_User, "box1", "acct_info"));
        }

        // A folder name with a double quote or a backslash is sent to Box as it is, when the folder is made and renamed.
        [Fact]
        public void FolderNamesWithQuotesAndBackslashes()
        {
            Assert.Equal("true", Field(Call("PUT", "dir/" + Uri.EscapeDataString("say \"hi\"")), "Success"));
            Assert.True(Directory.Exists(Path.Combine(m_Root, "say \"hi\"")));
            Assert.Equal("true", Field(Call("PUT", "rename/" + Uri.EscapeDataString("say \"hi\"") + "?name=x", "x-glad-newname", Uri.EscapeDataString("a\\b \"c\"")), "Success"));
            Assert.True(Directory.Exists(Path.Combine(m_Root, "a\\b \"c\"")));
        }
    }
}
