using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace FileServerSuite.Tests.Tools
{
    // briraTo (002), the installer's setup helper, started with mono on a registry folder of its own (its
    // uninstall removes the whole installation key). Nothing answers as IIS here, so initdb stops at its IIS check.
    public class BriraToTests
    {
        internal static int Run(string dir, string registry, string exe, out string output, params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")))
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            if (registry != null)
                start.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            using (Process p = Process.Start(start))
            {
                Task<string> error = p.StandardError.ReadToEndAsync();
                output = p.StandardOutput.ReadToEnd() + error.Result;
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        internal static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "tools" + Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            return dir;
        }

        static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "briraTo.exe");

        [Fact]
        public void InitdbStoresPackageThenStopsAtIisCheckAndUninstallRemovesKey()
        {
            string registry = NewFolder();
            string key = Path.Combine(registry, "LocalMachine", "software", "tallanor", "enterprise", "values.xml");
            string output;

            Assert.Equal(80, Run(registry, registry, Exe, out output, "initdb", "servo", "127.0.0.1"));
            int code = Run(registry, registry, Exe, out output, "initdb", "servo", "127.0.0.1", "sa", "secret", "suite_tools_user");

            Assert.True(code == 87 || code == 86, "initdb returned " + code);
            string values = File.ReadAllText(key);
            Assert.Contains("name=\"ServiceProviderPackage\"", values);
            Assert.Contains(">servo<", values);
            Assert.DoesNotContain("DBServer", values);

            Assert.Equal(0, Run(registry, registry, Exe, out output, "uninstall"));
            Assert.False(Directory.Exists(Path.GetDirectoryName(key)));
            Assert.Equal(0, Run(registry, registry, Exe, out output, "uninstall"));
        }

        [Fact]
        public void ConfigappNeedsAspNetRegistrationTool()
        {
            string dir = NewFolder();
            string output;

            Assert.Equal(88, Run(dir, dir, Exe, out output, "configapp"));
            Assert.Equal(81, Run(dir, dir, Exe, out output));
        }
    }

    // CSBrand (003) on a small package made by wixl, signed with a certificate the test makes (openssl) and
    // checked with osslsigncode.
    public class CSBrandTests
    {
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

        const string Wxs = @"<?xml version='1.0' encoding='utf-8'?>
<Wix xmlns='http://schemas.microsoft.com/wix/2006/wi'>
  <Product Id='*' Name='Client' Language='1033' Version='1.0.0' Manufacturer='Brand' UpgradeCode='11111111-2222-3333-4444-555555555555'>
    <Package InstallerVersion='200' Compressed='yes' />
    <Media Id='1' Cabinet='data1.cab' EmbedCab='yes' />
    <Directory Id='TARGETDIR' Name='SourceDir'><Directory Id='ProgramFilesFolder'><Directory Id='INSTALLDIR' Name='Client'>
      <Component Id='Main' Guid='66666666-7777-8888-9999-000000000000'><File Id='client' Name='client.exe' Source='client.bin' /></Component>
    </Directory></Directory></Directory>
    <Feature Id='All' Level='1'><ComponentRef Id='Main' /></Feature>
  </Product>
</Wix>";

        internal static string Tool(string dir, string file, string args)
        {
            ProcessStartInfo start = new ProcessStartInfo(file, args) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process p = Process.Start(start))
            {
                Task<string> error = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd() + error.Result;
                p.WaitForExit();
                Assert.True(p.ExitCode == 0, file + " " + args + ": " + output);
                return output;
            }
        }

        // A folder with the package client.msi and the certificate brand.pfx (password "pw", its certificate in brand.pem).
        internal static string MakePackage()
        {
            string dir = BriraToTests.NewFolder();
            File.WriteAllText(Path.Combine(dir, "a.wxs"), Wxs);
            File.WriteAllText(Path.Combine(dir, "client.bin"), "client");
            Tool(dir, "wixl", "-o client.msi a.wxs");
            File.Delete(Path.Combine(dir, "a.wxs"));
            Tool(dir, "openssl", "req -x509 -newkey rsa:2048 -nodes -keyout brand.key -out brand.pem -days 2 -subj /CN=BrandTest");
            Tool(dir, "openssl", "pkcs12 -export -inkey brand.key -in brand.pem -out brand.pfx -passout pass:pw");
            return dir;
        }

        static string Brand(string dir, params string[] args)
        {
            string oldDirectory = Environment.CurrentDirectory;
            try
            {
                // The package is the .msi in the current folder.
                Environment.CurrentDirectory = dir;
                return ProgramRunner.Run("CSBrand", null, args);
            }
            finally
            {
                Environment.CurrentDirectory = oldDirectory;
            }
        }

        [Fact]
        public void SignsPackageWithoutUpload()
        {
            string dir = MakePackage();

            string output = Brand(dir, "/c", "brand.pfx", "/p", "pw", "/el", "https://cloud.example.com", "/noupload");

            Assert.Contains("CertPwd=******", output);
            Assert.Contains("Package=" + Path.Combine(dir, "client.msi"), output);
            Assert.Contains("Branding Succeed", output);
            string verify = Tool(dir, "osslsigncode", "verify -in client.msi -CAfile brand.pem");
            Assert.Contains("Subject: /CN=BrandTest", verify);
            Assert.Contains("URL description: https://cloud.example.com", verify);
            Assert.Contains("Message digest algorithm: SHA256", verify);
            Assert.Contains("Signature verification: ok", verify);
        }

        [Fact]
        public void BadOptionsAreRefusedAndPackageStaysUnsigned()
        {
            string dir = MakePackage();
            byte[] before = File.ReadAllBytes(Path.Combine(dir, "client.msi"));

            Assert.Contains("bad parameter", Brand(dir, "/noupload", "/c"));
            Assert.StartsWith("certificate file not found: missing.pfx", Brand(dir, "/c", "missing.pfx", "/p", "pw", "/noupload"));
            Assert.StartsWith("/c certificate file and /p password are needed", Brand(dir, "/c", "brand.pfx", "/noupload"));
            Assert.StartsWith("/el must be an http or https URL", Brand(dir, "/c", "brand.pfx", "/p", "pw", "/el", "cloud", "/noupload"));
            Assert.StartsWith("/u username and /up password are needed", Brand(dir, "/c", "brand.pfx", "/p", "pw"));
            // EV and CSP signing need signtool.exe, which no Linux machine has.
            Assert.StartsWith("EV and CSP signing need signtool.exe", Brand(dir, "/ev", "Brand EV", "/t", "http://ts.example", "/noupload"));
            string wrongPassword = Brand(dir, "/c", "brand.pfx", "/p", "wrong", "/noupload");
            Assert.Contains("Failed:signing failed", wrongPassword);
            Assert.DoesNotContain("Branding Succeed", wrongPassword);

            Assert.Equal(before, File.ReadAllBytes(Path.Combine(dir, "client.msi")));
        }
    }

    // CSBrand's upload, through its own config file pointed at the running server web app's host manager (HostsMgr.svc).
    [Collection("Server")]
    public class CSBrandUploadTests
    {
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        readonly Server.ServerFixture m_Server;

        public CSBrandUploadTests(Server.ServerFixture server)
        {
            m_Server = server;
        }

        static string Brand(string dir, string run, string serverUrl)
        {
            File.WriteAllText(Path.Combine(run, "CSBrand.exe.config"),
                File.ReadAllText(Path.Combine(Bin, "CSBrand.exe.config")).Replace("http://127.0.0.1:8780/", serverUrl));
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(run, "CSBrand.exe") + "\" /c brand.pfx /p pw /u admin@brand.example /up secret")
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            start.EnvironmentVariables["MONO_PATH"] = Bin;
            using (Process p = Process.Start(start))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void UploadHandsSignedPackageToServersHostManager()
        {
            string dir = CSBrandTests.MakePackage();
            string run = BriraToTests.NewFolder();
            File.Copy(Path.Combine(Bin, "CSBrand.exe"), Path.Combine(run, "CSBrand.exe"));

            Assert.Contains("Branding Succeed", Brand(dir, run, m_Server.BaseUrl));
            Assert.Contains("Signature verification: ok", CSBrandTests.Tool(dir, "osslsigncode", "verify -in client.msi -CAfile brand.pem"));

            string down = Brand(dir, run, "http://127.0.0.1:" + Libs.LoopbackPort.Free() + "/");
            Assert.Contains("Failed:upload failed", down);
            Assert.DoesNotContain("Branding Succeed", down);
        }
    }
}
