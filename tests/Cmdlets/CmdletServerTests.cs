using System;
using System.IO;
using System.Linq;
using FileServerSuite.Tests.Server;
using user;
using Xunit;

namespace FileServerSuite.Tests.Cmdlets
{
    // The cmdlets in pwsh against the server web app and its namespace service (<server>/namespace/n.svc), one
    // test a job. The tenant and its admin are made in the server's database through the sign-up call; the tenant's
    // home storage is a file-server folder, as the cluster admin sets it.
    [Collection("Server")]
    public class CmdletServerTests
    {
        readonly string server;
        readonly ServerFixture fixture;

        public CmdletServerTests(ServerFixture fixture)
        {
            this.fixture = fixture;
            // NormalizeServerUrl adds "http://" and "/namespace/n.svc/".
            server = fixture.BaseUrl.Replace("http://", "").TrimEnd('/');
        }

        // The script's output is the failure message, so a failing test shows what the service answered.
        static void Expect(string output, Func<string, bool> line)
        {
            string[] lines = output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.TrimEnd('\r')).ToArray();
            Assert.True(lines.Any(line), output);
        }

        static void Expect(string output, string line)
        {
            Expect(output, l => l == line);
        }

        static string NewEmail()
        {
            return "c" + Guid.NewGuid().ToString("N").Substring(0, 10) + "@test.example";
        }

        static string NewFolder()
        {
            string root = Path.Combine(Path.GetTempPath(), "cmdlet-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            return root;
        }

        // A tenant admin whose tenant's home storage is the folder root; returns the tenant's id.
        static Guid NewTenant(string adminEmail, string password, out string root)
        {
            Result r = FenlaLix.RegisterAdminUser("Ann", "Admin", adminEmail, password, "Org", null);
            Assert.True(r.Success, r.Reason);
            Guid tenant = UserTable.GetUserByEmail(adminEmail).DomainId;
            root = NewFolder();
            ClusterSettings.AddOrUpdateUserSetting(tenant, Common.HomeStorageServiceString, ServerFixture.FileServerHome(root), ClusterSettings.service_storage);
            return tenant;
        }

        static Guid NewTenant(string adminEmail, string password)
        {
            string root;
            return NewTenant(adminEmail, password, out root);
        }

        string Login(string email, string password, string variable = "$t")
        {
            return variable + " = (Get-GceLogin " + email + " '" + password + "' " + server + ").Cookie\n";
        }

        [Fact]
        public void ServerHello_SignIn_WrongPasswordRefused_DriveSignsIn()
        {
            string email = NewEmail();
            NewTenant(email, "Pass#1234");
            string output = Pwsh.Run(@"
'hello=' + (Get-GceServerHello " + server + @")
$ok = Get-GceLogin " + email + " 'Pass#1234' " + server + @"
'login=' + $ok.Success + ',' + ($ok.Cookie -ne '') + ',' + $ok.User.Email
$bad = Get-GceLogin " + email + " wrong " + server + @"
'wrong=' + $bad.Success
'fullurl=' + (Get-GceLogin " + email + " 'Pass#1234' " + server + @"/namespace/n.svc).Success
$d = New-PSDrive -Name C1 -PSProvider CloudDriveProvider -Root / -Username " + email + " -Password 'Pass#1234' -ServerURL " + server + @"
'drive=' + ($d.Token -ne $null -and $d.Token -ne '')");
            Expect(output, l => l.StartsWith("hello=") && l.Length > "hello=".Length);
            Expect(output, "login=True,True," + email);
            Expect(output, "wrong=False");
            // The service's own address, without its last slash, names the same service.
            Expect(output, "fullurl=True");
            Expect(output, "drive=True");
        }

        [Fact]
        public void CreateListAndRemoveFolder()
        {
            string email = NewEmail(), root;
            NewTenant(email, "Pass#1234", out root);
            string output = Pwsh.Run(Login(email, "Pass#1234") + @"
'add=' + (Add-GceDir 'new docs' $t " + server + @").Success
'list=' + (((Get-GceDir '' $t " + server + @").Contents | Where-Object { $_.IsFolder } | ForEach-Object { $_.Key }) -join ',')
'remove=' + (Remove-GceDir 'new docs' $t " + server + @").Success
'after=' + (((Get-GceDir '' $t " + server + @").Contents | ForEach-Object { $_.Key }) -join ',')
$bad = Get-GceDir '' bogus " + server + @"
'bad=' + $bad.Success + ',' + $bad.Reason");
            Expect(output, "add=True");
            Expect(output, l => l.StartsWith("list=") && l.Substring(5).Split(',').Contains("new docs"));
            Expect(output, "remove=True");
            Expect(output, l => l.StartsWith("after=") && !l.Substring(6).Split(',').Contains("new docs"));
            // A refused listing still reads as a result (its reply has no null list).
            Expect(output, "bad=False,INVALID_TICKET");
            Assert.False(Directory.Exists(Path.Combine(root, "new docs")));
        }

        [Fact]
        public void UploadAndDownloadFileSessions()
        {
            string email = NewEmail(), root;
            NewTenant(email, "Pass#1234", out root);
            File.WriteAllText(Path.Combine(root, "b.txt"), "hello cmdlets");
            string output = Pwsh.Run(Login(email, "Pass#1234") + @"
$u = Get-GceUploadFileSession 'a.txt' $t " + server + @"
'upload=' + $u.Success
$d = Get-GceDownloadFileSession 'b.txt' $t " + server + @"
'download=' + $d.Success
# The session's address names the server's host; its path is the storage node's download.
'content=' + (Invoke-WebRequest -UseBasicParsing ('" + fixture.BaseUrl.TrimEnd('/') + @"' + ([Uri]$d.Url).PathAndQuery)).Content
$m = Get-GceDownloadFileSession 'missing.txt' $t " + server + @"
'missing=' + $m.Success
$n = Get-GceUploadFileSession 'a.txt' wrongtoken " + server + @"
'notoken=' + $n.Success");
            Expect(output, "upload=True");
            Expect(output, "download=True");
            Expect(output, "content=hello cmdlets");
            Expect(output, "missing=False");
            Expect(output, "notoken=False");
        }

        [Fact]
        public void FileAndFolderOperations_PublicLink()
        {
            string email = NewEmail(), root;
            NewTenant(email, "Pass#1234", out root);
            Directory.CreateDirectory(Path.Combine(root, "docs"));
            File.WriteAllText(Path.Combine(root, "docs", "a.txt"), "a");
            string output = Pwsh.Run(Login(email, "Pass#1234") + @"
'copy=' + (Copy-GceFile docs/a.txt docs/b.txt $t " + server + @").Success
'move=' + (Move-GceFile docs/b.txt docs/c.txt $t " + server + @").Success
'rename=' + (Rename-GceFile docs/c.txt d.txt $t " + server + @").Success
'copyfolder=' + (Copy-GceFolder docs docs2 $t " + server + @").Success
'movefolder=' + (Move-GceFolder docs2 docs3 $t " + server + @").Success
'remove=' + (Remove-GceFile docs/a.txt $t " + server + @").Success
$l = Get-GceFilePublicUrl docs/d.txt $t " + server + @"
'link=' + $l.Success + ',' + $l.Context
'nolink=' + (Get-GceFilePublicUrl docs/none.txt $t " + server + @").Reason");
            foreach (string job in new[] { "copy", "move", "rename", "copyfolder", "movefolder", "remove" })
                Expect(output, job + "=True");
            // (A file's side streams are files "name:stream" here.)
            Func<string, string[]> files = dir => Directory.GetFiles(Path.Combine(root, dir)).Select(Path.GetFileName).Where(n => !n.Contains(":")).OrderBy(n => n).ToArray();
            Assert.Equal(new[] { "d.txt" }, files("docs"));
            Assert.Equal(new[] { "a.txt", "d.txt" }, files("docs3"));
            Expect(output, l => l.StartsWith("link=True,") && ClusterSettings.GetSingleSetting(l.Substring(10), Common.PublicUrl).StartsWith("/docs/d.txt\n"));
            Expect(output, "nolink=NOT_FOUND");
        }

        [Fact]
        public void TenantAdminCreatesUser_TenantUsersAreListed_UserPlanHolds()
        {
            string admin = NewEmail(), email = NewEmail();
            Guid tenant = NewTenant(admin, "Pass#1234");
            ClusterSettings.AddOrUpdateUserSetting(tenant, "UserPlan", "2", "acct_info");
            string output = Pwsh.Run(Login(admin, "Pass#1234") + @"
$n = New-GceUser " + tenant + " Bob User " + email + @" 'Bob#12345' 1 $true $false $false $false $t " + server + @"
'new=' + $n.Success + ',' + ($n.Guid -ne [Guid]::Empty)
'third=' + (New-GceUser " + tenant + " Cy User " + NewEmail() + @" 'Cy#123456' 1 $true $false $false $false $t " + server + @").Reason
'users=' + (((Get-GceTenantUsers " + tenant + " $t " + server + @").UserList | ForEach-Object { $_.Email } | Sort-Object) -join ',')
'bob=' + (Get-GceLogin " + email + " 'Bob#12345' " + server + @").Success");
            Expect(output, "new=True,True");
            // The tenant's user plan is two users.
            Expect(output, "third=USER_PLAN_EXCEED");
            Expect(output, "users=" + string.Join(",", new[] { admin, email }.OrderBy(e => e, StringComparer.OrdinalIgnoreCase)));
            Expect(output, "bob=True");
        }

        [Fact]
        public void TenantAdminManagesAUser_UserCannotManageOthers()
        {
            string admin = NewEmail(), email = NewEmail();
            Guid tenant = NewTenant(admin, "Pass#1234");
            Result r = FenlaLix.CreateUser(tenant, UserTable.GetUserByEmail(admin).UserGuid, "Bob", "User", email, "Bob#12345", false, true,
                new System.Collections.Generic.List<NamedValue>(), false, false, false);
            Assert.True(r.Success, r.Reason);
            string bob = r.Context;
            string output = Pwsh.Run(Login(admin, "Pass#1234") + Login(email, "Bob#12345", "$b") + @"
'name=' + (Set-GceUserName " + bob + " Robert Roe $t " + server + @").Success
'info=' + (Get-GceUserInfo " + bob + " $t " + server + @").FirstName
'plan=' + (Set-GceUserStoragePlanGB " + bob + " 3 $t " + server + @").Success
'bobreset=' + (Reset-GceUserPassword " + admin + " 'Own#12345' $b " + server + @").Reason
'reset=' + (Reset-GceUserPassword " + email + " 'New#12345' $t " + server + @").Success
'newpwd=' + (Get-GceLogin " + email + " 'New#12345' " + server + @").Success
'guest=' + (Add-GceGuestUser " + tenant + " Gus Guest " + NewEmail() + @" 'Gus#12345' $false $t " + server + @").Reason");
            Expect(output, "name=True");
            Expect(output, "info=Robert");
            Expect(output, "plan=True");
            Expect(output, "bobreset=ACCESS_DENIED");
            Expect(output, "reset=True");
            Expect(output, "newpwd=True");
            // The tenant has no user plan, so no guest allowance.
            Expect(output, "guest=EXCEED_QUOTA");
            Assert.Equal(3, QuotaTable.GetUserQuota(new Guid(bob)).Quota);

            output = Pwsh.Run(Login(admin, "Pass#1234") + @"
'disable=' + (Set-GceDisableUser " + bob + " $t " + server + @").Success
'disabled=' + (Get-GceLogin " + email + " 'New#12345' " + server + @").Success
'enable=' + (Set-GceEnableUser " + bob + " $t " + server + @").Success
'remove=' + (Remove-GceUser " + bob + " $true $t " + server + @").Success
'gone=' + (Get-GceLogin " + email + " 'New#12345' " + server + @").Success");
            Expect(output, "disable=True");
            Expect(output, "disabled=False");
            Expect(output, "enable=True");
            Expect(output, "remove=True");
            Expect(output, "gone=False");
        }

        [Fact]
        public void ClusterAdminProvisionsATenant_TenantAdminMayNot()
        {
            string cluster = NewEmail(), admin = NewEmail(), newAdmin = NewEmail(), guest = NewEmail();
            NewTenant(cluster, "Root#1234");
            ClusterSettings.AddOrUpdateSetting("default_admin_id", UserTable.GetUserByEmail(cluster).UserGuid.ToString(), "default_domain_auth");
            string store = NewFolder();
            string output = Pwsh.Run(Login(cluster, "Root#1234", "$c") + @"
$cfg = Get-GceLocalStorageConfig " + store + @" filesvr pw $false
$n = New-GceTenant Org2 Tom Admin " + admin + @" 'Tom#12345' 5 10 '2030-01-01' $cfg $c " + server + @"
'tenant=' + $n.Success
$id = '' + $n.Guid
" + Login(admin, "Tom#12345") + @"
'dir=' + (Add-GceDir docs $t " + server + @").Success
'denied=' + (Set-GceTenantUserPlan $id 50 $t " + server + @").Reason
'userplan=' + (Set-GceTenantUserPlan $id 7 $c " + server + @").Success
'storageplan=' + (Set-GceTenantStoragePlan $id 20 $c " + server + @").Success
'rights=' + (Set-GceTenantAdminRightsEx $id $false $true $true $true $true $true $true $c " + server + @").Success
$info = (Get-GceTenantInfo $id $c " + server + @").Tenants[0]
'info=' + $info.UserPlan + ',' + $info.Quota
'guest=' + (Add-GceGuestUser $id Gus Guest " + guest + @" 'Gus#12345' $false $t " + server + @").Success
'guests=' + (((Get-GceTenantGuestUsers $id $t " + server + @").UserList | ForEach-Object { $_.Email }) -join ',')
'email=' + (Set-GceTenantAdminEmail $id " + newAdmin + @" $c " + server + @").Success
'node=' + (Add-GceWorkerNode node1 " + fixture.BaseUrl + @" " + fixture.BaseUrl + @" $true $c " + server + @").Success
'nodedenied=' + (Add-GceWorkerNode node2 http://10.0.0.1 http://10.0.0.1 $true $t " + server + @").Reason
'expire=' + (Set-GceTenantExpirationTime $id '2001-01-01' $c " + server + @").Success
'expired=' + (Get-GceLogin " + newAdmin + " 'Tom#12345' " + server + @").Success
'delete=' + (Remove-GceTenant $id $c " + server + @").Success
'tenants=' + (((Get-GceTenants $c " + server + @").Tenants | Where-Object { $_.DomainId -eq $id }).Count)");
            Expect(output, "tenant=True");
            Expect(output, "dir=True");
            Assert.True(Directory.Exists(Path.Combine(store, "docs")));
            Expect(output, "denied=ACCESS_DENIED");
            Expect(output, "userplan=True");
            Expect(output, "storageplan=True");
            Expect(output, "rights=True");
            Expect(output, "info=7,20");
            Expect(output, "guest=True");
            Expect(output, "guests=" + guest);
            Expect(output, "email=True");
            Expect(output, "node=True");
            Assert.StartsWith(fixture.BaseUrl.TrimEnd('/') + ";" + fixture.BaseUrl.TrimEnd('/') + "/namespace/n.svc/;", ClusterSettings.GetSingleSetting("node1", Common.WORKER_NODES));
            Expect(output, "nodedenied=ACCESS_DENIED");
            Expect(output, "expire=True");
            Expect(output, "expired=False");
            Expect(output, "delete=True");
            Expect(output, "tenants=0");
        }

        [Fact]
        public void TeamFolderAndItsPermissions()
        {
            string admin = NewEmail(), email = NewEmail(), root;
            Guid tenant = NewTenant(admin, "Pass#1234", out root);
            Result r = FenlaLix.CreateUser(tenant, UserTable.GetUserByEmail(admin).UserGuid, "Bob", "User", email, "Bob#12345", false, true,
                new System.Collections.Generic.List<NamedValue>(), false, false, false);
            Assert.True(r.Success, r.Reason);
            string output = Pwsh.Run(Login(admin, "Pass#1234") + Login(email, "Bob#12345", "$b") + @"
'add=' + (Add-GceTenantTeamFolder " + tenant + @" Team $false $false $false $t " + server + @").Success
'grant=' + (Add-GceTenantTeamFolderUser -TenantId " + tenant + " -TeamFolderName Team -UserGuid " + r.Context + @" -Owner $false -CanRead $true -CanWrite $true -LoginToken $t -ServerUrl " + server + @").Success
$tf = (Get-GceTeamFolders " + tenant + " $t " + server + @").ShareList[0]
'folders=' + $tf.ShareName
'sharing=' + $tf.EnableSharing
'perm=' + (((Get-GceTeamFolderPermission $tf.ShareUid $t " + server + @").ACLList | ForEach-Object { '' + $_.UserUid + '/' + $_.CanWrite }) -join ',')
'users=' + (((Get-GceTenantTeamFolderUsers " + tenant + " Team $t " + server + @").ACLList | ForEach-Object { $_.UserUid }) -join ',')
'mkdir=' + (Add-GceDir Team/plans $b " + server + @").Success
'revoke=' + (Remove-GceTenantTeamFolderUser -TenantId " + tenant + " -TeamFolderName Team -UserGuid " + r.Context + @" -LoginToken $t -ServerUrl " + server + @").Success
'after=' + (((Get-GceDir '' $b " + server + @").Contents | ForEach-Object { $_.Key }) -join ',')
'regrant=' + (Add-GceTenantTeamFolderUser " + tenant + " Team " + r.Context + @" $false $true $false $t " + server + @").Success
'remove=' + (Remove-GceTenantTeamFolder " + tenant + " Team $t " + server + @").Success
'left=' + @((Get-GceTeamFolders " + tenant + " $t " + server + @").ShareList).Count");
            Expect(output, "add=True");
            Expect(output, "grant=True");
            Expect(output, "folders=Team");
            // Added without DisableShare, so sharing is on.
            Expect(output, "sharing=True");
            Expect(output, "perm=" + r.Context + "/True");
            Expect(output, "users=" + r.Context);
            Expect(output, "mkdir=True");
            Assert.True(Directory.Exists(Path.Combine(root, "Team", "plans")));
            Expect(output, "revoke=True");
            Expect(output, l => l.StartsWith("after=") && !l.Contains("Team"));
            // Positional arguments bind in order, each right at its own Position.
            Expect(output, "regrant=True");
            Expect(output, "remove=True");
            Expect(output, "left=0");
        }

        [Fact]
        public void UserStorages_VersionedFolder()
        {
            string admin = NewEmail(), email = NewEmail(), root;
            Guid tenant = NewTenant(admin, "Pass#1234", out root);
            Result r = FenlaLix.CreateUser(tenant, UserTable.GetUserByEmail(admin).UserGuid, "Bob", "User", email, "Bob#12345", false, true,
                new System.Collections.Generic.List<NamedValue>(), false, false, false);
            Assert.True(r.Success, r.Reason);
            string ext = NewFolder(), own = NewFolder();
            string output = Pwsh.Run(Login(admin, "Pass#1234") + Login(email, "Bob#12345", "$b") + @"
'attach=' + (Add-GceUserStorage Ext (Get-GceLocalStorageConfig " + ext + @" filesvr pw $false) $b " + server + @").Success
'extdir=' + (Add-GceDir Ext/x $b " + server + @").Success
'detach=' + (Remove-GceUserStorage Ext $b " + server + @").Success
'versioned=' + (Add-GceVersionFolderForUser " + r.Context + @" Versions $t " + server + @").Success
'verdir=' + (Add-GceDir Versions/v1 $b " + server + @").Success
'own=' + (Set-GceUserStorageConfig " + r.Context + " (Get-GceLocalStorageConfig " + own + @" filesvr pw $false) $t " + server + @").Success
'owndir=' + (Add-GceDir mine $b " + server + @").Success
'root=' + (((Get-GceDir '' $b " + server + @").Contents | ForEach-Object { $_.Key }) -join ',')");
            Expect(output, "attach=True");
            Expect(output, "extdir=True");
            Assert.True(Directory.Exists(Path.Combine(ext, "x")));
            Expect(output, "detach=True");
            Expect(output, "versioned=True");
            Expect(output, "verdir=True");
            Assert.Single(Directory.GetDirectories(root, "v1", SearchOption.AllDirectories));
            Expect(output, "own=True");
            Expect(output, "owndir=True");
            Assert.True(Directory.Exists(Path.Combine(own, "mine")));
            Expect(output, l => l.StartsWith("root=") && l.Contains("mine") && l.Contains("Versions") && !l.Contains("Ext"));
        }

        [Fact]
        public void DataAtRestEncryption_Groups_WebTicket_NodePerformance_Directory()
        {
            // One tenant keeps encryption on, the other turns it off again (the settings are read once, after the script).
            string admin = NewEmail(), other = NewEmail();
            Guid tenant = NewTenant(admin, "Pass#1234"), off = NewTenant(other, "Pass#1234");
            string group = Guid.NewGuid().ToString();
            GladGroupMgr.AddOrUpdateGroup(tenant, group, "Staff\n" + UserTable.GetUserByEmail(admin).UserGuid);
            string output = Pwsh.Run(Login(admin, "Pass#1234") + Login(other, "Pass#1234", "$o") + @"
'dare=' + (Set-GceEnableDARE 'dare#pw' $t " + server + @").Success
'otherdare=' + (Set-GceEnableDARE 'other#pw' $o " + server + @").Success
'undare=' + (Set-GceDisableDARE $o " + server + @").Success
$g = Get-GceGroupInfoById " + group + " $t " + server + @"
'group=' + $g.Success + ',' + $g.Group.GroupName + ',' + $g.Group.Users
'nogroup=' + (Get-GceGroupInfoById nothing $t " + server + @").Reason
'ticket=' + (Get-GceWebTicket anything $t " + server + @").Reason
'perf=' + (Get-GceNodePerformance $t " + server + @").Success
'ad=' + (Set-GceTenantActiveDirectory " + tenant + @" 127.0.0.1:1 admin pw corp.example $false $false '' $t " + server + @").Success
'import=' + (Add-GceAdUserByUPNWithHomeDirectory someone@corp.example $false $t " + server + @").Reason");
            Expect(output, "dare=True");
            Expect(output, "otherdare=True");
            Expect(output, "undare=True");
            Func<Guid, bool> encrypted = id =>
            {
                VelteZoDescriptor d = new VelteZoDescriptor();
                d.fromXml(ClusterSettings.GetSingleUserSetting(id, Common.HomeStorageServiceString, ClusterSettings.service_storage));
                return d.DataAtRestEncryption;
            };
            Assert.Equal("dare#pw", AccessTicket.Decrypt(ClusterSettings.GetSingleUserSetting(tenant, "DAREPwd", "acct_info"), 1));
            Assert.True(encrypted(tenant));
            Assert.Null(ClusterSettings.GetSingleUserSetting(off, "DAREPwd", "acct_info"));
            Assert.False(encrypted(off));
            Expect(output, "group=True,Staff," + admin);
            Expect(output, "nogroup=NOT_FOUND");
            Expect(output, l => l.StartsWith("ticket=/portal/RawWebAppPage.aspx?t=") && l.Length > 40);
            // The ticket is for the page given.
            Expect(output, l => l.StartsWith("ticket=") && AccessTicket.Decrypt(l.Substring(l.IndexOf("?t=") + 3).Replace(':', '+').Replace('|', '/'), 1).EndsWith("\nanything"));
            Expect(output, "perf=True");
            // No directory answers there: the settings are not kept.
            Expect(output, "ad=False");
            Assert.Null(ClusterSettings.GetSingleUserSetting(tenant, "ldap_endpoint", "ldap"));
            Expect(output, "import=No active Directory(LDAP) setting found.");
        }
    }
}
