/*
 * Keeps a local metadata database in step with a cloud folder and queues uploads of a locally
 * cached folder tree. SyncFolderList pages through the cloud listing with a continuation marker
 * and collects every entry into a case-insensitive map keyed by name. It hands that map to
 * UpdateLocalFileSysDB, which compares it with the local records of the same container and sends
 * the resulting add, update and delete operations to FileSysDB.ApplyDirChanges. The caller then
 * receives the listing read back from the local database. UploadLocalTempFolder walks a folder
 * under the profile's cache directory recursively, queuing MKDIR and PUT tasks with SyncTaskMgr
 * and recording each item in FileSysDB.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Collections.Concurrent;
using SMBLibrary;
using user;
using SMBLibrary.SMB2;
using DraviFen;

namespace PelleNex
{
    public class CloudFileSystem
    {
        /// <summary>
        /// dir from cloud and compare with local file system db.
        /// </summary>
        public static WOSRESULT SyncFolderList(
            out List<CloudFileInfo> contents,
            string Container, bool Background = false)
        {
            // The out parameter is set first because it must be assigned before any return,
            // including the early failure return inside the loop.
            contents = null;

            //get contents from cloud
            //
            contents = new List<CloudFileInfo>();
            // Case-insensitive keys let local record names match regardless of letter case, so two
            // cloud entries that differ only by case collide here.
            Dictionary<string, CloudFileInfo> RemoteFiles =
                new Dictionary<string, CloudFileInfo>(StringComparer.OrdinalIgnoreCase);

            string Marker = null;

           
            // Each round fetches one page, and a non-empty Marker in the result asks for the next
            // page, so the loop ends on the first page that carries no marker.
            do
            {

                DirResult dr = NamespaceAPI.XADir(Container, false, Marker, 0, false);
                
                WOSRESULT wr = new WOSRESULT(dr);
                if (!wr.Success)
                {
                    GTrace.TraceE("[CFS][Dir]Failed:" + Container + "," + wr.Reason);
                    // A failed page returns at once, leaving contents with the entries of earlier
                    // pages and the local database unchanged.
                    return new WOSRESULT(dr);
                }

                if (string.IsNullOrEmpty(dr.Marker))
                {
                    GTrace.TraceI("[CFS][Dir][succ]:" + Container + ", marker:none" );
                }
                else
                {
                    GTrace.TraceI("[CFS][Dir][succ]:" + Container + ", marker:" + dr.Marker);
                }

                foreach (FileNode x in dr.Contents)
                {
                    // An entry whose key equals this fixed identifier, compared without case,
                    // takes its Context as its key when Context is non-empty, so it is stored and
                    // matched under that name.
                    if(string.Compare(x.Key, "69A884C0-9F3B-4736-AF57-CCA7C3CDC1B8", true) == 0)
                    {
                        if (!string.IsNullOrEmpty(x.Context))
                        {
                            x.Key = x.Context;
                        }
                    }
              
                    CloudFileInfo fi = new CloudFileInfo(x);
                    GTrace.TraceI("[CFS][Dir][item]:" + Container + "," + x.Key + "," + fi.RecordName + "," + x.Perm.ToString());
                    try
                    {
                        fi.Operation = CloudInfoOps.add;
                        // Add throws on a duplicate key. The exception is swallowed, so the first
                        // entry wins in the map while every entry still goes into contents.
                        RemoteFiles.Add(x.Key, fi);
                    }
                    catch (Exception)
                    {

                    }
                    contents.Add(fi);
                }

                Marker = dr.Marker;

            } while (!string.IsNullOrEmpty(Marker));

            

            //Sync file info on cloud to local
            UpdateLocalFileSysDB(Container, RemoteFiles);

            //now get dir from local database
            contents = FileSysDB.ListDir(Container);

            return WOSRESULT.WR_SUCCESS;

        }


        /// <summary>
        /// Apply remote dir changes
        /// 1) refresh from cloud
        /// 2) get from local
        /// 3) compar 
        /// 4) Update local database
        /// </summary>
        private static void UpdateLocalFileSysDB(string Container,Dictionary<string,CloudFileInfo> Dict)
        {
            //old data
            List<CloudFileInfo> OpList = new List<CloudFileInfo>();
            // Local records of the container are read before any change is applied, and each is
            // matched by RecordName against the cloud map.
            List<CloudFileInfo> contents = FileSysDB.ListDir(Container);
            if ((contents != null) && contents.Count != 0)
            {
                foreach (CloudFileInfo fi in contents)
                {

                    //Get same file in remote
                    CloudFileInfo cinfo = null;
                    
                    try
                    {
                        if (Dict.ContainsKey(fi.RecordName))
                        {
                            cinfo = Dict[fi.RecordName];
                        }
                    }
                    catch (Exception)
                    {

                    }

                    // With no cloud entry, the record is treated as removed remotely, except while
                    // Uploading is non-zero, so a file still being sent up keeps both its record
                    // and its cached copy.
                    if(cinfo == null)
                    {
                        //remote file deleted. do not purge file being uploading.
                        if (fi.Uploading == 0)
                        {
                            //deleted, now delete local
                            fi.Operation = CloudInfoOps.delete;
                            OpList.Add(fi);
                            LocalCachedFile.DeleteCacheFile(Container + LocalOSFileSys.PathSeperator  + fi.RecordName, fi.Size, true);
                        }
                        continue;
                    }

                    // A record already marked for deletion locally is dropped from the map, so the
                    // cloud copy does not add it back.
                    if (fi.Deleting != 0)
                    {
                        try
                        {
                            Dict.Remove(fi.RecordName);
                            continue;
                        }
                        catch (Exception)
                        {
                            continue;
                        }
                    }


                    //whether is different
                    if (cinfo.CreationTime != fi.LastModifyTime
                        || cinfo.Size != fi.Size
                        || fi.Perms != cinfo.Perms
                        || fi.dwFileAttributes != cinfo.dwFileAttributes
                        || fi.ETag != cinfo.ETag
                        )
                    {
                        // The entry stays in the map and is now marked update instead of add; any
                        // one of the compared fields differing is enough.
                        cinfo.Operation = CloudInfoOps.update;
                    }
                    else
                    {
                        //remove from Dictionary
                        try
                        {
                            // Unchanged entries leave the map, so only new and changed cloud
                            // entries remain for the next step.
                            Dict.Remove(fi.RecordName);
                        }
                        catch (Exception)
                        {

                        }
                    }
                }

            }

            // What remains is every cloud entry without a local record (still marked add) plus the
            // changed ones (update). They are queued after the delete operations already in
            // OpList.
            foreach (CloudFileInfo x in Dict.Values)
            {
                if (x != null)
                {
                    OpList.Add(x);
                }
            }


            //perform update with op list

           
            if (OpList.Count != 0)
            {
                // Nothing is written when cloud and local already agree.
                FileSysDB.ApplyDirChanges(Container, OpList);
            }
        }

        
        public static void UploadLocalTempFolder(string CloudFilePath, string LocalFilePath)
        {
            // The local source is the given relative path under the "cache" folder of the profile
            // root. Cloud paths are joined with "/", local ones with the platform separator.
            string Container = ClientOSEnv.ProfileUserPathRoot + LocalOSFileSys.PathSeperator + "cache";
            string rpath = Container + LocalOSFileSys.PathSeperator + LocalFilePath;
            DirResult dr = ClientOSEnv.LocalListDir(rpath, null);
            if (dr == null)
            {
                GTrace.TraceE("[CFS][UploadLocalTempFolder][Dir] Failed:" + LocalFilePath + "," + CloudFilePath);
                return;
            }
            if (!dr.Success)
            {
                GTrace.TraceE("[CFS][UploadLocalTempFolder][Dir] Failed:" + LocalFilePath + "," + CloudFilePath + ". Reason: " + dr.Reason);
                return;
            }

            // An empty folder is only logged. In a recursive call, its MKDIR task has already been
            // queued by the caller, and its database record is still written afterwards.
            if ((dr.Contents == null) || (dr.Contents.Count == 0))
            {
                GTrace.TraceE("[CFS][UploadLocalTempFolder] Empty folder:" + LocalFilePath + "," + CloudFilePath);
                return;
            }

            // Skips names starting with "$$" and names with a dot exactly seven characters from
            // the end, followed by any six characters. For example, "report.abcdef" is skipped and
            // "report.txt" is kept.
            Regex re = new Regex(@"(^\$\$.*)|(.*\..{6}$)");


            foreach (FileNode x in dr.Contents)
            {
                if(re.IsMatch(x.Key))
                {
                    continue;
                }

                string cpath = CloudFilePath + "/" + x.Key;

                if (x.IsFolder)
                {
                    // The folder's MKDIR is queued before the recursive call queues its children.
                    // Times are sent as UTC in the "u" format, yyyy-MM-dd HH:mm:ssZ.
                    SyncTaskMgr.AddSyncTask("MKDIR", cpath, "", x.LastModifiedTime.ToUniversalTime().ToString("u"), 0);
                    string subpath = LocalFilePath + LocalOSFileSys.PathSeperator + x.Key;
                    UploadLocalTempFolder(cpath, subpath);
                    // Attribute 16 is the Windows directory attribute, and 128 below is the
                    // normal-file attribute. The final 1 sets Uploading, so UpdateLocalFileSysDB
                    // will not purge these records while they are still absent from the cloud.
                    FileSysDB.AddOrUpdateFileItem(cpath, "", (UInt64)x.CreateTime.ToFileTime(), (UInt64)x.LastModifiedTime.ToFileTime(),
                        16, 0,0,"",120,null,false,false,1);
                }
                else
                {
                    string lpath = rpath + LocalOSFileSys.PathSeperator + x.Key;
                    SyncTaskMgr.AddSyncTask("PUT", cpath, lpath, x.LastModifiedTime.ToUniversalTime().ToString("u"), x.Size);
                    FileSysDB.AddOrUpdateFileItem(cpath, "", (UInt64)x.CreateTime.ToFileTime(), (UInt64)x.LastModifiedTime.ToFileTime(), 128u, (UInt64)x.Size, 0, "", 120, null, false, false, 1);
                }

                
            }
        }



        /// <summary>
        /// Hex of the bytes with the separators removed; for example, {0x0A, 0xFF} gives "0AFF".
        /// </summary>
        public static string ByteArrayToString(byte[] ba)
        {
            return BitConverter.ToString(ba).Replace("-", "");
        }
        
        /// <summary>
        /// Encodes the text with the platform default encoding, logs the default and UTF-8 bytes in
        /// hex, and decodes the default bytes as UTF-8. The result equals the input only when both
        /// encodings give the same bytes.
        /// </summary>
        private static string ToUTF8String( string s)
        {
            byte[] buff = Encoding.Default.GetBytes(s);

            GTrace.TraceI("[UTF8][default]" + ByteArrayToString(buff));
            GTrace.TraceI("[UTF8][utf8]" + ByteArrayToString( Encoding.UTF8.GetBytes(s)));

            return Encoding.UTF8.GetString(buff);
        }
    }
}
