using System;
using System.Collections.Generic;
using user;
using Xunit;

namespace FileServerSuite.Tests.User
{
    [Collection("UserDb")]
    public class ManagersTests
    {
        readonly CoreDbFixture db;

        public ManagersTests(CoreDbFixture db)
        {
            this.db = db;
        }

        static string NewEmail()
        {
            return "m" + Guid.NewGuid().ToString("N").Substring(0, 10) + "@test.example";
        }

        static Guid NewTenant(string adminEmail)
        {
            Result r = FenlaLix.RegisterAdminUser("Ann", "Admin", adminEmail, "AdminPass1", "Org", null);
            Assert.True(r.Success, r.Reason);
            return UserTable.GetUserByEmail(adminEmail).DomainId;
        }

        static string Storage(string accessPoint)
        {
            VelteZoDescriptor d = new VelteZoDescriptor();
            d.Guid = Guid.NewGuid().ToString();
            d.Name = "Store";
            d.Endpoint = "http://127.0.0.1:9/gladfilesvr/f.svc/";
            d.AccessPoint = accessPoint;
            return d.toXml();
        }

        static GladBackgroundTask Load(string taskId)
        {
            return BackgroudTaskMgr.LoadBackgroundTasks().Find(t => t.TaskId == taskId);
        }

        // A queued "MigrateDefaultStorage" task without file listing runs as the task processor
        // runs it and switches the tenant's home storage to the new storage.
        [Fact]
        public void StorageMigrationTaskRunsAndCompletes()
        {
            Guid domain = NewTenant(NewEmail());
            ClusterSettings.AddOrUpdateUserSetting(domain, Common.HomeStorageServiceString, Storage("/srv/old"), "service_storage");

            GladBackgroundTask queued = new GladBackgroundTask();
            queued.TaskName = "MigrateDefaultStorage";
            queued.TaskDesc = "move tenant storage";
            queued.TaskPara1 = AccessTicket.Encrypt(Storage("/srv/new"), 1);
            queued.TaskPara2 = "false\tfalse\t\tfalse";
            queued.TaskPara3 = domain.ToString();
            string id = BackgroudTaskMgr.AddBackgroundTask(queued);

            GladBackgroundTask gt = Load(id);
            Assert.Equal(BackgroudTaskMgr.StatusPending, gt.TaskStatus);
            BackgroudTaskMgr.MarkTaskRunning(gt.TaskId);
            gt.StartLogging();
            Assert.True(new TenantStorageMigrationTask(gt).ProcessTask());
            gt.EndLogging();
            BackgroudTaskMgr.MarkTaskCompleted(gt.TaskId);

            Assert.Equal(BackgroudTaskMgr.StatusCompleted, Load(id).TaskStatus);
            VelteZoDescriptor home = new VelteZoDescriptor();
            home.fromXml(ClusterSettings.GetSingleUserSetting(domain, Common.HomeStorageServiceString, "service_storage"));
            Assert.Equal("/srv/new", home.AccessPoint);

            GladTeamsManager.DeleteTeamTasks(domain.ToString());
            Assert.Null(Load(id));
        }

        [Fact]
        public void ResellerAddedAndQueried()
        {
            Guid partner = Guid.NewGuid(), customer = Guid.NewGuid();
            string email = NewEmail();
            ResellerTable.AddPartner(partner, "Partner Inc", "Pat", "", "", "", "", "", "", "", "", "https://partner.example",
                email, AccessTicket.HashPasswordForStoringInConfigFile("Pw#1", "MD5"), 0, 0, "Partner", "", partner, Guid.Empty);
            ClusterSettings.AddOrUpdateUserSetting(partner, "Partner", "true", "acct_info");
            ClusterSettings.AddOrUpdateUserSetting(partner, "LicenseLine", "25", "acct_info");
            GladResellerMgr.AddCustomer(partner, customer, partner, "Cus", NewEmail(), "", "Pw#2", "", "Customer Ltd", "", "", "", "", "", "", "");

            GladReseller r = GladResellerMgr.GetReseller(partner);
            Assert.Equal("Partner Inc", r.CompanyName);
            Assert.Equal(25, r.GCEUserLine);
            Assert.Equal(customer, GladResellerMgr.GetResellersByType(partner, "Customer")[0].CompanyId);
            Assert.Equal(partner, GladResellerMgr.QueryPartners("EmailLowerCase", "=", email)[0].CompanyId);
            Assert.NotNull(GladResellerMgr.Login(email, "Pw#1"));
            Assert.Null(GladResellerMgr.Login(email, "wrong"));

            // Field and operator go into the SQL text, so anything but a column name is refused.
            Assert.Null(ResellerTable.QueryPartners("Role; DROP TABLE xaf_Reseller", "=", "x"));
            Assert.Null(ResellerTable.QueryPartners("Role", "= 1 OR 1 =", "x"));
        }

        // A registered team folder target is found again, a run records its state (here the
        // seeding stops because no storage server answers), and deleting the tenant's backups
        // drops the target.
        [Fact]
        public void BackupTargetRunUpdatesItsStatus()
        {
            ClusterSettings.AddOrUpdateSetting("BackupAP", "http://127.0.0.1:9", "backup_settings");
            NewTenant(GladBackupMgr.DevBackupDefaultTenantEmail);
            string admin = NewEmail();
            Guid domain = NewTenant(admin);
            ClusterSettings.AddOrUpdateUserSetting(domain, Common.HomeStorageServiceGuid.ToString(), Storage("/srv/home"), "service_storage");
            string reason;
            string folderId = GladTeamFolderMgr.AddTeamFolder(domain.ToString(), "Team", "/Team", false, 0, out reason);
            Assert.True(folderId != null, reason);
            Guid folder = new Guid(folderId);

            GladBackupMgr.StartBackup(folder);
            GladBackupTarget target = GladBackupMgr.GetBackupTraget(folder);
            Assert.NotNull(target);
            Assert.Contains(GladBackupMgr.LoadBackupTargetsEx(false), t => t.TargetId == folder);

            Result run = target.StartBackupProcess(Guid.NewGuid(), null);
            Assert.False(run.Success, run.Reason);
            Assert.False(target.LastRunStatus);
            Assert.Equal("Seeding", target.LastRunTaskType);
            Assert.Equal(GladBackupStatus.seeding_createtask.ToString(), ClusterSettings.GetSingleUserSetting(folder, "Status", GladBackupTarget.SettingTag));

            GladBackupMgr.DeleteTeamBackups(GladTeamsManager.GetGladTeam(domain));
            Assert.Null(GladBackupMgr.GetBackupTraget(folder));
        }
    }
}
