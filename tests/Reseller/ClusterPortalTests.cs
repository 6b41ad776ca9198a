using System;
using System.IO;
using FileServerSuite.Tests.Libs;
using FileServerSuite.Tests.Server;
using user;
using Xunit;

namespace FileServerSuite.Tests.Reseller
{
    // The portal's cluster-licensing pages against a running cluster: the reseller sites started on the server
    // web app's database, with the server as the cluster the portal runs on and registers.
    [Collection("Server")]
    public class ClusterPortalTests
    {
        readonly ServerFixture server;

        public ClusterPortalTests(ServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public void PartnerRegistersScansAndLicensesARunningCluster()
        {
            string cluster = server.BaseUrl.TrimEnd('/');
            string admin = ResellerFixture.NewEmail(), tenant = ResellerFixture.NewEmail(), email = ResellerFixture.NewEmail();
            Assert.True(FenlaLix.RegisterAdminUser("Cal", "Admin", admin, "Root#1234", "Cluster Org", null).Success);
            ClusterSettings.AddOrUpdateSetting("default_admin_id", UserTable.GetUserByEmail(admin).UserGuid.ToString(), "default_domain_auth");
            Guid partner = Guid.NewGuid();
            ResellerTable.AddPartner(partner, "Co", "Pat Partner", "", "", "", "", "", "", "", "", "https://p.example",
                email, AccessTicket.HashPasswordForStoringInConfigFile("Pw#12345", "MD5"), 0, 0, "Partner", "", Guid.Empty, Guid.Empty);
            ClusterSettings.AddOrUpdateUserSetting(partner, "Partner", "true", "acct_info");
            Assert.True(FenlaLix.RegisterAdminUser("Hal", "Hosted", tenant, "Hal#12345", "Hosted Org", null).Success);
            DBUser hosted = UserTable.GetUserByEmail(tenant);
            ClusterSettings.AddOrUpdateUserSetting(hosted.DomainId, "HostedOwner", partner.ToString(), "acct_info");

            int port = LoopbackPort.Free();
            string run = Path.Combine(Path.GetTempPath(), "suite-reseller-test-" + Guid.NewGuid().ToString("N"));
            Assert.Contains("reseller sites on ", ResellerFixture.RunScript("start.sh", port, server.DatabaseName, run, cluster + "/namespace/n.svc/"));
            try
            {
                WebFormsClient web = new WebFormsClient("http://127.0.0.1:" + port + "/management/");
                web.Post("PartnerLoginPage.aspx", "LoginBtn", "Email", email, "Password", "Pw#12345");
                web.Post("ClusterScan.aspx?ap=" + cluster, "InitailScan");
                Assert.Contains("Failed to scan", web.Html);
                web.Post("mylannolix/MTRemoteRegister.aspx", "UpgradeNow", "ClusterUrl", cluster + "/", "ClusterName", "Live Cluster",
                    "ClusterAdminEmail", admin, "ClusterAdminPassword", "Root#1234");
                Assert.Equal("/management/mylannolix/MTDashboard.aspx", web.Location);
                string id = GladGCEAccountMgr.GetAllPartnerGCEAccounts(partner.ToString())[0].AccountId;
                web.Get("mylannolix/MTClusterManage.aspx?aid=" + id);
                Assert.Contains(cluster, web.Html);
                Assert.Contains(admin, web.Html);

                web.Post("ClusterScan.aspx?ap=" + cluster, "InitailScan");
                Assert.DoesNotContain("Failed to scan", web.Html);
                Assert.Contains("Database", web.Html);

                web.Get("EditTenant.aspx?pid=" + partner + "&aid=" + hosted.UserGuid + "&ac=" + cluster);
                Assert.Contains("Hosted Org - " + tenant, web.Html);
                web.PostBack("ApplyBtn", "NewUserLic", "7", "NewStorageLine", "20", "NewTrialTime", "30", "NewGCEStatus", "licensed");
                Assert.Equal("/portal/closewin.htm", web.Location);
                Assert.Equal("7", ClusterSettings.GetSingleUserSetting(hosted.DomainId, "UserPlan", "acct_info"));
            }
            finally
            {
                ResellerFixture.RunScript("stop.sh", port, server.DatabaseName, run, null);
            }
        }
    }
}
