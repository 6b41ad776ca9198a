/*
 * Static facade over the platform file system held by ClientOSEnv.OSEnv.LocalFileSystem; nearly
 * every member forwards to it, so the environment must be set before any call. On top of that it
 * adds path helpers: separator normalisation and joining, and timestamped duplicate names.
 * SyncSafeMoveFile and SyncSafeCopyFile use System.IO directly and go through a temporary name
 * next to the destination. DriveOpenFile is the record type that the platform returns for
 * open-file queries.
 */
using user;
using System.IO;
using System.Collections.Generic;
using System;
namespace PelleNex
{

  /// <summary>
  /// Plain data filled by the platform implementation behind GetOpenFile and GetAllOpenFiles;
  /// nothing in this class sets or checks its values.
  /// </summary>
  public class DriveOpenFile
  {
    public string FilePath { get; set; }
    public int ProcessId { get; set; }
    public string ProcessName { get; set; }
    public int FileId { get; set; }
    public ulong FileSerialNumber { get; set; }
    public ulong FileSerialNumber1 { get; set; }
  }

  /// <summary>
  /// Local Os File System interface wrapper
  ///</summary>
  public class LocalOSFileSys
  {
    public static DirResult LocalListDir(string Path, string filter)
    {
      return ClientOSEnv.OSEnv.LocalFileSystem.LocalListDir(Path, filter);
    }
    public static void EnsureLocalDirExists(string Path, bool CheckParent)
    {
      ClientOSEnv.OSEnv.LocalFileSystem.EnsureLocalDirExists(Path, CheckParent);
    }
    public static FileStream GetLocalFileWriteStream(string FilePath)
    {
      return ClientOSEnv.OSEnv.LocalFileSystem.GetLocalFileWriteStream(FilePath);
    }
    public static FileStream GetLocalFileReadWriteStream(string FilePath)
    {
      return ClientOSEnv.OSEnv.LocalFileSystem.GetLocalFileReadWriteStream(FilePath);
    }

    public static bool FileExists(string FilePath)
    {
      return ClientOSEnv.OSEnv.LocalFileSystem.FileExists(FilePath);
    }
    public static bool FolderExists(string FilePath)
    {
      return ClientOSEnv.OSEnv.LocalFileSystem.FolderExists(FilePath);
    }
    public static void DeleteFile(string FilePath)
    {
      ClientOSEnv.OSEnv.LocalFileSystem.DeleteFile(FilePath);
    }
    public static void DeleteFolder(string FilePath)
    {
      ClientOSEnv.OSEnv.LocalFileSystem.DeleteFolder(FilePath);
    }
    public static bool RenameFile(string OldFile, string NewFile)
    {
      return ClientOSEnv.OSEnv.LocalFileSystem.RenameFile(OldFile, NewFile);
    }
    public static bool CopyFile(string OldFile, string NewFile, bool Overwrite = true)
    {
      return ClientOSEnv.OSEnv.LocalFileSystem.CopyFile(OldFile, NewFile, Overwrite);
    }
    public static bool MoveFile(string OldFile, string NewFile)
    {
      return ClientOSEnv.OSEnv.LocalFileSystem.MoveFile(OldFile, NewFile);
    }
    /// <summary>
    /// Keeps the file in place under a new name from GetDupFileName and returns the platform rename
    /// result.
    /// </summary>
    public static bool RenameToDupfile(string OldFile)
    {
      return ClientOSEnv.OSEnv.LocalFileSystem.RenameFile(OldFile, GetDupFileName(OldFile));
    }
    public static void GrantWriteAccess(string ItemPath)
    {
      ClientOSEnv.OSEnv.LocalFileSystem.GrantWriteAccess(ItemPath);
    }
    public static void GrantWriteFolderAccess(string ItemPath)
    {
      ClientOSEnv.OSEnv.LocalFileSystem.GrantWriteFolderAccess(ItemPath);
    }
    /// <summary>
    /// Turns both parts to the current separator before joining. With "\\", Parent "C:\a" and Child
    /// "b/c" give "C:\a\b\c". A Child that already starts with the separator is appended without
    /// another one, and an empty Child returns Parent unchanged.
    /// </summary>
    public static string BuildLocalPath(string Parent, string Child, bool ensureexist, bool checkparent)
    {
      if (LocalOSFileSys.PathSeperator == "\\")
      {
        Parent = Parent.Replace("/", "\\");
        Child = Child.Replace("/", "\\");
      }
      else if (LocalOSFileSys.PathSeperator == "/")
      {
        Parent = Parent.Replace("\\", "/");
        Child = Child.Replace("\\", "/");
      }


      String Path = Parent;
      if (!String.IsNullOrEmpty(Child))
      {
        if (Child.StartsWith(LocalOSFileSys.PathSeperator))
        {
          Path = Path + Child;
        }
        else
        {
          Path = Parent + LocalOSFileSys.PathSeperator + Child;
        }
      }
      // The folder is created only on request, through the platform EnsureLocalDirExists;
      // checkparent is passed to it unchanged.
      if (ensureexist)
      {
        LocalOSFileSys.EnsureLocalDirExists(Path, checkparent);
      }

      return Path;
    }
    /// <summary>
    /// Puts the current tick count before the last dot: "C:\d\file.txt" becomes "C:\d\file" + ticks
    /// + ".txt". Without a dot the ticks are appended. The last dot in the whole string is used, so
    /// a dot in a folder name counts when the file name has none.
    /// </summary>
    public static string GetDupFileName(string OriginalFile)
    {
      int index = OriginalFile.LastIndexOf(".");
      string Suffix = "";
      string Prefix = OriginalFile;
      if (index != -1)
      {
        Suffix = OriginalFile.Substring(index);
        Prefix = OriginalFile.Substring(0, index);
      }
      return Prefix + System.DateTime.Now.Ticks.ToString() + Suffix;
    }
    public static DriveOpenFile GetOpenFile(string FilePath, long Marker)
    {
      return ClientOSEnv.OSEnv.LocalFileSystem.GetOpenFile(FilePath, Marker);
    }
    public static List<DriveOpenFile> GetAllOpenFiles()
    {
      return ClientOSEnv.OSEnv.LocalFileSystem.GetAllOpenFiles();
    }
    public static bool HasFolderAccess(string FolderPath)
    {
      return ClientOSEnv.OSEnv.LocalFileSystem.HasFolderAccess(FolderPath);
    }
    /// <summary>
    /// Moves the file in two steps through a temporary name in the destination folder, made from
    /// dst, ".gcdmid" and the current ticks. If dst already exists, the second File.Move throws,
    /// and the exception text is returned as Reason.
    /// </summary>
    public static Result SyncSafeMoveFile(string src, string dst)
    {
      Result r = new Result();
      string tempxx = dst + ".gcdmid" + DateTime.Now.Ticks.ToString();
      try
      {
        if (!File.Exists(src))
        {
          // A missing source is reported as a failed Result with a reason code, not as an
          // exception.
          r.Reason = FAILED_REASON.LOCAL_FILE_NOT_FOUND.ToString();
          return r;
        }
        File.Move(src, tempxx);
        File.Move(tempxx, dst);
        r.Success = true;
      }
      catch (Exception e)
      {
        r.Reason = e.ToString();
      }
      return r;
    }
    /// <summary>
    /// Copies to a temporary name first and then renames it to dst, so dst appears only once the
    /// copy is complete. An existing dst is refused before anything is copied.
    /// </summary>
    public static Result SyncSafeCopyFile(string src, string dst)
    {
      Result r = new Result();
      string tempxx = dst + ".gcdmid" + DateTime.Now.Ticks.ToString();
      try
      {
        if (!File.Exists(src))
        {
          r.Reason = FAILED_REASON.LOCAL_FILE_NOT_FOUND.ToString();
          return r;
        }
        if (File.Exists(dst))
        {
          r.Reason = FAILED_REASON.Destination_FILE_NOT_FOUND.ToString();
          return r;
        }
        File.Copy(src, tempxx);
        File.Move(tempxx, dst);
        r.Success = true;
      }
      catch (Exception e)
      {
        r.Reason = e.ToString();
      }
      return r;
    }
    public static string DesktopFolder
    {
      get
      {
        return ClientOSEnv.OSEnv.LocalFileSystem.DesktopFolder;
      }
    }
    public static string DownloadFolder
    {
      get
      {
        return ClientOSEnv.OSEnv.LocalFileSystem.DownloadFolder;
      }
    }
    public static string PathSeperator
    {
      get
      {
        return ClientOSEnv.OSEnv.LocalFileSystem.PathSeperator;
      }
    }
    /// <summary>
    /// Any separator other than "/" maps to the backslash character.
    /// </summary>
    public static char PathSeperatorChar
    {
      get
      {
        if (LocalOSFileSys.PathSeperator == "/")
        {
          return '/';
        }
        else
        {
          return '\\';
        }
      }
    }
  }
}
