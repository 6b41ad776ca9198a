using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using FileServerSuite.Tests.Libs;
using macclientshell;
using PelleNex;
using user;
using Xunit;

namespace FileServerSuite.Tests.Client
{
    // The client core's queues, monitors and platform pieces, called as the drive engine calls them.
    public class ClientCoreTests
    {
        [Fact]
        public void UploadQueueCancelsAPendingMkdirAndKeepsTasksWhileNoSyncTaskRuns()
        {
            SyncTaskMgr.AddSyncTask("MKDIR", "/t1/new folder", "", "");
            SyncTaskMgr.AddSyncTask("PUT", "/t1/a.txt", "/tmp/a.txt", "", 3);
            Assert.True(SyncTaskMgr.FindRemoveSyncTask("MKDIR", "/t1/new folder"));
            Assert.False(SyncTaskMgr.FindRemoveSyncTask("MKDIR", "/t1/new folder"));
            // no system sync task yet: the flush hands nothing on and the PUT stays queued
            SyncTaskMgr.Flush(true);
            Assert.True(SyncTaskMgr.FindRemoveSyncTask("PUT", "/t1/a.txt"));
        }

        [Fact]
        public void AttachedFolderTaskQueueRefusesTasksAfterStop()
        {
            DropSyncTaskMgr mgr = new DropSyncTaskMgr();
            Assert.True(mgr.AddSyncTask(new SubTask() { TaskName = "PUT", Para1 = "/a" }));
            mgr.StopMonitor();
            Assert.False(mgr.AddSyncTask(new SubTask() { TaskName = "PUT", Para1 = "/b" }));
        }

        [Fact]
        public void BadgeChangesAreKeptOnlyWhileMonitoringAndHandedOutOncePerFolder()
        {
            BadgeMonitor bm = new BadgeMonitor();
            bm.AddChange("/docs/early.txt", 2);
            bm.StartMonitoring();
            bm.AddChange("/docs/a.txt", 2);
            bm.AddChange("/other/b.txt", 1);
            Dictionary<string, uint> docs = bm.CollectBadgeChanges(new List<string>() { "/docs" });
            Assert.Equal(new[] { "/docs/a.txt" }, docs.Keys);
            Assert.Empty(bm.CollectBadgeChanges(new List<string>() { "/docs" }));
            Assert.Single(bm.CollectBadgeChanges(new List<string>() { "/other" }));
        }

        [Fact]
        public void OpenFilesOfAProcessUnderTheMountFolderAreFoundOnLinux()
        {
            string mount = Path.Combine(Path.GetTempPath(), "clientmount" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(mount, "docs"));
            string file = Path.Combine(mount, "docs", "open.txt");
            string oldMount = MacClientShellControl.mMountShareLoc;
            MacClientShellControl.mMountShareLoc = mount;
            try
            {
                using (FileStream fs = File.Open(file, FileMode.Create))
                {
                    List<DriveOpenFile> open = LocalFileSys.GetMyOpenFilesByProcess(Process.GetCurrentProcess().Id, "tests");
                    DriveOpenFile df = open.Find(x => x.FilePath == "/docs/open.txt");
                    Assert.NotNull(df);
                    Assert.Equal("tests", df.ProcessName);
                }
                Assert.DoesNotContain(LocalFileSys.GetMyOpenFilesByProcess(Process.GetCurrentProcess().Id, "tests"), x => x.FilePath == "/docs/open.txt");
            }
            finally
            {
                MacClientShellControl.mMountShareLoc = oldMount;
                Directory.Delete(mount, true);
            }
        }

        [Fact]
        public void SavedSecretsAreProtectedAndComeBack()
        {
            MacClientEnv env = new MacClientEnv();
            byte[] token = System.Text.Encoding.Unicode.GetBytes("token-123");
            byte[] stored = env.Protect(token);
            Assert.NotEqual(token, stored);
            Assert.Equal(token, env.Unprotect(stored));
        }

        [Fact]
        public void TheLastAuditRecordsAreTheNewest()
        {
            ClientOSEnv.SetOSEnvImpl(new MacClientEnv());
            CSDatabaseInterface db = ClientOSEnv.GetAuditTraceDB();
            db.ExecuteCmdWithExcep("CREATE TABLE IF NOT EXISTS AuditTrace (Type INTEGER, Trace TEXT, DT TEXT)");
            db.ExecuteCmdWithExcep("DELETE FROM AuditTrace");
            db.ExecuteCmdWithExcep("INSERT INTO AuditTrace VALUES (1, 'first', '2026-01-01 10:00:00'), (1, 'second', '2026-01-02 10:00:00'), (1, 'third', '2026-01-03 10:00:00')");
            List<AuditTrace> last = new AuditTraceTable().GetRecords(2);
            Assert.Equal(new[] { "third", "second" }, new[] { last[0].Trace, last[1].Trace });
        }

        [Fact]
        public void ABackupSubTaskStoredWithoutItsLastParameterIsReadBack()
        {
            ClientOSEnv.SetOSEnvImpl(new MacClientEnv());
            CSSettings.Initialize();
            CSSettings.AddOrUpdateSetting("CurrentUser", "subtask-test@example.com", CSSettings.TagLastSession);
            ClientCtrl.LoadSavedLoginSession();
            BackupSyncSubTaskTable table = new BackupSyncSubTaskTable(Guid.NewGuid().ToString());
            Assert.True(table.Initialize());
            // a file to restore whose listing gave no modification time
            table.AddSubTasks(new List<GladSubtask>() { new GladSubtask() { SubtaskId = 1, TaskName = "restorefile", TaskPara1 = "/a.txt", TaskPara2 = "/tmp/a.txt", TaskPara3 = null } });
            Assert.Single(table.GetSubTasks(SubtaskStatus.pending.ToString(), 0, 10));
        }

        class CollectingReader : CloudFileReaderInterface
        {
            public readonly MemoryStream Data = new MemoryStream();

            public void OnData(long offset, byte[] data, int size)
            {
                Data.Write(data, 0, size);
            }
        }

        [Fact]
        public void ACloudFileReadToItsEndIsReportedFinished()
        {
            // the storage node's download of the file, as the client core asks for it
            string ap = "http://127.0.0.1:" + LoopbackPort.Free();
            HttpListener node = new HttpListener();
            node.Prefixes.Add(ap + "/storage/");
            node.Start();
            new Thread(() =>
            {
                HttpListenerContext c = node.GetContext();
                byte[] body = Encoding.UTF8.GetBytes("the whole file");
                c.Response.ContentLength64 = body.Length;
                c.Response.OutputStream.Write(body, 0, body.Length);
                c.Response.Close();
            }) { IsBackground = true }.Start();
            ClientOSEnv.SetOSEnvImpl(new MacClientEnv());
            CSSettings.Initialize();
            string oldAp = ClientCtrl.DefaultAccessPoint;
            ClientCtrl.DefaultAccessPoint = ap;
            ClientCtrl.LoadSavedLoginSession();
            try
            {
                CollectingReader reader = new CollectingReader();
                CloudFile cf;
                Assert.True(CloudFile.OpenCloudFile("/docs/a.txt", out cf, reader).Success);
                for (int i = 0; i < 50 && cf.SyncStatus == CloudFileSyncStatus.syncing; i++)
                    Thread.Sleep(200);
                Assert.Equal("the whole file", Encoding.UTF8.GetString(reader.Data.ToArray()));
                Assert.Equal(CloudFileSyncStatus.finished, cf.SyncStatus);
                Assert.True(cf.SyncResult.Success);
            }
            finally
            {
                ClientCtrl.DefaultAccessPoint = oldAp;
                ClientCtrl.LoadSavedLoginSession();
                node.Close();
            }
        }

        [Fact]
        public void SystemSyncTaskRunsAQueuedLocalTask()
        {
            // the client core on this platform, for a user of its own, as the program sets it up after login
            ClientOSEnv.SetOSEnvImpl(new MacClientEnv());
            CSSettings.Initialize();
            CSSettings.AddOrUpdateSetting("CurrentUser", "synctask-test@example.com", CSSettings.TagLastSession);
            ClientCtrl.LoadSavedLoginSession();
            string folder = Path.Combine(Path.GetTempPath(), "clientsync" + Guid.NewGuid().ToString("N"));
            Assert.True(TaskScheduler.Initialize());
            Assert.True(TaskScheduler.StartTaskProcess());
            try
            {
                Assert.True(TaskScheduler.AddSyncTask("LOCALCREATEFOLDER", false, folder));
                for (int i = 0; i < 60 && !Directory.Exists(folder); i++)
                    Thread.Sleep(500);
                Assert.True(Directory.Exists(folder));
                // a finished sub task leaves the table, so nothing stays pending or failed
                for (int i = 0; i < 20 && TaskScheduler.GetSyncTaskInfo().TotalTaskCount != TaskScheduler.GetSyncTaskInfo().ProcessedCount; i++)
                    Thread.Sleep(500);
                Assert.Equal(0, SubTaskMgr.GetPendingTaskCount(TaskScheduler.SystemSyncTaskId));
                Assert.Equal(0, SubTaskMgr.GetFailedTaskCount(TaskScheduler.SystemSyncTaskId));
            }
            finally
            {
                TaskScheduler.StopTaskProcess();
                TaskScheduler.UnInitialize();
                if (Directory.Exists(folder))
                    Directory.Delete(folder);
            }
        }
    }
}
