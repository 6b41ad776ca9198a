using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using AtmosService;
using FileServerSuite.Tests.Libs;
using FileServerSuite.Tests.Server;
using GoogleDriveService;
using user;
using Xunit;

namespace FileServerSuite.Tests.Storage
{
    // Tenants whose home storage is on an outside service: Google Drive (its API and token stand-in on the port the server's
    // GOOGLE_API_URL names), Google Cloud Storage (moto's S3 server on the port of GCS_SERVICE_URL) and Atmos (its stand-in at
    // the descriptor's AccessPoint), each through the namespace and the storage node (HomeStorageJobs). The user's home folder
    // is made in this process (FenlaLix.CreateUser) through the same worker, so the worker's addresses are set here too.
    [Collection("Server")]
    public class StorageTypesGoogleAtmosTests
    {
        readonly ServerFixture server;
        readonly string root = Path.Combine(Path.GetTempPath(), "storage-types-" + Guid.NewGuid().ToString("N"));

        public StorageTypesGoogleAtmosTests(ServerFixture server)
        {
            this.server = server;
        }

        static string Home(string endpoint, Action<VelteZoDescriptor> set)
        {
            VelteZoDescriptor d = new VelteZoDescriptor();
            d.Guid = d.Name = Common.HomeStorageServiceString;
            d.Endpoint = endpoint;
            set(d);
            return d.toXml();
        }

        static byte[] FileOrNull(string path)
        {
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }

        // The descriptor's AccessKeyId is the account's refresh token, which the token stand-in takes.
        [Fact]
        public void GoogleDriveHomeStorageServesTheJobs()
        {
            string refresh = "1//" + Guid.NewGuid().ToString("N");
            GoogleDriveServer drive = new GoogleDriveServer(root, server.GooglePort, refresh);
            drive.Start();
            string api = "http://127.0.0.1:" + server.GooglePort;
            GDriveSvc.EndPoint = api + "/drive/v3";
            GDriveSvc.UploadEndPoint = api + "/upload/drive/v3";
            OAuthUtil.TokenUri = api + "/token";
            try
            {
                HomeStorageJobs.Run(server, Home("http://127.0.0.1/googdrive/g.svc/", d => { d.AccessKeyId = refresh; d.SecretKey = "none"; }),
                    (u, path) => FileOrNull(Path.Combine(root, Common.HomeStorageServiceString, u.UserGuid.ToString(), path)));
            }
            finally
            {
                drive.Stop();
                Directory.Delete(root, true);
            }
        }

        // Signature version 2 requests of the AWS SDK, which moto takes; the bucket is read back with the SDK.
        [Fact]
        public void GoogleCloudStorageHomeStorageServesTheJobs()
        {
            string gcs = "http://127.0.0.1:" + server.GcsPort;
            Process moto = StorageS3Tests.StartMoto(server.GcsPort, "gcshome");
            try
            {
                GoogleStorWorker.ServiceURL = gcs;
                Amazon.S3.AmazonS3Client s3 = new Amazon.S3.AmazonS3Client("GOOGTEST", "gcssecret", new Amazon.S3.AmazonS3Config { ServiceURL = gcs, ForcePathStyle = true });
                HomeStorageJobs.Run(server, Home("http://127.0.0.1/googlestor/g.svc/", d => { d.Bucket = "gcshome"; d.AccessKeyId = "GOOGTEST"; d.SecretKey = "gcssecret"; }),
                    (u, path) =>
                    {
                        try
                        {
                            using (Amazon.S3.Model.GetObjectResponse o = s3.GetObject("gcshome", Common.HomeStorageServiceString + "/" + u.UserGuid + "/" + path))
                            using (MemoryStream ms = new MemoryStream())
                            {
                                o.ResponseStream.CopyTo(ms);
                                return ms.ToArray();
                            }
                        }
                        catch (Amazon.S3.AmazonS3Exception e) when (e.StatusCode == HttpStatusCode.NotFound)
                        {
                            return null;
                        }
                    });
            }
            finally
            {
                moto.Kill();
            }
        }

        // The descriptor names the store (AccessPoint), the uid, the shared secret and the tenant's folder in the namespace.
        [Fact]
        public void AtmosHomeStorageServesTheJobs()
        {
            int port = LoopbackPort.Free();
            string secret = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
            AtmosServer atmos = new AtmosServer(root, port, "sub1/alice", secret);
            atmos.Start();
            try
            {
                HomeStorageJobs.Run(server, Home("http://127.0.0.1/gladatmos2/g.svc/", d =>
                {
                    d.AccessPoint = "http://127.0.0.1:" + port;
                    d.AccessKeyId = "sub1/alice";
                    d.SecretKey = secret;
                    d.Folder = "tenant";
                }), (u, path) => FileOrNull(Path.Combine(root, "tenant", Common.HomeStorageServiceString, u.UserGuid.ToString(), path)));
            }
            finally
            {
                atmos.Stop();
                Directory.Delete(root, true);
            }
        }
    }
}
