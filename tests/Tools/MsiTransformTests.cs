using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace FileServerSuite.Tests.Tools
{
    // The three MSI tools (MsiTransform 023, MsiEula 028, MsiResignScript 007) on packages made by wixl,
    // read back with msiinfo. The tools lower-case their path arguments, so every path here is lower-case.
    public class MsiTransformTests
    {
        const string Wxs = @"<?xml version='1.0' encoding='utf-8'?>
<Wix xmlns='http://schemas.microsoft.com/wix/2006/wi'>
  <Product Id='*' Name='Demo' Language='1033' Version='1.2.3' Manufacturer='Demo' UpgradeCode='11111111-2222-3333-4444-555555555555'>
    <Package InstallerVersion='200' Compressed='yes' />
    <Media Id='1' Cabinet='data1.cab' EmbedCab='yes' />
    <Property Id='Greeting' Value='hello' />
    <Binary Id='logo' SourceFile='client.bin' />
    <Directory Id='TARGETDIR' Name='SourceDir'>
      <Directory Id='ProgramFilesFolder'>
        <Directory Id='INSTALLDIR' Name='Demo'>
          <Component Id='Main' Guid='66666666-7777-8888-9999-000000000000'>
            <File Id='client' Name='CoDesktopClient.exe' Source='client.bin' />
            <File Id='mmc' Name='GTaskMMC.exe' Source='mmc.bin' />
          </Component>
        </Directory>
      </Directory>
    </Directory>
    <Feature Id='All' Level='1'><ComponentRef Id='Main' /></Feature>
  </Product>
</Wix>";

        // Makes a.msi in a new lower-case temp folder and returns the folder.
        static string MakeMsi()
        {
            string dir = Path.Combine(Path.GetTempPath(), "msi" + Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "a.wxs"), Wxs);
            File.WriteAllText(Path.Combine(dir, "client.bin"), "client");
            File.WriteAllText(Path.Combine(dir, "mmc.bin"), "mmc");
            Tool(dir, "wixl", "-o", "a.msi", "a.wxs");
            return dir;
        }

        static string Tool(string dir, string file, params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo(file, string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")))
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }

        [Fact]
        public void TransformUpdatesTableFromXml()
        {
            string dir = MakeMsi();
            string xml = Path.Combine(dir, "t.xml");
            File.WriteAllText(xml, @"<msitransform>
  <version productversion='1.2.3' productcode='{AAAAAAAA-0000-0000-0000-000000000001}' upgradecode='{BBBBBBBB-0000-0000-0000-000000000002}' />
  <transforms>
    <transform table='Property' lookupcol='Property' lookupvalue='Greeting' modifycol='Value' modifyvalue='bye' />
  </transforms>
</msitransform>");

            string output = ProgramRunner.Run("MsiTransform", null, Path.Combine(dir, "a.msi"), xml);

            Assert.Contains("ProductCode = {AAAAAAAA-0000-0000-0000-000000000001}", output);
            Assert.Contains("Greeting\tbye", Tool(dir, "msiinfo", "export", "a.msi", "Property"));
        }

        [Fact]
        public void TransformLookupsByForeignKeyAndWildcard()
        {
            string dir = MakeMsi();
            string xml = Path.Combine(dir, "t.xml");
            File.WriteAllText(xml, @"<msitransform><transforms>
    <transform table='Component' lookupcol='Component' lookupvalue='foreignkey.File.File.client.Component_' modifycol='Condition' modifyvalue='VersionNT' />
    <transform table='File' lookupcol='File' lookupvalue='*' modifycol='Version' modifyvalue='9.9' />
</transforms></msitransform>");

            ProgramRunner.Run("MsiTransform", null, Path.Combine(dir, "a.msi"), xml);

            Assert.Contains("\tVersionNT\t", Tool(dir, "msiinfo", "export", "a.msi", "Component"));
            string files = Tool(dir, "msiinfo", "export", "a.msi", "File");
            Assert.Contains("CoDesktopClient.exe\t6\t9.9\t", files);
            Assert.Contains("GTaskMMC.exe\t3\t9.9\t", files);
        }

        // Elements closed by an end tag, and a lookup that matches anywhere in the column (exact='false').
        [Fact]
        public void TransformReadsEndTagsAndMatchesAnywhere()
        {
            string dir = MakeMsi();
            string xml = Path.Combine(dir, "t.xml");
            File.WriteAllText(xml, @"<msitransform>
  <version productversion='1.0.0' productcode='{AAAAAAAA-0000-0000-0000-000000000003}' upgradecode='{BBBBBBBB-0000-0000-0000-000000000004}'></version>
  <transforms>
    <transform table='Property' lookupcol='Property' lookupvalue='reeti' exact='false' modifycol='Value' modifyvalue='bye'></transform>
  </transforms>
</msitransform>");

            ProgramRunner.Run("MsiTransform", null, Path.Combine(dir, "a.msi"), xml);

            string properties = Tool(dir, "msiinfo", "export", "a.msi", "Property");
            Assert.Contains("Greeting\tbye", properties);
            Assert.Contains("Manufacturer\tDemo", properties);
        }

        [Fact]
        public void TransformTakesValuesFromFiles()
        {
            string dir = MakeMsi();
            File.WriteAllText(Path.Combine(dir, "new.bin"), "new logo");
            File.WriteAllBytes(Path.Combine(dir, "eula.txt"), new byte[] { (byte)'C', (byte)'a', (byte)'f', 0xE9 });
            string xml = Path.Combine(dir, "t.xml");
            File.WriteAllText(xml, "<msitransform><transforms>"
                + "<transform table='Binary' lookupcol='Name' lookupvalue='logo' modifycol='Data' filestream='true' modifyvalue='" + Path.Combine(dir, "new.bin") + "' />"
                + "<transform table='Property' lookupcol='Property' lookupvalue='Greeting' modifycol='Value' eula='true' modifyvalue='" + Path.Combine(dir, "eula.txt") + "' />"
                + "</transforms></msitransform>");

            ProgramRunner.Run("MsiTransform", null, Path.Combine(dir, "a.msi"), xml);

            Assert.Equal("new logo", Tool(dir, "msiinfo", "extract", "a.msi", "Binary.logo"));
            Assert.Contains("Greeting\tCafé", Tool(dir, "msiinfo", "export", "a.msi", "Property"));
        }

        // MsiEula edits Control.LicenseText; wixl writes no Control table, so msibuild adds one.
        static string MakeMsiWithLicenseText()
        {
            string dir = MakeMsi();
            Tool(dir, "msibuild", "a.msi",
                "-q", "CREATE TABLE `Control` (`Dialog_` CHAR(72) NOT NULL, `Control` CHAR(50) NOT NULL, `Text` LONGCHAR LOCALIZABLE PRIMARY KEY `Dialog_`, `Control`)",
                "-q", "INSERT INTO `Control` (`Dialog_`, `Control`, `Text`) VALUES ('LicenseAgreementDlg', 'LicenseText', 'old')");
            File.WriteAllBytes(Path.Combine(dir, "eula.txt"), Encoding.GetEncoding(1252).GetBytes("Café terms\r\nline 2"));
            return dir;
        }

        [Fact]
        public void EulaAgreedPutsTextIntoLicenseControl()
        {
            string dir = MakeMsiWithLicenseText();

            ProgramRunner.Run("MsiEula", "yes\n", Path.Combine(dir, "a.msi"), Path.Combine(dir, "eula.txt"));

            Assert.Contains("LicenseText\tCafé terms\r\nline 2", Tool(dir, "msiinfo", "export", "a.msi", "Control"));
        }

        [Fact]
        public void EulaRefusedLeavesPackageUnchanged()
        {
            string dir = MakeMsiWithLicenseText();
            byte[] before = File.ReadAllBytes(Path.Combine(dir, "a.msi"));

            ProgramRunner.Run("MsiEula", "no\n", Path.Combine(dir, "a.msi"), Path.Combine(dir, "eula.txt"));

            Assert.Equal(before, File.ReadAllBytes(Path.Combine(dir, "a.msi")));
        }

        [Fact]
        public void ResignScriptListsCabinetAndFiles()
        {
            string dir = MakeMsi();
            string oldDirectory = Environment.CurrentDirectory;
            try
            {
                // The script, the file list and the copy are written to the current folder.
                Environment.CurrentDirectory = dir;
                ProgramRunner.Run("MsiResignScript", null, Path.Combine(dir, "a.msi"));
            }
            finally
            {
                Environment.CurrentDirectory = oldDirectory;
            }

            Assert.True(File.Exists(Path.Combine(dir, "a_resigned.msi")));
            Assert.Equal("client\nmmc\n", File.ReadAllText(Path.Combine(dir, "CabinetFileList.txt")));
            string script = File.ReadAllText(Path.Combine(dir, "ResignBinaryFileInMSI.cmd"));
            Assert.Contains("MsiDb.Exe -d \"a_resigned.msi\" -x data1.cab", script);
            Assert.Contains("rem ********     resign CoDesktopClient.exe - client", script);
            Assert.Contains("rem ********     resign GTaskMMC.exe - mmc", script);
        }
    }
}
