using System;
using System.IO;
using System.Linq;
using Microsoft.Win32.SafeHandles;
using user;
using Xunit;

namespace FileServerSuite.Tests.User
{
    public class CoreFileSysTests : IDisposable
    {
        readonly string root = Path.Combine(Path.GetTempPath(), "fs-" + Guid.NewGuid().ToString("N"));

        public CoreFileSysTests()
        {
            Directory.CreateDirectory(root);
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        // Paths as the storage worker builds them, joined with '\'.
        string P(string relative)
        {
            return root + "\\" + relative.Replace('/', '\\');
        }

        string[] Keys(DirResult dr)
        {
            return dr.Contents.Select(f => f.Key).ToArray();
        }

        [Fact]
        public void CopyMoveAndListOnATree()
        {
            FileSys.EnsureDirExist(P("a/b"));
            File.WriteAllText(Path.Combine(root, "a", "one.txt"), "1");
            Assert.True(FileSys.WriteFileMemo(P("a/one.txt"), "2024-01-01 00:00:00Z\nuser1"));

            Assert.True(FileSys.CopyFile(P("a/one.txt"), P("a/b/copy.txt")));
            Assert.Equal("1", File.ReadAllText(Path.Combine(root, "a", "b", "copy.txt")));
            Assert.Equal("2024-01-01 00:00:00Z\nuser1", FileSys.ReadFileMemo(P("a/b/copy.txt")));

            Assert.False(FileSys.MoveFile(P("a/one.txt"), P("a/b/copy.txt")));
            Assert.True(FileSys.MoveOrReplaceFile(P("a/one.txt"), P("a/b/copy.txt")));
            Assert.False(FileSys.FileExists(P("a/one.txt")));
            Assert.True(FileSys.MoveFile(P("a/b"), P("a/c")));

            DirResult dr = FileSys.ListDir(P("a/c"));
            Assert.True(dr.Success);
            Assert.Equal(new[] { "copy.txt" }, Keys(dr));
            Assert.Equal(1, dr.Contents[0].Size);
            Assert.Equal(File.GetLastWriteTimeUtc(Path.Combine(root, "a", "c", "copy.txt")).ToString("R"), FileSys.GetFileInfo(P("a/c/copy.txt")).LastModified);

            DirResult missing = FileSys.ListDir(P("nothere"));
            Assert.False(missing.Success);
            Assert.Equal(FAILED_REASON.NOT_FOUND.ToString(), missing.Reason);
            Assert.False(FileSys.GetFileInfo(P("nothere")).FileExist);
            Assert.False(FileSys.CreateDirectory(P("a/c")));
            Assert.False(FileSys.CreateDirectory(P("x/y")));
            Assert.False(FileSys.RmDir(P("a/c")));
            Assert.True(FileSys.DelFile(P("a/c/copy.txt")) && FileSys.RmDir(P("a/c")));
        }

        [Fact]
        public void PagedListDirPagesFiltersAndHides()
        {
            foreach (string n in new[] { "b.txt", "a.txt", "c.doc", "a.txt@@5" })
                File.WriteAllText(Path.Combine(root, n), n);
            FileSys.EnsureDirExist(P("__vers__"));
            FileSys.HideFileFolder(P("__vers__"));

            DirResult page1 = FileSys.PagedListDir(root, null, null, 2);
            Assert.Equal(new[] { "a.txt", "a.txt@@5" }, Keys(page1));
            Assert.True(page1.IsTruncated);
            DirResult page2 = FileSys.PagedListDir(root, null, page1.Marker, 2);
            Assert.Equal(new[] { "b.txt", "c.doc" }, Keys(page2));
            Assert.False(page2.IsTruncated);

            Assert.Equal(new[] { "a.txt", "a.txt@@5" }, Keys(FileSys.PagedListDir(root, "a.txt", null, 10)));
            Assert.Equal(new[] { "c.doc" }, Keys(FileSys.ListDir(root, "*.doc")));
            Assert.Contains("__vers__", Keys(FileSys.ListDirEx(root)));
        }

        [Fact]
        public void DeletedFileGoesToVersionsWithItsMemo()
        {
            File.WriteAllText(Path.Combine(root, "doc.txt"), "v1");
            FileSys.WriteFileMemo(P("doc.txt"), "2024-01-01 00:00:00Z\n" + Guid.Empty);

            Assert.True(FileSys.BackupFile(P("doc.txt"), true));
            Assert.True(FileSys.BackupFileForDeleteWithTag(P("doc.txt"), "u1", "d"));
            Assert.False(FileSys.FileExists(P("doc.txt")));
            Assert.DoesNotContain("__vers__", Keys(FileSys.ListDir(root)));

            DirResult vers = FileSys.PagedListDir(P("__vers__"), "doc.txt", null, 10);
            Assert.Equal(2, vers.Contents.Count);
            string deleted = vers.Contents[1].Key;
            Assert.Matches(@"^doc\.txt@@\d+$", deleted);
            string[] memo = FileSys.ReadFileMemo(P("__vers__/" + deleted)).Split('\n');
            Assert.Equal("2024-01-01 00:00:00Z", memo[0]);
            Assert.StartsWith("[d]", memo[2]);
            Assert.EndsWith(";u1", memo[2]);

            FileSys.EnsureDirExist(P("folder"));
            Assert.False(FileSys.BackupFile(P("folder"), true));
            Assert.True(FileSys.BackupFile(P("folder"), false));
            Assert.False(FileSys.FileExists(P("folder")));
        }

        [Fact]
        public void RenameThroughMiddleFileReportsErrors()
        {
            File.WriteAllText(Path.Combine(root, "name.txt"), "x");
            File.WriteAllText(Path.Combine(root, "other.txt"), "y");
            int err = 0;
            Assert.True(FileSys.MoveFileWithMiddleFile(P("name.txt"), P("Name.txt"), ref err));
            Assert.True(File.Exists(Path.Combine(root, "Name.txt")));
            Assert.False(FileSys.MoveFileWithMiddleFile(P("Name.txt"), P("other.txt"), ref err));
            Assert.Equal(183, err);
            Assert.False(FileSys.MoveFileWithMiddleFile(P("gone.txt"), P("new.txt"), ref err));
            Assert.Equal(2, err);
        }

        [Fact]
        public void CreateFileHandleWritesAndReadsBack()
        {
            string path = FileSys.GetLongFileName(P("made.bin"));
            using (SafeFileHandle h = FileSys.CreateFile(path, FileSys.EFileAccess.GenericRead | FileSys.EFileAccess.GenericWrite,
                FileSys.EFileShare.Read, IntPtr.Zero, FileSys.ECreationDisposition.CreateAlways, FileSys.EFileAttributes.Normal, IntPtr.Zero))
            {
                Assert.False(h.IsInvalid);
                using (FileStream fs = new FileStream(h, FileAccess.Write))
                    fs.Write(new byte[] { 1, 2, 3 }, 0, 3);
            }
            using (FileStream rs = FileSys.OpenReadStream(P("made.bin")))
                Assert.Equal(3, rs.Length);
            Assert.True(FileSys.CreateFile(P("none/x.bin"), FileSys.EFileAccess.GenericRead, FileSys.EFileShare.Read, IntPtr.Zero,
                FileSys.ECreationDisposition.OpenExisting, FileSys.EFileAttributes.Normal, IntPtr.Zero).IsInvalid);
            Assert.Null(FileSys.OpenReadStream(P("none/x.bin")));
        }
    }
}
