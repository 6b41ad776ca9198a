using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using FileServerSuite.Tests.Client;
using FileServerSuite.Tests.Libs;
using FileServerSuite.Tests.Server;
using FileServerSuite.Tests.Storage;
using user;
using Xunit;

namespace FileServerSuite.Tests.Workers
{
    // The server's background workers as their host, CloudMonitor.exe, runs them: input made in the database and in
    // storage folders, results read from the database, the folders, the mails and the program's log.
    [Collection("Workers")]
    public class CloudMonitorTests : IDisposable
    {
        const string VersionRoot = "43811DCD-8C5A-4EF9-B903-2EEA9CE88487";
        readonly CloudMonitorFixture m;
        readonly string m_Dir = Path.Combine(Path.GetTempPath(), "suite-workers-" + Guid.NewGuid().ToString("N"));

        public CloudMonitorTests(CloudMonitorFixture m)
        {
            this.m = m;
            Directory.CreateDirectory(m_Dir);
        }

        public void Dispose()
        {
            Directory.Delete(m_Dir, true);
        }

        static string NewEmail()
        {
            return "w" + Guid.NewGuid().ToString("N").Substring(0, 10) + "@test.example";
        }

        static SingleUser NewTenant(string adminEmail)
        {
            Result r = FenlaLix.RegisterAdminUser("Eve", "Admin", adminEmail, "AdminPass1", "Org", null);
            Assert.True(r.Success, r.Reason);
            return GladCloudDomain.GetDomainUsers(UserTable.GetUserByEmail(adminEmail).DomainId)[0];
        }

        // A file-server storage on a local folder (the account is the storage's logon, unused on Linux).
        static string Storage(string guid, string name, string accessPoint, string endpoint = "http://127.0.0.1:9/gladfilesvr/f.svc/")
        {
            VelteZoDescriptor d = new VelteZoDescriptor();
            d.Guid = guid;
            d.Name = name;
            d.Endpoint = endpoint;
            d.AccessPoint = accessPoint;
            d.UserName = "storage";
            return d.toXml();
        }

        // A tenant whose home storage is the folder "home" of this test, with the versioned folder of "name" attached.
        SingleUser TenantWithHome(string name, string folder)
        {
            SingleUser admin = NewTenant(NewEmail());
            string home = Path.Combine(m_Dir, folder);
            ClusterSettings.AddOrUpdateUserSetting(admin.DomainId, Common.HomeStorageServiceString, Storage(Common.HomeStorageServiceString, "Home", home), "service_storage");
            ClusterSettings.AddOrUpdateUserSetting(admin.DomainId, name, Storage(Guid.NewGuid().ToString(), name, Path.Combine(m_Dir, name)), "service_storage");
            Directory.CreateDirectory(Path.Combine(home, VersionRoot, "gsync_" + name));
            return admin;
        }

        static void Versions(string folder, string file, SingleUser su, params int[] versions)
        {
            Directory.CreateDirectory(folder);
            foreach (int v in versions)
                File.WriteAllText(Path.Combine(folder, file + "@m#" + v + "^" + su.UserGuid), "version " + v);
        }

        static string Queue(string name, string para1, string para2, string para3)
        {
            GladBackgroundTask gt = new GladBackgroundTask();
            gt.TaskName = name;
            gt.TaskDesc = "test " + name;
            gt.TaskPara1 = para1;
            gt.TaskPara2 = para2;
            gt.TaskPara3 = para3;
            return BackgroudTaskMgr.AddBackgroundTask(gt);
        }

        DataRow Task(string id)
        {
            return m.Query("SELECT * FROM xaf_BackgroundTask WHERE TaskId=@p0", id).Rows[0];
        }

        // Backups on the continuous schedule to the backup server at backupAP, their results mailed to backup@test.example;
        // the default backup tenant (GladBackupMgr) keeps the depots.
        static void ContinuousBackups(string backupAP)
        {
            ClusterSettings.AddOrUpdateSetting("BackupAP", backupAP, "backup_settings");
            ClusterSettings.AddOrUpdateSetting("ScheduleType", "3", "backup_settings");
            ClusterSettings.AddOrUpdateSetting("TimeTypeList", "0", "backup_settings");
            ClusterSettings.AddOrUpdateSetting("BackupInterval", "0", "backup_settings");
            ClusterSettings.AddOrUpdateSetting("BackupNotifyEmails", "backup@test.example", "backup_settings");
            ClusterSettings.AddOrUpdateSetting("SendBackupEmail", "True", "backup_settings");
            ClientServerTests.BackupRoot();
        }

        // Queued tasks are picked up: a seeding from a local folder into the tenant's versioned folder completes, one
        // into a storage that is no file server fails with its reason, a forced tenant scan completes with its counts
        // in the task log (keeping one version of each file), and an unknown command fails.
        [Fact]
        public void QueuedBackgroundTasksArePickedUpAndMarked()
        {
            SingleUser a = TenantWithHome("Import", "home");
            string src = Path.Combine(m_Dir, "src");
            Directory.CreateDirectory(Path.Combine(src, "sub"));
            File.WriteAllText(Path.Combine(src, "a.txt"), "alpha");
            File.WriteAllText(Path.Combine(src, "sub", "b.txt"), "beta");
            string source = AccessTicket.Encrypt(Storage(Guid.NewGuid().ToString(), "Src", src), 1);

            SingleUser c = TenantWithHome("Docs", "home-c");
            string docs = Path.Combine(m_Dir, "home-c", VersionRoot, "gsync_Docs");
            Versions(docs, "old.txt", c, 100, 200);
            Versions(docs, "new.txt", c, 300);

            SingleUser b = NewTenant(NewEmail());
            ClusterSettings.AddOrUpdateUserSetting(b.DomainId, Common.HomeStorageServiceString,
                Storage(Common.HomeStorageServiceString, "Home", "bucket", "http://127.0.0.1:9/gladstor/g.svc/"), "service_storage");

            string seed = Queue("SeedingData", source, "Import", a.DomainId.ToString());
            string seedS3 = Queue("SeedingData", source, "Import", b.DomainId.ToString());
            string scan = Queue("ScanTenant", c.DomainId.ToString(), "", "");
            string unknown = Queue("NoSuchTask", "", "", "");

            using (m.Start(new Dictionary<string, string>()))
                Assert.True(CloudMonitorFixture.WaitFor(() => new[] { seed, seedS3, scan, unknown }.All(t => new[] { BackgroudTaskMgr.StatusCompleted, BackgroudTaskMgr.StatusFailed }.Contains(BackgroudTaskMgr.GetTaskStatus(t))), 90));

            Assert.Equal(BackgroudTaskMgr.StatusCompleted, Task(seed)["TaskStatus"]);
            Assert.Equal(3L, Convert.ToInt64(Task(seed)["ProcessedCount"]));
            string dst = Path.Combine(m_Dir, "home", VersionRoot, "gsync_Import");
            Assert.Equal("alpha", File.ReadAllText(Directory.GetFiles(dst, "a.txt@m#*^" + a.UserGuid).Single()));
            Assert.Equal("beta", File.ReadAllText(Directory.GetFiles(Path.Combine(dst, "sub"), "b.txt@m#*^" + a.UserGuid).Single()));

            Assert.Equal(BackgroudTaskMgr.StatusFailed, Task(seedS3)["TaskStatus"]);
            Assert.Contains("dest storage type not currently supported", (string)Task(seedS3)["LastError"]);

            Assert.Equal(BackgroudTaskMgr.StatusCompleted, Task(scan)["TaskStatus"]);
            Assert.Contains("[info]" + c.Email + ": files:2/", (string)Task(scan)["TaskLog"]);
            Assert.Equal(new[] { "new.txt@m#300^" + c.UserGuid, "old.txt@m#200^" + c.UserGuid }, Directory.GetFiles(docs).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal(BackgroudTaskMgr.StatusFailed, Task(unknown)["TaskStatus"]);
        }

        // The nightly enforcer keeps the policy's number of versions, and warns the user and the monitor's address
        // when a detached versioned folder is three days from its purge.
        [Fact]
        public void RetentionEnforcerPurgesOldVersionsAndWarnsBeforeAFolderPurge()
        {
            ClusterSettings.AddOrUpdateSetting("CloudMonEmail", "ops@test.example", "cluster_settings");
            SingleUser a = TenantWithHome("Docs", "home");
            string docs = Path.Combine(m_Dir, "home", VersionRoot, "gsync_Docs");
            Versions(docs, "r.txt", a, 100, 200, 300);
            ClusterSettings.AddOrUpdateUserSetting(a.DomainId, "VersionCount@2", "2", "group_policy");
            Versions(Path.Combine(m_Dir, "home", VersionRoot, "gsync_Gone"), "g.txt", a, 100);
            ClusterSettings.AddOrUpdateUserSetting(a.DomainId, "Gone", "86", "PendingPurgeVersionFolderEx");

            Dictionary<string, string> settings = new Dictionary<string, string>
            {
                { "Enforcer", "true" }, { "EnforcerStartHour", CloudMonitorFixture.ThisHour() }, { "EnforcerEndHour", "23" },
            };
            using (m.Start(settings))
            {
                Assert.True(CloudMonitorFixture.WaitFor(() => Directory.GetFiles(docs).Length == 2, 60));
                Assert.NotNull(m.Smtp.WaitFor(60, "RCPT TO:<" + a.Email + ">", "The version folder Gone of " + a.Email + " will be purged in 3 day(s)."));
                Assert.NotNull(m.Smtp.WaitFor(30, "RCPT TO:<ops@test.example>", "The version folder Gone of " + a.Email));
            }

            Assert.Equal(new[] { "r.txt@m#200^" + a.UserGuid, "r.txt@m#300^" + a.UserGuid }, Directory.GetFiles(docs).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal("87", ClusterSettings.GetSingleUserSetting(a.DomainId, "Gone", "PendingPurgeVersionFolderEx"));
        }

        // Versions younger than the policy's PurgeVerDays stay even over the version count, change-log slots younger
        // than the retention stay, and the folder's stored usage counts each version once.
        [Fact]
        public void RetentionEnforcerKeepsRecentVersionsAndChangeLogs()
        {
            SingleUser a = TenantWithHome("Docs", "home");
            string docs = Path.Combine(m_Dir, "home", VersionRoot, "gsync_Docs");
            Directory.CreateDirectory(docs);
            long now = DateTime.Now.ToFileTime() / 10000000 - 12935642800;
            string[] contents = { "a", "bb", "cccc" };
            for (int i = 0; i < contents.Length; i++)
                File.WriteAllText(Path.Combine(docs, "r.txt@m#" + (now - 300 + 100 * i) + "^" + a.UserGuid), contents[i]);
            string recent = Path.Combine(docs, "ChangeLog", (now / 100000 - 1).ToString()), old = Path.Combine(docs, "ChangeLog", (now / 100000 - 40).ToString());
            Directory.CreateDirectory(recent);
            Directory.CreateDirectory(old);
            ClusterSettings.AddOrUpdateUserSetting(a.DomainId, "VersionCount@2", "2", "group_policy");
            ClusterSettings.AddOrUpdateUserSetting(a.DomainId, "PurgeVerDays", "30", "group_policy");

            Dictionary<string, string> settings = new Dictionary<string, string>
            {
                { "Enforcer", "true" }, { "EnforcerStartHour", CloudMonitorFixture.ThisHour() }, { "EnforcerEndHour", "23" },
            };
            using (m.Start(settings))
                Assert.True(CloudMonitorFixture.WaitFor(() => ClusterSettings.GetSingleUserSetting(a.DomainId, "/Docs", "teamfolder_used") != null, 60));

            Assert.Equal(3, Directory.GetFiles(docs).Length);
            Assert.True(Directory.Exists(recent));
            Assert.False(Directory.Exists(old));
            Assert.Equal("7", ClusterSettings.GetSingleUserSetting(a.DomainId, "/Docs", "teamfolder_used"));
        }

        // A team folder's backup target runs on the continuous schedule; the run (here failing, as neither this node's
        // namespace service nor the backup server answers) is recorded with the target and reported by mail.
        [Fact]
        public void BackupTargetRunsOnScheduleAndIsReported()
        {
            ContinuousBackups("http://127.0.0.1:" + LoopbackPort.Free());
            SingleUser a = TenantWithHome("Team", "home");
            string reason;
            string folderId = GladTeamFolderMgr.AddTeamFolder(a.DomainId.ToString(), "Team", "/Team", false, 0, out reason);
            Assert.True(folderId != null, reason);
            GladBackupMgr.StartBackup(new Guid(folderId));

            string mail;
            using (m.Start(new Dictionary<string, string>()))
                mail = m.Smtp.WaitFor(90, "RCPT TO:<backup@test.example>", "Team - Org (" + a.Email + ")");

            Assert.NotNull(mail);
            Assert.Contains("Subject: Cloud Backup Run Result:", mail);
            Assert.Contains("<td style='padding:5px;color: red'>Fail</td><td style='padding:5px'>Seeding</td>", mail);
            Assert.EndsWith("\nFalse\nSeeding", ClusterSettings.GetSingleUserSetting(new Guid(folderId), "LastRun", GladBackupTarget.SettingTag));
        }

        // With the report mail off (SendBackupEmail, off unless set), a run is recorded and audited but mails nothing.
        [Fact]
        public void BackupRunMailsNoReportWhileItsSettingIsOff()
        {
            ContinuousBackups("http://127.0.0.1:" + LoopbackPort.Free());
            ClusterSettings.AddOrUpdateSetting("SendBackupEmail", "False", "backup_settings");
            SingleUser a = TenantWithHome("Team", "home");
            string reason;
            string folderId = GladTeamFolderMgr.AddTeamFolder(a.DomainId.ToString(), "Team", "/Team", false, 0, out reason);
            Assert.True(folderId != null, reason);
            GladBackupMgr.StartBackup(new Guid(folderId));

            DateTime start = DateTime.Now.AddSeconds(-1);
            using (m.Start(new Dictionary<string, string>()))
            {
                Assert.True(CloudMonitorFixture.WaitFor(() => m.Query("SELECT * FROM xaf_Audit WHERE Action=@p0 AND TimeStamp>=@p1", AuditAction.SendCloudBackup.ToString(), start).Rows.Count > 0, 90));
                Assert.EndsWith("\nFalse\nSeeding", ClusterSettings.GetSingleUserSetting(new Guid(folderId), "LastRun", GladBackupTarget.SettingTag));
                Assert.Null(m.Smtp.WaitFor(10, "Team - Org (" + a.Email + ")"));
            }
        }

        // A daily backup schedule whose start hour is now starts when the monitor comes up later in that hour.
        [Fact]
        public void DailyBackupStartsWithinItsStartHour()
        {
            ClusterSettings.AddOrUpdateSetting("ScheduleType", "0", "backup_settings");
            ClusterSettings.AddOrUpdateSetting("StartTimeList", CloudMonitorFixture.ThisHour(), "backup_settings");
            using (CloudMonitorRun run = m.Start(new Dictionary<string, string>()))
                Assert.True(CloudMonitorFixture.WaitFor(() => run.Output.Contains("[Backup]Backup start:[daily]"), 50), run.Output);
        }

        // With the server web app on its own port as this node (LocalNamespaceServer) and as the backup server, a team
        // folder's first backup lists the folder through the node, copies its files into the depot (the backup tenant's
        // file-server storage, which takes no snapshots), records the run as done and mails its success. A change and
        // a new file uploaded through the cloud after it are both copied by the next run; a change in the folder Teamsub
        // before them is none of the team folder's. The folder's files come after a first listing page (the file server
        // lists 5000 entries a page) of temporary files, which are not copied.
        [Fact]
        public void TeamFolderBackupCopiesTheFolderIntoItsDepotOnThisNode()
        {
            ContinuousBackups(m.BaseUrl.TrimEnd('/'));
            SingleUser a = NewTenant(NewEmail());
            ClusterSettings.AddOrUpdateUserSetting(a.DomainId, Common.HomeStorageServiceString, ServerFixture.FileServerHome(m_Dir), "service_storage");
            string team = Path.Combine(m_Dir, "Team");
            Directory.CreateDirectory(Path.Combine(team, "sub"));
            File.WriteAllText(Path.Combine(team, "plan.txt"), "the plan");
            File.WriteAllText(Path.Combine(team, "sub", "notes.txt"), "some notes");
            for (int i = 0; i < 5000; i++)
                File.WriteAllText(Path.Combine(team, i + ".tmp"), "");
            string reason;
            string folderId = GladTeamFolderMgr.AddTeamFolder(a.DomainId.ToString(), "Team", "/Team", false, 0, out reason);
            Assert.True(folderId != null, reason);
            Result depot = GladBackupMgr.StartBackup(new Guid(folderId));
            Assert.True(depot.Success, depot.Reason);

            string copy = Path.Combine(ClientServerTests.BackupRoot(), depot.Context);
            using (CloudMonitorRun run = m.Start(new Dictionary<string, string> { { "LocalNamespaceServer", m.BaseUrl + "namespace/n.svc/" } }))
            {
                string mail = m.Smtp.WaitFor(120, "RCPT TO:<backup@test.example>", "Team - Org (" + a.Email + ")");
                Assert.NotNull(mail);
                Assert.Contains("<td style='padding:5px;color: green'>Success</td><td style='padding:5px'>Seeding</td>", mail);
                Assert.EndsWith("\nTrue\nSeeding", ClusterSettings.GetSingleUserSetting(new Guid(folderId), "LastRun", GladBackupTarget.SettingTag));
                Assert.Equal("the plan", File.ReadAllText(Path.Combine(copy, "plan.txt")));
                Assert.Equal("some notes", File.ReadAllText(Path.Combine(copy, "sub", "notes.txt")));

                string token = StorageByPathTests.SignIn(m, a.Email, "AdminPass1");
                foreach (string[] f in new[] { new[] { "sub/notes.txt", "not the team's" }, new[] { "/sub/notes.txt", "new notes" }, new[] { "/agenda.txt", "the agenda" } })
                    Assert.Equal(200, StorageNodeTests.Send("PUT", m.BaseUrl + "storage/syncedupload.up", Encoding.UTF8.GetBytes(f[1]), null,
                        "x-glad-token", token, "x-glad-altpath", "Team" + f[0]).Status);
                string notes = Path.Combine(copy, "sub", "notes.txt"), agenda = Path.Combine(copy, "agenda.txt");
                Assert.True(CloudMonitorFixture.WaitFor(() => File.Exists(agenda) && File.ReadAllText(agenda) == "the agenda" && File.ReadAllText(notes) == "new notes", 120));
                Assert.DoesNotMatch("process change:Team,.*Teamsub/", run.Output);
            }
        }

        // A restore of a team folder's backup (its RestoreItems request: the snapshot, then the items, here single
        // files) writes the depot's copies back into the folder on the file server through the storage's upload
        // tickets; a file whose name a folder now holds can't be written, and the run is recorded as failed.
        [Fact]
        public void TeamFolderRestoreWritesTheFilesBackAndReportsOneItCannotWrite()
        {
            ContinuousBackups(m.BaseUrl.TrimEnd('/'));
            SingleUser a = NewTenant(NewEmail());
            ClusterSettings.AddOrUpdateUserSetting(a.DomainId, Common.HomeStorageServiceString, ServerFixture.FileServerHome(m_Dir), "service_storage");
            string team = Path.Combine(m_Dir, "Team");
            Directory.CreateDirectory(team);
            File.WriteAllText(Path.Combine(team, "plan.txt"), "the plan");
            File.WriteAllText(Path.Combine(team, "notes.txt"), "some notes");
            string reason;
            string folderId = GladTeamFolderMgr.AddTeamFolder(a.DomainId.ToString(), "Team", "/Team", false, 0, out reason);
            Assert.True(folderId != null, reason);
            Result depot = GladBackupMgr.StartBackup(new Guid(folderId));
            Assert.True(depot.Success, depot.Reason);

            string lastRun = null;
            using (m.Start(new Dictionary<string, string> { { "LocalNamespaceServer", m.BaseUrl + "namespace/n.svc/" } }))
            {
                Assert.NotNull(m.Smtp.WaitFor(120, "RCPT TO:<backup@test.example>", "Team - Org (" + a.Email + ")"));
                File.Delete(Path.Combine(team, "notes.txt"));
                File.Delete(Path.Combine(team, "plan.txt"));
                Directory.CreateDirectory(Path.Combine(team, "plan.txt"));
                string items = "false|" + depot.Context + "/notes.txt\nfalse|" + depot.Context + "/plan.txt";
                ClusterSettings.AddOrUpdateUserSetting(new Guid(folderId), "RestoreItems", "snapshot\n" + Convert.ToBase64String(Encoding.UTF8.GetBytes(items)), "task_info");
                Assert.True(CloudMonitorFixture.WaitFor(() => (lastRun = ClusterSettings.GetSingleUserSetting(new Guid(folderId), "LastRun", GladBackupTarget.SettingTag)).EndsWith("\nRestore"), 120));
            }

            Assert.Equal("some notes", File.ReadAllText(Path.Combine(team, "notes.txt")));
            Assert.EndsWith("\nFalse\nRestore", lastRun);
        }

        // A team folder's storage migration with the remount option keeps the old storage mounted under its new name
        // and mounts the new storage under the folder's name; when the old one can't be kept (its new name is longer
        // than a setting's name may be), the task fails and the folder keeps its old storage. So does one whose new
        // storage can't be mounted (here a folder of such a name).
        [Fact]
        public void TeamFolderMigrationRemountsTheOldStorageOrKeepsIt()
        {
            string old = Storage(Guid.NewGuid().ToString(), "Docs", Path.Combine(m_Dir, "docs"));
            string[] tasks = new string[3];
            SingleUser[] tenants = new SingleUser[2];
            string[] names = { "Docs Old", new string('d', 300) };
            for (int i = 0; i < 2; i++)
            {
                tenants[i] = NewTenant(NewEmail());
                ClusterSettings.AddOrUpdateUserSetting(tenants[i].DomainId, "Docs", old, "service_storage");
                string dst = AccessTicket.Encrypt(Storage(Guid.NewGuid().ToString(), "Docs", Path.Combine(m_Dir, "docs2")), 1);
                tasks[i] = Queue("MigrateTeamfolderStorage", dst, "Docs\tfalse\ttrue\t" + names[i], tenants[i].DomainId.ToString());
                if (i == 1)
                    tasks[2] = Queue("MigrateTeamfolderStorage", dst, names[1] + "\tfalse\tfalse", tenants[1].DomainId.ToString());
            }

            using (m.Start(new Dictionary<string, string>()))
                Assert.True(CloudMonitorFixture.WaitFor(() => tasks.All(t => new[] { BackgroudTaskMgr.StatusCompleted, BackgroudTaskMgr.StatusFailed }.Contains(BackgroudTaskMgr.GetTaskStatus(t))), 90));

            Assert.Equal(BackgroudTaskMgr.StatusCompleted, Task(tasks[0])["TaskStatus"]);
            Assert.Contains("<AccessPoint>" + Path.Combine(m_Dir, "docs2") + "</AccessPoint>", ClusterSettings.GetSingleUserSetting(tenants[0].DomainId, "Docs", "service_storage"));
            Assert.Contains("<AccessPoint>" + Path.Combine(m_Dir, "docs") + "</AccessPoint>", ClusterSettings.GetSingleUserSetting(tenants[0].DomainId, "Docs Old", "service_storage"));

            Assert.Equal(BackgroudTaskMgr.StatusFailed, Task(tasks[1])["TaskStatus"]);
            Assert.Equal(old, ClusterSettings.GetSingleUserSetting(tenants[1].DomainId, "Docs", "service_storage"));
            Assert.Equal(BackgroudTaskMgr.StatusFailed, Task(tasks[2])["TaskStatus"]);
        }

        // Files and folders made in a tenant's file-server storage outside the cloud land in the change log by their path
        // in the storage; temporary files don't. Also with Mono's polling watcher (MONO_MANAGED_WATCHER), which Mono
        // falls back to when no inotify instance is left, and whose events name the item by its whole path.
        [Theory]
        [InlineData(null)]
        [InlineData("1")]
        public void FileChangesInATenantStorageAreLogged(string managedWatcher)
        {
            SingleUser a = NewTenant(NewEmail());
            string share = Path.Combine(m_Dir, "share");
            Directory.CreateDirectory(share);
            ClusterSettings.AddOrUpdateUserSetting(a.DomainId, "Shared", Storage("F98CC6A0-78EA-4B31-AD79-F4F493AA340C", "Shared", share), "service_storage");

            DataTable log;
            Dictionary<string, string> environment = new Dictionary<string, string>();
            if (managedWatcher != null)
                environment["MONO_MANAGED_WATCHER"] = managedWatcher;
            using (CloudMonitorRun run = m.Start(new Dictionary<string, string>(), null, environment))
            {
                Assert.True(CloudMonitorFixture.WaitFor(() => run.Output.Contains("[FileChangeMonitor]Starting:" + a.Email), 60), run.Output);
                Thread.Sleep(2000);
                File.WriteAllText(Path.Combine(share, "~x.tmp"), "scratch");
                File.WriteAllText(Path.Combine(share, "report.txt"), "data");
                Directory.CreateDirectory(Path.Combine(share, "designs"));
                Func<DataTable> read = () => m.Query("SELECT Action, FileName FROM xaf_FileChangeLog WHERE DomainId=@p0", a.DomainId.ToString());
                Assert.True(CloudMonitorFixture.WaitFor(() => read().Rows.Count > 0, 30));
                Thread.Sleep(6000);
                log = read();
            }

            List<string> entries = log.Rows.Cast<DataRow>().Select(r => r["Action"] + " " + r["FileName"]).ToList();
            Assert.Contains("AddFile Shared/report.txt", entries);
            Assert.Contains("createdir Shared/designs", entries);
            Assert.DoesNotContain(entries, e => e.Contains(".tmp"));
        }

        // The performance monitor stores the request counts the node's namespace service reports under this host.
        [Fact]
        public void PerfMonitorStoresTheNamespaceNodePerformance()
        {
            int port = LoopbackPort.Free();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/namespace/n.svc/");
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext c = listener.GetContext();
                        NodePerformanceResult perf = new NodePerformanceResult { Success = true, RequestCount = 7, TotalRequestCount = 42, RequestTime = 13 };
                        if (c.Request.Url.AbsolutePath.EndsWith("/nodeperf"))
                            new DataContractSerializer(typeof(NodePerformanceResult), "GetNodePerformanceResult", "http://tempuri.org/").WriteObject(c.Response.OutputStream, perf);
                        else
                            c.Response.StatusCode = 404;
                        c.Response.Close();
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();

            string host = Dns.GetHostName().ToLower();
            ClusterSettings.DeleteSetting(host, "perf_counter");
            string value = null;
            using (m.Start(new Dictionary<string, string> { { "LocalNamespaceServer", "http://127.0.0.1:" + port + "/namespace/n.svc/" } }))
                CloudMonitorFixture.WaitFor(() => (value = ClusterSettings.GetSingleSetting(host, "perf_counter")) != null, 40);
            listener.Stop();

            Assert.NotNull(value);
            Assert.Equal(new[] { "0", "13", "7", "42" }, value.Split('\n').Skip(1).Take(4));
        }

        // The hosted service's daily profile scan (an installation has none): a tenant whose expiry has passed and
        // whose stored status is "expired" gets the expired template by mail and is listed in the service report; a
        // tenant whose expiry lies ahead has its stored status cleared.
        [Fact]
        public void HostedProfileScanMailsAnExpiredTenant()
        {
            SingleUser expired = NewTenant(NewEmail());
            ClusterSettings.AddOrUpdateUserSetting(expired.DomainId, "ResellerExpireDate", DateTime.Now.AddDays(-3).ToString(), "acct_info");
            ClusterSettings.AddOrUpdateUserSetting(expired.DomainId, "TeamStatus", "expired", "acct_info");
            ClusterSettings.AddOrUpdateUserSetting(expired.DomainId, "LastProfileCheckTime", DateTime.Now.AddDays(-2).ToString(), "acct_info");
            SingleUser renewed = NewTenant(NewEmail());
            ClusterSettings.AddOrUpdateUserSetting(renewed.DomainId, "ResellerExpireDate", DateTime.Now.AddDays(30).ToString(), "acct_info");
            ClusterSettings.AddOrUpdateUserSetting(renewed.DomainId, "TeamStatus", "expired", "acct_info");

            string registry = Path.Combine(m_Dir, "hosted-registry");
            Directory.CreateDirectory(registry);
            Dictionary<string, string> settings = new Dictionary<string, string>
            {
                { "UserDBConnectionString", m.ConnectionString }, { "StartHour", CloudMonitorFixture.ThisHour() }, { "EndHour", "23" },
            };
            string mail, report;
            using (m.Start(settings, registry))
            {
                mail = m.Smtp.WaitFor(60, "RCPT TO:<" + expired.Email + ">");
                report = m.Smtp.WaitFor(30, "Subject: TorleTor Service Report:", expired.Email + "\texpired");
            }

            Assert.NotNull(mail);
            Assert.Contains("Subject: Tallanor Cloud Account Notification: Your Tallanor Cloud Account Expired:" + expired.Email, mail);
            Assert.Contains("Dear Eve,", mail);
            Assert.Contains("Your account " + expired.Email + " has expired.", mail);
            Assert.NotNull(report);
            Assert.Equal("expired", ClusterSettings.GetSingleUserSetting(expired.DomainId, "TeamStatus", "acct_info"));
            Assert.Null(ClusterSettings.GetSingleUserSetting(renewed.DomainId, "TeamStatus", "acct_info"));
        }
    }
}
