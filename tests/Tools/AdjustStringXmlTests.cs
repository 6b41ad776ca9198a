using System.IO;
using System.Xml;
using Xunit;

namespace FileServerSuite.Tests.Tools
{
    public class AdjustStringXmlTests
    {
        [Fact]
        public void RewritesStringsAndManifest()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            string input = Path.Combine(dir, "input.xml");
            string strings = Path.Combine(dir, "strings.xml");
            string manifest = Path.Combine(dir, "manifest.xml");
            File.WriteAllText(input, "<resources><string name=\"app_name\">Brand Drive</string><string name=\"packageid\">com.brand.drive</string></resources>");
            File.WriteAllText(strings, "<resources><string name=\"app_name\">Old</string><string name=\"keep\">Same</string></resources>");
            File.WriteAllText(manifest, "<manifest package=\"com.old\" xmlns:android=\"http://schemas.android.com/apk/res/android\"><application><activity android:name=\".Main\" /></application></manifest>");

            ProgramRunner.Run("AdjustStringXml", null, input, strings, manifest);

            XmlDocument s = new XmlDocument();
            s.Load(strings);
            Assert.Equal("Brand Drive", s.SelectSingleNode("//string[@name='app_name']").InnerText);
            Assert.Equal("Same", s.SelectSingleNode("//string[@name='keep']").InnerText);
            XmlDocument m = new XmlDocument();
            m.Load(manifest);
            Assert.Equal("com.brand.drive", m.DocumentElement.GetAttribute("package"));
            Assert.Equal("com.tallanor.cloud.Main", m.SelectSingleNode("//activity").Attributes["android:name"].Value);
        }

        // Without a manifest path only strings.xml is rewritten.
        [Fact]
        public void RewritesStringsWithoutManifest()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            string input = Path.Combine(dir, "input.xml");
            string strings = Path.Combine(dir, "strings.xml");
            File.WriteAllText(input, "<resources><string name=\"app_name\">Brand Drive</string></resources>");
            File.WriteAllText(strings, "<resources><string name=\"app_name\">Old</string></resources>");

            ProgramRunner.Run("AdjustStringXml", null, input, strings);

            XmlDocument s = new XmlDocument();
            s.Load(strings);
            Assert.Equal("Brand Drive", s.SelectSingleNode("//string[@name='app_name']").InnerText);
        }
    }
}
