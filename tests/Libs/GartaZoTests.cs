using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using GartaZo;
using GartaZoService;
using Xunit;

namespace FileServerSuite.Tests.Libs
{
    // The GartaZo SDK against the storage service stand-in (stubs/GartaZoService), which keeps the
    // account's files under <root>/app/alice.
    public class GartaZoTests : IDisposable
    {
        readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly string home;
        readonly int port = LoopbackPort.Free();
        GartaZoServer server;

        public GartaZoTests()
        {
            home = Path.Combine(root, "service", "app", "alice");
            Directory.CreateDirectory(root);
            server = new GartaZoServer(Path.Combine(root, "service"), port, "alice", "secret");
            server.Start();
        }

        public void Dispose()
        {
            server.Stop();
            Directory.Delete(root, true);
        }

        Session Login(string password)
        {
            return new Session("key", "alice", password, "app", "http://127.0.0.1:" + port);
        }

        [Fact]
        public void LoginRefusesWrongPassword_ListsFolder_LogsInAgainWhenSessionExpired()
        {
            Assert.Throws<BrasavexException>(() => Login("wrong"));
            Session session = Login("secret");
            Directory.CreateDirectory(Path.Combine(home, "docs"));
            System.IO.File.WriteAllText(Path.Combine(home, "notes.txt"), "abc");

            Folder page1 = session.GetRootFolder(1, 1);
            Assert.Equal("//app/alice/docs", page1.Folders.Single().Path);
            Assert.Empty(page1.Files);
            Assert.Equal(1, page1.TotalFileCount);
            Folder page2 = session.GetRootFolder(2, 1);
            Assert.Equal("notes.txt", page2.Files.Single().Name);
            Assert.Equal(3, page2.Files.Single().SizeBytes);

            // A restarted service knows no session: the SDK logs in again by itself.
            server.Stop();
            server = new GartaZoServer(Path.Combine(root, "service"), port, "alice", "secret");
            server.Start();
            Assert.Equal(3, session.GetFileInfo("notes.txt").Size);
        }

        [Fact]
        public void FoldersAndFiles_CreateRenameCopyMoveDelete()
        {
            Session session = Login("secret");
            session.GetRootFolder(1, 10).CreateFolders(new[] { "a", "b", "c" });
            System.IO.File.WriteAllText(Path.Combine(home, "a", "f.txt"), "data");

            Folder a = session.GetFolder("a", 1, 10);
            a.Rename("a2");
            GartaZo.File f = session.GetFolder("a2", 1, 10).Files.Single();
            f.Rename("g.txt");
            Folder b = session.GetFolder("b", 1, 10);
            b.CopyFiles(new List<GartaZo.File> { f });
            session.GetFolder("c", 1, 10).MoveFiles(new List<GartaZo.File> { f });
            b.CopyFolders(new List<Folder> { session.GetFolder("c", 1, 10) });
            b.MoveFolders(new List<Folder> { a });
            session.DeleteFiles(new[] { "b/g.txt" });
            session.DeleteFolders(new[] { "c" });

            string[] tree = Directory.GetFileSystemEntries(home, "*", SearchOption.AllDirectories)
                .Select(p => p.Substring(home.Length + 1)).OrderBy(p => p, StringComparer.Ordinal).ToArray();
            Assert.Equal(new[] { "b", "b/a2", "b/c", "b/c/g.txt" }, tree);
        }

        [Fact]
        public void FileSystemSearchFindsMatchingFiles_RefusesExpiredSession()
        {
            // The SDK's SOAP proxy takes its address from the SDK's settings.
            ApplicationSettingsBase settings = (ApplicationSettingsBase)typeof(Session).Assembly.GetType("GartaZo.Properties.Settings").GetProperty("Default").GetValue(null);
            settings["GartaZo_WSIMFS_IMFS"] = "http://127.0.0.1:" + port + "/ws/IMFS.asmx";
            Session session = Login("secret");
            Directory.CreateDirectory(Path.Combine(home, "photos"));
            System.IO.File.WriteAllBytes(Path.Combine(home, "Holiday.jpg"), new byte[100]);
            System.IO.File.WriteAllBytes(Path.Combine(home, "photos", "holiday-beach.png"), new byte[200]);
            System.IO.File.WriteAllBytes(Path.Combine(home, "photos", "holiday-big.jpg"), new byte[5000]);

            SearchResults found = session.SearchFileSystem("holiday", FileType.Image, 1, 1000, DateTime.Now.AddHours(-1), DateTime.Now.AddHours(1), 10);
            Assert.Equal(new[] { "//app/alice/Holiday.jpg", "//app/alice/photos/holiday-beach.png" }, found.Files.Select(f => f.Path).OrderBy(p => p, StringComparer.Ordinal));
            Assert.Equal(200, found.Files.Single(f => f.Name == "holiday-beach.png").SizeBytes);

            // The search does not log in again: a restarted service refuses the old session.
            server.Stop();
            server = new GartaZoServer(Path.Combine(root, "service"), port, "alice", "secret");
            server.Start();
            BrasavexException refused = Assert.Throws<BrasavexException>(() => session.SearchFileSystem("holiday", FileType.All, 0, 1000, DateTime.MinValue, DateTime.MaxValue, 10));
            Assert.Equal(80006, refused.ErrorCode);
        }

        [Fact]
        public void UploadedFileDownloadsThroughItsLink()
        {
            Session session = Login("secret");
            session.GetRootFolder(1, 10).CreateFolders(new[] { "up" });
            string local = Path.Combine(root, "report.bin");
            byte[] content = Enumerable.Range(0, 10000).Select(i => (byte)i).ToArray();
            System.IO.File.WriteAllBytes(local, content);

            session.GetFileUploader("up").UploadFiles(new[] { local });

            string link = session.GetFileDownloader().GetDownloadLink4SeveralHrsLBA("up/report.bin", "127.0.0.1");
            Assert.Equal(content, new WebClient().DownloadData(link));
            GartaZo.File uploaded = session.GetFolder("up", 1, 10).Files.Single();
            MemoryStream downloaded = new MemoryStream();
            uploaded.DownloadToStream(downloaded);
            Assert.Equal(content, downloaded.ToArray());
            Assert.Equal(100, uploaded.GetPercentageDownloaded());
        }
    }
}
