using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using FileServerSuite.Tests.Libs;
using SwiftService;
using user;
using Xunit;

namespace FileServerSuite.Tests.Cmdlets
{
    // The cmdlets that need no namespace service, run in pwsh: the module, the OpenStack cmdlets against the Swift
    // stand-in (stubs/SwiftService), the storage-config builders and the calls that fail before or without a server.
    public class CmdletTests
    {
        static string[] Lines(string output)
        {
            return output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.TrimEnd('\r')).ToArray();
        }

        [Fact]
        public void ModuleImports_CmdletsAndProviderAreThere_ClientHelloAnswersLocally()
        {
            string[] lines = Lines(Pwsh.Run(@"
(Get-Command -Module LorneVan).Count
(Get-PSProvider CloudDriveProvider).Name
Get-GceClientHello
Get-GceClientHello world"));
            Assert.Equal(new[] { "75", "CloudDriveProvider", "Hello", "Hello, world" }, lines);
        }

        [Fact]
        public void OpenStackCmdlets_SignIn_ListAndCreateContainers_RefuseWrongKeyAndToken()
        {
            string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            int port = LoopbackPort.Free();
            SwiftServer server = new SwiftServer(root, port, "alice", "secret");
            server.Start();
            try
            {
                string auth = "http://127.0.0.1:" + port + "/auth/v1.0";
                string output = Pwsh.Run(@"
$t = Get-OpenStackToken " + auth + @" alice secret
'url=' + $t.StorageURL
'before=' + ((Get-OpenStackContainers $t.StorageURL $t.AuthToken) -join ',')
'created=' + (New-OpenStackContainer photos $t.StorageURL $t.AuthToken)
'again=' + (New-OpenStackContainer photos $t.StorageURL $t.AuthToken)
New-OpenStackContainer 'my docs' $t.StorageURL $t.AuthToken | Out-Null
'after=' + ((Get-OpenStackContainers -StorageURL $t.StorageURL -AuthToken $t.AuthToken) -join ',')
try { Get-OpenStackToken " + auth + @" alice wrong } catch { 'wrongkey=' + $_ }
try { Get-OpenStackContainers $t.StorageURL bogus } catch { 'badtoken=' + $_ }");
                string[] lines = Lines(output);
                Assert.Contains("url=http://127.0.0.1:" + port + "/v1/AUTH_alice", lines);
                Assert.Contains("before=", lines);
                Assert.Contains("created=True", lines);
                Assert.Contains("again=True", lines);
                Assert.Contains("after=my docs,photos", lines);
                Assert.Contains(lines, l => l.StartsWith("wrongkey=") && l.Contains("401"));
                Assert.Contains(lines, l => l.StartsWith("badtoken=") && l.Contains("401"));
                Assert.True(Directory.Exists(Path.Combine(root, "alice", "my docs")));
            }
            finally
            {
                server.Stop();
                if (Directory.Exists(root))
                    Directory.Delete(root, true);
            }
        }

        [Fact]
        public void StorageConfigBuilders_WriteTheDescriptorOfEachStorageKind()
        {
            string[] lines = Lines(Pwsh.Run(@"
Get-GceLocalStorageConfig /srv/files bob pw $true
Get-GceLocalStorageConfigPassthrough /srv/files -IsTeamUser $true
Get-GceAmazonStorageConfig AKID sk bucket1 $false
Get-GceOpenStackStorageConfig bob sk cont http://127.0.0.1:1/auth/v1.0 $false
Get-GceOpenStackStoragekeyStoneConfig mount1 tid1 sk cont http://127.0.0.1:1/v2.0 $true -IsPrimary $true -IsTenantId $true
Get-GceAdHomeDirectoryConfig '\\srv\home' bob $true"));
            Assert.Equal(6, lines.Length);
            XElement[] d = lines.Select(l => XElement.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(l)))).ToArray();
            Func<int, string, string> v = (i, name) => (string)d[i].Element(name);

            Assert.Equal(new[] { "/srv/files", "bob", "pw", "9", "true" }, new[] { v(0, "AccessPoint"), v(0, "UserName"), v(0, "SecretKey"), v(0, "ServiceType"), v(0, "DataAtRestEncryption") });
            Assert.Equal(new[] { "8", "SessionImpersonate", "dummy1", "false" }, new[] { v(1, "ServiceType"), v(1, "ImpersonationMode"), v(1, "UserName"), v(1, "DataAtRestEncryption") });
            Assert.Equal(new[] { "9b15b8cf-3299-40f2-92d2-9f4b60235ac1", "AKID", "bucket1", "false" }, new[] { v(2, "Guid"), v(2, "AccessKeyId"), v(2, "Bucket"), v(2, "IsDir") });
            Assert.Equal(new[] { "Tallanor Storage", "bob", "cont", "http://127.0.0.1:1/auth/v1.0" }, new[] { v(3, "Name"), v(3, "AccessKeyId"), v(3, "Bucket"), v(3, "AccessPoint") });
            Assert.Equal(new[] { "mount1", "tenantID::tid1", "tid1", "9", "true" }, new[] { v(4, "Name"), v(4, "AccessKeyId"), v(4, "UserName"), v(4, "ServiceType"), v(4, "DataAtRestEncryption") });
            Assert.Equal(new[] { "^^bob", @"\\srv\home", "SessionImpersonate" }, new[] { v(5, "UserName"), v(5, "AccessPoint"), v(5, "ImpersonationMode") });
        }

        [Fact]
        public void WithoutServer_CallsReportFailure_DriveIsRefused_MalformedGuidStopsBeforeSending()
        {
            string server = "127.0.0.1:" + LoopbackPort.Free();
            string[] lines = Lines(Pwsh.Run(@"
$r = Get-GceLogin ann@example.com pw " + server + @"
'login=' + $r.Success + ',' + ($r.Reason -ne '')
New-PSDrive -Name G -PSProvider CloudDriveProvider -Root / -Username ann@example.com -Password pw -ServerURL " + server + @" -ErrorVariable e -ErrorAction SilentlyContinue | Out-Null
'drive=' + $e[0].FullyQualifiedErrorId + ',' + $e[0].Exception.Message + ',' + (@(Get-PSDrive -PSProvider CloudDriveProvider -ErrorAction SilentlyContinue).Count)
try { Get-GceUserInfo not-a-guid token " + server + @" } catch { 'guid=' + $_.Exception.GetType().Name }"));
            Assert.Contains("login=False,True", lines);
            Assert.Contains(lines, l => l.StartsWith("drive=LoginException") && l.EndsWith(",Login Failed,0"));
            Assert.Contains("guid=FormatException", lines);
        }

        [Fact]
        public void ActiveUserXmlReply_EachUserKeepsItsOwnFields()
        {
            // Get-GceActiveUser reads the service's XML reply (EnumUserResult) through FromXML.
            EnumUserResult reply = new EnumUserResult { Success = true, UserList = new List<SingleUser>() };
            reply.UserList.Add(new SingleUser { FirstName = "Ann", Email = "ann@example.com" });
            reply.UserList.Add(new SingleUser { FirstName = "Bob", Email = "bob@example.com" });
            XmlDocument doc = new XmlDocument();
            using (MemoryStream ms = new MemoryStream())
            {
                new DataContractSerializer(typeof(EnumUserResult)).WriteObject(ms, reply);
                doc.LoadXml(Encoding.UTF8.GetString(ms.ToArray()));
            }

            EnumUserResult read = new EnumUserResult();
            read.FromXML(doc);
            Assert.True(read.Success);
            Assert.Equal(new[] { "Ann ann@example.com", "Bob bob@example.com" }, read.UserList.Select(u => u.FirstName + " " + u.Email));
        }
    }
}
