using System;
using System.IO;
using FileServerSuite.Tests.Libs;
using FileServerSuite.Tests.Server;
using MicrosoftService;
using user;
using Xunit;

namespace FileServerSuite.Tests.Storage
{
    // A tenant's home storage on OneDrive, SharePoint Online and SharePoint on premises: the home storage's jobs
    // (HomeStorageJobs) through the running server's workers against the stand-in of Microsoft's sign-in, Graph and
    // SharePoint sites (stubs/MicrosoftService), which the cluster settings MicrosoftLoginUrl and MicrosoftGraphUrl
    // name. The workers read those addresses once a process, so the stand-in keeps one port for the test run.
    [Collection("Server")]
    public class StorageTypesMicrosoftTests : IDisposable
    {
        static readonly int Port = LoopbackPort.Free();
        readonly ServerFixture server;
        readonly string root = Path.Combine(Path.GetTempPath(), "suite-microsoft-" + Guid.NewGuid().ToString("N"));
        readonly string service = "http://127.0.0.1:" + Port + "/";
        readonly string refreshToken = "refresh-" + Guid.NewGuid().ToString("N");
        readonly MicrosoftServer microsoft;

        public StorageTypesMicrosoftTests(ServerFixture server)
        {
            this.server = server;
            ClusterSettings.AddOrUpdateSetting("MicrosoftLoginUrl", service, "cluster_storage");
            ClusterSettings.AddOrUpdateSetting("MicrosoftGraphUrl", service, "cluster_storage");
            microsoft = new MicrosoftServer(root, Port, refreshToken, "spuser", "Sp#Pass1");
            microsoft.Start();
        }

        public void Dispose()
        {
            microsoft.Stop();
            Directory.Delete(root, true);
        }

        static VelteZoDescriptor Home(string endpoint)
        {
            VelteZoDescriptor d = new VelteZoDescriptor();
            d.Guid = d.Name = Common.HomeStorageServiceString;
            d.Endpoint = endpoint;
            return d;
        }

        // The bytes of a user's file in the home storage that starts at the given folder of the service.
        static byte[] At(string folder, DBUser u, string path)
        {
            string file = Path.Combine(folder, Common.HomeStorageServiceString, u.UserGuid.ToString(), path);
            return File.Exists(file) ? File.ReadAllBytes(file) : null;
        }

        [Fact]
        public void OneDriveHomeStorageServesTheJobs()
        {
            string drive = Path.Combine(root, "drives", "drive-1");
            Directory.CreateDirectory(drive);
            VelteZoDescriptor d = Home("http://127.0.0.1/gladskydrive/g.svc/");
            d.Bucket = "drive-1";
            d.AccessKeyId = refreshToken;
            HomeStorageJobs.Run(server, d.toXml(), (u, path) => At(drive, u, path));
        }

        [Fact]
        public void SharePointOnlineHomeStorageServesTheJobs()
        {
            string library = Path.Combine(root, "sites", "team", "Shared Documents");
            Directory.CreateDirectory(library);
            VelteZoDescriptor d = Home("http://127.0.0.1/gladsharepoint/g.svc/");
            d.Bucket = service + "sites/team/Shared Documents";
            d.AccessKeyId = refreshToken;
            d.UserName = "ann@contoso.example";
            HomeStorageJobs.Run(server, d.toXml(), (u, path) => At(library, u, path));
        }

        [Fact]
        public void SharePointHomeStorageServesTheJobs()
        {
            string library = Path.Combine(root, "sites", "prem", "Shared Documents");
            Directory.CreateDirectory(library);
            VelteZoDescriptor d = Home("http://127.0.0.1/sharepoint/g.svc/");
            d.AccessPoint = service + "sites/prem";
            d.AccessKeyId = "spuser";
            d.SecretKey = "Sp#Pass1";
            HomeStorageJobs.Run(server, d.toXml(), (u, path) => At(library, u, path));
        }

        // A '+' in a folder name reaches SharePoint as it is: the storage client hands the worker the path decoded once.
        [Fact]
        public void SharePointFolderNameKeepsItsPlus()
        {
            string library = Path.Combine(root, "sites", "prem", "Shared Documents");
            Directory.CreateDirectory(library);
            VelteZoDescriptor d = Home("http://127.0.0.1/sharepoint/g.svc/");
            d.AccessPoint = service + "sites/prem";
            d.AccessKeyId = "spuser";
            d.SecretKey = "Sp#Pass1";
            Result r = new VelteZo.WcfClientLibStorage(null, d.toXml()).Storage_MkDir("C++ notes");
            Assert.True(r.Success, r.Reason);
            Assert.True(Directory.Exists(Path.Combine(library, "C++ notes")));
        }
    }
}
