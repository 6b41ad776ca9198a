using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using user;
using Xunit;

namespace FileServerSuite.Tests.Server
{
    // The cloud node (018): a storage node connects to the web app's TCP listener (started with the app, on
    // RELAY_PORT) and registers; cloud.up and cloud.dn relay files to and from it. The node side is not in
    // this repository: StorageNode below speaks the listener's packets (16-byte header: content size, packet
    // id, command, return code; then the content) and keeps the files it is sent.
    [Collection("Server")]
    public class CloudNodeTests
    {
        const int CmdNodeConnect = 1, CmdResponse = 2, CmdConnectResponse = 3, CmdGet = 10, CmdPut = 11, CmdContinue = 12;
        const int ResultSuccess = 0, ResultNotFound = 7;

        readonly ServerFixture m_Server;

        public CloudNodeTests(ServerFixture server)
        {
            m_Server = server;
        }

        class StorageNode : IDisposable
        {
            readonly TcpClient m_Client;
            readonly NetworkStream m_Stream;
            public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
            public readonly int ReplyCommand, ReplyCode;
            public readonly string ReplyText;

            public StorageNode(int port, string connect)
            {
                m_Client = new TcpClient("127.0.0.1", port);
                m_Stream = m_Client.GetStream();
                Send(CmdNodeConnect, 0, ResultSuccess, Encoding.UTF8.GetBytes(connect + "\0"));
                byte[] body;
                int id;
                Receive(out ReplyCommand, out id, out ReplyCode, out body);
                ReplyText = Encoding.UTF8.GetString(body);
                new Thread(Serve) { IsBackground = true }.Start();
            }

            void Send(int cmd, int id, int code, byte[] body)
            {
                MemoryStream m = new MemoryStream();
                BinaryWriter w = new BinaryWriter(m);
                w.Write(body.Length);
                w.Write(id);
                w.Write(cmd);
                w.Write(code);
                w.Write(body);
                lock (m_Stream)
                    m_Stream.Write(m.ToArray(), 0, (int)m.Length);
            }

            byte[] Read(int size)
            {
                byte[] buf = new byte[size];
                for (int read = 0; read < size; )
                {
                    int n = m_Stream.Read(buf, read, size - read);
                    if (n <= 0)
                        throw new IOException("closed");
                    read += n;
                }
                return buf;
            }

            void Receive(out int cmd, out int id, out int code, out byte[] body)
            {
                BinaryReader r = new BinaryReader(new MemoryStream(Read(16)));
                int size = r.ReadInt32();
                id = r.ReadInt32();
                cmd = r.ReadInt32();
                code = r.ReadInt32();
                body = Read(size);
            }

            // PUT "path\nlength", then CONTINUE packets with the data, answered once all of it is here;
            // GET "path\0", answered with total size, offset, chunk size, ETag and the data.
            void Serve()
            {
                string putPath = null;
                int putId = 0, putLength = 0;
                MemoryStream putData = null;
                try
                {
                    while (true)
                    {
                        int cmd, id, code;
                        byte[] body;
                        Receive(out cmd, out id, out code, out body);
                        if (cmd == CmdPut)
                        {
                            string[] head = Encoding.UTF8.GetString(body).Split('\n');
                            putPath = head[0].TrimStart('/');
                            putLength = int.Parse(head[1]);
                            putId = id;
                            putData = new MemoryStream();
                        }
                        else if (cmd == CmdContinue)
                            putData.Write(body, 0, body.Length);
                        else if (cmd == CmdGet)
                        {
                            string path = Encoding.UTF8.GetString(body).TrimEnd('\0').TrimStart('/');
                            byte[] data;
                            lock (Files)
                                Files.TryGetValue(path, out data);
                            if (data == null)
                            {
                                Send(CmdResponse, id, ResultNotFound, new byte[0]);
                                continue;
                            }
                            MemoryStream m = new MemoryStream();
                            BinaryWriter w = new BinaryWriter(m);
                            w.Write(data.Length);
                            w.Write(0);
                            w.Write(data.Length);
                            w.Write(77);
                            w.Write(data);
                            Send(CmdResponse, id, ResultSuccess, m.ToArray());
                        }
                        if (putData != null && putData.Length == putLength)
                        {
                            lock (Files)
                                Files[putPath] = putData.ToArray();
                            putData = null;
                            Send(CmdResponse, putId, ResultSuccess, new byte[0]);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            public void Respond(int id, int code)
            {
                Send(CmdResponse, id, code, new byte[0]);
            }

            public void Dispose()
            {
                m_Client.Close();
            }
        }

        HttpStatusCode Download(string instance, string file, out string body)
        {
            string param = Convert.ToBase64String(Encoding.UTF8.GetBytes(file)).Replace('+', ':');
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(m_Server.BaseUrl + "cloud.dn?InstanceId=" + instance + "&File=" + Uri.EscapeDataString(param));
            req.UserAgent = "test";
            try
            {
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader r = new StreamReader(resp.GetResponseStream()))
                {
                    body = r.ReadToEnd() + "|" + resp.Headers["ETag"];
                    return resp.StatusCode;
                }
            }
            catch (WebException e) when (e.Response != null)
            {
                body = null;
                return ((HttpWebResponse)e.Response).StatusCode;
            }
        }

        [Fact]
        public void StorageNodeRegistersOverTcpAndIsDroppedWhenItLeaves()
        {
            string body;
            Assert.Equal(HttpStatusCode.Forbidden, Download("node-reg", "/share1/a.txt", out body));

            using (StorageNode bad = new StorageNode(m_Server.RelayPort, "node-bad"))
            {
                Assert.Equal(CmdConnectResponse, bad.ReplyCommand);
                Assert.Equal("400 Bad Parameter", bad.ReplyText);
            }
            Assert.Equal(HttpStatusCode.Forbidden, Download("node-bad", "/share1/a.txt", out body));

            using (StorageNode node = new StorageNode(m_Server.RelayPort, "node-reg\ntoken1\nOffice PC\nalice"))
            {
                Assert.Equal(CmdConnectResponse, node.ReplyCommand);
                Assert.Equal(ResultSuccess, node.ReplyCode);
                Assert.Equal("200 Ok", node.ReplyText);
                // The node is reached now; its "not found" answer comes back as such.
                Assert.Equal(HttpStatusCode.NotFound, Download("node-reg", "/share1/a.txt", out body));
            }

            // The closed link unregisters the node and keeps its meter.
            string meter = null;
            for (int i = 0; i < 50 && string.IsNullOrEmpty(meter = ClusterSettings.GetSingleSetting("node-reg", "cloud_node_meter")); i++)
                Thread.Sleep(200);
            Assert.Matches("^[0-9]+;[0-9]+$", meter);
            Assert.Equal(HttpStatusCode.Forbidden, Download("node-reg", "/share1/a.txt", out body));
        }

        [Fact]
        public void UploadAndDownloadRelayThroughTheStorageNode()
        {
            using (StorageNode node = new StorageNode(m_Server.RelayPort, "node-relay\ntoken1\nOffice PC"))
            {
                byte[] data = new byte[40000];
                new Random(1).NextBytes(data);
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(m_Server.BaseUrl + "cloud.up?File=" + Uri.EscapeDataString("/share1/docs/a.bin"));
                req.Method = "PUT";
                req.Headers["x-glad-storeconfig"] = "<StorageDescriptor><Name>share1</Name><HostId>node-relay</HostId><LocalMode>Local</LocalMode></StorageDescriptor>";
                req.Headers["x-glad-homeconfig"] = "<StorageDescriptor/>";
                req.ContentLength = data.Length;
                using (Stream s = req.GetRequestStream())
                    s.Write(data, 0, data.Length);
                using (WebResponse resp = req.GetResponse())
                using (StreamReader r = new StreamReader(resp.GetResponseStream()))
                    Assert.Contains("\"success\": true", r.ReadToEnd());
                lock (node.Files)
                    Assert.Equal(data, node.Files["share1/docs/a.bin"]);

                lock (node.Files)
                    node.Files["share1/b.txt"] = Encoding.UTF8.GetBytes("from the node");
                string body;
                Assert.Equal(HttpStatusCode.OK, Download("node-relay", "/share1/b.txt", out body));
                Assert.Equal("from the node|77", body);
            }
        }

        // Request ids start at 1, so a response with id 0 answers no request: it is refused and the node is served on.
        [Fact]
        public void ResponseWithPacketIdZeroLeavesTheNodeServed()
        {
            using (StorageNode node = new StorageNode(m_Server.RelayPort, "node-zero\ntoken1\nOffice PC"))
            {
                node.Respond(0, ResultSuccess);
                string body;
                Assert.Equal(HttpStatusCode.NotFound, Download("node-zero", "/share1/a.txt", out body));
            }
        }
    }
}
