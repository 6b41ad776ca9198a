using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using FileServerSuite.Tests.Libs;
using FileServerSuite.Tests.Namespace;
using FileServerSuite.Tests.Server;
using user;
using Xunit;

namespace FileServerSuite.Tests.Reseller
{
    // The partner and tenant portal (WelreTor) as partners, the vendor's staff and tenant admins use it.
    [Collection("Reseller")]
    public class PortalTests
    {
        readonly ResellerFixture site;

        public PortalTests(ResellerFixture site)
        {
            this.site = site;
        }

        // A self-hosted cluster registered by the partner, kept as MTRemoteRegister keeps it.
        static Guid RegisterCluster(Guid partner, string name)
        {
            Guid cluster = Guid.NewGuid();
            ClusterSettings.AddOrUpdateSetting(cluster.ToString(), name + ".host", ClusterSettings.m_TagEntAccounts);
            ClusterSettings.AddOrUpdateUserSetting(cluster, "PartnerId", partner.ToString(), "acct_info");
            ClusterSettings.AddOrUpdateUserSetting(cluster, "ClusterName", name, "acct_info");
            ClusterSettings.AddOrUpdateUserSetting(cluster, "Memo", name, "acct_info");
            ClusterSettings.AddOrUpdateUserSetting(cluster, "UserPlan", "10", "acct_info");
            ClusterSettings.AddOrUpdateUserSetting(cluster, "AccountStatus", "InTrial", "acct_info");
            ClusterSettings.DeleteUserSetting(partner, "RegisteredGCEList", "acct_info");
            return cluster;
        }

        void FileTicket(string email, string subject)
        {
            using (WebClient client = new WebClient())
            {
                client.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("desk@vendor.example/token:desk-token"));
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                client.UploadString("http://127.0.0.1:" + site.HelpDeskPort + "/api/v2/tickets.json",
                    "{\"ticket\":{\"subject\":\"" + subject + "\",\"requester\":{\"email\":\"" + email + "\"}}}");
            }
        }

        [Fact]
        public void SignedOutVisitorsAreSentToSignIn()
        {
            WebFormsClient web = new WebFormsClient(site.BaseUrl);
            foreach (string page in new[] { "PartnersPage.aspx", "PartnerAssets.aspx", "mylannolix/MTDashboard.aspx", "mylannolix/MTRemoteRegister.aspx" })
            {
                web.Get(page);
                Assert.Equal("/management/PartnerLoginPage.aspx", web.Location);
            }
            web.Get("TenantDashboard.aspx");
            Assert.Equal("/portal/LoginPage.aspx", web.Location);

            string email = ResellerFixture.NewEmail();
            site.NewPartner(email, "Right#1");
            web.Post("PartnerLoginPage.aspx", "LoginBtn", "Email", email, "Password", "Wrong#1");
            Assert.Contains("Wrong email or password", web.Html);
        }

        [Fact]
        public void PartnerSeesItsClustersAndManagesThem()
        {
            string email = ResellerFixture.NewEmail();
            Guid partner = site.NewPartner(email, "Pw#12345");
            Guid cluster = RegisterCluster(partner, "Blue Cluster");
            WebFormsClient web = site.SignedIn(email, "Pw#12345");

            web.Get("mylannolix/MTDashboard.aspx");
            Assert.Contains("MTClusterManage.aspx?aid=" + cluster + "\">Blue Cluster</a>", web.Html);

            web.Get("mylannolix/MTClusterManage.aspx?aid=" + cluster);
            Assert.Contains("Blue Cluster.host", web.Html);
            web.Post("mylannolix/MTClusterManage.aspx?aid=" + cluster, "EditGeneralBtn");
            web.PostBack("UpgradeNow", "NewClusterUrl", "http://127.0.0.1:" + LoopbackPort.Free(), "NewClusterAdminEmail", "admin@blue.example");
            Assert.Contains("Missing admin password", web.Html);
            web.PostBack("UpgradeNow", "ClusterAdminPassword", "pw");
            Assert.Contains("Failed to access the cluster", web.Html);

            web.Post("EditCluster.aspx?cid=" + cluster, "ApplyBtn", "NewMemo", "moved", "NewGCEStatus", "disabled");
            Assert.Equal("/portal/closewin.htm", web.Location);
            Assert.Equal("disabled", GladGCEAccountMgr.GetGCEAccount(cluster.ToString()).AccountStatus);
        }

        [Fact]
        public void ClusterPagesReportClustersThatDoNotAnswer()
        {
            string email = ResellerFixture.NewEmail();
            site.NewPartner(email, "Pw#12345");
            WebFormsClient web = site.SignedIn(email, "Pw#12345");
            string nowhere = "http://127.0.0.1:" + LoopbackPort.Free();

            web.Post("mylannolix/MTRemoteRegister.aspx", "UpgradeNow", "ClusterName", "x");
            Assert.Contains("Missing external url", web.Html);
            web.Post("mylannolix/MTRemoteRegister.aspx", "UpgradeNow", "ClusterUrl", nowhere, "ClusterName", "x",
                "ClusterAdminEmail", "a@x.example", "ClusterAdminPassword", "pw");
            Assert.Contains("Failed to access the cluster", web.Html);

            web.Post("ClusterScan.aspx?ap=" + nowhere, "InitailScan");
            Assert.Contains("Failed to scan", web.Html);

            web.Get("EditTenant.aspx?pid=" + Guid.NewGuid() + "&aid=" + Guid.NewGuid() + "&ac=" + nowhere);
            Assert.Contains("Tenant not found", web.Html);
        }

        [Fact]
        public void StaffFindPartnersWithTheirTicketsAndManageThem()
        {
            string domain = "t" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".example";
            string email = ResellerFixture.NewEmail(domain);
            Guid partner = site.NewPartner(email, "Pw#12345");
            FileTicket(email, "cannot sync");
            FileTicket(email, "license question");
            site.NewPartner(ResellerFixture.Staff, "Staff#1", "[manage]");
            WebFormsClient web = site.SignedIn(ResellerFixture.Staff, "Staff#1");

            web.Get("PartnerAccountMgrPage.aspx");
            Assert.Contains("src=\"PartnersPage.aspx\"", web.Html);
            web.Post("PartnersPage.aspx", "Button1", "FieldList", "EmailLowerCase", "OpList", "LIKE", "Contains", domain);
            Assert.Contains("1 of 1 partners found", web.Html);
            Assert.Contains("<td>" + email + "</td>", web.Html);
            Assert.Contains("<td>2</td></tr>", web.Html);
            web.Post("PartnersPage.aspx", "MosTicketBtn");
            Assert.Contains("<td>" + email + "</td>", web.Html);

            web.Get("PartnerAssets.aspx?companyid=" + partner);
            Assert.Contains("license question", web.Html);
            web.Post("PartnerAssets.aspx?companyid=" + partner, "ApplySettingBtn", "NewHostLic", "25", "NewPartnerStatus", "payfailed");
            Assert.Equal("25", ClusterSettings.GetSingleUserSetting(partner, "HostedUserLicenseLine", "acct_info"));
            Assert.Contains("Payment Failed", web.Html);

            web.Post("PartnersPage.aspx", "ApproveReseller", "PageDomainId", partner.ToString());
            Assert.NotNull(site.MailTo(email));
            web.Post("PartnersPage.aspx", "DeleteTenant", "PageDomainId", partner.ToString());
            Assert.Null(GladResellerMgr.GetResellerByEmail(email));
            web.Post("PartnersPage.aspx", "DeleteTenant", "PageDomainId", "not-a-guid");
            Assert.Contains("Invalid parameter", web.Html);
        }

        [Fact]
        public void StaffWithoutManageRightSeeTheirAssignedPartners()
        {
            string email = ResellerFixture.NewEmail();
            Guid partner = site.NewPartner(email, "Pw#12345");
            Assert.Null(GladResellerMgr.AddUser(partner, Guid.NewGuid(), "Sue Staff", ResellerFixture.Staff2, "", "Staff#2"));
            WebFormsClient web = site.SignedIn(ResellerFixture.Staff2, "Staff#2");

            web.Get("PartnerAccountMgrPage.aspx");
            Assert.Contains("src=\"MyPatnerAccountsPage.aspx\"", web.Html);
            web.Get("PartnersPage.aspx");
            Assert.Equal("/management/PartnerLoginPage.aspx", web.Location);

            web = site.SignedIn(ResellerFixture.Staff2, "Staff#2");
            web.Get("MyPatnerAccountsPage.aspx");
            Assert.Contains("<td>" + email + "</td>", web.Html);
        }

        [Fact]
        public void MarketingSendsEnabledPartnersToTheMarketingSite()
        {
            string email = ResellerFixture.NewEmail();
            Guid partner = site.NewPartner(email, "Pw#12345");
            WebFormsClient web = site.SignedIn(email, "Pw#12345");
            web.Get("Marketing.aspx");
            Assert.Equal(200, web.Status);

            ClusterSettings.AddOrUpdateUserSetting(partner, "MindMatrix", "true", "Marketing");
            web.Get("Marketing.aspx");
            Assert.StartsWith("https://marketing-sso.example/login?csid=", web.Location);
            Assert.DoesNotContain("csid=nil", web.Location);
        }

        [Fact]
        public void PackagePurchaseGoesToCheckoutWhereTheBillingServiceDeclines()
        {
            string email = ResellerFixture.NewEmail();
            site.NewPartner(email, "Pw#12345");
            WebFormsClient web = site.SignedIn(email, "Pw#12345");

            web.Post("PartnerPackagePurchase.aspx", "LinkButton3", "BrandWin", "on");
            Assert.Contains("Please check the terms of service", web.Html);
            web.Post("PartnerPackagePurchase.aspx", "LinkButton3", "CheckBoxTerm", "on");
            Assert.Contains("No client is selected", web.Html);
            web.Post("PartnerPackagePurchase.aspx", "LinkButton3", "BrandWin", "on", "BrandA", "on", "CheckBoxTerm", "on");
            Assert.Equal("/management/PartnerPackagePurchaseCheckout.aspx", web.Location);

            web.Get("PartnerPackagePurchaseCheckout.aspx");
            Assert.Contains("US$59.8/month", web.Html);
            web.Post("PartnerPackagePurchaseCheckout.aspx", "LinkButton1", "NameOnCard", "Pat Partner", "CardNo", "4111111111111111",
                "CVNo", "123", "AddrLine1", "1 Main St", "ZipCode", "10001");
            Assert.Contains("Failed to validate the card:", web.Html);
        }

        [Fact]
        public void TenantAdminPagesWorkForTheSignedInAdmin()
        {
            string admin = ResellerFixture.NewEmail();
            Assert.True(FenlaLix.RegisterAdminUser("Ann", "Admin", admin, "AdminPass1", "Org", null).Success);
            DBUser adminUser = UserTable.GetUserByEmail(admin);
            string member = ResellerFixture.NewEmail();
            Assert.True(FenlaLix.CreateUserEx(Guid.NewGuid(), "Bob", "User", member, "Secret#1", adminUser.DomainId, false, "").Success);
            ClusterSettings.AddOrUpdateSetting("default_admin_id", adminUser.UserGuid.ToString(), "default_domain_auth");

            WebFormsClient web = new WebFormsClient(site.BaseUrl);
            web.Cookies.Add(new Cookie("y-glad-token", AccessTicket.GetIdentityTicketToken(0, adminUser.UserGuid), "/", "127.0.0.1"));
            web.Get("TenantDashboard.aspx");
            Assert.Contains("value=\"" + adminUser.UserGuid + "\"", web.Html);

            web.Post("NativeUserInfo.aspx", "ContinueBth", "BatchEmailInformation", "Bob,User," + member + ",pw;");
            Assert.Contains("User already exists: " + member, web.Html);
            web.Post("NativeUserInfo.aspx", "ContinueBth", "BatchEmailInformation", "Cy,New,cy@new.example");
            Assert.Contains("Invalid user information: Cy,New,cy@new.example", web.Html);
            web.Post("NativeUserInfo.aspx", "ContinueBth", "BatchEmailInformation", "Cy,New,cy@new.example,Pw#1");
            Assert.Equal("/management/CreateUserOption.aspx?vdid=" + adminUser.DomainId, web.Location);

            web.Get("AddExcludedFolder.aspx?id=device1&path=C:\\data");
            Assert.Contains("Failed to add the task", web.Html);
        }
    }

    // The tenant admin's portal pages against a running server, whose namespace signs the users in and carries the
    // device commands: the reseller sites started on the server web app's database, as ClusterPortalTests starts them.
    [Collection("Server")]
    public class TenantPortalTests
    {
        readonly ServerFixture server;
        readonly string Svc;

        public TenantPortalTests(ServerFixture server)
        {
            this.server = server;
            Svc = server.BaseUrl + "namespace/n.svc/";
        }

        LoginResult Login(string email, string password, params string[] headers)
        {
            return NamespaceServiceTests.PostTo<LoginResult>(Svc + "xmlcloudlogin", "XMLCloudLogin", new[] { "username", email, "password", password }, headers);
        }

        // The portal of this server, signed in with the token of a namespace sign-in (cookie y-glad-token).
        void InPortal(string token, Action<WebFormsClient> use)
        {
            int port = LoopbackPort.Free();
            string run = Path.Combine(Path.GetTempPath(), "suite-reseller-test-" + Guid.NewGuid().ToString("N"));
            Assert.Contains("reseller sites on ", ResellerFixture.RunScript("start.sh", port, server.DatabaseName, run, Svc));
            try
            {
                WebFormsClient web = new WebFormsClient("http://127.0.0.1:" + port + "/management/");
                web.Cookies.Add(new Cookie("y-glad-token", token, "/", "127.0.0.1"));
                use(web);
            }
            finally
            {
                ResellerFixture.RunScript("stop.sh", port, server.DatabaseName, run, null);
            }
        }

        [Fact]
        public void ATenantAdminsBatchOfUsersIsCreatedWithinTheUserPlan()
        {
            string root;
            Guid domain = UserTable.GetUserByEmail(ServerFixture.NewFileServerUser(out root)).DomainId;
            string admin = FenlaLix.GetUserObject(new Guid(GladCloudDomain.GetDomainAdminId(domain.ToString()))).Email;
            // the admin, Bob and two more
            ClusterSettings.AddOrUpdateUserSetting(domain, "UserPlan", "4", "acct_info");
            string cy = ResellerFixture.NewEmail(), di = ResellerFixture.NewEmail(), ed = ResellerFixture.NewEmail();
            InPortal(Login(admin, "AdminPass1").Cookie, web =>
            {
                web.Post("NativeUserInfo.aspx", "LinkButton1");
                Assert.Equal("/management/AddUserType.aspx?vdid=" + domain, web.Location);
                web.Get("AddUserType.aspx?vdid=" + domain);
                Assert.Contains("href=\"NativeUserInfo.aspx?vdid=" + domain + "\"", web.Html);

                string batch = "Cy,One," + cy + ",Cy#12345;\nDi,Two," + di + ",Di#12345;\n";
                web.Post("NativeUserInfo.aspx", "ContinueBth", "BatchEmailInformation", batch + "Ed,Three,ed.example,Ed#12345;");
                Assert.Contains("Bad email format: ed.example", web.Html);
                web.Post("NativeUserInfo.aspx", "ContinueBth", "BatchEmailInformation", batch);
                Assert.Equal("/management/CreateUserOption.aspx?vdid=" + domain, web.Location);
                web.Get("CreateUserOption.aspx?vdid=" + domain);
                Assert.Contains("<td>" + cy + "</td><td>Created</td>", web.Html);
                Assert.Contains("<td>" + di + "</td><td>Created</td>", web.Html);
                Assert.True(Login(cy, "Cy#12345").Success);
                Assert.True(Login(di, "Di#12345").Success);
                web.Get("CreateUserOption.aspx?vdid=" + domain);
                Assert.Contains("User information is missing", web.Html);

                web.Post("NativeUserInfo.aspx", "ContinueBth", "BatchEmailInformation", "Ed,Three," + ed + ",Ed#12345;");
                web.Get("CreateUserOption.aspx?vdid=" + domain);
                Assert.Contains("<td>" + ed + "</td><td>Failed to create the user: USER_PLAN_EXCEED</td>", web.Html);
                Assert.False(Login(ed, "Ed#12345").Success);
            });
        }

        [Fact]
        public void TheExcludedFolderListShowsTheFoldersTheDeviceLeavesOut()
        {
            string root;
            string email = ServerFixture.NewFileServerUser(out root);
            string device = Guid.NewGuid().ToString();
            string token = Login(email, "Secret#1", "x-glad-agent", "Windows Client;testhost;Windows 10;64bit1.0;" + device).Cookie;
            // The device's side of its commands (xanoderequest, xanoderesponse), as a client that keeps excluded folders
            // answers them: the Windows client is not in this repository, and the Mac client leaves these commands unanswered.
            List<string> excluded = new List<string>();
            ManualResetEvent stop = new ManualResetEvent(false);
            Thread client = new Thread(() =>
            {
                while (!stop.WaitOne(200))
                {
                    try
                    {
                        NodeRequestResult req = NamespaceServiceTests.PostTo<NodeRequestResult>(Svc + "xanoderequest", "XANodeRequest",
                            new[] { "InstanceId", device, "Synced", "true" }, "x-glad-token", token);
                        string answer = req.Cmd == "GetExcluded" ? string.Join("\n", excluded) : req.Cmd == "ListLocalDir" ? "" : null;
                        if (req.Cmd == "AddExcluded")
                        {
                            excluded.Add(req.Para);
                            answer = "";
                        }
                        if (answer != null)
                            NamespaceServiceTests.PostTo<Result>(Svc + "xanoderesponse", "XANodeResponse", new[] { "InstanceId", device, "CmdId", req.CmdId,
                                "CmdResult", Convert.ToBase64String(Encoding.UTF8.GetBytes(answer)), "Success", "true" }, "x-glad-token", token);
                    }
                    catch (WebException)
                    {
                    }
                }
            });
            client.Start();
            try
            {
                InPortal(token, web =>
                {
                    web.Get("ExcludedFolderList.aspx?id=" + device);
                    Assert.DoesNotContain("<td>", web.Html);
                    Assert.Contains("href=\"AddExcludedFolder.aspx?id=" + device + "\"", web.Html);

                    web.Post("AddExcludedFolder.aspx?id=" + device, "OkBtn", "Location", "C:\\Users\\bob\\Videos");
                    Assert.Equal("/management/ExcludedFolderList.aspx?id=" + device, web.Location);
                    web.Get("ExcludedFolderList.aspx?id=" + device);
                    Assert.Contains("<td>C:\\Users\\bob\\Videos</td>", web.Html);

                    web.Get("ExcludedFolderList.aspx?id=" + Guid.NewGuid());
                    Assert.Contains("Failed to load the folders: NOT_FOUND", web.Html);
                });
            }
            finally
            {
                stop.Set();
                client.Join();
            }
        }
    }
}
