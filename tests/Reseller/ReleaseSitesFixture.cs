using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using FileServerSuite.Tests.Libs;
using FileServerSuite.Tests.Server;
using FileServerSuite.Tests.User;
using user;
using Xunit;

namespace FileServerSuite.Tests.Reseller
{
    // The release sites of both brands, the staff list and the documentation site, started with 026_reseller/start.sh
    // on free loopback ports with a fresh database and the test run's registry folder. Their S3 is moto's S3 server,
    // their build server the folder RESELLER_BUILDS (served by the same nginx), which holds one build of each brand.
    public class ReleaseSitesFixture : CoreDbFixture, IDisposable
    {
        public readonly int Port = LoopbackPort.Free(), S3Port = LoopbackPort.Free();
        public readonly string BaseUrl, S3Url;
        public readonly string Run = Path.Combine(Path.GetTempPath(), "suite-releases-test-" + Guid.NewGuid().ToString("N"));
        public readonly string AdminToken, UserToken;
        readonly Process m_Moto;

        public ReleaseSitesFixture()
        {
            BaseUrl = "http://127.0.0.1:" + Port + "/";
            S3Url = "http://127.0.0.1:" + S3Port + "/";
            m_Moto = Process.Start(new ProcessStartInfo("moto_server", "-H 127.0.0.1 -p " + S3Port) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true });
            m_Moto.OutputDataReceived += (s, e) => { };
            m_Moto.ErrorDataReceived += (s, e) => { };
            m_Moto.BeginOutputReadLine();
            m_Moto.BeginErrorReadLine();
            for (int i = 0; ; i++)
            {
                try
                {
                    S3Put("releases", null);
                    break;
                }
                catch (WebException) when (i < 60)
                {
                    Thread.Sleep(500);
                }
            }
            S3Put("lannolix-releases", null);
            // The second brand's keys and bucket, kept as its UPDATEAWSCREDENTIALS page keeps them.
            foreach (string[] s in new[] { new[] { "AwsAccessKeyId", "AKIDTEST" }, new[] { "AwsSecretAccessKey", "secret" }, new[] { "AwsBucketName", "lannolix-releases" } })
                ClusterSettings.AddOrUpdateSetting(AccessTicket.Encrypt(s[0], EncryptOption.IncludeTrailingNull), AccessTicket.Encrypt(s[1], EncryptOption.IncludeTrailingNull), "cluster_factory");

            // A build of each brand on the build server: build<server>_<client>_<mac>/, the installers, the PDBs.
            string builds = Path.Combine(Run, "builds");
            Files(Path.Combine(builds, "tallanor", "build5084.40442_9.2.2429.40436_9.2.40434"), "build5084.zip", "upgrade5084.zip", "installEntGUI5084.exe",
                "WClientInstaller_9.2.2429.40436.exe", "SAgentInstaller_9.2.2429.40436.exe", "MacClient.8_9.2.40434.dmg", "MacClient.9_9.2.40434.dmg", "windowspkg.zip");
            Files(Path.Combine(builds, "tallanor", "install"), "installEntGUI.exe", "installEntCon.exe");
            Files(Path.Combine(builds, "pdbs"), "gcpdb5084.40442.zip", "gcpdb10388.57033.zip");
            Files(Path.Combine(builds, "pdbs", "9.2.2429.40436"), "pdb2429.zip");
            Files(Path.Combine(builds, "lannolix", "build10388.57033_4.0.1234.0_1.2.3"), "build10388.zip", "upgrade10388.zip", "installEntGUI10388.exe",
                "WClientInstaller_4.0.1234.0.exe", "SAgentInstaller_4.0.1234.0.exe", "MacClient.8_1.2.3.dmg", "MacClient.9_1.2.3.dmg", "windowspkg.zip");
            Files(Path.Combine(builds, "pdbs", "4.0.1234.0"), "pdb1234.zip");

            Assert.True(FenlaLix.RegisterAdminUser("Ann", "Admin", "admin-" + Port + "@corp.example", "AdminPass1", "Org", null).Success);
            DBUser admin = UserTable.GetUserByEmail("admin-" + Port + "@corp.example");
            AdminToken = AccessTicket.GetIdentityTicketToken(0, admin.UserGuid);
            string member = "member-" + Port + "@corp.example";
            Assert.True(FenlaLix.CreateUserEx(Guid.NewGuid(), "Bob", "User", member, "Secret#1", admin.DomainId, false, "").Success);
            UserToken = AccessTicket.GetIdentityTicketToken(0, UserTable.GetUserByEmail(member).UserGuid);

            string output = RunScript("start.sh");
            if (!output.Contains("reseller sites on "))
                throw new Exception("026_reseller/start.sh: " + output);
        }

        static void Files(string folder, params string[] names)
        {
            Directory.CreateDirectory(folder);
            foreach (string name in names)
                File.WriteAllText(Path.Combine(folder, name), "content of " + name);
        }

        // A bucket (key null) or an object of moto's S3 server.
        public string S3Put(string bucket, string key, string content = "")
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(S3Url + bucket + (key == null ? "" : "/" + key));
            req.Method = "PUT";
            byte[] body = Encoding.UTF8.GetBytes(content);
            req.ContentLength = body.Length;
            using (Stream s = req.GetRequestStream())
                s.Write(body, 0, body.Length);
            using (WebResponse resp = req.GetResponse())
                return new StreamReader(resp.GetResponseStream()).ReadToEnd();
        }

        public string S3Get(string bucket, string key)
        {
            using (WebClient client = new WebClient())
                return client.DownloadString(S3Url + bucket + "/" + key);
        }

        // A browser on a site folder, signed in as a tenant admin, a plain user or nobody.
        public WebFormsClient Browser(string site, string token = null)
        {
            WebFormsClient web = new WebFormsClient(BaseUrl + site);
            if (token != null)
                web.Cookies.Add(new Cookie("y-glad-token", token, "/", "127.0.0.1"));
            return web;
        }

        string RunScript(string script)
        {
            ProcessStartInfo start = new ProcessStartInfo("sh", Path.Combine(ServerFixture.RepoRoot, "026_reseller", script))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.EnvironmentVariables["RESELLER_PORT"] = Port.ToString();
            start.EnvironmentVariables["RESELLER_FASTCGI_PORT"] = LoopbackPort.Free().ToString();
            start.EnvironmentVariables["RESELLER_DB"] = DatabaseName;
            start.EnvironmentVariables["RESELLER_RUN"] = Run;
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = CoreTestEnvironment.RegistryFolder;
            start.EnvironmentVariables["AWS_ENDPOINT_URL_S3"] = S3Url;
            using (Process p = Process.Start(start))
            {
                string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        public new void Dispose()
        {
            RunScript("stop.sh");
            try
            {
                m_Moto.Kill();
            }
            catch (InvalidOperationException)
            {
            }
            base.Dispose();
        }
    }

    [CollectionDefinition("ReleaseSites")]
    public class ReleaseSitesCollection : ICollectionFixture<ReleaseSitesFixture>
    {
    }
}
