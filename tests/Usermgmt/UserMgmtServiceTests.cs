using System;
using System.IO;
using System.Text;
using System.Xml.Linq;
using FileServerSuite.Tests.Server;
using user;
using VelteZo;
using Xunit;

namespace FileServerSuite.Tests.Usermgmt
{
    // The user management service (usermgmt.svc) of the running server web app, called as its clients call it:
    // XML bodies wrapped in the operation's name, the sign-in token in x-glad-token, through WcfClientLibBase.
    [Collection("Server")]
    public class UserMgmtServiceTests
    {
        readonly ServerFixture m_Server;

        public UserMgmtServiceTests(ServerFixture server)
        {
            m_Server = server;
        }

        static string NewEmail(string name)
        {
            return name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.com";
        }

        static string Body(string operation, params string[] namesAndValues)
        {
            XNamespace ns = WcfClientLibBase.defaultns;
            XElement e = new XElement(ns + operation);
            for (int i = 0; i < namesAndValues.Length; i += 2)
                e.Add(new XElement(ns + namesAndValues[i], namesAndValues[i + 1]));
            return e.ToString();
        }

        T Post<T>(string operation, string path, string token, params string[] namesAndValues) where T : Result
        {
            WcfClientLibBase client = new WcfClientLibBase();
            client.x_glad_token = token;
            if (path == "registeruser")
                client.x_glad_sys_token = AccessTicket.GetSystemToken("test");
            object o = client.HttpPost(m_Server.BaseUrl + "usermgmt.svc/" + path, Body(operation, namesAndValues), typeof(T), operation + "Result");
            Assert.True(o is T, "usermgmt.svc/" + path + ": " + o);
            return (T)o;
        }

        T Get<T>(string path, string resultTag, string token) where T : Result
        {
            WcfClientLibBase client = new WcfClientLibBase();
            client.x_glad_token = token;
            object o = client.HttpGet(m_Server.BaseUrl + "usermgmt.svc/" + path, typeof(T), resultTag);
            Assert.True(o is T, "usermgmt.svc/" + path + ": " + o);
            return (T)o;
        }

        LoginResult Login(string email, string password)
        {
            return Post<LoginResult>("WebLogin", "weblogin", null, "username", email, "password", password);
        }

        // A new tenant whose root admin has a plan of the given number of users; returns the admin's token.
        string NewTenant(string email, int userPlan)
        {
            string acctInfo = Convert.ToBase64String(Encoding.UTF8.GetBytes("UserPlan\n" + userPlan + "\nAccountProdType\nteam\n"));
            Result r = Post<Result>("RegisterAdminUser", "registeruser", null, "FirstName", "Ann", "LastName", "Admin",
                "Email", email, "Password", "Secret1", "Organization", "Acme", "AcctInfo", acctInfo);
            Assert.True(r.Success, r.Reason);
            LoginResult lr = Login(email, "Secret1");
            Assert.True(lr.Success, lr.Reason);
            return lr.Cookie;
        }

        Result CreateUser(string adminToken, string email, string password, bool createHomeDir = false)
        {
            return Post<Result>("CreateUser", "createuser", adminToken, "FirstName", "Carl", "LastName", "User", "Email", email,
                "Password", password, "IsAdmin", "false", "CreateHomeDir", createHomeDir ? "true" : "false");
        }

        [Fact]
        public void RegisteredAdminSignsInWithItsPasswordOnly()
        {
            string email = NewEmail("ann");
            string token = NewTenant(email, 5);

            LoginResult lr = Login(email, "Secret1");
            Assert.Equal(email, lr.User.Email);
            Assert.True(lr.User.IsRootAdmin);
            Assert.Equal(lr.User.UserGuid, AccessTicket.GetUserGuidByIdentityTicket(token).Guid);
            Assert.False(Login(email, "wrong").Success);

            Result withoutSystemToken = new WcfClientLibBase().HttpPost(m_Server.BaseUrl + "usermgmt.svc/registeruser",
                Body("RegisterAdminUser", "FirstName", "B", "LastName", "B", "Email", NewEmail("bob"), "Password", "x"),
                typeof(Result), "RegisterAdminUserResult") as Result;
            Assert.Equal("USER_NOT_ADMIN", withoutSystemToken.Reason);
        }

        [Fact]
        public void AdminCreatesListsRenamesAndDeletesUsers()
        {
            string admin = NewTenant(NewEmail("ann"), 5);
            string email = NewEmail("carl");
            Result created = CreateUser(admin, email, "pw1");
            Assert.True(created.Success, created.Reason);
            Guid id = new Guid(created.Context);

            EnumUserResult list = Get<EnumUserResult>("enumuser?noroot=true", "EnumUserResult", admin);
            Assert.True(list.Success, list.Reason);
            Assert.Equal(email, Assert.Single(list.UserList).Email);

            Assert.True(Post<Result>("UserChangeName", "changename", admin, "UserId", id.ToString(), "FirstName", "Carlos", "LastName", "Users").Success);
            QueryUserResult q = Post<QueryUserResult>("QueryUserInformation", "queryuser", admin, "UserGuid", id.ToString());
            Assert.Equal("Carlos", q.FirstName);

            Assert.True(Post<Result>("DeleteUser", "deleteuser", admin, "Email", email, "Delete", "true").Success);
            Assert.False(Login(email, "pw1").Success);
        }

        [Fact]
        public void UsersChangeTheirOwnNameAndEmailButNotAnothers()
        {
            string adminEmail = NewEmail("ann");
            string admin = NewTenant(adminEmail, 5);
            string email = NewEmail("carl");
            Assert.True(CreateUser(admin, email, "pw1").Success);
            LoginResult userLogin = Login(email, "pw1");
            string user = userLogin.Cookie;
            string userId = userLogin.User.UserGuid.ToString();
            string adminId = Login(adminEmail, "Secret1").User.UserGuid.ToString();

            Assert.False(Post<Result>("UserChangeName", "changename", user, "UserId", adminId, "FirstName", "Carl", "LastName", "User").Success);
            Assert.False(Post<Result>("UserChangeEmail", "changeemail", user, "UserId", adminId, "Email", NewEmail("carl")).Success);
            Assert.Equal("Ann", Post<QueryUserResult>("QueryUserInformation", "queryuser", admin, "UserGuid", adminId).FirstName);
            Assert.True(Login(adminEmail, "Secret1").Success);

            Assert.True(Post<Result>("UserChangeName", "changename", user, "UserId", userId, "FirstName", "Carlos", "LastName", "User").Success);
            Assert.Equal("Carlos", Post<QueryUserResult>("QueryUserInformation", "queryuser", user, "UserGuid", userId).FirstName);
        }

        [Fact]
        public void StorageServicesOfAUserListAttachedStoragesByName()
        {
            string admin = NewTenant(NewEmail("ann"), 5);
            Assert.True(Post<Result>("PutMeta", "putmeta", admin, "Name", "Docs", "Value", "<storage/>", "Tag", "service_storage").Success);

            MetaResult services = Post<MetaResult>("GetStorageServiceByUser", "getssbyuser", null, "Token", admin);
            Assert.True(services.Success, services.Reason);
            Assert.Equal("undefined", Assert.Single(services.MetaList, nv => nv.Name == "Docs").Value);
        }

        [Fact]
        public void CreateUserRefusesSecondAccountOfAnEmailAndUsersBeyondThePlan()
        {
            string admin = NewTenant(NewEmail("ann"), 3);
            string email = NewEmail("carl");
            Assert.True(CreateUser(admin, email, "pw1").Success);

            Assert.Equal("EXIST_USER", CreateUser(admin, email.ToUpper(), "pw2").Reason);
            Assert.True(CreateUser(admin, NewEmail("dora"), "pw3").Success);
            Assert.Equal("USER_PLAN_EXCEED", CreateUser(admin, NewEmail("fay"), "pw3").Reason);

            string user = Login(email, "pw1").Cookie;
            Assert.Equal("USER_PLAN_NOT_FOUND", CreateUser(user, NewEmail("eve"), "pw4").Reason);
        }

        [Fact]
        public void CreateUserWithHomeFolderMakesItInTheTenantsHomeStorage()
        {
            string admin = NewTenant(NewEmail("ann"), 5);
            string root = Path.Combine(Path.GetTempPath(), "usermgmt-home-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            VelteZoDescriptor home = new VelteZoDescriptor();
            home.Guid = Guid.NewGuid().ToString();
            home.Name = "Home";
            home.Endpoint = m_Server.BaseUrl + "gladfilesvr/f.svc/";
            home.AccessPoint = root;
            Assert.True(Post<Result>("PutMeta", "putmeta", admin, "Name", Common.HomeStorageServiceString, "Value", home.toXml(), "Tag", "service_storage").Success);

            string email = NewEmail("carl");
            Result created = CreateUser(admin, email, "pw1", true);
            Assert.True(created.Success, created.Reason);

            string folder = Path.Combine(root, Common.HomeStorageServiceString, created.Context);
            Assert.True(Directory.Exists(Path.Combine(folder, "Documents")));
            MetaResult homeMeta = Post<MetaResult>("GetMeta", "getmeta", Login(email, "pw1").Cookie, "Name", Common.HomeStorageServiceString, "Tag", "service_storage");
            VelteZoDescriptor userHome = new VelteZoDescriptor();
            userHome.fromXml(Assert.Single(homeMeta.MetaList).Value);
            Assert.Equal((int)ServiceClass.TallanorCloudTeamConfig, userHome.ServiceType);
            Directory.Delete(root, true);
        }

        [Fact]
        public void PasswordsChangeWithTheOldOneAndAreResetByTheTenantsAdminOnly()
        {
            string admin = NewTenant(NewEmail("ann"), 5);
            string email = NewEmail("carl");
            Assert.True(CreateUser(admin, email, "pw1").Success);
            string user = Login(email, "pw1").Cookie;

            Assert.False(Post<Result>("UserChangePassword", "changepassword", user, "OldPassword", "bad", "NewPassword", "pw2").Success);
            Assert.True(Post<Result>("UserChangePassword", "changepassword", user, "OldPassword", "pw1", "NewPassword", "pw2").Success);
            Assert.True(Login(email, "pw2").Success);

            Assert.Equal("USER_NOT_ADMIN", Post<Result>("UserResetPassword", "resetpassword", user, "Username", email, "NewPassword", "pw3").Reason);
            string otherAdmin = NewTenant(NewEmail("zed"), 5);
            Assert.Equal("CANNOT_RESET_OTHERS", Post<Result>("UserResetPassword", "resetpassword", otherAdmin, "Username", email, "NewPassword", "pw3").Reason);
            Assert.True(Post<Result>("UserResetPassword", "resetpassword", admin, "Username", email, "NewPassword", "pw3").Success);
            Assert.True(Login(email, "pw3").Success);
            Assert.False(Login(email, "pw2").Success);
        }

        [Fact]
        public void SharesReceivedByAnEmailAreListedForItsUserAndByTheirTicketOnly()
        {
            string admin = NewTenant(NewEmail("ann"), 5);
            string email = NewEmail("carl");
            Assert.True(CreateUser(admin, email, "pw1").Success);
            string user = Login(email, "pw1").Cookie;
            GuidResult share = Post<GuidResult>("PeerAddShare", "peeraddshare", admin, "Name", "docs", "PathLocation", "/docs", "IsDir", "true",
                "Memo", "", "Password", "", "WillExpire", "false", "Minutes", "0", "FileSize", "0");
            Assert.True(share.Success, share.Reason);
            Result acl = Post<Result>("PeerAddShareACL", "peeraddshareacl", admin, "UserEmail", email, "ShareGuid", share.Guid.ToString(),
                "CanRead", "true", "CanWrite", "false", "CanDelete", "false", "Password", "", "ExpireMinutes", "0");
            Assert.True(acl.Success, acl.Reason);

            Assert.Equal("docs", Assert.Single(Post<PeerReceivedResult>("PeerEnumShareReceived", "peerenumsharereceived", user, "UserEmail", email).ACLList).ShareName);
            Assert.Single(Post<PeerReceivedResult>("PeerEnumShareReceived", "peerenumsharereceived", user).ACLList);
            PeerReceivedResult anyone = Post<PeerReceivedResult>("PeerEnumShareReceived", "peerenumsharereceived", null, "UserEmail", email);
            Assert.False(anyone.Success);
            Assert.Null(anyone.ACLList);
            Assert.False(Post<PeerReceivedResult>("PeerEnumShareReceived", "peerenumsharereceived", NewTenant(NewEmail("zed"), 5), "UserEmail", email).Success);

            // The share's ticket admits the look-up without a sign-in. Mono's UriTemplate cuts a query value at its '=', which
            // every such ticket ends with, so peertoken is called in this process.
            string ticket = AccessTicket.GetPeerShareTicket(new Guid(acl.Context), DateTime.Now);
            LoginResult byTicket = new WcfWebService.Service1().PeerGetToken(ticket, email);
            Assert.True(byTicket.Success, byTicket.Reason);
        }

        [Fact]
        public void ReportChangeTakesAnAccountsIdForTheTokenWithTheSystemTokenOnly()
        {
            string email = NewEmail("ann");
            NewTenant(email, 5);
            Guid tenant = UserTable.GetUserByEmail(email).DomainId;
            long used = QuotaTable.GetUserQuota(tenant).Used;
            string body = Body("ReportChange", "AddOrDelete", "true", "path", "/a.txt", "OldSize", "0", "NewSize", "100");

            WcfClientLibBase client = new WcfClientLibBase();
            client.x_glad_token = tenant.ToString();
            QuotaResult byId = client.HttpPost(m_Server.BaseUrl + "usermgmt.svc/reportchange", body, typeof(QuotaResult), "ReportChangeResult") as QuotaResult;
            Assert.False(byId.Success);
            Assert.Equal(used, QuotaTable.GetUserQuota(tenant).Used);

            client.x_glad_sys_token = AccessTicket.GetSystemToken("test");
            QuotaResult bySystem = client.HttpPost(m_Server.BaseUrl + "usermgmt.svc/reportchange", body, typeof(QuotaResult), "ReportChangeResult") as QuotaResult;
            Assert.True(bySystem.Success, bySystem.Reason);
            Assert.Equal(used + 100, QuotaTable.GetUserQuota(tenant).Used);
        }

        [Fact]
        public void MetaIsKeptPerUserAndOnlyTheTenantsAdminReachesAnothers()
        {
            string adminEmail = NewEmail("ann");
            string admin = NewTenant(adminEmail, 5);
            string email = NewEmail("carl");
            Assert.True(CreateUser(admin, email, "pw1").Success);
            string user = Login(email, "pw1").Cookie;

            Assert.True(Post<Result>("PutMeta", "putmeta", admin, "DomainUser", email, "Name", "color", "Value", "blue", "Tag", "prefs").Success);
            MetaResult own = Post<MetaResult>("GetMeta", "getmeta", user, "Name", "color", "Tag", "prefs");
            Assert.Equal("blue", Assert.Single(own.MetaList).Value);

            Assert.Equal("ACCESS_DENIED", Post<MetaResult>("GetMeta", "getmeta", user, "DomainUser", adminEmail, "Tag", "acct_info").Reason);
            Assert.Equal("ACCESS_DENIED", Post<Result>("PutMeta", "putmeta", NewTenant(NewEmail("zed"), 5), "DomainUser", email, "Name", "color", "Value", "red", "Tag", "prefs").Reason);

            Assert.Equal("NOT_FOUND", Post<Result>("DeleteMeta", "deletemeta", user, "Name", "color", "Tag", "prefs", "Value", "red").Reason);
            Assert.True(Post<Result>("DeleteMeta", "deletemeta", user, "Name", "color", "Tag", "prefs").Success);
            Assert.Empty(Post<MetaResult>("GetMeta", "getmeta", user, "Name", "color", "Tag", "prefs").MetaList);
        }

        [Fact]
        public void AccountInfoOfTheRootAdminIsTheTenantsAndUsersKeepTheirOwn()
        {
            string admin = NewTenant(NewEmail("ann"), 7);
            MetaResult tenant = Post<MetaResult>("GetAccountInfo", "getacctinfo", admin);
            Assert.Contains(tenant.MetaList, nv => nv.Name == "UserPlan" && nv.Value == "7");

            string email = NewEmail("carl");
            Assert.True(CreateUser(admin, email, "pw1").Success);
            string user = Login(email, "pw1").Cookie;
            string phone = Convert.ToBase64String(Encoding.UTF8.GetBytes("Phone\n555\n"));
            Assert.True(Post<Result>("SetAccountInfo", "setacctinfo", user, "AcctInfo", phone).Success);
            Assert.Equal("555", Assert.Single(Post<MetaResult>("GetAccountInfo", "getacctinfo", user).MetaList).Value);
            Assert.DoesNotContain(Post<MetaResult>("GetAccountInfo", "getacctinfo", admin).MetaList, nv => nv.Name == "Phone");
        }

        [Fact]
        public void RequestBodiesOfTheWrongShapeGetTheOperationsAnswer()
        {
            WcfClientLibBase client = new WcfClientLibBase();
            LoginResult nested = client.HttpPost(m_Server.BaseUrl + "usermgmt.svc/weblogin",
                "<WebLogin xmlns=\"http://tempuri.org/\"><username><x/></username></WebLogin>", typeof(LoginResult), "WebLoginResult") as LoginResult;
            Assert.False(nested.Success);
            LoginResult otherWrapper = client.HttpPost(m_Server.BaseUrl + "usermgmt.svc/weblogin",
                Body("Login", "username", "a@example.com", "password", "x"), typeof(LoginResult), "WebLoginResult") as LoginResult;
            Assert.False(otherWrapper.Success);

            string email = NewEmail("ann");
            NewTenant(email, 5);
            Assert.True(Login(email, "Secret1").Success);
        }

        [Fact]
        public void CallsWithoutOrWithABadTokenAreRefused()
        {
            Assert.Equal("NO_TOKEN", Get<EnumUserResult>("enumuser?noroot=false", "EnumUserResult", null).Reason);
            Assert.Equal("INVALID_TOKEN", Get<EnumUserResult>("enumuser?noroot=false", "EnumUserResult", "bad" + AccessTicket.GetSystemToken("x")).Reason);
            string forged = AccessTicket.Encrypt(Guid.NewGuid().ToString(), 1);
            Assert.Equal("INVALID_TOKEN", Post<Result>("PutMeta", "putmeta", forged, "Name", "a", "Value", "b", "Tag", "prefs").Reason);
        }
    }
}
