using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using FileServerSuite.Tests.Libs;
using FileServerSuite.Tests.Namespace;
using FileServerSuite.Tests.Server;
using SMBLibrary;
using SMBLibrary.Client;
using user;
using Xunit;

namespace FileServerSuite.Tests.Client
{
    // The client program (macclientshell.exe) started as its user starts it, against the running server web app: each
    // test signs in a user of its own, whose home storage is a file-server folder. The client keeps its settings under
    // /usr/local/tallanor; its saved sign-in is removed at the end, as the other client tests expect none.
    public class ClientRun : IDisposable
    {
        public static string Exe
        {
            get { return Path.Combine(Path.GetDirectoryName(new Uri(typeof(ClientRun).Assembly.CodeBase).LocalPath), "macclientshell.exe"); }
        }

        public readonly int WebPort = LoopbackPort.Free();
        public readonly int SmbPort = LoopbackPort.Free();
        public Process Process;
        public readonly StringBuilder Output = new StringBuilder();
        readonly List<Process> m_All = new List<Process>();

        public void Start(params string[] args)
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Exe + "\" " + string.Join(" ", args));
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.Environment["CLIENT_WEB_PORT"] = WebPort.ToString();
            psi.Environment["CLIENT_SMB_PORT"] = SmbPort.ToString();
            psi.Environment["CLIENT_MOUNT"] = Path.GetTempPath();
            lock (Output)
                Output.Clear();
            Process = new Process { StartInfo = psi };
            Process.OutputDataReceived += (s, e) => { lock (Output) Output.AppendLine(e.Data); };
            Process.ErrorDataReceived += (s, e) => { lock (Output) Output.AppendLine(e.Data); };
            Process.Start();
            Process.BeginOutputReadLine();
            Process.BeginErrorReadLine();
            m_All.Add(Process);
        }

        public string WaitFor(string text, int seconds = 60)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end)
            {
                lock (Output)
                    if (Output.ToString().Contains(text))
                        return Output.ToString();
                Thread.Sleep(200);
            }
            lock (Output)
                throw new TimeoutException(text + "\n" + Output);
        }

        public void Stop()
        {
            foreach (Process p in m_All)
                if (!p.HasExited)
                {
                    p.Kill();
                    p.WaitForExit();
                }
            m_All.Clear();
        }

        public void Dispose()
        {
            Stop();
            File.Delete("/usr/local/tallanor/LocalDB.safe");
        }
    }

    [Collection("Server")]
    public class ClientServerTests : IClassFixture<ClientRun>
    {
        readonly ServerFixture server;
        readonly ClientRun client;
        readonly string Svc;

        public ClientServerTests(ServerFixture server, ClientRun client)
        {
            this.server = server;
            this.client = client;
            Svc = server.BaseUrl + "namespace/n.svc/";
        }

        // The default backup tenant (GladBackupMgr), whose admin keeps the devices' depots in a file-server folder.
        public static string BackupRoot()
        {
            DBUser admin = UserTable.GetUserByEmail(GladBackupMgr.DevBackupDefaultTenantEmail);
            if (admin == null)
            {
                Assert.True(FenlaLix.RegisterAdminUser("Backup", "Tenant", GladBackupMgr.DevBackupDefaultTenantEmail, "BackupPass1", "Backup", null).Success);
                admin = UserTable.GetUserByEmail(GladBackupMgr.DevBackupDefaultTenantEmail);
                string root = Path.Combine(Path.GetTempPath(), "clientbackup-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(root);
                ClusterSettings.AddOrUpdateUserSetting(admin.DomainId, Common.HomeStorageServiceString, ServerFixture.FileServerHome(root), "service_storage");
                ClusterSettings.AddOrUpdateUserSetting(admin.UserGuid, Common.HomeStorageServiceString, ServerFixture.FileServerHome(root), "service_storage");
            }
            VelteZoDescriptor d = new VelteZoDescriptor();
            d.fromXml(ClusterSettings.GetSingleUserSetting(admin.UserGuid, Common.HomeStorageServiceString, "service_storage"));
            return d.AccessPoint;
        }

        // The client core's XML post (PostRequest): <Func xmlns=tempuri><para>value</para>...</Func>, the reply read from
        // <FuncResult>.
        T Post<T>(string webFunc, string func, string[] paras, params string[] headers) where T : class
        {
            return NamespaceServiceTests.PostTo<T>(Svc + webFunc, func, paras, headers);
        }

        LoginResult Login(string email, string password, string agent = null)
        {
            return Post<LoginResult>("xmlcloudlogin", "XMLCloudLogin", new[] { "username", email, "password", password },
                "x-glad-agent", agent ?? "Mac Client;testhost;MacOS 1;64bit1.0;" + Guid.NewGuid(), "x-glad-devcap", "backup");
        }

        // A device command as the portal sends it (ClientData.DeviceCmd); the device answers through its command channel.
        internal static NodeResponseResult DeviceCmd(ServerFixture server, string token, string instanceId, string cmd, string para)
        {
            return NamespaceServiceTests.PostTo<NodeResponseResult>(server.BaseUrl + "namespace/n.svc/devicecmd", "DeviceCmd",
                new[] { "InstanceId", instanceId, "Cmd", cmd, "Para", para }, "x-glad-token", token);
        }

        string Get(string path)
        {
            using (WebClient wc = new WebClient())
                return wc.DownloadString("http://localhost:" + client.WebPort + path);
        }

        internal static void WaitUntil(Func<bool> done, int seconds, string what)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!done())
            {
                if (DateTime.Now > end)
                    throw new TimeoutException(what);
                Thread.Sleep(500);
            }
        }

        // The client's share through SMBLibrary's own client (its port taking Connect is not public).
        ISMBFileStore Share(out SMB2Client smb)
        {
            smb = new SMB2Client();
            MethodInfo connect = typeof(SMB2Client).GetMethod("Connect", BindingFlags.Instance | BindingFlags.NonPublic, null,
                new[] { typeof(IPAddress), typeof(SMBTransportType), typeof(int) }, null);
            Assert.True((bool)connect.Invoke(smb, new object[] { IPAddress.Loopback, SMBTransportType.DirectTCPTransport, client.SmbPort }));
            Assert.Equal(NTStatus.STATUS_SUCCESS, smb.Login("", "user", ""));
            NTStatus status;
            ISMBFileStore store = smb.TreeConnect("CloudDrive", out status);
            Assert.Equal(NTStatus.STATUS_SUCCESS, status);
            return store;
        }

        static object Open(ISMBFileStore store, string path, AccessMask access, CreateDisposition disposition, CreateOptions options, out NTStatus status)
        {
            object handle;
            FileStatus fs;
            status = store.CreateFile(out handle, out fs, path, access | AccessMask.SYNCHRONIZE, SMBLibrary.FileAttributes.Normal, ShareAccess.Read,
                disposition, options | CreateOptions.FILE_SYNCHRONOUS_IO_ALERT, null);
            return handle;
        }

        static List<string> List(ISMBFileStore store, string path)
        {
            NTStatus status;
            object h = Open(store, path, AccessMask.GENERIC_READ, CreateDisposition.FILE_OPEN, CreateOptions.FILE_DIRECTORY_FILE, out status);
            Assert.Equal(NTStatus.STATUS_SUCCESS, status);
            List<QueryDirectoryFileInformation> entries;
            store.QueryDirectory(out entries, h, "*", FileInformationClass.FileDirectoryInformation);
            store.CloseFile(h);
            List<string> names = new List<string>();
            foreach (FileDirectoryInformation e in entries)
                names.Add(e.FileName);
            return names;
        }

        // A user signed in by the client (password), with the client's device id.
        string SignedIn(out string email, out string root)
        {
            email = ServerFixture.NewFileServerUser(out root);
            client.Stop();
            client.Start(server.BaseUrl.TrimEnd('/'), email, "Secret#1");
            client.WaitFor("Client started");
            DBUser u = UserTable.GetUserByEmail(email);
            List<GladDBDeviceNode> devs = GladDBDevices.GetUserDevices(u.UserGuid);
            Assert.Single(devs);
            return devs[0].InstanceId;
        }

        [Fact]
        public void PasswordSignInIsSavedAndTheNextStartSignsInWithTheToken()
        {
            string email, root;
            string device = SignedIn(out email, out root);
            Assert.Contains("[shell][login]" + email, client.Output.ToString());
            // the signing-in device is known to the server, with its capability
            Assert.Equal("backup", ClusterSettings.GetSingleUserSetting(new Guid(device), "DeviceCap", "device_info"));

            client.Stop();
            client.Start();
            string output = client.WaitFor("Client started");
            Assert.Contains("/namespace/n.svc/xmltokenlogin", output);
            Assert.Contains("[shell][login]" + email, output);
        }

        [Fact]
        public void TicketSignsInOnceAndAWrongPasswordIsRefused()
        {
            string root;
            string email = ServerFixture.NewFileServerUser(out root);
            string ticket = AccessTicket.GetIdentityTicket(0, UserTable.GetUserByEmail(email).UserGuid);
            client.Stop();
            client.Start(server.BaseUrl.TrimEnd('/'), ticket);
            Assert.Contains("/namespace/n.svc/xaloginwithticket", client.WaitFor("Client started"));
            client.Stop();
            // the ticket is used up on this machine
            client.Start(server.BaseUrl.TrimEnd('/'), ticket);
            Assert.Contains("Client failed to start", client.WaitFor("Client failed to start"));

            client.Stop();
            client.Start(server.BaseUrl.TrimEnd('/'), email, "Wrong#1");
            string output = client.WaitFor("Client failed to start");
            Assert.Contains("[shell][login]failed", output);
            Assert.DoesNotContain("share CloudDrive", output);
        }

        [Fact]
        public void FilesWrittenReadListedAndDeletedThroughTheShareReachTheServer()
        {
            string email, root;
            SignedIn(out email, out root);
            string home = Directory.GetDirectories(Directory.GetDirectories(root)[0])[0];
            SMB2Client smb;
            ISMBFileStore store = Share(out smb);
            try
            {
                NTStatus status;
                object h = Open(store, "Docs", AccessMask.GENERIC_WRITE, CreateDisposition.FILE_CREATE, CreateOptions.FILE_DIRECTORY_FILE, out status);
                Assert.Equal(NTStatus.STATUS_SUCCESS, status);
                store.CloseFile(h);
                h = Open(store, "Docs\\plan.txt", AccessMask.GENERIC_WRITE, CreateDisposition.FILE_OVERWRITE_IF, CreateOptions.FILE_NON_DIRECTORY_FILE, out status);
                Assert.Equal(NTStatus.STATUS_SUCCESS, status);
                int written;
                Assert.Equal(NTStatus.STATUS_SUCCESS, store.WriteFile(out written, h, 0, Encoding.UTF8.GetBytes("version 1")));
                Assert.Equal(NTStatus.STATUS_SUCCESS, store.CloseFile(h));
                string onServer = Path.Combine(home, "Docs", "plan.txt");
                WaitUntil(() => File.Exists(onServer) && File.ReadAllText(onServer) == "version 1", 60, "upload of plan.txt");

                Assert.Contains("plan.txt", List(store, "Docs"));
                h = Open(store, "Docs\\plan.txt", AccessMask.GENERIC_READ, CreateDisposition.FILE_OPEN, CreateOptions.FILE_NON_DIRECTORY_FILE, out status);
                byte[] data;
                Assert.Equal(NTStatus.STATUS_SUCCESS, store.ReadFile(out data, h, 0, 100));
                Assert.Equal("version 1", Encoding.UTF8.GetString(data));
                store.CloseFile(h);

                h = Open(store, "Docs\\plan.txt", AccessMask.GENERIC_WRITE | AccessMask.DELETE, CreateDisposition.FILE_OPEN, CreateOptions.FILE_NON_DIRECTORY_FILE, out status);
                Assert.Equal(NTStatus.STATUS_SUCCESS, store.SetFileInformation(h, new FileDispositionInformation { DeletePending = true }));
                store.CloseFile(h);
                WaitUntil(() => !File.Exists(onServer), 30, "delete of plan.txt");
                Assert.DoesNotContain("plan.txt", List(store, "Docs"));
            }
            finally
            {
                smb.Disconnect();
            }
        }

        [Fact]
        public void ASecondCreateOfAnOpenFileIsRefusedAndTheFileStillUploadsOnClose()
        {
            string email, root;
            SignedIn(out email, out root);
            string home = Directory.GetDirectories(Directory.GetDirectories(root)[0])[0];
            SMB2Client smb;
            ISMBFileStore store = Share(out smb);
            try
            {
                NTStatus status;
                object h = Open(store, "new.txt", AccessMask.GENERIC_WRITE, CreateDisposition.FILE_CREATE, CreateOptions.FILE_NON_DIRECTORY_FILE, out status);
                Assert.Equal(NTStatus.STATUS_SUCCESS, status);
                int written;
                Assert.Equal(NTStatus.STATUS_SUCCESS, store.WriteFile(out written, h, 0, Encoding.UTF8.GetBytes("kept")));
                Open(store, "new.txt", AccessMask.GENERIC_WRITE, CreateDisposition.FILE_CREATE, CreateOptions.FILE_NON_DIRECTORY_FILE, out status);
                Assert.Equal(NTStatus.STATUS_OBJECT_NAME_COLLISION, status);
                Assert.Equal(NTStatus.STATUS_SUCCESS, store.CloseFile(h));
                string onServer = Path.Combine(home, "new.txt");
                WaitUntil(() => File.Exists(onServer) && File.ReadAllText(onServer) == "kept", 60, "upload of new.txt");
            }
            finally
            {
                smb.Disconnect();
            }
        }

        [Fact]
        public void AFileOpenedForWritingIsLockedOnTheServerUntilItIsReleased()
        {
            string email, root;
            SignedIn(out email, out root);
            string home = Directory.GetDirectories(Directory.GetDirectories(root)[0])[0];
            string token = Login(email, "Secret#1").Cookie;
            File.WriteAllText(Path.Combine(home, "report.txt"), "draft");
            SMB2Client smb;
            ISMBFileStore store = Share(out smb);
            try
            {
                Assert.Contains("report.txt", List(store, ""));
                NTStatus status;
                object h = Open(store, "report.txt", AccessMask.GENERIC_WRITE | AccessMask.GENERIC_READ, CreateDisposition.FILE_OPEN, CreateOptions.FILE_NON_DIRECTORY_FILE, out status);
                Assert.Equal(NTStatus.STATUS_SUCCESS, status);
                // another device of the user cannot take the lock
                Result other = Post<Result>("xmllockfileex", "XMLDistributedLockFileEx", new[] { "Path", "/report.txt", "HostId", "otherhost", "HostName", "other" }, "x-glad-token", token);
                Assert.False(other.Success);
                Assert.Equal("FILE_LOCKED", other.Reason);
                store.CloseFile(h);
                // no local program holds it: the client gives the lock up
                WaitUntil(() => Post<Result>("xagetdistributedlocks", "XAGetDistributedLocks", new string[0], "x-glad-token", token).Context == "[]", 60, "unlock");
            }
            finally
            {
                smb.Disconnect();
            }
        }

        // Opens for all access, for the maximum allowed and for writing attributes ask for write access as well, so they
        // take the file's lock on the server as a write open does.
        [Fact]
        public void FilesOpenedForAllOrMaximumAccessOrAttributeWritesAreLockedOnTheServer()
        {
            string email, root;
            SignedIn(out email, out root);
            string home = Directory.GetDirectories(Directory.GetDirectories(root)[0])[0];
            string token = Login(email, "Secret#1").Cookie;
            Dictionary<string, AccessMask> opens = new Dictionary<string, AccessMask>
            {
                { "all.txt", AccessMask.GENERIC_ALL },
                { "max.txt", AccessMask.MAXIMUM_ALLOWED },
                { "attr.txt", (AccessMask)FileAccessMask.FILE_WRITE_ATTRIBUTES },
            };
            foreach (string name in opens.Keys)
                File.WriteAllText(Path.Combine(home, name), "draft");
            SMB2Client smb;
            ISMBFileStore store = Share(out smb);
            try
            {
                Assert.Subset(new HashSet<string>(List(store, "")), new HashSet<string>(opens.Keys));
                foreach (KeyValuePair<string, AccessMask> open in opens)
                {
                    NTStatus status;
                    object h = Open(store, open.Key, open.Value, CreateDisposition.FILE_OPEN, CreateOptions.FILE_NON_DIRECTORY_FILE, out status);
                    Assert.Equal(NTStatus.STATUS_SUCCESS, status);
                    Result other = Post<Result>("xmllockfileex", "XMLDistributedLockFileEx", new[] { "Path", "/" + open.Key, "HostId", "otherhost", "HostName", "other" }, "x-glad-token", token);
                    Assert.False(other.Success, open.Key);
                    Assert.Equal("FILE_LOCKED", other.Reason);
                    store.CloseFile(h);
                }
            }
            finally
            {
                smb.Disconnect();
            }
        }

        [Fact]
        public void AnAttachedFolderSyncsBothWays()
        {
            string email, root;
            SignedIn(out email, out root);
            string home = Directory.GetDirectories(Directory.GetDirectories(root)[0])[0];
            string local = Path.Combine(Path.GetTempPath(), "attached-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(local);
            File.WriteAllText(Path.Combine(local, "local.txt"), "from the device");
            using (WebClient wc = new WebClient())
            {
                wc.Headers["Content-Type"] = "application/json";
                Assert.Contains("\"ResultCode\":0", wc.UploadString("http://localhost:" + client.WebPort + "/mmc/add_attached_folder.js",
                    "{\"cloudName\":\"Notes\",\"folderPath\":\"" + local + "\"}"));
            }
            WaitUntil(() => File.Exists(Path.Combine(home, "Notes", "local.txt")), 60, "local file in the cloud");
            Assert.Contains("Notes", Get("/attached/folders"));

            // another device of the user puts a file into the folder
            HttpWebRequest put = (HttpWebRequest)WebRequest.Create(server.BaseUrl + "storage/proxiedupload.up");
            put.Method = "PUT";
            put.Headers["x-glad-token"] = Login(email, "Secret#1").Cookie;
            put.Headers["x-glad-hostid"] = "otherdevice";
            put.Headers["x-glad-altpath"] = Uri.EscapeDataString("/Notes/cloud.txt");
            byte[] data = Encoding.UTF8.GetBytes("from the cloud");
            using (Stream s = put.GetRequestStream())
                s.Write(data, 0, data.Length);
            put.GetResponse().Close();
            string pulled = Path.Combine(local, "cloud.txt");
            WaitUntil(() => File.Exists(pulled) && File.ReadAllText(pulled) == "from the cloud", 90, "cloud file on the device");
        }

        [Fact]
        public void ABackupSetRunsIntoTheDevicesDepotAndIsRestored()
        {
            string email, root;
            string device = SignedIn(out email, out root);
            string backupRoot = BackupRoot();
            string token = Login(email, "Secret#1").Cookie;
            string source = Path.Combine(Path.GetTempPath(), "backupsrc-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(source, "sub"));
            File.WriteAllText(Path.Combine(source, "a.txt"), "first");
            File.WriteAllText(Path.Combine(source, "sub", "b.txt"), "second");
            string set = Guid.NewGuid().ToString();
            string para = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"sn\":\"Docs\",\"si\":\"" + set + "\"}\n{\"st\":0}\n{\"otfr\":\"" + source + "\"}"));
            NodeResponseResult r = DeviceCmd(server, token, device, "AddBackupSet", para);
            Assert.True(r.Success, r.Reason);
            Assert.True(DeviceCmd(server, token, device, "ForceStartBackupSet", set).Success);

            string folder = Path.GetFileName(source);
            string depot = Path.Combine(backupRoot, UserTable.GetUserByEmail(email).DomainId.ToString(), device, set, folder);
            WaitUntil(() => File.Exists(Path.Combine(depot, "sub", "b.txt")) && File.Exists(Path.Combine(depot, "a.txt")), 120, "backup in the depot");
            Assert.Equal("second", File.ReadAllText(Path.Combine(depot, "sub", "b.txt")));

            string target = Path.Combine(Path.GetTempPath(), "restore-" + Guid.NewGuid().ToString("N"));
            para = Convert.ToBase64String(Encoding.UTF8.GetBytes(device + "\n" + set + "|Docs\n|Current\n3|2|" + target + "\n" + source + "|" + folder + "\n"));
            r = DeviceCmd(server, token, device, "AddRestoreTask", para);
            Assert.True(r.Success, r.Reason);
            WaitUntil(() => File.Exists(Path.Combine(target, "sub", "b.txt")) && File.Exists(Path.Combine(target, "a.txt")), 90, "restore");
            Assert.Equal("first", File.ReadAllText(Path.Combine(target, "a.txt")));
        }

        [Fact]
        public void ThePollReturnsOtherHostsChangesOnlyAndAnIdleCommandPollAnswersAtOnce()
        {
            string root;
            string email = ServerFixture.NewFileServerUser(out root);
            string token = Login(email, "Secret#1").Cookie;
            Assert.True(Post<Result>("xacreatefolder", "XACreateFolder", new[] { "Folder", "/mine" }, "x-glad-token", token, "x-glad-hostid", "hostA").Success);
            Assert.True(Post<Result>("xacreatefolder", "XACreateFolder", new[] { "Folder", "/theirs" }, "x-glad-token", token, "x-glad-hostid", "hostB").Success);
            Thread.Sleep(7000);
            string since = DateTime.Now.AddMinutes(-1).Ticks.ToString();
            SysPollResult poll = Post<SysPollResult>("xapollstatus", "XAPollSysStatus", new string[0], "x-glad-token", token, "x-glad-hostid", "hostA", "x-glad_lastchange", since);
            Assert.True(poll.Success, poll.Reason);
            List<string> seen = poll.FileChanges.ConvertAll(c => c.Action + " " + c.ResolvedFileName);
            Assert.Contains("createdir theirs", seen);
            Assert.DoesNotContain("createdir mine", seen);
            Assert.Equal(FAILED_REASON.INVALID_TICKET.ToString(), Post<SysPollResult>("xapollstatus", "XAPollSysStatus", new string[0], "x-glad-token", "bad").Reason);

            DateTime start = DateTime.Now;
            NodeRequestResult idle = Post<NodeRequestResult>("xanoderequest", "XANodeRequest", new[] { "InstanceId", Guid.NewGuid().ToString(), "Synced", "true" }, "x-glad-token", token);
            Assert.Equal("NOP", idle.Cmd);
            Assert.False(idle.Success);
            Assert.True((DateTime.Now - start).TotalSeconds < 5);
        }

        [Fact]
        public void FoldersAnswerTheClientCoresReasonsAndBackupSessionsOnlyForOwnDevices()
        {
            string root;
            string email = ServerFixture.NewFileServerUser(out root);
            string device = Guid.NewGuid().ToString();
            string token = Login(email, "Secret#1", "Mac Client;h1;MacOS 1;64bit1.0;" + device).Cookie;
            Assert.True(Post<Result>("xacreatefolder", "XACreateFolder", new[] { "Folder", "/a" }, "x-glad-token", token).Success);
            Assert.Equal(FAILED_REASON.FFR_ALREADY_EXISTS.ToString(), Post<Result>("xacreatefolder", "XACreateFolder", new[] { "Folder", "/a" }, "x-glad-token", token).Reason);
            Assert.Equal(FAILED_REASON.FFR_FILE_NOT_FOUND.ToString(), Post<Result>("xacreatefolder", "XACreateFolder", new[] { "Folder", "/b/c" }, "x-glad-token", token).Reason);

            BackupRoot();
            string[] session = { "InstanceId", device, "SetId", Guid.NewGuid().ToString(), "SetName", "Docs" };
            BackupSessionResult own = Post<BackupSessionResult>("xacreatedevicebackupsession", "XACreateDeviceBackupSession", session, "x-glad-token", token);
            Assert.True(own.Success, own.Reason);
            Assert.StartsWith(UserTable.GetUserByEmail(email).DomainId + "/" + device + "/", own.TargetRoot);
            Assert.Equal(server.BaseUrl.TrimEnd('/'), own.BackupSvrAP);

            string other = Login(ServerFixture.NewFileServerUser(out root), "Secret#1").Cookie;
            Assert.Equal(FAILED_REASON.ACCESS_DENIED.ToString(), Post<BackupSessionResult>("xacreatedevicebackupsession", "XACreateDeviceBackupSession", session, "x-glad-token", other).Reason);
            session[1] = Guid.NewGuid().ToString();
            Assert.Equal(FAILED_REASON.NOT_FOUND.ToString(), Post<BackupSessionResult>("xacreatedevicebackupsession", "XACreateDeviceBackupSession", session, "x-glad-token", token).Reason);
        }
    }
}
