using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using Amazon.S3;
using Amazon.S3.Model;
using FileServerSuite.Tests.Libs;
using FileServerSuite.Tests.Server;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;
using user;
using Xunit;

namespace FileServerSuite.Tests.Storage
{
    // A tenant's home storage of each object-storage type, through the namespace and the storage node (HomeStorageJobs):
    // Azure blob (AzureStorageWorker) against Azurite, Wasabi (WasabiWorker), the S3 clone of VendorData 1.3.4
    // (S3CloneWorker over stubs/S3Clone) and S3 (S3V4StorageWorker) against moto's S3 server. The bytes are read back
    // at the service, under <home storage>/<user guid>/<path>.
    [Collection("Server")]
    public class StorageTypesS3AzureTests : IDisposable
    {
        readonly ServerFixture server;
        readonly string azuriteRoot = Path.Combine(Path.GetTempPath(), "suite-azurite-" + Guid.NewGuid().ToString("N"));
        int port;
        Process service;

        public StorageTypesS3AzureTests(ServerFixture server)
        {
            this.server = server;
        }

        public void Dispose()
        {
            if (service != null)
            {
                service.Kill();
                service.WaitForExit();
            }
            if (Directory.Exists(azuriteRoot))
                Directory.Delete(azuriteRoot, true);
        }

        // moto's S3 server with the bucket made; the home storage descriptor of the given endpoint on it.
        VelteZoDescriptor OnMoto(string endpoint, string bucket)
        {
            port = LoopbackPort.Free();
            service = StorageS3Tests.StartMoto(port, bucket);
            VelteZoDescriptor d = new VelteZoDescriptor();
            d.Guid = d.Name = Common.HomeStorageServiceString;
            d.Endpoint = "http://127.0.0.1" + endpoint;
            d.AccessPoint = "http://127.0.0.1:" + port;
            d.Bucket = bucket;
            d.AccessKeyId = "AKIDTEST";
            d.SecretKey = "secret";
            return d;
        }

        static string ObjectKey(DBUser u, string path)
        {
            return Common.HomeStorageServiceString + "/" + u.UserGuid + "/" + path;
        }

        // Read with the storage's keys: moto keeps the objects the workers put private.
        byte[] InBucket(string bucket, DBUser u, string path)
        {
            AmazonS3Config config = new AmazonS3Config { ServiceURL = "http://127.0.0.1:" + port, ForcePathStyle = true };
            using (AmazonS3Client s3 = new AmazonS3Client("AKIDTEST", "secret", config))
            {
                try
                {
                    using (GetObjectResponse o = s3.GetObject(bucket, ObjectKey(u, path)))
                    using (MemoryStream ms = new MemoryStream())
                    {
                        o.ResponseStream.CopyTo(ms);
                        return ms.ToArray();
                    }
                }
                catch (AmazonS3Exception e) when (e.StatusCode == HttpStatusCode.NotFound)
                {
                    return null;
                }
            }
        }

        [Fact]
        public void AzureBlobHomeStorageJobs()
        {
            port = LoopbackPort.Free();
            service = AzureBackEndTests.StartAzurite(port, azuriteRoot);
            string accessPoint = "http://127.0.0.1:" + port + "/" + AzureBackEndTests.Account;
            CloudBlobContainer container = new CloudStorageAccount(new StorageCredentials(AzureBackEndTests.Account, AzureBackEndTests.Key), new Uri(accessPoint), null, null, null)
                .CreateCloudBlobClient().GetContainerReference("bucket1");
            VelteZoDescriptor d = new VelteZoDescriptor();
            d.Guid = d.Name = Common.HomeStorageServiceString;
            d.Endpoint = "http://127.0.0.1/gladazure/g.svc/";
            d.AccessPoint = accessPoint;
            d.Bucket = "bucket1";
            d.AccessKeyId = AzureBackEndTests.Account;
            d.SecretKey = AzureBackEndTests.Key;

            HomeStorageJobs.Run(server, d.toXml(), (u, path) =>
            {
                CloudBlockBlob blob = container.GetBlockBlobReference(ObjectKey(u, path));
                if (!blob.Exists())
                    return null;
                using (MemoryStream ms = new MemoryStream())
                {
                    blob.DownloadToStream(ms);
                    return ms.ToArray();
                }
            });
        }

        [Fact]
        public void WasabiHomeStorageJobs()
        {
            VelteZoDescriptor d = OnMoto("/wasabi/w.svc/", "wasabi");
            HomeStorageJobs.Run(server, d.toXml(), (u, path) => InBucket("wasabi", u, path));
        }

        [Fact]
        public void S3CloneHomeStorageJobs()
        {
            VelteZoDescriptor d = OnMoto("/glads3clone/g.svc/", "clone");
            d.VendorData = "1.3.4";
            HomeStorageJobs.Run(server, d.toXml(), (u, path) => InBucket("clone", u, path));
        }

        [Fact]
        public void S3HomeStorageJobs()
        {
            VelteZoDescriptor d = OnMoto("/gladstor/g.svc/", "home");
            DBUser u = UserTable.GetUserByEmail(ServerFixture.NewTenantUser(d.toXml()));
            HomeStorageJobs.Run(server, u, (user, path) => InBucket("home", user, path));

            // A moved file's metadata (here its last-modified time) goes with it; none stays at the old name.
            string token = StorageByPathTests.SignIn(server, u.Email, "Secret#1");
            Assert.Equal(200, StorageNodeTests.Send("PUT", server.BaseUrl + "storage/proxiedupload.up", new byte[] { 1 }, null, "x-glad-token", token, "x-glad-altpath", "m.txt").Status);
            VelteZo.WcfClientLibStorage c = new VelteZo.WcfClientLibStorage { UserEndPoint = server.BaseUrl + "namespace/n.svc/", x_glad_token = token };
            Assert.True(c.Storage_SetLastModified("m.txt", new DateTime(2020, 1, 2, 0, 0, 0, DateTimeKind.Utc)).Success);
            Assert.True(c.Storage_MoveFile("m.txt", "n.txt", false).Success);
            Assert.NotNull(GladDBFileMeta.GetFileMeta("s3", "home", ObjectKey(u, "n.txt"), "last_modified"));
            Assert.Null(GladDBFileMeta.GetFileMeta("s3", "home", ObjectKey(u, "m.txt"), "last_modified"));
        }
    }
}
