using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using FileServerSuite.Tests.Libs;
using user;
using Xunit;

namespace FileServerSuite.Tests.Server
{
    // The S3-API storage back-end (gladstor/g.svc, 017) against moto's S3 server on loopback: the
    // storage descriptor's access point names it.
    [Collection("Server")]
    public class S3BackEndTests : IDisposable
    {
        readonly ServerFixture m_Server;
        readonly int m_S3Port = LoopbackPort.Free();
        readonly Process m_Moto;

        public S3BackEndTests(ServerFixture server)
        {
            m_Server = server;
            m_Moto = Storage.StorageS3Tests.StartMoto(m_S3Port, "bucket1");
        }

        public void Dispose()
        {
            m_Moto.Kill();
        }

        static string Send(string method, string url, string[] headers, byte[] body)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method;
            for (int i = 0; headers != null && i < headers.Length; i += 2)
            {
                if (string.Compare(headers[i], "Content-Type", true) == 0)
                    req.ContentType = headers[i + 1];
                else
                    req.Headers[headers[i]] = headers[i + 1];
            }
            if (method == "PUT")
            {
                req.ContentLength = body == null ? 0 : body.Length;
                if (body != null)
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
            d.AccessKeyId = "AKIDTEST";
            d.SecretKey = "secret";
            d.Bucket = "bucket1";
            d.AccessPoint = "http://127.0.0.1:" + m_S3Port;
            d.Endpoint = m_Server.BaseUrl + "gladstor/g.svc/";
            string[] all = new[] { "x-glad-storeconfig", d.toXml() }.Concat(headers).ToArray();
            return XElement.Parse(Send(method, m_Server.BaseUrl + "gladstor/g.svc/" + pathAndQuery, all, null));
        }

        static string Field(XElement result, string name)
        {
            return result.Descendants().First(e => e.Name.LocalName == name).Value;
        }

        [Fact]
        public void StorageJobRunsThroughTheS3BackEnd()
        {
            Assert.Equal("true", Field(Call("PUT", "dir/docs"), "Success"));

            // The upload session signs a PUT that the client sends to the storage itself, with the session's headers.
            XElement upload = Call("PUT", "session/docs/a.txt?u=test");
            Assert.Equal("HTTPUploadAction", Field(upload, "NextStep"));
            string[] meta = upload.Descendants().Where(e => e.Name.LocalName == "Meta").Elements()
                .SelectMany(nv => new[] { nv.Elements().First(e => e.Name.LocalName == "Name").Value, nv.Elements().First(e => e.Name.LocalName == "Value").Value })
                .ToArray();
            string[] headers = Enumerable.Range(0, meta.Length / 2).Where(i => meta[2 * i + 1] != "" && meta[2 * i] != "User-Agent")
                .SelectMany(i => new[] { meta[2 * i], meta[2 * i + 1] }).ToArray();
            Send("PUT", Field(upload, "Url"), headers, Encoding.UTF8.GetBytes("hello s3"));

            XElement dir = Call("GET", "dir/docs?f=false");
            Assert.Equal("a.txt", Field(dir, "Key"));
            Assert.Equal("8", Field(dir, "Size"));

            Assert.Equal("true", Field(Call("PUT", "rename/docs/a.txt?name=b.txt", "x-glad-newname", "b.txt"), "Success"));
            Assert.Equal("true", Field(Call("PUT", "movefile/docs/b.txt", "x-glad-newname", "c.txt"), "Success"));
            Assert.Equal("8", Field(Call("GET", "fileinfo/c.txt"), "Size"));

            string download = Field(Call("GET", "session/c.txt"), "Url");
            Assert.Equal("hello s3", Send("GET", download, null, null));

            Assert.Equal("true", Field(Call("DELETE", "file/c.txt"), "Success"));
            Assert.Equal("false", Field(Call("GET", "fileinfo/c.txt"), "FileExist"));
        }
    }
}
