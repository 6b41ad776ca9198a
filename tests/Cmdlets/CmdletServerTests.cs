using System;
using System.Linq;
using FileServerSuite.Tests.Server;
using user;
using Xunit;

namespace FileServerSuite.Tests.Cmdlets
{
    // The cmdlets in pwsh against the server web app and its namespace service (<server>/namespace/n.svc), one
    // test a job. The tenant and its admin are made in the server's database through the sign-up call.
    [Collection("Server")]
    public class CmdletServerTests
    {
        readonly string server;

        public CmdletServerTests(ServerFixture fixture)
        {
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

        // A tenant admin; returns the tenant's id.
        static Guid NewTenant(string adminEmail, string password)
        {
            Result r = FenlaLix.RegisterAdminUser("Ann", "Admin", adminEmail, password, "Org", null);
            Assert.True(r.Success, r.Reason);
            return UserTable.GetUserByEmail(adminEmail).DomainId;
        }

        string Login(string email, string password)
        {
            return "$t = (Get-GceLogin " + email + " '" + password + "' " + server + ").Cookie\n";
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
$d = New-PSDrive -Name C1 -PSProvider CloudDriveProvider -Root / -Username " + email + " -Password 'Pass#1234' -ServerURL " + server + @"
'drive=' + ($d.Token -ne $null -and $d.Token -ne '')");
            Expect(output, l => l.StartsWith("hello=") && l.Length > "hello=".Length);
            Expect(output, "login=True,True," + email);
            Expect(output, "wrong=False");
            Expect(output, "drive=True");
        }

        [Fact]
        public void CreateListAndRemoveFolder()
        {
            string email = NewEmail();
            NewTenant(email, "Pass#1234");
            string output = Pwsh.Run(Login(email, "Pass#1234") + @"
'add=' + (Add-GceDir 'new docs' $t " + server + @").Success
'list=' + (((Get-GceDir '' $t " + server + @").Contents | Where-Object { $_.IsFolder } | ForEach-Object { $_.Key }) -join ',')
'remove=' + (Remove-GceDir 'new docs' $t " + server + @").Success
'after=' + (((Get-GceDir '' $t " + server + @").Contents | ForEach-Object { $_.Key }) -join ',')");
            Expect(output, "add=True");
            Expect(output, l => l.StartsWith("list=") && l.Substring(5).Split(',').Contains("new docs"));
            Expect(output, "remove=True");
            Expect(output, l => l.StartsWith("after=") && !l.Substring(6).Split(',').Contains("new docs"));
        }

        [Fact]
        public void UploadAndDownloadFileSessions()
        {
            string email = NewEmail();
            NewTenant(email, "Pass#1234");
            string output = Pwsh.Run(Login(email, "Pass#1234") + @"
$u = Get-GceUploadFileSession 'a.txt' $t " + server + @"
'upload=' + $u.Success
$d = Get-GceDownloadFileSession 'missing.txt' $t " + server + @"
'missing=' + $d.Success
$n = Get-GceUploadFileSession 'a.txt' wrongtoken " + server + @"
'notoken=' + $n.Success");
            Expect(output, "upload=True");
            Expect(output, "missing=False");
            Expect(output, "notoken=False");
        }

        [Fact]
        public void TenantAdminCreatesUser_TenantUsersAreListed()
        {
            string admin = NewEmail(), email = NewEmail();
            Guid tenant = NewTenant(admin, "Pass#1234");
            string output = Pwsh.Run(Login(admin, "Pass#1234") + @"
$n = New-GceUser " + tenant + " Bob User " + email + @" 'Bob#12345' 1 $true $false $false $false $t " + server + @"
'new=' + $n.Success + ',' + ($n.Guid -ne [Guid]::Empty)
'users=' + (((Get-GceTenantUsers " + tenant + " $t " + server + @").UserList | ForEach-Object { $_.Email } | Sort-Object) -join ',')
'bob=' + (Get-GceLogin " + email + " 'Bob#12345' " + server + @").Success");
            Expect(output, "new=True,True");
            Expect(output, "users=" + string.Join(",", new[] { admin, email }.OrderBy(e => e, StringComparer.OrdinalIgnoreCase)));
            Expect(output, "bob=True");
        }
    }
}
