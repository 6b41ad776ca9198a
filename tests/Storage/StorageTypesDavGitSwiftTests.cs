using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using FileServerSuite.Tests.Client;
using FileServerSuite.Tests.Cmdlets;
using FileServerSuite.Tests.Libs;
using FileServerSuite.Tests.Namespace;
using FileServerSuite.Tests.Server;
using Newtonsoft.Json.Linq;
using SwiftService;
using user;
using VelteZo;
using Xunit;
using static FileServerSuite.Tests.Storage.StorageNodeTests;

namespace FileServerSuite.Tests.Storage
{
    // Home storages of the types whose service runs here, through the namespace service and the storage node: WebDAV
    // (the server's own /dav), GIT (a tree kept in the tenant's file-server home), OpenStack and Rackspace (the Swift
    // stand-in) and the backup view (this server's namespace over a device backup that the client made).
    [Collection("Server")]
    public class StorageTypesDavGitSwiftTests
    {
        readonly ServerFixture server;

        public StorageTypesDavGitSwiftTests(ServerFixture server)
        {
            this.server = server;
        }

        static byte[] FileOrNull(string file)
        {
            return File.Exists(file) ? File.ReadAllBytes(file) : null;
        }

        // A tenant and its admin (password Secret#1) whose home storage is the given descriptor; the admin's e-mail.
        static string NewTenantAdmin(string homeStorage)
        {
            string email = "a" + Guid.NewGuid().ToString("N").Substring(0, 10) + "@test.example";
            Assert.True(FenlaLix.RegisterAdminUser("Ann", "Admin", email, "Secret#1", "Org", null).Success);
            ClusterSettings.AddOrUpdateUserSetting(UserTable.GetUserByEmail(email).DomainId, Common.HomeStorageServiceString, homeStorage, "service_storage");
            return email;
        }

        [Fact]
        public void WebDavHomeStorage_IsAnotherTenantsUserOnThisServersDav()
        {
            string davRoot;
            string davUser = ServerFixture.NewFileServerUser(out davRoot);
            VelteZoDescriptor d = new VelteZoDescriptor();
            d.Guid = d.Name = Common.HomeStorageServiceString;
            d.Endpoint = "http://127.0.0.1/dorritix/g.svc/";
            d.AccessPoint = server.BaseUrl + "dav/";
            d.UserName = davUser;
            d.SecretKey = "Secret#1";
            Guid dav = UserTable.GetUserByEmail(davUser).UserGuid;
            // The tenant user's folder (its home storage's Folder) lies in the DAV user's home.
            HomeStorageJobs.Run(server, d.toXml(), (u, path) => FileOrNull(Path.Combine(davRoot, Common.HomeStorageServiceString, dav.ToString(),
                Common.HomeStorageServiceString, u.UserGuid.ToString(), path)));
        }

        // The GIT tree's file at path: the folder nodes from the root ($$root.<snapshot>, ds/<id>) to the node of its name,
        // whose id is the SHA-1 of its content object (fs/<2>/<2>/<id>); null when the tree names no such file.
        static byte[] InGitTree(string store, string path)
        {
            JObject node = JObject.Parse(File.ReadAllText(Directory.GetFiles(store, "$$root.*").Single()));
            string[] names = path.Split('/');
            for (int i = 0; ; i++)
            {
                JToken n = node["ns"].FirstOrDefault(x => (string)x["dn"] == names[i]);
                if (n == null)
                    return null;
                string id = (string)n["Id"];
                if (i == names.Length - 1)
                    return (bool?)n["isf"] == true ? null : File.ReadAllBytes(Path.Combine(store, "fs", id.Substring(0, 2), id.Substring(2, 2), id));
                string flat = id.Replace("-", "");
                node = JObject.Parse(File.ReadAllText(Directory.GetFiles(Path.Combine(store, "ds", flat.Substring(0, 16), flat.Substring(16, 16)), id + ".*").Single()));
            }
        }

        // The GIT store is the user's own home storage, kept in the tenant's file-server home storage (x-glad-homeconfig),
        // so the tenant's home cannot be the GIT store itself.
        [Fact]
        public void GitHomeStorage_KeepsItsTreeAndContentInTheTenantsFileServerHome()
        {
            string root;
            string email = ServerFixture.NewFileServerUser(out root);
            DBUser u = UserTable.GetUserByEmail(email);
            VelteZoDescriptor d = new VelteZoDescriptor();
            d.Guid = d.Name = Common.HomeStorageServiceString;
            d.Endpoint = "http://127.0.0.1/gladgit/g.svc/";
            d.Folder = "/" + u.UserGuid;
            ClusterSettings.AddOrUpdateUserSetting(u.UserGuid, Common.HomeStorageServiceString, d.toXml(), "service_storage");
            string store = Path.Combine(root, u.UserGuid.ToString());
            HomeStorageJobs.Run(server, u, (user, path) => InGitTree(store, path));

            // A file moved, and then copied, to another folder under another name is in the tree under that name.
            string token = StorageByPathTests.SignIn(server, u.Email, "Secret#1");
            byte[] data = Encoding.UTF8.GetBytes("moved " + Guid.NewGuid());
            Assert.Equal(200, Send("PUT", server.BaseUrl + "storage/proxiedupload.up", data, null, "x-glad-token", token, "x-glad-altpath", "m.txt").Status);
            WcfClientLibStorage c = new WcfClientLibStorage { UserEndPoint = server.BaseUrl + "namespace/n.svc/", x_glad_token = token };
            Assert.True(c.Storage_MoveFile("m.txt", "Jobs/n.txt", false).Success);
            Assert.Equal(data, InGitTree(store, "Jobs/n.txt"));
            Assert.Null(InGitTree(store, "m.txt"));
            Assert.True(c.Storage_MoveFile("Jobs/n.txt", "o.txt", true).Success);
            Assert.Equal(data, InGitTree(store, "o.txt"));
            Assert.Equal(data, InGitTree(store, "Jobs/n.txt"));
        }

        // The GIT worker's folder moves and snapshot restores lock tree nodes; once they are done, a write from another
        // thread goes through each node they locked (the folders and the root).
        [Fact]
        public void GitTreeOperationsReleaseTheNodesTheyLocked()
        {
            string root;
            DBUser u = UserTable.GetUserByEmail(ServerFixture.NewFileServerUser(out root));
            VelteZoDescriptor d = new VelteZoDescriptor();
            d.Guid = d.Name = Common.HomeStorageServiceString;
            d.Endpoint = "http://127.0.0.1/gladgit/g.svc/";
            d.Folder = "/" + u.UserGuid;
            string token = StorageByPathTests.SignIn(server, u.Email, "Secret#1");
            Func<VelteZoWorkerInterface6> git = () =>
            {
                WcfClientLibStorage c = new WcfClientLibStorage(token, d.toXml());
                c.x_glad_userid = u.UserGuid.ToString();
                c.x_glad_homeconfig = ClusterSettings.GetSingleUserSetting(u.DomainId, Common.HomeStorageServiceString, "service_storage");
                return (VelteZoWorkerInterface6)c.Worker;
            };
            Action<string> mkdirElsewhere = path =>
            {
                Task<Result> t = Task.Run(() => git().MkDir(path));
                Assert.True(t.Wait(TimeSpan.FromSeconds(60)), "mkdir " + path + " waits for a lock");
                Assert.True(t.Result.Success, t.Result.Reason);
            };

            VelteZoWorkerInterface6 w = git();
            Assert.True(w.MkDir("A").Success);
            Assert.True(w.MkDir("B").Success);
            ClusterSettings.AddOrUpdateUserSetting(u.UserGuid, Common.HomeStorageServiceString, d.toXml(), "service_storage");
            Assert.Equal(200, Send("PUT", server.BaseUrl + "storage/proxiedupload.up", new byte[] { 1 }, null, "x-glad-token", token, "x-glad-altpath", "A/f.txt").Status);
            Result r = w.MoveFolderFiles("A", "B", false);
            Assert.True(r.Success, r.Reason);
            // The moved file is in the target folder only.
            Assert.NotNull(InGitTree(Path.Combine(root, u.UserGuid.ToString()), "B/f.txt"));
            Assert.Null(InGitTree(Path.Combine(root, u.UserGuid.ToString()), "A/f.txt"));
            mkdirElsewhere("A/x");
            mkdirElsewhere("B/y");
            Assert.Equal(FAILED_REASON.NOT_FOUND.ToString(), w.RestoreToSnapshot("1").Reason);
            mkdirElsewhere("C");
        }

        // The Swift stand-in with a container, and the home storage descriptor the storage-config cmdlet makes for it.
        void OnSwift(string cmdlet, string container, Func<int, string> accessPoint)
        {
            string root = Path.Combine(Path.GetTempPath(), "swift-" + Guid.NewGuid().ToString("N"));
            int port = LoopbackPort.Free();
            SwiftServer swift = new SwiftServer(root, port, "bob", "swkey");
            swift.Start();
            try
            {
                Directory.CreateDirectory(Path.Combine(root, "bob", container));
                string xml = Pwsh.Run("[Text.Encoding]::UTF8.GetString([Convert]::FromBase64String((" + cmdlet.Replace("{ap}", accessPoint(port)) + ")))").Trim();
                Assert.StartsWith("<?xml", xml);
                HomeStorageJobs.Run(server, xml, (u, path) => FileOrNull(Path.Combine(root, "bob", container, Common.HomeStorageServiceString, u.UserGuid.ToString(), path)));
            }
            finally
            {
                swift.Stop();
            }
        }

        [Fact]
        public void OpenStackHomeStorage_SignsInWithKeystoneV2OnTheSwiftStandIn()
        {
            OnSwift("Get-GceOpenStackStoragekeyStoneConfig Home bob swkey docs {ap} $false", "docs", port => "http://127.0.0.1:" + port + "/v2.0");
        }

        [Fact]
        public void RackspaceHomeStorage_SignsInWithSwiftV1AtItsAuthUri()
        {
            OnSwift("Get-GceOpenStackStorageConfig bob swkey files -AccessPoint {ap} -DataAtRest $false", "files", port => "http://127.0.0.1:" + port + "/auth/v1.0");
        }

        // A folder named with its container (##<container>/<folder>) is removed with the files in it, which go to that
        // container's trash bin.
        [Fact]
        public void OpenStackRmDirWithAContainerPrefixRemovesTheFilesInThatContainer()
        {
            string root = Path.Combine(Path.GetTempPath(), "swift-" + Guid.NewGuid().ToString("N"));
            int port = LoopbackPort.Free();
            SwiftServer swift = new SwiftServer(root, port, "carol", "cakey");
            swift.Start();
            try
            {
                Directory.CreateDirectory(Path.Combine(root, "carol", "docs"));
                string jobs = Path.Combine(root, "carol", "other", "Jobs");
                Directory.CreateDirectory(jobs);
                File.WriteAllText(Path.Combine(jobs, "a.txt"), "alpha");
                VelteZoDescriptor d = new VelteZoDescriptor();
                d.Guid = Guid.NewGuid().ToString();
                d.Name = "Swift";
                d.Endpoint = "http://127.0.0.1/gladhp/g.svc/";
                d.AccessKeyId = "tenantName::carol";
                d.UserName = "carol";
                d.SecretKey = "cakey";
                d.Bucket = "docs";
                d.AccessPoint = "http://127.0.0.1:" + port + "/v2.0";
                d.Folder = "";

                Result r = new WcfClientLibStorage(null, d.toXml()).Storage_RmDir("##other/Jobs");
                Assert.True(r.Success, r.Reason);
                Assert.False(Directory.Exists(jobs));
                Assert.Equal("alpha", File.ReadAllText(Path.Combine(root, "carol", "other", "g_trashbin", "Jobs", "a.txt")));
            }
            finally
            {
                swift.Stop();
            }
        }

        // Written here, not with HomeStorageJobs: the view serves listing and download only, of the devices of the user
        // its AccessKeyId names, at its namespace's root (a tenant admin's, whose home storage has no user folder).
        [Fact]
        public void BackupViewHomeStorage_ListsTheDevicesBackupAndDownloadsFromIt()
        {
            string backupRoot = ClientServerTests.BackupRoot();
            string root;
            string owner = ServerFixture.NewFileServerUser(out root);
            DBUser o = UserTable.GetUserByEmail(owner);
            string source = Path.Combine(Path.GetTempPath(), "viewsrc-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(source, "sub"));
            File.WriteAllText(Path.Combine(source, "a.txt"), "first");
            File.WriteAllText(Path.Combine(source, "sub", "b.txt"), "second");
            string set = Guid.NewGuid().ToString();
            string folder = Path.GetFileName(source);
            GladDBDeviceNode device;
            using (ClientRun client = new ClientRun())
            {
                client.Start(server.BaseUrl.TrimEnd('/'), owner, "Secret#1");
                client.WaitFor("Client started");
                device = GladDBDevices.GetUserDevices(o.UserGuid).Single();
                string ownerToken = StorageByPathTests.SignIn(server, owner, "Secret#1");
                string para = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"sn\":\"Docs\",\"si\":\"" + set + "\"}\n{\"st\":0}\n{\"otfr\":\"" + source + "\"}"));
                NodeResponseResult nr = ClientServerTests.DeviceCmd(server, ownerToken, device.InstanceId, "AddBackupSet", para);
                Assert.True(nr.Success, nr.Reason);
                Assert.True(ClientServerTests.DeviceCmd(server, ownerToken, device.InstanceId, "ForceStartBackupSet", set).Success);
                string depot = Path.Combine(backupRoot, o.DomainId.ToString(), device.InstanceId, set, folder);
                ClientServerTests.WaitUntil(() => File.Exists(Path.Combine(depot, "sub", "b.txt")) && File.Exists(Path.Combine(depot, "a.txt")), 120, "backup in the depot");
            }

            // The view reads the backup server's namespace (this server's second host of it) with the token of an account
            // whose root is the owner's tenant's depot, where each device has its folder.
            string viewer = NewTenantAdmin(ServerFixture.FileServerHome(Path.Combine(backupRoot, o.DomainId.ToString())));
            VelteZoDescriptor d = new VelteZoDescriptor();
            d.Guid = d.Name = Common.HomeStorageServiceString;
            d.Endpoint = "http://127.0.0.1/gladbackupview/b.svc/";
            d.AccessPoint = server.BaseUrl + "self";
            d.AccessKeyId = o.UserGuid.ToString();
            d.SecretKey = StorageByPathTests.SignIn(server, viewer, "Secret#1");
            string token = StorageByPathTests.SignIn(server, NewTenantAdmin(d.toXml()), "Secret#1");
            WcfClientLibStorage c = new WcfClientLibStorage();
            c.UserEndPoint = server.BaseUrl + "namespace/n.svc/";
            c.x_glad_token = token;

            DirResult dr = c.Storage_Dir("");
            Assert.True(dr.Success, dr.Reason);
            Assert.Contains(dr.Contents, f => f.Key == device.HostName && f.IsFolder);
            string backup = device.HostName + "/" + set + "/" + folder;
            dr = c.Storage_Dir(backup);
            Assert.True(dr.Success, dr.Reason);
            Assert.Contains(dr.Contents, f => f.Key == "a.txt" && f.Size == 5);
            Assert.Contains(dr.Contents, f => f.Key == "sub" && f.IsFolder);
            Answer down = Send("GET", server.BaseUrl + "storage/download.dn?f=" + backup + "/sub/b.txt", null, null, "x-glad-token", token);
            Assert.True(down.Status == 200, down.Text);
            Assert.Equal("second", down.Text);
        }
    }
}
