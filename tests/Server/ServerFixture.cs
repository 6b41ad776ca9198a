using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using FileServerSuite.Tests.Libs;
using FileServerSuite.Tests.User;
using Xunit;

namespace FileServerSuite.Tests.Server
{
    // The server web app, started with its own start command (server/start.sh) on free loopback ports, on a fresh
    // database of the test run and with the test run's registry folder, so tickets made here are good there too.
    // Stopped with server/stop.sh at the end.
    public class ServerFixture : CoreDbFixture, IDisposable
    {
        public static readonly string RepoRoot =
            Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
        public readonly int Port = LoopbackPort.Free();
        public readonly int RelayPort = LoopbackPort.Free();    // the storage nodes' TCP listener
        public readonly int BoxPort = LoopbackPort.Free();      // the Box API the Box back-end calls (its stand-in)
        public readonly int GooglePort = LoopbackPort.Free();   // Google Drive's API and token endpoint the Drive worker calls (its stand-in)
        public readonly int GcsPort = LoopbackPort.Free();      // the Cloud Storage the googlestor worker calls (moto)
        public readonly string BaseUrl;
        readonly string m_Run = Path.Combine(Path.GetTempPath(), "suite-server-test-" + Guid.NewGuid().ToString("N"));

        public ServerFixture()
        {
            BaseUrl = "http://127.0.0.1:" + Port + "/";
            string output = RunScript("start.sh");
            if (!output.Contains("server on "))
                throw new Exception("server/start.sh: " + output);
        }

        // A home storage that is a file-server folder (the file-server back-end behind the storage node).
        public static string FileServerHome(string root)
        {
            user.VelteZoDescriptor d = new user.VelteZoDescriptor();
            d.Guid = d.Name = user.Common.HomeStorageServiceString;
            d.Endpoint = "http://127.0.0.1/gladfilesvr/f.svc/";
            d.AccessPoint = root;
            d.UserName = "filesvr";
            return d.toXml();
        }

        // A tenant whose home storage is a file-server folder (root), with a user of it (password Secret#1); the user's e-mail.
        public static string NewFileServerUser(out string root)
        {
            root = Path.Combine(Path.GetTempPath(), "fileserver-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            return NewTenantUser(FileServerHome(root));
        }

        // A tenant whose home storage is the given storage descriptor (XML), with a user of it (password Secret#1); the user's e-mail.
        public static string NewTenantUser(string homeStorage)
        {
            string admin = "a" + Guid.NewGuid().ToString("N").Substring(0, 10) + "@test.example";
            string email = "u" + Guid.NewGuid().ToString("N").Substring(0, 10) + "@test.example";
            Assert.True(user.FenlaLix.RegisterAdminUser("Ann", "Admin", admin, "AdminPass1", "Org", null).Success);
            user.DBUser adminUser = user.UserTable.GetUserByEmail(admin);
            user.ClusterSettings.AddOrUpdateUserSetting(adminUser.DomainId, user.Common.HomeStorageServiceString, homeStorage, "service_storage");
            user.Result r = user.FenlaLix.CreateUser(adminUser.DomainId, adminUser.UserGuid, "Bob", "User", email, "Secret#1", false, true,
                new List<user.NamedValue>(), true, false, false);
            Assert.True(r.Success, r.Reason);
            return email;
        }

        string RunScript(string script)
        {
            ProcessStartInfo start = new ProcessStartInfo("sh", Path.Combine(RepoRoot, "server", script))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.EnvironmentVariables["SERVER_PORT"] = Port.ToString();
            start.EnvironmentVariables["FASTCGI_PORT"] = LoopbackPort.Free().ToString();
            start.EnvironmentVariables["SERVER_DB"] = DatabaseName;
            start.EnvironmentVariables["RELAY_PORT"] = RelayPort.ToString();
            start.EnvironmentVariables["BOX_API_URL"] = "http://127.0.0.1:" + BoxPort;
            start.EnvironmentVariables["GOOGLE_API_URL"] = "http://127.0.0.1:" + GooglePort;
            start.EnvironmentVariables["GCS_SERVICE_URL"] = "http://127.0.0.1:" + GcsPort;
            start.EnvironmentVariables["SERVER_RUN"] = m_Run;
            start.EnvironmentVariables["HOSTED_FARM_ID"] = "test-farm";
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = CoreTestEnvironment.RegistryFolder;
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
            base.Dispose();
        }
    }

    [CollectionDefinition("Server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }
}
