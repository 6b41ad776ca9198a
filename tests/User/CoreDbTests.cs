using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using user;
using AuthenticationManager = user.AuthenticationManager;
using Xunit;

namespace FileServerSuite.Tests.User
{
    [Collection("UserDb")]
    public class CoreDbTests
    {
        readonly CoreDbFixture db;

        public CoreDbTests(CoreDbFixture db)
        {
            this.db = db;
        }

        static string NewEmail()
        {
            return "u" + Guid.NewGuid().ToString("N").Substring(0, 10) + "@test.example";
        }

        // A tenant with its admin, made through the sign-up call.
        static Guid NewTenant(string adminEmail)
        {
            Result r = FenlaLix.RegisterAdminUser("Ann", "Admin", adminEmail, "AdminPass1", "Org", null);
            Assert.True(r.Success, r.Reason);
            return UserTable.GetUserByEmail(adminEmail).DomainId;
        }

        [Fact]
        public void DatabaseComesFromTheRegistrySettings()
        {
            Assert.Equal(db.ConnectionString, GladDatabaseMgr.GetRegConnString());
            Assert.IsType<GladMySqlDatabase>(GladDatabaseMgr.GetUserDatabase());
            Assert.True(new GladDBSchemaMgr(db.ConnectionString).TableExists("xaf_User"));
            Assert.IsType<GladPostgresDatabase>(GladDatabaseMgr.GetDBByConnString("Host=127.0.0.1;Database=x;Username=a;Password=b"));
            Assert.IsType<GladSqlDatabase>(GladDatabaseMgr.GetDBByConnString("Data Source=127.0.0.1;Initial Catalog=x"));
        }

        [Fact]
        public void CreatedUserSignsIn()
        {
            string admin = NewEmail(), email = NewEmail();
            Guid domain = NewTenant(admin);
            Assert.True(FenlaLix.CreateUserEx(Guid.NewGuid(), "Bob", "User", email, "Secret#1", domain, false, "").Success);

            LoginResult ok = AuthenticationManager.Login(email, "Secret#1");
            Assert.True(ok.Success, ok.Reason);
            Assert.Equal(email, ok.User.Email);
            Assert.True(AccessTokenMgr.IsValidTicketToken(ok.Cookie));
            // LoadBalance with an incoming root (as LBLoginResult calls it) keeps the relay server the sign-in was given.
            Assert.Equal(ok.RelayServer, LoadBalancer.LoadBalance(ok.User.DomainId, ok.User.UserGuid.ToString(), null).RelayServer);

            Assert.False(AuthenticationManager.Login(email, "wrong").Success);
            Assert.False(AuthenticationManager.Login(NewEmail(), "Secret#1").Success);

            AccessTokenMgr.PurgeUserTokens(ok.User.UserGuid);
            Assert.False(AccessTokenMgr.IsValidTicketToken(ok.Cookie));
        }

        [Fact]
        public void TenantKnowsItsAdminUsersAndSuspension()
        {
            string admin = NewEmail(), guest = NewEmail();
            Guid domain = NewTenant(admin);
            Guid guestId = Guid.NewGuid();
            FenlaLix.CreateUserEx(guestId, "Gus", "Guest", guest, "Guest#1", domain, false, "");
            ClusterSettings.AddOrUpdateUserSetting(guestId, "GuestUser", "true", "acct_info");

            Guid adminId = UserTable.GetUserByEmail(admin).UserGuid;
            Assert.Equal(adminId.ToString(), GladCloudDomain.GetDomainAdminId(domain.ToString()));
            Assert.Equal(2, GladCloudDomain.GetDomainUserCount(domain));
            Assert.Equal(2, GladCloudDomain.GetDomainUsers(domain).Count);
            Assert.Equal(guestId, GladCloudDomain.GetDomainGuestUsers(domain)[0].UserGuid);
            Assert.Equal(-2, GladCloudDomain.GetMissingLicenseCount(domain));
            Assert.Null(GladCloudDomain.GetDomainAdminId(Guid.NewGuid().ToString()));

            Assert.False(GladCloudDomain.IsDomainSuspened(domain));
            UserTable.SuspendUser(adminId);
            Assert.True(GladCloudDomain.IsDomainSuspened(domain));
            Assert.Equal("Tenant is disabled", AuthenticationManager.Login(guest, "Guest#1").Reason);
        }

        [Fact]
        public void SoftDeletedUserCannotSignIn()
        {
            string admin = NewEmail(), email = NewEmail();
            Guid domain = NewTenant(admin);
            Assert.True(FenlaLix.CreateUserEx(Guid.NewGuid(), "Bob", "User", email, "Secret#1", domain, false, "").Success);

            UserTable.DeleteUser(email, domain, false);
            Assert.True(UserTable.GetUserByEmail(email).IsDeleted);
            Assert.Equal("ACCOUNT_ALREADY_DELETED", AuthenticationManager.Login(email, "Secret#1").Reason);
        }

        [Fact]
        public void ChangeNumberMovesWhenConfigurationChanges()
        {
            Guid id = Guid.NewGuid();
            long before = GladCloudDomain.GetTeamConfigureChangeNo(id);
            Thread.Sleep(5);
            GladCloudDomain.OnTeamConfigureChanged(id);
            Assert.NotEqual(before, GladCloudDomain.GetTeamConfigureChangeNo(id));
        }

        [Fact]
        public void SecureSettingsReadWhatTheAdminPageStores()
        {
            string name = "Key" + Guid.NewGuid().ToString("N");
            ClusterSettings.AddOrUpdateSetting(AccessTicket.Encrypt(name, EncryptOption.IncludeTrailingNull),
                AccessTicket.Encrypt("s3cret", EncryptOption.IncludeTrailingNull), "cluster_factory");
            Assert.Equal("s3cret", SecureWebConfigSettings.GetSetting(name));
            Assert.Null(SecureWebConfigSettings.GetSetting("Missing" + name));
        }

        [Fact]
        public void ApplicationSessionComesBackFromItsTicket()
        {
            Guid userId = Guid.NewGuid();
            string ticket = GladAppSessionMgr.CreateApplicationSession(userId, "app", "/docs/a.txt", GLADTargetType.file, CSCSessionPermission.Read);
            GladApplicationSession s = GladAppSessionMgr.GetApplicationSession(ticket);
            Assert.Equal(userId, s.OrigUserId);
            Assert.Equal("/docs/a.txt", s.Target);
            Assert.Null(GladAppSessionMgr.GetApplicationSession(AccessTicket.Encrypt(Guid.NewGuid() + "\n" + DateTime.Now.ToString("o"), 1)));
        }

        [Fact]
        public void FileIndexRenameKeepsOtherUsersAndFolderDeleteReachesNestedEntries()
        {
            string domain = Guid.NewGuid().ToString(), ann = Guid.NewGuid().ToString(), bob = Guid.NewGuid().ToString();
            Assert.True(GladDBFiles.AddFileEntry(domain, ann, "docs/a.txt", 1));
            Assert.True(GladDBFiles.AddFileEntry(domain, bob, "docs/a.txt", 1));
            Assert.True(GladDBFiles.AddFileEntry(domain, ann, "docs/sub/deep/b.txt", 1));

            GladDBFiles.ProcessFileChange(domain, ann, FileSysOperationType.FOT_RenameFile.ToString(), "docs/a.txt", "c.txt");
            Assert.NotNull(GladDBFiles.GetFileEntry(ann, "docs/c.txt"));
            Assert.NotNull(GladDBFiles.GetFileEntry(bob, "docs/a.txt"));

            GladDBFiles.ProcessFileChange(domain, ann, FileSysOperationType.deletefolder.ToString(), "docs", "");
            Assert.Null(GladDBFiles.GetFileEntry(ann, "docs/sub/deep/b.txt"));
        }

        // The one-time upload ticket the file server hands out (FileSysWorker.UploadFile).
        static string UploadTicket(string path, DateTime made)
        {
            string t = AccessTicket.Encrypt(path + "\nuser\nsecret\n" + made.ToUniversalTime().ToString("u") + "\n" + Guid.Empty + "\n" + Guid.Empty, 1);
            return FileSysWorker.GetOneTimeTicket(t.Replace('+', ':').Replace('/', '|'));
        }

        [Fact]
        public void UploadThroughTicketWritesTheFile()
        {
            string dir = Path.Combine(Path.GetTempPath(), "up-" + Guid.NewGuid().ToString("N"));
            string target = Path.Combine(dir, "in", "file.bin");
            try
            {
                Assert.Equal(FAILED_REASON.SUCCESS, FileSys.UploadFilebyTicket(UploadTicket(target, DateTime.Now), new byte[] { 1, 2, 3 }));
                Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(target));

                string t = UploadTicket(target, DateTime.Now);
                Assert.Equal(FAILED_REASON.SUCCESS, FileSys.UploadFilebyTicketWithOffset(t, new MemoryStream(new byte[] { 7, 7 }), 2, "0"));
                Assert.Equal(FAILED_REASON.SUCCESS, FileSys.UploadFilebyTicketWithOffset(t, new MemoryStream(new byte[] { 9, 9 }), 2, "2"));
                Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(target));
                Assert.Equal(FAILED_REASON.SUCCESS, FileSys.UploadFilebyTicketWithOffset(t, null, 0, "-1"));
                Assert.Equal(new byte[] { 7, 7, 9, 9 }, File.ReadAllBytes(target));

                Assert.Equal(FAILED_REASON.ACCESS_DENIED, FileSys.UploadFilebyTicket(UploadTicket(target, DateTime.Now.AddHours(-13)), new byte[] { 0 }));
                Assert.Equal(FAILED_REASON.INVALID_TICKET, FileSys.UploadFilebyTicket("bogus", new byte[] { 0 }));
            }
            finally
            {
                if (Directory.Exists(dir))
                    Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void CustomerEmailGoesToTheConfiguredSmtpServer()
        {
            TcpListener smtp = new TcpListener(IPAddress.Loopback, 0);
            smtp.Start();
            string received = null;
            Thread server = new Thread(() =>
            {
                using (TcpClient c = smtp.AcceptTcpClient())
                using (StreamReader r = new StreamReader(c.GetStream()))
                using (StreamWriter w = new StreamWriter(c.GetStream()) { AutoFlush = true, NewLine = "\r\n" })
                {
                    StringBuilder all = new StringBuilder();
                    w.WriteLine("220 test");
                    string line;
                    bool data = false;
                    while ((line = r.ReadLine()) != null)
                    {
                        all.AppendLine(line);
                        if (data) { if (line == ".") { data = false; w.WriteLine("250 ok"); } continue; }
                        if (line.StartsWith("DATA")) { data = true; w.WriteLine("354 go"); }
                        else if (line.StartsWith("QUIT")) { w.WriteLine("221 bye"); break; }
                        else w.WriteLine("250 ok");
                    }
                    received = all.ToString();
                }
            });
            server.Start();
            ClusterSettings.AddOrUpdateSetting("SmtpServer", "127.0.0.1", "SMTP");
            ClusterSettings.AddOrUpdateSetting("SmtpPort", ((IPEndPoint)smtp.LocalEndpoint).Port.ToString(), "SMTP");
            ClusterSettings.AddOrUpdateSetting("SmtpFrom", "noreply@test.example", "SMTP");

            Assert.True(EmailUtils.SendMultipleShareUserFileUploadNotification(Guid.Empty, "to@test.example", null, "a.txt\nb.txt\n").Success);
            server.Join(10000);
            smtp.Stop();
            Assert.Contains("RCPT TO:<to@test.example>", received);
            Assert.Contains("MAIL FROM:<noreply@test.example>", received);
            Assert.Contains("Subject: 2 Item(s) has been uploaded to your shared folder", received);

            ClusterSettings.DeleteSetting("SmtpServer", "SMTP");
            Assert.Equal(1, EmailUtils.AsyncSendCustomerEmail(Guid.Empty, "to@test.example", "x", "y", false, null, null));
        }
    }
}
