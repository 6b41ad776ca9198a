using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using FileServerSuite.Tests.Libs;
using FileServerSuite.Tests.Server;
using user;
using Xunit;
using static FileServerSuite.Tests.Storage.StorageByPathTests;
using static FileServerSuite.Tests.Storage.StorageNodeTests;

namespace FileServerSuite.Tests.Storage
{
    // S3 multipart uploads of the storage node against moto's S3 server: a u.svc session of a user whose home storage is
    // S3 (parts through the namespace's part sessions, the commit through the S3 worker), and storage/s3.up, the begin and
    // commit of a multipart upload whose parts a client sent to S3 itself.
    [Collection("Server")]
    public class StorageS3Tests : IDisposable
    {
        const string ns = "http://tempuri.org/";
        readonly ServerFixture server;
        readonly int s3Port = LoopbackPort.Free();
        readonly Process moto;
        readonly string s3;

        public StorageS3Tests(ServerFixture server)
        {
            this.server = server;
            s3 = "http://127.0.0.1:" + s3Port + "/home";
            moto = StartMoto(s3Port, "home");
        }

        // moto's S3 server on the port, once it answers the PUT that makes the bucket.
        internal static Process StartMoto(int port, string bucket)
        {
            Process moto = Process.Start(new ProcessStartInfo("moto_server", "-H 127.0.0.1 -p " + port) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true });
            moto.OutputDataReceived += (s, e) => { };
            moto.ErrorDataReceived += (s, e) => { };
            moto.BeginOutputReadLine();
            moto.BeginErrorReadLine();
            for (int i = 0; ; i++)
            {
                try
                {
                    Send("PUT", "http://127.0.0.1:" + port + "/" + bucket, new byte[0], null);
                    break;
                }
                catch (WebException) when (i < 60)
                {
                    Thread.Sleep(500);
                }
            }
            return moto;
        }

        public void Dispose()
        {
            moto.Kill();
        }

        VelteZoDescriptor Store()
        {
            VelteZoDescriptor d = new VelteZoDescriptor();
            d.Guid = d.Name = Common.HomeStorageServiceString;
            d.Endpoint = "http://127.0.0.1/gladstor/g.svc/";
            d.AccessPoint = "http://127.0.0.1:" + s3Port;
            d.Bucket = "home";
            d.AccessKeyId = "AKIDTEST";
            d.SecretKey = "secret";
            return d;
        }

        string Node(string handler)
        {
            return server.BaseUrl + "storage/" + handler;
        }

        static string Field(XElement e, string name)
        {
            return e.Descendants().First(x => x.Name.LocalName == name).Value;
        }

        XElement Proxy(string token, string op, string members)
        {
            Answer a = Send("POST", Node("u.svc/" + op.ToLower()), Encoding.UTF8.GetBytes("<" + op + " xmlns=\"" + ns + "\">" + members + "</" + op + ">"),
                "application/xml; charset=utf-8", "x-glad-token", token);
            Assert.Equal(200, a.Status);
            return XElement.Parse(a.Text);
        }

        // Two parts (S3 takes no part under 5 MB but the last), the object whole after the session's end.
        [Fact]
        public void UploadSessionOntoS3EndsInOneObject()
        {
            string admin = "s3a" + Guid.NewGuid().ToString("N").Substring(0, 10) + "@test.example";
            string email = "s3u" + Guid.NewGuid().ToString("N").Substring(0, 10) + "@test.example";
            Assert.True(FenlaLix.RegisterAdminUser("Ann", "Admin", admin, "AdminPass1", "Org", null).Success);
            DBUser adminUser = UserTable.GetUserByEmail(admin);
            ClusterSettings.AddOrUpdateUserSetting(adminUser.DomainId, Common.HomeStorageServiceString, Store().toXml(), "service_storage");
            Result created = FenlaLix.CreateUser(adminUser.DomainId, adminUser.UserGuid, "Bob", "User", email, "Secret#1", false, true, new List<NamedValue>(), true, false, false);
            Assert.True(created.Success, created.Reason);
            string token = SignIn(server, email, "Secret#1");

            byte[] data = new byte[5 * 1024 * 1024 + 4];
            new Random(7).NextBytes(data);
            XElement begin = Proxy(token, "BeginUploadSessionXML", "<Path>big.bin</Path><Size>" + data.Length + "</Size><OrigSize>0</OrigSize><LastModified></LastModified>");
            Assert.Equal("true", Field(begin, "Success"));
            string sid = Field(begin, "SessionId");
            Assert.Equal(200, Send("PUT", Node("part.up"), data.Take(5 * 1024 * 1024).ToArray(), null, "x-glad-sessionid", sid, "x-glad-offset", "0").Status);
            Assert.Equal(200, Send("PUT", Node("part.up"), data.Skip(5 * 1024 * 1024).ToArray(), null, "x-glad-sessionid", sid, "x-glad-offset", "" + 5 * 1024 * 1024).Status);
            Assert.Equal("true", Field(Proxy(token, "EndUploadSessionXML", "<SessionId>" + sid + "</SessionId>"), "Success"));

            string key = Common.HomeStorageServiceString + "/" + UserTable.GetUserByEmail(email).UserGuid + "/big.bin";
            Assert.Equal(data, Send("GET", s3 + "/" + key, null, null).Body);
        }

        // A multipart upload begun and fed on S3 by the client, committed through the node with the target store the
        // storage worker hands out (its descriptor, compressed and in a one-hour ticket).
        [Fact]
        public void S3HandlerBeginsAndCommitsMultipartUploads()
        {
            string uploadId = Field(XElement.Parse(Send("POST", s3 + "/direct.bin?uploads", new byte[0], null).Text), "UploadId");
            HttpWebRequest part = (HttpWebRequest)WebRequest.Create(s3 + "/direct.bin?partNumber=1&uploadId=" + uploadId);
            part.Method = "PUT";
            using (Stream s = part.GetRequestStream())
                s.Write(Encoding.UTF8.GetBytes("one part"), 0, 8);
            string etag;
            using (WebResponse r = part.GetResponse())
                etag = r.Headers["ETag"];

            Answer begin = Send("POST", Node("s3.up"), new byte[0], null, "x-glad-s3method", "begin", "x-glad-target", "direct.bin", "x-glad-bucket", "home", "x-glad-uploadid", uploadId);
            Assert.Equal(200, begin.Status);
            Assert.Equal(uploadId, Field(XElement.Parse(begin.Text), "UploadId"));

            string store = AccessTicket.Encrypt(StringCompressor.CompressStorageDesc(Store().toXml()), (int)ACCESS_TICKET_TIMEOUT.SIXTY_MIN);
            string parts = "<CompleteMultipartUpload><Part><PartNumber>1</PartNumber><ETag>" + etag + "</ETag></Part></CompleteMultipartUpload>";
            Assert.Equal(200, Send("PUT", Node("s3.up"), Encoding.UTF8.GetBytes(parts), null, "x-glad-s3method", "commit", "x-glad-target", "direct.bin",
                "x-glad-targetstore", store, "x-glad-uploadid", uploadId).Status);
            Assert.Equal("one part", Send("GET", s3 + "/direct.bin", null, null).Text);

            Answer none = Send("POST", Node("s3.up"), new byte[0], null);
            Assert.Equal(428, none.Status);
            Assert.Equal("missing method", none.Text);
            Assert.Equal("Missing upload id", Send("POST", Node("s3.up"), new byte[0], null, "x-glad-s3method", "begin", "x-glad-target", "k", "x-glad-bucket", "home").Text);
            Answer bad = Send("PUT", Node("s3.up"), Encoding.UTF8.GetBytes(parts), null, "x-glad-s3method", "commit", "x-glad-target", "direct.bin",
                "x-glad-targetstore", store, "x-glad-uploadid", "no-such-upload");
            Assert.Equal(428, bad.Status);
            Assert.StartsWith("Commit failed:", bad.Text);
        }
    }
}
