using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using FileServerSuite.Tests.Server;
using FileServerSuite.Tests.Storage;
using user;
using VelteZo;
using Xunit;

namespace FileServerSuite.Tests.WebDav
{
    // WebDAV's file verbs (the /dav application) end to end: the module goes to the namespace service and the storage
    // handlers with the signed-in user's ticket; the user's home storage is a folder of this machine.
    [Collection("Server")]
    public class WebDavFileTests
    {
        readonly ServerFixture server;
        readonly string auth;
        readonly string home;

        public WebDavFileTests(ServerFixture server)
        {
            this.server = server;
            string root;
            string email = ServerFixture.NewFileServerUser(out root);
            home = Path.Combine(root, Common.HomeStorageServiceString, UserTable.GetUserByEmail(email).UserGuid.ToString());
            auth = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(email + ":Secret#1"));
        }

        (int Status, string Text) Dav(string method, string path, string body = null, params string[] headers)
        {
            StorageNodeTests.Answer a = StorageNodeTests.Send(method, server.BaseUrl + "dav/" + path, body == null ? null : Encoding.UTF8.GetBytes(body), null,
                new[] { "Authorization", auth }.Concat(headers).ToArray());
            return (a.Status, a.Text);
        }

        string Destination(string path)
        {
            return server.BaseUrl + "dav/" + path;
        }

        [Fact]
        public void FilesAndFoldersThroughWebDav()
        {
            Assert.Equal(200, Dav("MKCOL", "docs").Status);
            Assert.True(Directory.Exists(Path.Combine(home, "docs")));
            Assert.Equal(200, Dav("PUT", "docs/a.txt", "through dav").Status);
            Assert.Equal("through dav", File.ReadAllText(Path.Combine(home, "docs", "a.txt")));

            (int Status, string Text) list = Dav("PROPFIND", "docs", null, "Depth", "1");
            Assert.Equal(207, list.Status);
            XNamespace dav = "DAV:";
            List<string> hrefs = XDocument.Parse(list.Text).Descendants(dav + "href").Select(h => h.Value).ToList();
            Assert.Contains("/dav/docs/a.txt", hrefs);
            Assert.Equal("through dav", Dav("GET", "docs/a.txt").Text);

            // MOVE within the folder renames; to another folder it moves; COPY leaves the source.
            Assert.Equal(200, Dav("MOVE", "docs/a.txt", null, "Destination", Destination("docs/b.txt")).Status);
            Assert.True(File.Exists(Path.Combine(home, "docs", "b.txt")));
            Assert.Equal(200, Dav("MKCOL", "other").Status);
            Assert.Equal(200, Dav("MOVE", "docs/b.txt", null, "Destination", Destination("other/b.txt")).Status);
            Assert.False(File.Exists(Path.Combine(home, "docs", "b.txt")));
            Assert.Equal(200, Dav("COPY", "other/b.txt", null, "Destination", Destination("docs/c.txt")).Status);
            Assert.Equal("through dav", File.ReadAllText(Path.Combine(home, "docs", "c.txt")));
            Assert.True(File.Exists(Path.Combine(home, "other", "b.txt")));

            // A folder moves with what it holds.
            Assert.Equal(200, Dav("MOVE", "other", null, "Destination", Destination("docs/moved")).Status);
            Assert.Equal("through dav", File.ReadAllText(Path.Combine(home, "docs", "moved", "b.txt")));
            Assert.False(Directory.Exists(Path.Combine(home, "other")));

            Assert.Equal(200, Dav("DELETE", "docs/c.txt").Status);
            Assert.False(File.Exists(Path.Combine(home, "docs", "c.txt")));
            Assert.Equal(200, Dav("DELETE", "docs/moved").Status);
            Assert.False(Directory.Exists(Path.Combine(home, "docs", "moved")));
        }

        // Each PUT lets go of its connection to the storage handler, so the uploads after it and the listings still answer.
        [Fact]
        public void PutsInARowAreListed()
        {
            Assert.Equal(200, Dav("MKCOL", "row").Status);
            XNamespace dav = "DAV:";
            for (int i = 1; i <= 5; i++)
            {
                Assert.Equal(200, Dav("PUT", "row/f" + i + ".txt", "file " + i).Status);
                (int Status, string Text) list = Dav("PROPFIND", "row", null, "Depth", "1");
                Assert.Equal(207, list.Status);
                List<string> hrefs = XDocument.Parse(list.Text).Descendants(dav + "href").Select(h => h.Value).ToList();
                for (int j = 1; j <= i; j++)
                    Assert.Contains("/dav/row/f" + j + ".txt", hrefs);
            }
        }

        [Fact]
        public void VerbsOnWhatIsNotThereFail()
        {
            Assert.Equal(200, Dav("MKCOL", "twice").Status);
            Assert.Equal(500, Dav("MKCOL", "twice").Status);
            Assert.Equal(500, Dav("MOVE", "twice/none.txt", null, "Destination", Destination("elsewhere/none.txt")).Status);
            Assert.Equal(500, Dav("COPY", "twice/none.txt", null, "Destination", Destination("twice/copy.txt")).Status);
            // The module's end of a handled request answers 200 whatever the download said: the body stays empty.
            Assert.Equal("", Dav("GET", "twice/none.txt").Text);
            Assert.Equal(207, Dav("PROPFIND", "twice", null, "Depth", "1").Status);
        }
    }
}
