using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using FileServerSuite.Tests.Libs;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using user;
using Xunit;

namespace FileServerSuite.Tests.Server
{
    // The Azure storage back-end (gladazure/g.svc, 013) and its direct upload (gladazure/upload.up) against
    // Azurite's blob service on loopback (npm package azurite, in /opt/azurite as .ci/run installs it): the
    // storage descriptor's access point names its blob endpoint.
    [Collection("Server")]
    public class AzureBackEndTests : IDisposable
    {
        internal const string Account = "account1";
        internal static readonly string Key = Convert.ToBase64String(Encoding.UTF8.GetBytes("azurite test key of account1"));
        readonly ServerFixture m_Server;
        readonly int m_Port = LoopbackPort.Free();
        readonly string m_Root = Path.Combine(Path.GetTempPath(), "suite-azurite-" + Guid.NewGuid().ToString("N"));
        readonly Process m_Azurite;

        public AzureBackEndTests(ServerFixture server)
        {
            m_Server = server;
            m_Azurite = StartAzurite(m_Port, m_Root);
        }

        // Azurite's blob service on the port with the account Account, once it has made the container bucket1.
        internal static Process StartAzurite(int port, string root)
        {
            ProcessStartInfo start = new ProcessStartInfo("/opt/azurite/node_modules/.bin/azurite-blob",
                "--blobHost 127.0.0.1 --blobPort " + port + " --location " + root) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
            start.EnvironmentVariables["AZURITE_ACCOUNTS"] = Account + ":" + Key;
            Process azurite = Process.Start(start);
            azurite.OutputDataReceived += (s, e) => { };
            azurite.ErrorDataReceived += (s, e) => { };
            azurite.BeginOutputReadLine();
            azurite.BeginErrorReadLine();
            CloudStorageAccount account = new CloudStorageAccount(new StorageCredentials(Account, Key), new Uri("http://127.0.0.1:" + port + "/" + Account), null, null, null);
            for (int i = 0; ; i++)
            {
                try
                {
                    account.CreateCloudBlobClient().GetContainerReference("bucket1").CreateIfNotExists();
                    break;
                }
                catch (StorageException) when (i < 60)
                {
                    Thread.Sleep(500);
                }
            }
            return azurite;
        }

        string AccessPoint
        {
            get { return "http://127.0.0.1:" + m_Port + "/" + Account; }
        }

        public void Dispose()
        {
            m_Azurite.Kill();
            m_Azurite.WaitForExit();
            Directory.Delete(m_Root, true);
        }

        static string Send(string method, string url, string[] headers, byte[] body)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method;
            for (int i = 0; headers != null && i < headers.Length; i += 2)
                req.Headers[headers[i]] = headers[i + 1];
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

        string m_Folder;

        XElement Call(string method, string pathAndQuery, params string[] headers)
        {
            VelteZoDescriptor d = new VelteZoDescriptor();
            d.Folder = m_Folder;
            d.AccessKeyId = Account;
            d.SecretKey = Key;
            d.Bucket = "bucket1";
            d.AccessPoint = AccessPoint;
            d.Endpoint = m_Server.BaseUrl + "gladazure/g.svc/";
            string[] all = new[] { "x-glad-storeconfig", d.toXml() }.Concat(headers).ToArray();
            return XElement.Parse(Send(method, m_Server.BaseUrl + "gladazure/g.svc/" + pathAndQuery, all, null));
        }

        static string Field(XElement result, string name)
        {
            return result.Descendants().First(e => e.Name.LocalName == name).Value;
        }

        [Fact]
        public void StorageJobRunsThroughTheAzureBackEndAndItsDirectUpload()
        {
            Assert.Equal("true", Field(Call("PUT", "dir/docs"), "Success"));

            // The namespace's upload session hands the data to this server's upload.up, with the path and the
            // encrypted storage descriptor as headers; upload.up writes the blob.
            XElement upload = Call("PUT", "session/docs/a.txt?u=namespace");
            Assert.Equal("NEXT_STEP_CALL_UPLOAD_COMPLETE", Field(upload, "NextStep"));
            Assert.Equal(m_Server.BaseUrl + "gladazure/upload.up", Field(upload, "Url"));
            string[] headers = upload.Descendants().Where(e => e.Name.LocalName == "NamedValue")
                .SelectMany(nv => new[] { Field(nv, "Name"), Field(nv, "Value") }).ToArray();
            Assert.Equal("Upload Successed", Send("PUT", Field(upload, "Url"), headers, Encoding.UTF8.GetBytes("hello azure")));
            // A destination with a parent segment is refused, not resolved against the container.
            string[] parent = headers.Select(h => h == Uri.EscapeDataString("docs/a.txt").ToLower() ? Uri.EscapeDataString("docs/../a.txt") : h).ToArray();
            WebException refused = Assert.Throws<WebException>(() => Send("PUT", Field(upload, "Url"), parent, Encoding.UTF8.GetBytes("x")));
            Assert.Equal(HttpStatusCode.BadRequest, ((HttpWebResponse)refused.Response).StatusCode);

            XElement dir = Call("GET", "dir/docs?f=false");
            Assert.Equal("a.txt", Field(dir, "Key"));
            Assert.Equal("11", Field(dir, "Size"));

            Assert.Equal("true", Field(Call("PUT", "rename/docs/a.txt?name=b.txt", "x-glad-newname", "b.txt"), "Success"));
            Assert.Equal("true", Field(Call("PUT", "movefile/docs/b.txt", "x-glad-newname", "c.txt"), "Success"));
            XElement info = Call("GET", "fileinfo/c.txt");
            Assert.Equal("true", Field(info, "FileExist"));
            Assert.Equal("11", Field(info, "Size"));
            Assert.Equal("false", Field(Call("GET", "fileinfo/docs/a.txt"), "FileExist"));

            // The download session signs a read of the blob that the client makes from the storage itself.
            Assert.Equal("hello azure", Send("GET", Field(Call("GET", "session/c.txt"), "Url"), null, null));
        }

        // A storage whose descriptor names a folder keeps its blobs below it; the file info looks there.
        [Fact]
        public void FileInfoLooksInTheStoragesFolder()
        {
            CloudStorageAccount account = new CloudStorageAccount(new StorageCredentials(Account, Key), new Uri(AccessPoint), null, null, null);
            account.CreateCloudBlobClient().GetContainerReference("bucket1").GetBlockBlobReference("f1/x.txt").UploadText("12345");
            m_Folder = "f1";
            XElement info = Call("GET", "fileinfo/x.txt");
            Assert.Equal("true", Field(info, "FileExist"));
            Assert.Equal("5", Field(info, "Size"));
        }
    }
}
