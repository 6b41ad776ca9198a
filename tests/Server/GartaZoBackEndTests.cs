using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using FileServerSuite.Tests.Libs;
using GartaZoService;
using user;
using Xunit;

namespace FileServerSuite.Tests.Server
{
    // The GartaZo storage back-end (gladbrasavex/g.svc, 020) against the GartaZoService stand-in on loopback.
    [Collection("Server")]
    public class GartaZoBackEndTests : IDisposable
    {
        readonly ServerFixture m_Server;
        readonly int m_Port = LoopbackPort.Free();
        readonly string m_Root = Path.Combine(Path.GetTempPath(), "suite-gz-" + Guid.NewGuid().ToString("N"));
        readonly GartaZoServer m_Service;

        public GartaZoBackEndTests(ServerFixture server)
        {
            m_Server = server;
            m_Service = new GartaZoServer(m_Root, m_Port, "alice", "secret");
            m_Service.Start();
        }

        public void Dispose()
        {
            m_Service.Stop();
            Directory.Delete(m_Root, true);
        }

        XElement Call(string method, string pathAndQuery)
        {
            VelteZoDescriptor d = new VelteZoDescriptor();
            d.UserName = "alice";
            d.SecretKey = "secret";
            d.AccessKeyId = "appkey";
            d.Bucket = "app1";
            d.AccessPoint = "http://127.0.0.1:" + m_Port;
            d.Endpoint = m_Server.BaseUrl + "gladbrasavex/g.svc/";
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(m_Server.BaseUrl + "gladbrasavex/g.svc/" + pathAndQuery);
            req.Method = method;
            req.Headers["x-glad-storeconfig"] = d.toXml();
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
        public void FoldersAndUploadSessionsRunThroughTheGartaZoBackEnd()
        {
            Assert.Equal("true", Field(Call("PUT", "dir/docs"), "Success"));
            Assert.True(Directory.Exists(Path.Combine(m_Root, "app1", "alice", "docs")));
            Assert.Equal("docs", Field(Call("GET", "dir/?f=false"), "Key"));
            string url = Field(Call("PUT", "session/docs/a.txt?u=test"), "Url");
            Assert.StartsWith("http://127.0.0.1:" + m_Port + "/upload.ashx?uploadToken=", url);
        }
    }
}
