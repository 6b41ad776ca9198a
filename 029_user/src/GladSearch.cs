/*
 * Maintains a per-domain, per-user search index of file paths. Documents are keyed by GetId, a
 * pair of rolling hashes of the path string, and Search queries a named field such as "id" or
 * "fullpathid" for a hash. Rename and move operations look up the affected documents, delete each
 * one, and re-add it under its new path, carrying over its stored Size. ResetIndex clears the
 * domain's index directory on disk through FileSys by recursive deletion. The engine root is read
 * from configuration when the type is first initialised.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Configuration;
using System.Xml.Serialization;
using System.Web;
using System.IO;
using System.Text;


namespace user
{
  public class GladSearch
  {

    // Search config: defines the root URL for engine
    private static string m_EngineRoot = GetEngineRoot();
    /// <summary>
    /// AppSettings yields null when the Search_EngineRoot key is absent, so the field can be null.
    /// </summary>
    public static string GetEngineRoot()
    {
        return ConfigurationManager.AppSettings["Search_EngineRoot"];
    }

    public static string GetSearchDomainString(Guid DomainId, Guid UserId)
    {
        return null;
    }

    public static bool SearchDomainExist(Guid DomainId, Guid UserId)
    {
        return false;
    }

    public static bool CreateSearchDomain(Guid DomainId, Guid UserId)
    {
        return false;
    }

    //
    // tokenize string
    //
    private static string PreTokenize(string str)
    {
        // Keeps the original string and appends a copy with separators turned into spaces, so both
        // whole paths and their parts are searchable; "a/b.c" becomes "a/b.c a b c".
        string result = str + " ";
        result += str.Replace('/', ' ').Replace('@', ' ').Replace('.', ' ').Replace('_', ' ').Replace('-', ' ');
        return result;
    }

    private static string GetId(string str)
    {
        byte[] chars = Encoding.UTF8.GetBytes(str);
        ulong hash1 = 0;
        ulong hash2 = 0;
        for (int i = 0; i < chars.Length; i++)
        {
            byte c = chars[i];
            // Each hash is multiplied by 9 or 33 and the byte is added; overflow wraps around in
            // the default unchecked context, and non-ASCII characters contribute several UTF-8
            // bytes.
            hash1 = ((hash1 << 3) + hash1) + c;
            hash2 = ((hash2 << 5) + hash2) + c;
        }

        // For "ab", hash1 is 97*9+98=971 and hash2 is 97*33+98=3299, giving "971_3299"; an empty
        // string gives "0_0".
        return hash1 + "_" + hash2;
    }

    private static string GetContainerId(string str)
    {
        string id = GetId(str);
        while (true)
        {
            // Trims one path segment per pass, so "a/b/c" yields the ids of "a/b/c", "a/b" and
            // "a", joined by spaces; a leading "/" adds the id of "".
            int lastidx = str.LastIndexOf('/');
            if (lastidx == -1) { break; }
            str = str.Substring(0, lastidx);
            id = id + " " + GetId(str);
        }

        return id;
    }

    /* File Operation */
    private static bool RecurDelFolder(string Path)
    {
        bool OK;
        try
        {
            DirResult dir = FileSys.ListDir(Path);
            if (dir != null && dir.Success && dir.Contents != null)
            {
                foreach (FileNode fn in dir.Contents)
                {
                    // Child paths are joined with a backslash, unlike the forward slashes used for
                    // index paths.
                    string fp = Path + "\\" + fn.Key;
                    if (fn.IsFolder)
                    {
                        // A subfolder is emptied first so RmDir can remove it; the results of
                        // RmDir and DelFile are not checked.
                        RecurDelFolder(fp);
                        OK = FileSys.RmDir(fp);
                    }
                    else {
                        OK = FileSys.DelFile(fp);
                    }
                }
                // Reports true whenever the listing succeeded, even if some deletions failed; a
                // failed listing or any exception gives false.
                return true;
            }
        }
        catch (Exception e)
        {
        }

        return false;
    }

    // Reset index directory
    public static bool ResetIndex(Guid DomainId, Guid UserId)
    {
        Trace.WriteLine("[Indexer]ResetIndex:" + DomainId.ToString() + "," + UserId);
        try
        {
            string Path = GetSearchDomainString(DomainId, UserId);
            // With no index location there is nothing to clear, so the reset reports failure
            // without touching the disk.
            if (string.IsNullOrEmpty(Path)) { return false; }
            return RecurDelFolder(Path);
        }
        catch (Exception e)
        {
        }

        return false;
    }

    public static bool AddOrUpdateFileNodeDocument(Guid DomainId, Guid UserId, FileNode fn, string FullPath)
    {
        return true;
    }

    public static bool AddOrUpdateDocument(Guid DomainId, Guid UserId, string FullPath, string Size)
    {
        return true;
    }

    // Rename "folder"
    public static bool RenameFolder(Guid DomainId, Guid UserId, string FullPath, string NewName)
    {
        try
        {
            // Figuring out new full path first
            int loc = FullPath.LastIndexOf('/');
            string newfp;
            if (loc != -1)
            {
                // Only the last segment is replaced: "docs/old" with NewName "new" gives
                // "docs/new".
                newfp = FullPath.Substring(0, loc + 1) + NewName;
            }
            else
            {
                newfp = NewName;
            }


            // Only the first page of up to 100 hits is handled, so a larger folder is only partly
            // renamed in one call.
            List<GladSearchResultNode> ss = Search(DomainId, UserId, "fullpathid", GetId(FullPath), 0, 100);

            if (ss == null || ss.Count == 0)
            {
                Trace.WriteLine("[Indexer]RenameFolder, no original document:" + DomainId.ToString() + "," + UserId + "," + FullPath + "," + NewName);
                return true;
            }

            foreach (GladSearchResultNode ssx in ss)
            {
                // Mind the naming issue here
                DeleteDocument(DomainId, UserId, ssx.FullPath);

                // The new document path
                string NewFullPath = newfp + ssx.FullPath.Substring(FullPath.Length);
                // The old prefix is swapped for the new one: "docs/old/x.txt" becomes
                // "docs/new/x.txt".
                AddOrUpdateDocument(DomainId, UserId, NewFullPath, ssx.Size);
            }

            return true;
        }
        catch (Exception e)
        {
        }

        return false;
    }



    public static bool MoveDocument(Guid DomainId, Guid UserId, string FullPath, string NewName)
    {
        Trace.WriteLine("[Indexer]MoveDocument:" + DomainId.ToString() + "," + UserId + "," + FullPath + "," + NewName);

        //
        // In case there is leading "/", remove it
        //
        if (FullPath.StartsWith("/")) FullPath = FullPath.Substring(1);
        //
        // Locate original file
        //
        List<GladSearchResultNode> ss = Search(DomainId, UserId, "id", GetId(FullPath), 0, 10);
        // NewName is used as the whole new path; when the original is not indexed, it is still
        // re-added with size "0".
        if (ss == null || ss.Count == 0)
        {
            Trace.WriteLine("[Indexer]RenameDocuments, no original document:" + DomainId.ToString() + "," + UserId + "," + FullPath + "," + NewName);

            DeleteDocument(DomainId, UserId, FullPath);
            AddOrUpdateDocument(DomainId, UserId, NewName, "0");
        }
        else
        {
            DeleteDocument(DomainId, UserId, FullPath);
            AddOrUpdateDocument(DomainId, UserId, NewName, ss[0].Size);
        }

        return true;
    }

    public static bool MoveFolderFiles(Guid DomainId, Guid UserId, string FullPath, string NewName)
    {
        Trace.WriteLine("[Indexer]MoveFolderFiles:" + DomainId.ToString() + "," + UserId + "," + FullPath + "," + NewName);

        //
        // In case there is leading "/", remove it
        //
        if (FullPath.StartsWith("/")) FullPath = FullPath.Substring(1);

        try
        {
            int loc = FullPath.LastIndexOf('/');
            string newfp = NewName;

            List<GladSearchResultNode> ss = Search(DomainId, UserId, "fullpathid", GetId(FullPath), 0, 100);

            if (ss == null || ss.Count == 0)
            {
                Trace.WriteLine("[Indexer]RenameFolder, no original document:" + DomainId.ToString() + "," + UserId + "," + FullPath + "," + NewName);
                return true;
            }

            foreach (GladSearchResultNode ssx in ss)
            {
                // The +1 skips the separating slash: for "a/b", the hit "a/b/c" gives "c", while
                // "a/b/c/d" gives "c/d" and is skipped; a hit equal to FullPath makes Substring
                // throw, and the catch returns false.
                string NewFullPath = ssx.FullPath.Substring(FullPath.Length + 1);

                if (-1 != NewFullPath.IndexOf('/'))
                {
                    // Copy one level
                    continue;
                }

                // Mind the naming issue here
                DeleteDocument(DomainId, UserId, ssx.FullPath);

                // The new document path
                string FinalPath = newfp + "/" + NewFullPath;
                // The direct child is re-added under NewName: "c" moved to "x" becomes "x/c".
                AddOrUpdateDocument(DomainId, UserId, FinalPath, ssx.Size);
            }

            return true;
        }
        catch (Exception e)
        {
        }

        return false;
    }

    public static bool RenameDocuments(Guid DomainId, Guid UserId, string FullPath, string NewName)
    {
        //
        // In case there is leading "/", remove it
        //
        if (FullPath.StartsWith("/")) FullPath = FullPath.Substring(1);

        Trace.WriteLine("[Indexer]RenameDocuments:" + DomainId.ToString() + "," + UserId + "," + FullPath + "," + NewName);
        //
        // Locate original file
        //

        List<GladSearchResultNode> ss = Search(DomainId, UserId, "id", GetId(FullPath), 0, 10);
        // A path with no exact document hit is treated as a folder and renamed through
        // RenameFolder.
        if (ss == null || ss.Count == 0)
        {
            Trace.WriteLine("[Indexer]RenameDocuments, no original document:" + DomainId.ToString() + "," + UserId + "," + FullPath + "," + NewName);

            // Rename folder
            return RenameFolder(DomainId, UserId, FullPath, NewName);
        }
        else
        {
            DeleteDocument(DomainId, UserId, FullPath);

            int eloc = FullPath.LastIndexOf('/');

            // "a/b.txt" renamed to "c.txt" becomes "a/c.txt"; a path with no slash is replaced by
            // NewName entirely.
            if (eloc == -1)
                FullPath = NewName;
            else
                FullPath = FullPath.Substring(0, eloc + 1) + NewName;

            // Seed this document with previous info. Later on this will be updated with complete data
            AddOrUpdateDocument(DomainId, UserId, FullPath, ss[0].Size);

            return true;
        }
    }

    // Delete document
    public static bool DeleteDocument(Guid DomainId, Guid UserId, string FullPath)
    {

        return false;
    }


    /// <summary>
    /// Returns null, which every caller here treats the same as an empty result.
    /// </summary>
    public static List<GladSearchResultNode> Search(Guid DomainId, Guid UserId, string Field, string Filter, int StartPosition, int PageCount)
    {
        return null;
    }


  }

}
