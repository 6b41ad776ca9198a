using System;
using System.Diagnostics;
using VelteZo;

namespace user
{
    /// <summary>
    /// Removes a storage folder with everything in it. m_PurgedSize adds up the bytes of the files
    /// removed; callers reset it before a purge they want to measure.
    /// </summary>
    public class StoragePurger
    {
        public static long m_PurgedSize = 0;

        /// <summary>
        /// Returns true when the folder and all its content are gone. Level is the depth below the
        /// folder the purge started at.
        /// </summary>
        public static bool PurgeFolder(WcfClientLibStorage client, string Folder, int Level)
        {
            bool ok = true;
            string marker = null;
            do
            {
                DirResult dr = client.Storage_Dir(Folder, marker, 0, false);
                if (dr == null || !dr.Success)
                {
                    Trace.WriteLine("[StoragePurger]failed to list:" + Folder + "," + (dr == null ? "" : dr.Reason));
                    return false;
                }

                foreach (FileNode fn in dr.Contents)
                {
                    string path = string.IsNullOrEmpty(Folder) ? fn.Key : Folder + "/" + fn.Key;
                    if (fn.IsFolder)
                    {
                        ok &= PurgeFolder(client, path, Level + 1);
                    }
                    else
                    {
                        Result r = client.Storage_DeleteFile(path);
                        if (r != null && r.Success)
                            m_PurgedSize += fn.Size;
                        else
                            ok = false;
                    }
                }
                marker = dr.Marker;
            } while (!string.IsNullOrEmpty(marker));

            Result rr = client.Storage_RmDir(Folder);
            return ok && rr != null && rr.Success;
        }
    }
}
