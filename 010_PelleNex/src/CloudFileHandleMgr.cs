/*
 * Manages a shared, case-insensitive table of open-file control blocks (FCBs) keyed by cloud path,
 * and turns SMB-style create, read, write, rename, delete and notify requests into calls on
 * per-open CloudFileHandle objects. An open first maps the requested access mask to read, write
 * and delete rights and checks them against rights granted from the path, its container FCB or
 * FileSysDB. It then either reuses an FCB already in the table or builds one from the database
 * record, taking a cloud file lock for writes. Each open adds one reference to its FCB, and each
 * close drops one. When the count reaches zero the entry leaves the table and the FCB is closed.
 * Every table access outside the static constructor happens under lock(mFCBDict).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using SMBLibrary;
using FileAttributes = SMBLibrary.FileAttributes;

namespace PelleNex
{
    /// <summary>
    /// All members are static, so the FCB table, the root entry and the permission sets are shared
    /// process-wide by every caller.
    /// </summary>
    public class CloudFileHandleMgr
    {
        /// <summary>
        /// Holds one FCB per open path. Paths compare with OrdinalIgnoreCase, so "/Docs/a.txt" and
        /// "/docs/A.TXT" resolve to the same FCB. The dictionary object also serves as the lock for
        /// every read and write of the table.
        /// </summary>
        private static Dictionary<string, CloudFileFCB> mFCBDict;
        /// <summary>
        /// Returned for "/" and for any path whose container is the root, without consulting an FCB
        /// or the database.
        /// </summary>
        private static AccessRight mRootPermission;
        /// <summary>
        /// Returned for anything FileFilters.IsTempFile accepts. It currently holds the same four
        /// rights as mRootPermission.
        /// </summary>
        private static AccessRight mFullPermission;

        /// <summary>
        /// Seeds the table with a directory FCB for "/" before any caller can run, so a lookup of
        /// the root always finds an entry.
        /// </summary>
        static CloudFileHandleMgr()
        {
            // Ordinal ignore-case comparison makes every key lookup in this class
            // case-insensitive, and this includes the rename re-keying.
            mFCBDict = new Dictionary<string, CloudFileFCB>(StringComparer.OrdinalIgnoreCase);
            // Read, write, delete and list are OR-ed together. A requested set drawn from read,
            // write and delete therefore always passes the subset check in CreateFile for
            // root-level paths.
            mRootPermission = AccessRight.GLAD_PERM_READ | AccessRight.GLAD_PERM_WRITE | AccessRight.GLAD_PERM_DELETE | AccessRight.GLAD_PERM_LIST;
            mFullPermission = AccessRight.GLAD_PERM_READ | AccessRight.GLAD_PERM_WRITE | AccessRight.GLAD_PERM_DELETE | AccessRight.GLAD_PERM_LIST;
            CloudFileFCB fcb = new CloudFileFCB("/", FileAttributes.Directory, null);
            // The root FCB starts with a reference count of 10000. An ordinary open and close pair
            // on "/" adds one and drops one, so the root entry stays in the table unless releases
            // outnumber adds by that many.
            fcb.mRef = 10000;
            mFCBDict.Add("/", fcb);
        }

        /// <summary>
        /// Resets the table to a state holding only the root entry, then refreshes the root folder
        /// listing from the cloud. Any FCB that handles still point at is dropped from the table
        /// without being closed.
        /// </summary>
        public static void Initialize()
        {
            lock (mFCBDict)
            {
                // Clear and re-add happen inside one lock, so no other caller can observe a table
                // without the root entry.
                mFCBDict.Clear();
                CloudFileFCB fcb = new CloudFileFCB("/", FileAttributes.Directory, null);
                fcb.mRef = 10000;
                mFCBDict.Add("/", fcb);
            }

            List<CloudFileInfo> Folders = null;

            // The listing is fetched outside the lock, and the returned Folders list is not used
            // here. Only the side effect of SyncFolderList matters.
            CloudFileSystem.SyncFolderList(out Folders, "/", false);
        }

        /// <summary>
        /// Opens or creates the item at path for an SMB client and returns a new CloudFileHandle in
        /// handle. The steps run in this order: rights check, table lookup, existing-FCB handling
        /// or database-driven creation, and then handle registration. Each failure path gives back
        /// the reference it took. fileStatus reports FILE_OPENED, FILE_OVERWRITTEN, FILE_CREATED,
        /// FILE_EXISTS or FILE_DOES_NOT_EXIST. The path is used exactly as passed, without
        /// normalization.
        /// </summary>
        public static WOSRESULT CreateFile(out object handle, out FileStatus fileStatus, string path, AccessMask desiredAccess, FileAttributes fileAttributes, ShareAccess shareAccess, CreateDisposition createDisposition, CreateOptions createOptions, SecurityContext securityContext)
        {
            handle = null;
            fileStatus = FileStatus.FILE_OPENED;
            // GetProcessName ignores the id and returns a fixed string, so ProcName in these
            // traces does not identify the process.
            string ProcName = GetProcessName(securityContext.ProcessId);

            // Set later for non-folder, non-temp FCBs. It decides whether LocalOpenFileMgr hears
            // about this open on success.
            bool bnew = false;

            AccessRight requested_aRight = AccessRight.GLAD_PERM_NONE;
            AccessRight granted_aRight = AccessRight.GLAD_PERM_NONE;

            //EXECUTE	0x0020	For a file, the right to execute the file.
            //WRITE_ATTRIBUTES	0x0100	The right to write file attributes. If set, this mask indicates that the client requested FILE_WRITE_ATTRIBUTES access to the file or directory.
            //WRITE_DAC	0x00040000	The right to write to the discretionary access control list (DACL). If set, this mask indicates that the client requested WRITE_DAC access to the file or directory.
            //WRITE_OWNER	0x00080000	The right to change ownership. If set, this mask indicates that the client requested WRITE_OWNER access to the file or directory.

            //GENERIC_WRITE	0x40000000	All possible write rights for the file.
            //FILE_WRITE_DATA	0x00000002	The right to write file data.
            //FILE_APPEND_DATA	0x00000004	For a file, the right to append data to the file.

            //DELETE	0x00010000	The right to delete.

            //GENERIC_READ	0x80000000	All possible read rights for the file or directory.
            //FILE_READ_DATA	0x00000001	The right to read file data.
            //FILE_READ_ATTRIBUTES	0x00000080	The right to read file attributes.
            //READ_CONTROL	0x00020000	The right to read the security descriptor and owner. If set, this mask indicates that the client requested READ_CONTROL access to the file or directory.

            if (((desiredAccess & AccessMask.GENERIC_WRITE) != 0)
                || ((desiredAccess & (AccessMask)FileAccessMask.FILE_WRITE_DATA) != 0)
                || ((desiredAccess & (AccessMask)FileAccessMask.FILE_APPEND_DATA) != 0)
                || ((desiredAccess & (AccessMask)FileAccessMask.FILE_WRITE_ATTRIBUTES) != 0)
                || ((desiredAccess & (AccessMask.GENERIC_ALL | AccessMask.MAXIMUM_ALLOWED)) != 0))
            {
                // Write is requested by GENERIC_WRITE, FILE_WRITE_DATA, FILE_APPEND_DATA,
                // FILE_WRITE_ATTRIBUTES, GENERIC_ALL or MAXIMUM_ALLOWED. An attribute-only write
                // therefore still needs write permission and later a cloud lock.
                requested_aRight |= AccessRight.GLAD_PERM_WRITE;
            }
            if ((desiredAccess & (AccessMask.DELETE | AccessMask.GENERIC_ALL)) != 0)
            {
                // Only DELETE and GENERIC_ALL ask for delete permission. MAXIMUM_ALLOWED does not,
                // unlike for read and write.
                requested_aRight |= AccessRight.GLAD_PERM_DELETE;
            }
            if (((desiredAccess & AccessMask.GENERIC_READ) != 0)
                || ((desiredAccess & (AccessMask)FileAccessMask.FILE_READ_DATA) != 0)
                || ((desiredAccess & (AccessMask)FileAccessMask.FILE_READ_ATTRIBUTES) != 0)
                || ((desiredAccess & (AccessMask.GENERIC_ALL | AccessMask.MAXIMUM_ALLOWED)) != 0))
            {
                // GENERIC_READ, FILE_READ_DATA and FILE_READ_ATTRIBUTES map to read, GENERIC_ALL
                // and MAXIMUM_ALLOWED to read and write (GENERIC_ALL to delete too), and
                // WRITE_ATTRIBUTES to write. EXECUTE, WRITE_DAC, WRITE_OWNER and READ_CONTROL map
                // to nothing, so a request carrying only those passes the permission check below
                // with an empty requested set.
                requested_aRight |= AccessRight.GLAD_PERM_READ;
            }

            // The directory flag comes from the caller's attributes only, and
            // CreateOptions.FILE_DIRECTORY_FILE is not consulted here. A folder create that sets
            // only the option is therefore judged as a file, and its rights come from its
            // container first.
            granted_aRight = CloudFileHandleMgr.GetGrantedAccessRight(path, ((fileAttributes & FileAttributes.Directory) != 0));

            // The request must be a subset of the grant. For example, GENERIC_READ|GENERIC_WRITE
            // gives READ|WRITE; against a grant of READ|LIST, the AND yields READ, which differs
            // from READ|WRITE, so the open is denied.
            if ((granted_aRight & requested_aRight) != requested_aRight)
            {
                GTrace.TraceW("[h][create]" + path + "[denied]["
                    + desiredAccess.ToString() + "],[" + granted_aRight.ToString() + "],[" + fileAttributes.ToString() + "],[" + shareAccess.ToString()
                    + "],[" + createDisposition.ToString() + "],[" + securityContext.ProcessId.ToString() + "],[" + ProcName + createOptions.ToString() + "]");
                // Denials from this rights check also raise a tray notification naming the full
                // path.
                WebUICmdCenter.SysTrayNotify("Access Denied", path, true);
                return WOSRESULT.WR_ACCESS_DENINED;
            }

            CloudFileFCB fcb = null;

            try
            {
                // The lookup and AddRef happen under one lock, so the FCB cannot be removed
                // between finding it and referencing it. From here on this open holds a reference
                // that every early return must give back.
                lock (mFCBDict)
                {
                    // Any exception in this block is swallowed and leaves fcb null, which sends
                    // the call down the no-FCB path below.
                    if (mFCBDict.ContainsKey(path))
                    {
                        fcb = mFCBDict[path];
                        if (fcb != null)
                            fcb.AddRef();
                    }
                }
            }
            catch (Exception exxxxx)
            {

            }

            if (fcb != null)
            {
                GTrace.TraceI("[h][create][fcbexits]" + path + ",[" + desiredAccess.ToString() + "],[" + fileAttributes.ToString() + "],[" + shareAccess.ToString() + "],["
                    + createDisposition.ToString() + "],[" + createOptions.ToString() + "]");

                // A reference was already added above, and this return releases it. Anyone
                // editing this path must keep the reference count in mind.
                if (createDisposition == CreateDisposition.FILE_CREATE)
                {
                    GTrace.TraceE("[h][create][fcbexits]" + path + ",[" + desiredAccess.ToString() + "],[" + fileAttributes.ToString() + "],[" + shareAccess.ToString() + "],["
                        + createDisposition.ToString() + "],[" + createOptions.ToString() + "]");
                    // FILE_CREATE fails whenever an FCB is open for the path. This holds even if
                    // the database no longer has the item.
                    fileStatus = FileStatus.FILE_EXISTS;
                    ReleaseFCBRef(fcb, path);
                    return new WOSRESULT(WOSRESULT.WOS_ALREADY_EXIST, "FCB already exists");
                }

                // Only requests that include write reach the cloud lock; read-only and delete-only
                // opens of an existing FCB skip it.
                if ((requested_aRight & AccessRight.GLAD_PERM_WRITE) == AccessRight.GLAD_PERM_WRITE)
                {
                    GTrace.TraceI("[h][create]" + path + "[requestwrite]["
                        + desiredAccess.ToString() + "],[" + granted_aRight.ToString() + "],[" + fileAttributes.ToString() + "],[" + shareAccess.ToString()
                        + "],[" + createDisposition.ToString() + "],[" + securityContext.ProcessId.ToString() + "],[" + ProcName + createOptions.ToString() + "]");
                    // No cloud lock is taken for an FCB that is uploading, a new file, or a
                    // folder. A failed lock turns into access denied, and the reference added
                    // above is released.
                    if ((fcb.Uploading == 0) && (fcb.NewFile == 0) && ((fileAttributes & FileAttributes.Directory) == 0) && !CloudFileLockMgr.GrabFileLock(path))
                    {
                        GTrace.TraceI("[h][create]" + path + ",[" + desiredAccess.ToString() + "],[" + granted_aRight.ToString() + "],[],[" + fileAttributes.ToString() + "],[" + shareAccess.ToString()
                            + "],[" + createDisposition.ToString() + "],[" + createOptions.ToString() + "],[" + securityContext.ProcessId.ToString() + "],[" + ProcName + "], lock failed");
                        ReleaseFCBRef(fcb, path);
                        return WOSRESULT.WR_ACCESS_DENINED;
                    }
                }
                else
                {
                    GTrace.TraceI("[h][create]" + path + "[requestread]["
                        + desiredAccess.ToString() + "],[" + fileAttributes.ToString() + "],[" + shareAccess.ToString()
                        + "],[" + createDisposition.ToString() + "],[" + securityContext.ProcessId.ToString() + "],[" + ProcName + createOptions.ToString() + "]");
                }


                // For an item that already has an FCB, this method only sets the reported status
                // for the overwrite dispositions. Other dispositions report FILE_OPENED.
                if (createDisposition == CreateDisposition.FILE_OVERWRITE || createDisposition == CreateDisposition.FILE_OVERWRITE_IF)
                {
                    fileStatus = FileStatus.FILE_OVERWRITTEN;
                }
                else
                {
                    fileStatus = FileStatus.FILE_OPENED;
                }
            }
            else
            {
                GTrace.TraceI("[h][create][nofcb]" + path + "," + desiredAccess.ToString() + "," + fileAttributes.ToString() + "," + shareAccess.ToString() + "," + createDisposition.ToString() + "," + createOptions.ToString());

                // With no FCB open, the database record decides whether the item exists; null
                // means it is unknown.
                CloudFileInfo dbCFInfo = FileSysDB.GetCloudFileInfo(path, true);

                // A record marked Deleting counts as absent. For FILE_CREATE, FILE_OPEN_IF and
                // FILE_OVERWRITE_IF the stale record is removed first so the new item can be added
                // fresh. For FILE_OPEN and FILE_OVERWRITE the record is left in place and the call
                // fails below as not found.
                if ((dbCFInfo != null) && (dbCFInfo.Deleting != 0))
                {
                    if (createDisposition == CreateDisposition.FILE_CREATE || createDisposition == CreateDisposition.FILE_OPEN_IF || createDisposition == CreateDisposition.FILE_OVERWRITE_IF)
                    {
                        FileSysDB.DeleteFileItem(path);
                    }

                    dbCFInfo = null;
                }
                if (dbCFInfo == null)
                {

                    // These two dispositions never create, so a missing item ends here with
                    // FILE_DOES_NOT_EXIST. No FCB was created or referenced, so there is nothing
                    // to release.
                    if (createDisposition == CreateDisposition.FILE_OPEN || createDisposition == CreateDisposition.FILE_OVERWRITE)
                    {
                        GTrace.TraceI("[h][create][failed][nofcb][notfound]" + path + ",[" + desiredAccess.ToString() + "],[" + fileAttributes.ToString() + "],[" + shareAccess.ToString()
                            + "],[" + createDisposition.ToString() + "],[" + createOptions.ToString() + "]");
                        fileStatus = FileStatus.FILE_DOES_NOT_EXIST;
                        return new WOSRESULT(WOSRESULT.WOS_NOT_FOUND, "File not found: failed to get file cloud info");
                    }
                    else
                    {
                        // The remaining dispositions (FILE_CREATE, FILE_OPEN_IF,
                        // FILE_OVERWRITE_IF, FILE_SUPERSEDE) go on to create. Before that, names
                        // rejected by FileFilters.IsDisabledFile are refused.
                        if (FileFilters.IsDisabledFile(path))
                        {
                            GTrace.TraceI("[h][create]" + path + ",[" + desiredAccess.ToString() + "],[" + fileAttributes.ToString() + "],[" + shareAccess.ToString()
                                + "],[" + createDisposition.ToString() + "],[" + createOptions.ToString() + "],[" + securityContext.ProcessId.ToString() + "],[" + ProcName + "], Disabled");
                            return new WOSRESULT(WOSRESULT.WOS_ACCESS_DENIED, "File disabled");
                        }
                    }

                }

                if (dbCFInfo != null)
                {
                    if ((requested_aRight & AccessRight.GLAD_PERM_WRITE) == AccessRight.GLAD_PERM_WRITE)
                    {
                        GTrace.TraceI("[h][create]" + path + "[requestwrite]["
                            + desiredAccess.ToString() + "],[" + granted_aRight.ToString() + "],[" + fileAttributes.ToString() + "],[" + shareAccess.ToString()
                            + "],[" + createDisposition.ToString() + "],[" + securityContext.ProcessId.ToString() + "],[" + ProcName + createOptions.ToString() + "]["
                            + dbCFInfo.Size + "," + dbCFInfo.NewFile + "," + dbCFInfo.Uploading + "]");

                        // For an item known only to the database, the lock is skipped while the
                        // record's Uploading equals 1 or the caller asked for a directory. The FCB
                        // branch above instead tests Uploading == 0 and NewFile == 0.
                        if ((dbCFInfo.Uploading != 1) && ((fileAttributes & FileAttributes.Directory) == 0) && !CloudFileLockMgr.GrabFileLock(path))
                        {
                            GTrace.TraceI("[h][create]" + path + ",[" + desiredAccess.ToString() + "],[" + granted_aRight.ToString() + "],[],[" + fileAttributes.ToString() + "],[" + shareAccess.ToString()
                                + "],[" + createDisposition.ToString() + "],[" + createOptions.ToString() + "],[" + securityContext.ProcessId.ToString() + "],[" + ProcName + "], lock failed");
                            // No FCB has been taken yet on this path, so returning here needs no
                            // reference release.
                            return WOSRESULT.WR_ACCESS_DENINED;
                        }
                    }
                    else
                    {
                        GTrace.TraceI("[h][create]" + path + "[requestread]["
                            + desiredAccess.ToString() + "],[" + fileAttributes.ToString() + "],[" + shareAccess.ToString()
                            + "],[" + createDisposition.ToString() + "],[" + securityContext.ProcessId.ToString() + "],[" + ProcName + createOptions.ToString() + "]");
                    }
                }
                else
                {
                    GTrace.TraceI("[h][create]" + path + "[newfile]["
                        + desiredAccess.ToString() + "],[" + fileAttributes.ToString() + "],[" + shareAccess.ToString()
                        + "],[" + createDisposition.ToString() + "],[" + securityContext.ProcessId.ToString() + "],[" + ProcName + createOptions.ToString() + "]");
                }


                // The database work above ran outside the lock, so another open may have inserted
                // an FCB for this path in the meantime. The table is therefore checked again
                // before anything is built.
                lock (mFCBDict)
                {
                    try
                    {
                        if (mFCBDict.ContainsKey(path))
                        {
                            fcb = mFCBDict[path];
                            if (fcb != null)
                            {
                                // If another caller won the race, FILE_CREATE still fails as
                                // already existing, and the exit leaves no reference to release.
                                if (createDisposition == CreateDisposition.FILE_CREATE)
                                {
                                    GTrace.TraceE("[h][create][failed][fcbexits][race]" + path + ",[" + desiredAccess.ToString() + "],[" + fileAttributes.ToString() + "],[" + shareAccess.ToString()
                                        + "],[" + createDisposition.ToString() + "],[" + createOptions.ToString()  + "]");
                                    fileStatus = FileStatus.FILE_EXISTS;
                                    return new WOSRESULT(WOSRESULT.WOS_ALREADY_EXIST, "FCB already exists");
                                }
                                // For any other disposition the racing FCB is reused and
                                // referenced, the same as in the first lookup.
                                fcb.AddRef();
                            }
                        }
                    }
                    catch (Exception exppd)
                    {
                    }

                    if (fcb == null)
                    {
                        // Creating an item the database does not know requires write in the grant
                        // computed for this path. Opening a known item only needs the subset check
                        // done earlier.
                        if ((dbCFInfo == null) && ((granted_aRight & AccessRight.GLAD_PERM_WRITE) != AccessRight.GLAD_PERM_WRITE))
                        {
                            WebUICmdCenter.SysTrayNotify("Access Denied", path, true);
                            return new WOSRESULT(WOSRESULT.WOS_NOT_ALLOWED, "Access Denied");
                        }

                        GTrace.TraceE("[h][create][nofcb][create]" + path + ",[" + desiredAccess.ToString() + "],[" + fileAttributes.ToString() + "],[" + shareAccess.ToString()
                            + "],[" + createDisposition.ToString() + "],[" + createOptions.ToString() + "]");
                        // The FCB is built from the caller's attributes and the database record.
                        // The record is null for a brand-new item. Unlike a found FCB, no AddRef
                        // is made here.
                        fcb = new CloudFileFCB(path, fileAttributes, dbCFInfo);
                        // Caching the grant on the FCB means GetGrantedAccessRight returns this
                        // value for later opens of the same path while it stays in the table,
                        // without going back to the database.
                        fcb.Permission = granted_aRight;

                        // Inserted while still holding the lock, so no second FCB for the same
                        // path can be created by a concurrent open.
                        mFCBDict[path] = fcb;
                    }
                }

                // A null record means this open created the item. Note that the record can also be
                // null because a Deleting entry was discarded earlier.
                if (dbCFInfo == null)
                {
                    fileStatus = FileStatus.FILE_CREATED;

                    // The directory option is folded into the attributes written to the database
                    // below. The FCB was already built with the attributes as passed.
                    if ((createOptions & CreateOptions.FILE_DIRECTORY_FILE) != 0)
                    {
                        fileAttributes = fileAttributes | FileAttributes.Directory;
                    }

                    GTrace.TraceI("[h][create][new]" + path + ",[" + desiredAccess.ToString() + "],[" + fileAttributes.ToString() + "],[" + shareAccess.ToString()
                        + "],[" + createDisposition.ToString() + "],[" + createOptions.ToString() + "]");

                    // This rejection happens after the FCB was inserted and referenced. The
                    // reference is released on this return.
                    if (FileFilters.HasLeadingOrTrailingSpaces(path))
                    {
                        // Only the final name component is shown to the user, not the full path.
                        string pr = Path.GetFileName(path.Replace("\uF028", " "));
                        WebUICmdCenter.SysTrayNotify("Access Denied", "Please remove leading or trailing spaces for: " + pr, true);
                        // The rejection happens before the database write below, so no record
                        // exists for the refused name. Passing false drops the table entry without
                        // closing the FCB.
                        ReleaseFCBRef(fcb, path, false);
                        return new WOSRESULT(WOSRESULT.WOS_NOT_ALLOWED, "Access Denied");
                    }

                    // Records the new item in FileSysDB with the current time stamped twice and
                    // the final attributes. From then on, later lookups of this path find a
                    // database record even after the FCB closes.
                    FileSysDB.AddOrUpdateFileItem(path, "", (ulong)DateTime.Now.ToFileTime(), (ulong)DateTime.Now.ToFileTime(), (uint)fileAttributes, 0UL, 0UL, "", 120U, null, false, false, 1U);
                }
                else
                {
                    GTrace.TraceI("[h][create][nofcb][existingcloud]" + path + ",[" + desiredAccess.ToString() + "],[" + fileAttributes.ToString() + "],[" + shareAccess.ToString()
                        + "],[" + createDisposition.ToString() + "],[" + createOptions.ToString() + "]");

                    // As in the FCB branch, an overwrite of an existing cloud item only changes
                    // the reported status here.
                    if (createDisposition == CreateDisposition.FILE_OVERWRITE || createDisposition == CreateDisposition.FILE_OVERWRITE_IF)
                    {
                        fileStatus = FileStatus.FILE_OVERWRITTEN;
                    }
                    else
                    {
                        fileStatus = FileStatus.FILE_OPENED;
                    }
                }
            }

            // Every successful path reaches here with fcb non-null and referenced. The handle
            // carries the access mask and share mode that RegisterFileHandle checks against other
            // handles on the same FCB.
            CloudFileHandle cfh = new CloudFileHandle(fcb, desiredAccess, shareAccess, securityContext, ProcName);

            // This test looks only at the FCB's kind, not at whether the item was just created.
            // Any file open that is not temporary therefore sets bnew.
            if (!fcb.IsFolder && !fcb.TempFile)
            {
                bnew = true;
            }

            // Registration is the last check that can fail, for example on a share-mode conflict
            // decided inside the FCB. Before it, the reference is held but no handle is attached.
            WOSRESULT result = fcb.RegisterFileHandle(cfh);
            if (!result.Success)
            {
                GTrace.TraceE("[h][create][failed][reghandle]" + path + ",[" + desiredAccess.ToString() + "],[" + fileAttributes.ToString() + "],[" + shareAccess.ToString()
                    + "],[" + createDisposition.ToString() + "],[" + createOptions.ToString() + "],[" + securityContext.ProcessId.ToString() + "],[" + ProcName + "]," + result.mErrorCode.ToString() + ", " + result.Reason);
                try
                {
                    lock (mFCBDict)
                    {
                        // Undoes this open's reference. At zero the entry is removed by path, but
                        // unlike ReleaseFCBRef this does not check that the entry is the same FCB,
                        // and it does not call Close.
                        if (fcb.Release() == 0)
                        {
                            try
                            {
                                if (mFCBDict.ContainsKey(path))
                                {
                                    mFCBDict.Remove(path);
                                }
                            }
                            catch (Exception exxxxx)
                            {

                            }
                        }
                    }
                }
                catch (Exception exppd)
                {
                }

                return result;
            }

            GTrace.TraceI("[h][create][succ]" + path + "," + cfh.HandleId.ToString() + "," + fileStatus.ToString() + "," + "[" + desiredAccess.ToString() + "],[" + fileAttributes.ToString() + "],[" + shareAccess.ToString()
                + "],[" + createDisposition.ToString() + "],[" + createOptions.ToString() + "],[" + securityContext.ProcessId.ToString() + "],[" + ProcName + "]");

            // The handle is published only after registration succeeds, so on any failure the
            // caller's handle stays null.
            handle = cfh;

            if (bnew)
            {
                // Called after success only, once per qualifying open, whether the item was opened
                // or created.
                LocalOpenFileMgr.OnFileCreated();
            }

            return result;
        }

        /// <summary>
        /// Same open-or-create logic as the overload above, for callers that have a process name
        /// but no SecurityContext. The path is first normalized to forward slashes with a leading
        /// "/". The handle gets a null security context, and new names are not screened for leading
        /// or trailing spaces. OpenExistingFile and CreateNew use this overload.
        /// </summary>
        public static WOSRESULT CreateFile(out object handle, out FileStatus fileStatus, string path, AccessMask desiredAccess, FileAttributes fileAttributes, ShareAccess shareAccess, CreateDisposition createDisposition, CreateOptions createOptions, string ProcName)
        {
            // Normalizing first makes "dir\\x.txt" and "/dir/x.txt" the same key. The table's
            // case-insensitive comparison then also merges case variants.
            path = NormalizePath(path);
            handle = null;
            fileStatus = FileStatus.FILE_OPENED;

            bool bnew = false;

            AccessRight requested_aRight = AccessRight.GLAD_PERM_NONE;
            AccessRight granted_aRight = AccessRight.GLAD_PERM_NONE;

            //EXECUTE	0x0020	For a file, the right to execute the file.
            //WRITE_ATTRIBUTES	0x0100	The right to write file attributes. If set, this mask indicates that the client requested FILE_WRITE_ATTRIBUTES access to the file or directory.
            //WRITE_DAC	0x00040000	The right to write to the discretionary access control list (DACL). If set, this mask indicates that the client requested WRITE_DAC access to the file or directory.
            //WRITE_OWNER	0x00080000	The right to change ownership. If set, this mask indicates that the client requested WRITE_OWNER access to the file or directory.

            //GENERIC_WRITE	0x40000000	All possible write rights for the file.
            //FILE_WRITE_DATA	0x00000002	The right to write file data.
            //FILE_APPEND_DATA	0x00000004	For a file, the right to append data to the file.

            //DELETE	0x00010000	The right to delete.

            //GENERIC_READ	0x80000000	All possible read rights for the file or directory.
            //FILE_READ_DATA	0x00000001	The right to read file data.
            //FILE_READ_ATTRIBUTES	0x00000080	The right to read file attributes.
            //READ_CONTROL	0x00020000	The right to read the security descriptor and owner. If set, this mask indicates that the client requested READ_CONTROL access to the file or directory.

            if (((desiredAccess & AccessMask.GENERIC_WRITE) != 0)
                || ((desiredAccess & (AccessMask)FileAccessMask.FILE_WRITE_DATA) != 0)
                || ((desiredAccess & (AccessMask)FileAccessMask.FILE_APPEND_DATA) != 0)
                || ((desiredAccess & (AccessMask)FileAccessMask.FILE_WRITE_ATTRIBUTES) != 0)
                || ((desiredAccess & (AccessMask.GENERIC_ALL | AccessMask.MAXIMUM_ALLOWED)) != 0))
            {
                requested_aRight |= AccessRight.GLAD_PERM_WRITE;
            }
            if ((desiredAccess & (AccessMask.DELETE | AccessMask.GENERIC_ALL)) != 0)
            {
                requested_aRight |= AccessRight.GLAD_PERM_DELETE;
            }
            if (((desiredAccess & AccessMask.GENERIC_READ) != 0)
                || ((desiredAccess & (AccessMask)FileAccessMask.FILE_READ_DATA) != 0)
                || ((desiredAccess & (AccessMask)FileAccessMask.FILE_READ_ATTRIBUTES) != 0)
                || ((desiredAccess & (AccessMask.GENERIC_ALL | AccessMask.MAXIMUM_ALLOWED)) != 0))
            {
                requested_aRight |= AccessRight.GLAD_PERM_READ;
            }

            // The rights mapping above is identical to the other overload, so the same subset rule
            // decides denial here.
            granted_aRight = CloudFileHandleMgr.GetGrantedAccessRight(path, ((fileAttributes & FileAttributes.Directory) != 0));

            if ((granted_aRight & requested_aRight) != requested_aRight)
            {
                GTrace.TraceW("[h][create]" + path + "[denied]["
                    + desiredAccess.ToString() + "],[" + granted_aRight.ToString() + "],[" + fileAttributes.ToString() + "],[" + shareAccess.ToString()
                    + "],[" + createDisposition.ToString() + "],[" + ProcName + createOptions.ToString() + "]");
                WebUICmdCenter.SysTrayNotify("Access Denied", path, true);
                return WOSRESULT.WR_ACCESS_DENINED;
            }

            CloudFileFCB fcb = null;

            try
            {
                lock (mFCBDict)
                {
                    if (mFCBDict.ContainsKey(path))
                    {
                        fcb = mFCBDict[path];
                        if (fcb != null)
                            fcb.AddRef();
                    }
                }
            }
            catch (Exception exxxxx)
            {

            }

            // From here, each return with fcb non-null goes through ReleaseFCBRef, because the
            // lookup above already referenced it.
            if (fcb != null)
            {
                GTrace.TraceI("[h][create][fcbexits]" + path + ",[" + desiredAccess.ToString() + "],[" + fileAttributes.ToString() + "],[" + shareAccess.ToString() + "],["
                    + createDisposition.ToString() + "],[" + createOptions.ToString() + "]");

                if (createDisposition == CreateDisposition.FILE_CREATE)
                {
                    GTrace.TraceE("[h][create][fcbexits]" + path + ",[" + desiredAccess.ToString() + "],[" + fileAttributes.ToString() + "],[" + shareAccess.ToString() + "],["
                        + createDisposition.ToString() + "],[" + createOptions.ToString() + "]");
                    fileStatus = FileStatus.FILE_EXISTS;
                    ReleaseFCBRef(fcb, path);
                    return new WOSRESULT(WOSRESULT.WOS_ALREADY_EXIST, "FCB already exists");
                }

                if ((requested_aRight & AccessRight.GLAD_PERM_WRITE) == AccessRight.GLAD_PERM_WRITE)
                {
                    GTrace.TraceI("[h][create]" + path + "[requestwrite]["
                        + desiredAccess.ToString() + "],[" + granted_aRight.ToString() + "],[" + fileAttributes.ToString() + "],[" + shareAccess.ToString()
                        + "],[" + createDisposition.ToString() + "],[" + ProcName + createOptions.ToString() + "]");
                    // The lock exemptions match the other overload: an uploading or new FCB, or a
                    // directory request, skips the cloud lock.
                    if ((fcb.Uploading == 0) && (fcb.NewFile == 0) && ((fileAttributes & FileAttributes.Directory) == 0) && !CloudFileLockMgr.GrabFileLock(path))
                    {
                        GTrace.TraceI("[h][create]" + path + ",[" + desiredAccess.ToString() + "],[" + granted_aRight.ToString() + "],[],[" + fileAttributes.ToString() + "],[" + shareAccess.ToString()
                            + "],[" + createDisposition.ToString() + "],[" + createOptions.ToString() + "],[" + ProcName + "], lock failed");
                        ReleaseFCBRef(fcb, path);
                        return WOSRESULT.WR_ACCESS_DENINED;
                    }
                }
                else
                {
                    GTrace.TraceI("[h][create]" + path + "[requestread]["
                        + desiredAccess.ToString() + "],[" + fileAttributes.ToString() + "],[" + shareAccess.ToString()
                        + "],[" + createDisposition.ToString() + "],[" + ProcName + createOptions.ToString() + "]");
                }


                if (createDisposition == CreateDisposition.FILE_OVERWRITE || createDisposition == CreateDisposition.FILE_OVERWRITE_IF)
                {
                    fileStatus = FileStatus.FILE_OVERWRITTEN;
                }
                else
                {
                    fileStatus = FileStatus.FILE_OPENED;
                }
            }
            else
            {
                GTrace.TraceI("[h][create][nofcb]" + path + "," + desiredAccess.ToString() + "," + fileAttributes.ToString() + "," + shareAccess.ToString() + "," + createDisposition.ToString() + "," + createOptions.ToString());

                // The same Deleting-record rule applies: for create-style dispositions the record
                // is deleted, and for the others the item is treated as missing.
                CloudFileInfo dbCFInfo = FileSysDB.GetCloudFileInfo(path, true);

                if ((dbCFInfo != null) && (dbCFInfo.Deleting != 0))
                {
                    if (createDisposition == CreateDisposition.FILE_CREATE || createDisposition == CreateDisposition.FILE_OPEN_IF || createDisposition == CreateDisposition.FILE_OVERWRITE_IF)
                    {
                        FileSysDB.DeleteFileItem(path);
                    }

                    dbCFInfo = null;
                }
                if (dbCFInfo == null)
                {

                    if (createDisposition == CreateDisposition.FILE_OPEN || createDisposition == CreateDisposition.FILE_OVERWRITE)
                    {
                        GTrace.TraceI("[h][create][failed][nofcb][notfound]" + path + ",[" + desiredAccess.ToString() + "],[" + fileAttributes.ToString() + "],[" + shareAccess.ToString()
                            + "],[" + createDisposition.ToString() + "],[" + createOptions.ToString() + "]");
                        fileStatus = FileStatus.FILE_DOES_NOT_EXIST;
                        return new WOSRESULT(WOSRESULT.WOS_NOT_FOUND, "File not found: failed to get file cloud info");
                    }
                    else
                    {
                        if (FileFilters.IsDisabledFile(path))
                        {
                            GTrace.TraceI("[h][create]" + path + ",[" + desiredAccess.ToString() + "],[" + fileAttributes.ToString() + "],[" + shareAccess.ToString()
                                + "],[" + createDisposition.ToString() + "],[" + createOptions.ToString() + "],[" + ProcName + "], Disabled");
                            return new WOSRESULT(WOSRESULT.WOS_ACCESS_DENIED, "File disabled");
                        }
                    }

                }

                if (dbCFInfo != null)
                {
                    if ((requested_aRight & AccessRight.GLAD_PERM_WRITE) == AccessRight.GLAD_PERM_WRITE)
                    {
                        GTrace.TraceI("[h][create]" + path + "[requestwrite]["
                            + desiredAccess.ToString() + "],[" + granted_aRight.ToString() + "],[" + fileAttributes.ToString() + "],[" + shareAccess.ToString()
                            + "],[" + createDisposition.ToString() + "],[" + ProcName + createOptions.ToString() + "]["
                            + dbCFInfo.Size + "," + dbCFInfo.NewFile + "," + dbCFInfo.Uploading + "]");

                        if ((dbCFInfo.Uploading != 1) && ((fileAttributes & FileAttributes.Directory) == 0) && !CloudFileLockMgr.GrabFileLock(path))
                        {
                            GTrace.TraceI("[h][create]" + path + ",[" + desiredAccess.ToString() + "],[" + granted_aRight.ToString() + "],[],[" + fileAttributes.ToString() + "],[" + shareAccess.ToString()
                                + "],[" + createDisposition.ToString() + "],[" + createOptions.ToString() + "],[" + ProcName + "], lock failed");
                            return WOSRESULT.WR_ACCESS_DENINED;
                        }
                    }
                    else
                    {
                        GTrace.TraceI("[h][create]" + path + "[requestread]["
                            + desiredAccess.ToString() + "],[" + fileAttributes.ToString() + "],[" + shareAccess.ToString()
                            + "],[" + createDisposition.ToString() + "],[" + ProcName + createOptions.ToString() + "]");
                    }
                }
                else
                {
                    GTrace.TraceI("[h][create]" + path + "[newfile]["
                        + desiredAccess.ToString() + "],[" + fileAttributes.ToString() + "],[" + shareAccess.ToString()
                        + "],[" + createDisposition.ToString() + "],[" + ProcName + createOptions.ToString() + "]");
                }


                // This re-check covers an FCB inserted by another open while the database and lock
                // calls above ran outside the lock.
                lock (mFCBDict)
                {
                    try
                    {
                        if (mFCBDict.ContainsKey(path))
                        {
                            fcb = mFCBDict[path];
                            if (fcb != null)
                            {
                                if (createDisposition == CreateDisposition.FILE_CREATE)
                                {
                                    GTrace.TraceE("[h][create][failed][fcbexits][race]" + path + ",[" + desiredAccess.ToString() + "],[" + fileAttributes.ToString() + "],[" + shareAccess.ToString()
                                        + "],[" + createDisposition.ToString() + "],[" + createOptions.ToString()  + "]");
                                    fileStatus = FileStatus.FILE_EXISTS;
                                    return new WOSRESULT(WOSRESULT.WOS_ALREADY_EXIST, "FCB already exists");
                                }
                                fcb.AddRef();
                            }
                        }
                    }
                    catch (Exception exppd)
                    {
                    }

                    if (fcb == null)
                    {
                        // Creating an unknown item needs write in the grant. Without it the call
                        // fails before any FCB is built.
                        if ((dbCFInfo == null) && ((granted_aRight & AccessRight.GLAD_PERM_WRITE) != AccessRight.GLAD_PERM_WRITE))
                        {
                            WebUICmdCenter.SysTrayNotify("Access Denied", path, true);
                            return new WOSRESULT(WOSRESULT.WOS_NOT_ALLOWED, "Access Denied");
                        }

                        GTrace.TraceE("[h][create][nofcb][create]" + path + ",[" + desiredAccess.ToString() + "],[" + fileAttributes.ToString() + "],[" + shareAccess.ToString()
                            + "],[" + createDisposition.ToString() + "],[" + createOptions.ToString() + "]");
                        fcb = new CloudFileFCB(path, fileAttributes, dbCFInfo);
                        fcb.Permission = granted_aRight;

                        // The new FCB becomes visible to other opens as soon as it is inserted,
                        // before the database record below is written.
                        mFCBDict[path] = fcb;
                    }
                }

                if (dbCFInfo == null)
                {
                    fileStatus = FileStatus.FILE_CREATED;

                    if ((createOptions & CreateOptions.FILE_DIRECTORY_FILE) != 0)
                    {
                        fileAttributes = fileAttributes | FileAttributes.Directory;
                    }

                    GTrace.TraceI("[h][create][new]" + path + ",[" + desiredAccess.ToString() + "],[" + fileAttributes.ToString() + "],[" + shareAccess.ToString()
                        + "],[" + createDisposition.ToString() + "],[" + createOptions.ToString() + "]");

                    // There is no space-name check in this overload, so the new item is recorded
                    // directly with the current time and final attributes.
                    FileSysDB.AddOrUpdateFileItem(path, "", (ulong)DateTime.Now.ToFileTime(), (ulong)DateTime.Now.ToFileTime(), (uint)fileAttributes, 0UL, 0UL, "", 120U, null, false, false, 1U);
                }
                else
                {
                    GTrace.TraceI("[h][create][nofcb][existingcloud]" + path + ",[" + desiredAccess.ToString() + "],[" + fileAttributes.ToString() + "],[" + shareAccess.ToString()
                        + "],[" + createDisposition.ToString() + "],[" + createOptions.ToString() + "]");

                    if (createDisposition == CreateDisposition.FILE_OVERWRITE || createDisposition == CreateDisposition.FILE_OVERWRITE_IF)
                    {
                        fileStatus = FileStatus.FILE_OVERWRITTEN;
                    }
                    else
                    {
                        fileStatus = FileStatus.FILE_OPENED;
                    }
                }
            }

            // The security context is null here, so anything in CloudFileHandle that reads it must
            // accept null for opens made through this overload.
            CloudFileHandle cfh = new CloudFileHandle(fcb, desiredAccess, shareAccess, null, ProcName);

            if (!fcb.IsFolder && !fcb.TempFile)
            {
                bnew = true;
            }

            WOSRESULT result = fcb.RegisterFileHandle(cfh);
            if (!result.Success)
            {
                GTrace.TraceE("[h][create][failed][reghandle]" + path + ",[" + desiredAccess.ToString() + "],[" + fileAttributes.ToString() + "],[" + shareAccess.ToString()
                    + "],[" + createDisposition.ToString() + "],[" + createOptions.ToString() + "],[" + ProcName + "]," + result.mErrorCode.ToString() + ", " + result.Reason);
                try
                {
                    lock (mFCBDict)
                    {
                        if (fcb.Release() == 0)
                        {
                            try
                            {
                                if (mFCBDict.ContainsKey(path))
                                {
                                    mFCBDict.Remove(path);
                                }
                            }
                            catch (Exception exxxxx)
                            {

                            }
                        }
                    }
                }
                catch (Exception exppd)
                {
                }

                return result;
            }

            GTrace.TraceI("[h][create][succ]" + path + "," + cfh.HandleId.ToString() + "," + fileStatus.ToString() + "," + "[" + desiredAccess.ToString() + "],[" + fileAttributes.ToString() + "],[" + shareAccess.ToString()
                + "],[" + createDisposition.ToString() + "],[" + createOptions.ToString() + "],[" + ProcName + "]");

            handle = cfh;

            if (bnew)
            {
                LocalOpenFileMgr.OnFileCreated();
            }

            return result;
        }

        /// <summary>
        /// Opens an item that must already exist (FILE_OPEN), sharing read, write and delete with
        /// other handles. It reports not found rather than creating. ReadOnly picks GENERIC_READ
        /// alone, so no write permission or cloud lock is needed. Otherwise read and write are both
        /// requested. The file status is discarded.
        /// </summary>
        public static WOSRESULT OpenExistingFile(out object handle, string path, bool ReadOnly, string ProcName)
        {
            handle = null;
            FileStatus fsxxx;
            if (ReadOnly)
            {
                return CreateFile(out handle, out fsxxx, path, AccessMask.GENERIC_READ, FileAttributes.Normal,
                    ShareAccess.Read | ShareAccess.Write | ShareAccess.Delete, CreateDisposition.FILE_OPEN, CreateOptions.FILE_RANDOM_ACCESS, ProcName);
            }
            else
            {
                return CreateFile(out handle, out fsxxx, path, AccessMask.GENERIC_READ | AccessMask.GENERIC_WRITE, FileAttributes.Normal,
                    ShareAccess.Read | ShareAccess.Write | ShareAccess.Delete, CreateDisposition.FILE_OPEN, CreateOptions.FILE_RANDOM_ACCESS, ProcName);
            }
        }
        /// <summary>
        /// Creates a new folder or file with FILE_CREATE, so the call fails as already existing
        /// when an FCB is open for the path. Both cases request read and write, which need write in
        /// the path's grant. Folders are marked through the Directory attribute, so the rights
        /// lookup treats the path as a folder.
        /// </summary>
        public static WOSRESULT CreateNew(out object handle, string path, bool IsDir, string ProcName)
        {
            handle = null;
            FileStatus fsxxx;
            if (IsDir)
            {
                return CreateFile(out handle, out fsxxx, path, AccessMask.GENERIC_READ | AccessMask.GENERIC_WRITE, FileAttributes.Directory,
                    ShareAccess.Read | ShareAccess.Write | ShareAccess.Delete, CreateDisposition.FILE_CREATE, CreateOptions.FILE_RANDOM_ACCESS, ProcName);

            }
            else
            {
                return CreateFile(out handle, out fsxxx, path, AccessMask.GENERIC_READ | AccessMask.GENERIC_WRITE, FileAttributes.Normal,
                    ShareAccess.Read | ShareAccess.Write | ShareAccess.Delete, CreateDisposition.FILE_CREATE, CreateOptions.FILE_RANDOM_ACCESS, ProcName);
            }
        }

        /// <summary>
        /// Passes process details for an open path to its FCB. Paths with no FCB are ignored. The
        /// lookup uses dof.FilePath as given, so it only matches table keys under the table's
        /// case-insensitive comparison.
        /// </summary>
        public static void SetFileOpenProcessInfo(DriveOpenFile dof)
        {
            lock (mFCBDict)
            {
                if (!mFCBDict.ContainsKey(dof.FilePath))
                    return;
                try
                {
                    CloudFileFCB fcb = mFCBDict[dof.FilePath];
                    fcb.SetFileOpenProcessInfo(dof);
                }
                catch (Exception expcv)
                {

                }
            }
        }
        /// <summary>
        /// Closes one handle and gives back the reference its open took. The last close of a path
        /// removes the FCB from the table and closes it. Null handles or handles without an FCB are
        /// rejected as bad parameters.
        /// </summary>
        public static WOSRESULT CloseFileHandle(CloudFileHandle h)
        {
            if (h == null)
            {
                GTrace.TraceI("[h][close]null handle");
                return new WOSRESULT(WOSRESULT.WOS_BAD_PARA, "null handle");
            }
            if (h.FCB == null)
            {
                GTrace.TraceI("[h][close]null fcb:" + h.HandleId.ToString() + h.ProcInfo);
                return new WOSRESULT(WOSRESULT.WOS_BAD_PARA, "null fcb");
            }

            CloudFileFCB fcbZero = null;
            // Deregistering and releasing share one lock, so no open can find and reference the
            // FCB between its count reaching zero and its removal.
            lock (mFCBDict)
            {
                h.FCB.DeRegisterHandle(h);

                // Release returns the remaining count. Because each successful open added exactly
                // one reference, zero here means no other handle uses this FCB.
                long lref = h.FCB.Release();
                
                GTrace.TraceI("[h][close]" + h.CloudFilePath + "," + h.HandleId.ToString() + "," + lref.ToString() + h.ProcInfo);

                if (lref == 0)
                {
                    try
                    {
                        GTrace.TraceI("[h][finalclose]" + h.CloudFilePath + "," + h.HandleId.ToString() + "," + lref.ToString() + h.ProcInfo);
                        // The key is the FCB's current path rather than the one it was opened
                        // under, so an FCB renamed in between is still removed under its new key.
                        mFCBDict.Remove(h.FCB.CloudFilePath);
                    }
                    catch (Exception exxxxx)
                    {

                    }
                    // The FCB is only remembered here; its Close runs after the lock is released.
                    fcbZero = h.FCB;
                }
            }

            // The handle is closed before the FCB, and both closes happen outside the lock.
            h.Close();
            if (fcbZero != null)
            {
                fcbZero.Close();
            }

            return new WOSRESULT(WOSRESULT.WOS_SUCCESS, "");
        }

        /// <summary>
        /// Returns the file information the handle exposes. Only the handle and its FCB are checked
        /// for null.
        /// </summary>
        public static WOSRESULT GetCloudFileInfo(out CloudFileInfo result, CloudFileHandle h)
        {
            result = null;

            if (h == null)
            {
                GTrace.TraceI("[h][fileinfo]null handle");
                return new WOSRESULT(WOSRESULT.WOS_BAD_PARA, "null handle");
            }
            if (h.FCB == null)
            {
                GTrace.TraceI("[h][fileinfo]null fcb:" + h.HandleId.ToString());
                return new WOSRESULT(WOSRESULT.WOS_BAD_PARA, "null fcb" + h.ProcInfo);
            }

            // The result is the handle's own FileInfo object, not a copy made here.
            result = h.FileInfo;
            GTrace.TraceI("[h][fileinfo]" + h.CloudFilePath + "," + h.HandleId.ToString() + h.ProcInfo + "," + result.LastModifyTime.ToString());
            return new WOSRESULT(WOSRESULT.WOS_SUCCESS, "");

        }

        /// <summary>
        /// Lists a folder through the handle's FCB and returns the FCB's result unchanged.
        /// </summary>
        public static WOSRESULT ListDir(out List<CloudFileInfo> Contents, CloudFileHandle h)
        {
            Contents = null;

            if (h == null)
            {
                GTrace.TraceI("[h][list]null handle");
                return new WOSRESULT(WOSRESULT.WOS_BAD_PARA, "null handle");
            }
            if (h.FCB == null)
            {
                GTrace.TraceI("[h][list]null fcb:" + h.HandleId.ToString());
                return new WOSRESULT(WOSRESULT.WOS_BAD_PARA, "null fcb" + h.ProcInfo);
            }

            GTrace.TraceI("[h][list]" + h.CloudFilePath + "," + h.HandleId.ToString() + h.ProcInfo);
            return h.FCB.ListDir(out Contents);
        }

        /// <summary>
        /// Reads up to maxCount bytes at offset through the handle. Only a null handle is rejected
        /// here; the FCB is not checked, unlike for close or info.
        /// </summary>
        public static WOSRESULT ReadFile(out byte[] data, CloudFileHandle h, long offset, int maxCount)
        {
            data = null;

            if (h == null)
            {
                GTrace.TraceI("[h][read]null handle");
                return new WOSRESULT(WOSRESULT.WOS_BAD_PARA, "null handle");
            }


            GTrace.TraceI("[h][read]" + h.CloudFilePath + "," + h.HandleId.ToString() + "," + offset.ToString() + "," + maxCount.ToString() + h.ProcInfo);
            return h.ReadFile(out data, offset, maxCount);
        }

        /// <summary>
        /// Writes data at offset through the handle and reports the count the handle wrote.
        /// data.Length is read for the trace, so data must not be null.
        /// </summary>
        public static WOSRESULT WriteFile(out int numberOfBytesWritten, CloudFileHandle h, long offset, byte[] data)
        {
            numberOfBytesWritten = 0;

            if (h == null)
            {
                GTrace.TraceI("[h][write]null handle");
                return new WOSRESULT(WOSRESULT.WOS_BAD_PARA, "null handle");
            }

            GTrace.TraceI("[h][write]" + h.CloudFilePath + "," + h.HandleId.ToString() + "," + offset.ToString() + "," + data.Length.ToString() + h.ProcInfo);
            return h.WriteFile(out numberOfBytesWritten, offset, data);
        }

        /// <summary>
        /// Renames the item behind the handle and, if that succeeds, re-keys the FCB in the table
        /// from the old path to the new one. On failure the table is left unchanged.
        /// </summary>
        public static WOSRESULT Rename(CloudFileHandle h, string newname, bool ReplaceIfExists)
        {
            if (h == null)
            {
                GTrace.TraceI("[h][rename]null handle");
                return new WOSRESULT(WOSRESULT.WOS_BAD_PARA, "null handle");
            }

            // Captured before the rename, because afterward h.CloudFilePath is read as the new
            // key.
            string oldname = h.CloudFilePath;

            WOSRESULT result = h.Rename(newname, ReplaceIfExists);


            if (result.Success)
            {
                GTrace.TraceI("[h][rename]" + oldname + "," + h.CloudFilePath + "," + ReplaceIfExists.ToString() + h.ProcInfo);
                // Removal and insertion share one lock, so no open sees the FCB under neither
                // name. With the case-insensitive table, a case-only rename removes and then
                // re-adds the same key.
                lock (mFCBDict)
                {
                    try
                    {
                        mFCBDict.Remove(oldname);
                    }
                    catch (Exception exxxxx)
                    {

                    }

                    try
                    {
                        // Dictionary.Add throws if another FCB already holds the new path. That
                        // exception is swallowed, which leaves the existing entry under that key
                        // and this FCB out of the table.
                        mFCBDict.Add(h.CloudFilePath, h.FCB);
                    }
                    catch (Exception exxxxx)
                    {

                    }
                }
            }
            else
            {
                GTrace.TraceI("[h][rename]" + oldname + "," + newname + "," + ReplaceIfExists.ToString() + ", failed:" + result.mErrorCode.ToString() + "," + result.Reason + h.ProcInfo);
            }

            return result;
        }

        /// <summary>
        /// Passes new attributes and times to the handle. Only a null handle is rejected, and this
        /// call writes no trace.
        /// </summary>
        public static WOSRESULT SetFileBasicInfo(CloudFileHandle h, FileAttributes attr, DateTime CreateTime, DateTime ModifyTime, DateTime ChangeTime, DateTime AccessTime)
        {
            if (h == null)
            {
                GTrace.TraceI("[h][setbasic]null handle");
                return new WOSRESULT(WOSRESULT.WOS_BAD_PARA, "null handle");
            }

            return h.SetFileBasicInfo(attr, CreateTime, ModifyTime, ChangeTime, AccessTime);
        }

        /// <summary>
        /// Sets the file's end through the handle.
        /// </summary>
        public static WOSRESULT SetEndOfFile(CloudFileHandle h, long offset)
        {
            if (h == null)
            {
                GTrace.TraceI("[h][setend]null handle");
                return new WOSRESULT(WOSRESULT.WOS_BAD_PARA, "null handle");
            }

            GTrace.TraceI("[h][setend]" + h.CloudFilePath + "," + offset.ToString() + h.ProcInfo);
            return h.SetEndOfFile(offset);
        }

        /// <summary>
        /// Sets the allocation size through the handle; offset is passed as is.
        /// </summary>
        public static WOSRESULT SetAllocationOfFile(CloudFileHandle h, long offset)
        {
            if (h == null)
            {
                GTrace.TraceI("[h][setalloc]null handle");
                return new WOSRESULT(WOSRESULT.WOS_BAD_PARA, "null handle");
            }

            GTrace.TraceI("[h][setalloc]" + h.CloudFilePath + "," + offset.ToString() + h.ProcInfo);
            return h.SetAllocationOfFile(offset);
        }

        /// <summary>
        /// Sets or clears the handle's delete-pending state. What happens to the item on final
        /// close is left to the handle and FCB.
        /// </summary>
        public static WOSRESULT SetPendingDelete(CloudFileHandle h, bool PendingDelete)
        {
            if (h == null)
            {
                GTrace.TraceI("[h][setdel]null handle");
                return new WOSRESULT(WOSRESULT.WOS_BAD_PARA, "null handle");
            }

            GTrace.TraceI("[h][setdel]" + h.CloudFilePath + "," + PendingDelete.ToString() + h.ProcInfo);
            return h.SetPendingDelete(PendingDelete);
        }

        /// <summary>
        /// Registers a change watch through the handle. The callback and context go to the handle
        /// unchanged, and ioRequest receives whatever request object the handle returns.
        /// </summary>
        public static WOSRESULT NotifyChange(out object ioRequest, CloudFileHandle h, NotifyChangeFilter completionFilter, bool watchTree, int outputBufferSize, OnNotifyChangeCompleted onNotifyChangeCompleted, object context)
        {
            ioRequest = null;
            if (h == null)
            {
                GTrace.TraceI("[h][NotifyChange]null handle");
                return new WOSRESULT(WOSRESULT.WOS_BAD_PARA, "null handle");
            }


            GTrace.TraceI("[h][NotifyChange]" + h.CloudFilePath + ", filter:" + completionFilter.ToString() + ", subtree:" 
                + watchTree.ToString() + ", buffersize:" + outputBufferSize.ToString() + h.ProcInfo);

            return h.NotifyChange(out ioRequest, completionFilter, watchTree, outputBufferSize, onNotifyChangeCompleted, context);
        }



        /// <summary>
        /// Reads file info from an open FCB only. Paths with no FCB give WR_NOT_FOUND, so a caller
        /// needing closed items must look them up elsewhere.
        /// </summary>
        public static WOSRESULT GetFileInfoFromFCB(out CloudFileInfo result, string fullPath)
        {
            CloudFileFCB fcb = null;
            result = null;

            lock (mFCBDict)
            {

                try
                {
                    if (mFCBDict.ContainsKey(fullPath))
                    {
                        fcb = mFCBDict[fullPath];
                        if (fcb != null)
                        {
                            // A fresh CloudFileInfo is filled by the FCB under the lock, so the
                            // caller gets a snapshot rather than the FCB's live state.
                            result = new CloudFileInfo();
                            fcb.GetFCBInfo(result);
                            return WOSRESULT.WR_SUCCESS;
                        }
                    }
                }
                catch (Exception exfgcr)
                {

                }
            }

            // Also reached when the lookup throws, since that exception is swallowed.
            return WOSRESULT.WR_NOT_FOUND;
        }

        /// <summary>
        /// True when any FCB is in the table for the path. After Initialize or the static
        /// constructor this holds for "/" even with no client handles.
        /// </summary>
        public static bool IsFileOpened(string fullPath)
        {
            lock (mFCBDict)
            {
                try
                {
                    if (mFCBDict.ContainsKey(fullPath))
                    {
                        return true;
                    }
                }
                catch (Exception exfgcr)
                {
                    
                }
            }
            return false;
        }
        /// <summary>
        /// Passes a new cache time to the path's FCB when one is open. For other paths nothing
        /// happens.
        /// </summary>
        public static void UpdateFCBCacheTime(string FullPath, DateTime NewCacheTime)
        {
            lock (mFCBDict)
            {

                try
                {
                    if (mFCBDict.ContainsKey(FullPath))
                    {
                        CloudFileFCB fcb= mFCBDict[FullPath];
                        if (fcb != null)
                        {
                            fcb.UpdateCacheTime(NewCacheTime);
                        }
                    }
                }
                catch (Exception exfgcr)
                {
                    
                }
            }
        }
        /// <summary>
        /// Marks the open FCB for a folder as no longer uploading. Once Uploading is 0 (and NewFile
        /// is 0), a later write open of that path through the FCB branch of CreateFile can try for
        /// the cloud lock.
        /// </summary>
        public static void OnDirectoryCreated(string FullPath)
        {
            lock (mFCBDict)
            {

                try
                {
                    if (mFCBDict.ContainsKey(FullPath))
                    {
                        CloudFileFCB fcb = mFCBDict[FullPath];
                        if (fcb != null)
                        {
                            fcb.UpdateUploadingFlag(0);
                        }
                    }
                }
                catch (Exception exfgcr)
                {

                }
            }
        }
        /// <summary>
        /// Builds a text dump of every FCB in the table, each appended by GetFCBString. The root
        /// entry is normally present, so the dump is rarely empty.
        /// </summary>
        public static string GetHandles()
        {
            StringBuilder sb = new StringBuilder();
            lock (mFCBDict)
            {

                try
                {
                    // "No opening file" is returned only when the table holds no entries at all.
                    if ((mFCBDict.Values == null) || (mFCBDict.Values.Count == 0))
                    {
                        return "No opening file";
                    }

                    foreach (var fcb in mFCBDict.Values)
                    {
                        fcb.GetFCBString(sb);
                    }
                }
                catch (Exception exfgcr)
                {

                }
            }
            return sb.ToString();
        }
        /// <summary>
        /// Returns the same fixed string for every id.
        /// </summary>
        private static string GetProcessName(long ProcId)
        {
            return "xxx";
        }

        /// <summary>
        /// Drops the reference an open took. At zero the FCB leaves the dictionary and is closed,
        /// which commits its changes; a refused new item passes false, so nothing is committed.
        /// </summary>
        private static void ReleaseFCBRef(CloudFileFCB fcb, string path, bool CloseOnZero = true)
        {
            // bZero is decided under the lock, but Close runs after the lock is released.
            bool bZero = false;
            lock (mFCBDict)
            {
                if (fcb.Release() == 0)
                {
                    CloudFileFCB cur;
                    // The entry is removed only if the path still maps to this same FCB. If a
                    // rename or another open has put a different FCB under the key, that entry
                    // stays.
                    if (mFCBDict.TryGetValue(path, out cur) && cur == fcb)
                    {
                        mFCBDict.Remove(path);
                    }
                    bZero = CloseOnZero;
                }
            }
            if (bZero)
            {
                fcb.Close();
            }
        }

        /// <summary>
        /// Converts a path to the table's key form. For example, null or "" gives "/", "dir\\a.txt"
        /// gives "/dir/a.txt" and "/dir/" gives "/dir". Only one trailing slash is dropped, so
        /// "/a//" becomes "/a/". Case is not changed.
        /// </summary>
        public static string NormalizePath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return "/";
            }

            // Every backslash becomes a forward slash before the prefix and suffix checks, so
            // mixed separators are normalized too.
            string normalized = path.Replace("\\", "/");
            if (!normalized.StartsWith("/"))
            {
                normalized = "/" + normalized;
            }
            // Without the != "/" test the root itself would be trimmed to an empty string.
            if (normalized.EndsWith("/") && normalized != "/")
            {
                normalized = normalized.Substring(0, normalized.Length - 1);
            }
            return normalized;
        }

        /// <summary>
        /// Picks the Unicode form of s that the database knows, first for the whole path and then
        /// component by component. It compares the composed (NFC) and decomposed (NFD) forms.
        /// </summary>
        public static string FromMacString(string s)
        {
            string composed = s.Normalize(NormalizationForm.FormC);
            string decomposed = s.Normalize(NormalizationForm.FormD);

            // If both forms are identical (plain ASCII, for example) or the path exists as given,
            // s is returned unchanged.
            if (string.Equals(composed, decomposed) || (FileSysDB.GetCloudFileInfo(s, false) != null))
            {
                return s;
            }
            // If the whole decomposed path exists, it wins over the per-component search below.
            if (FileSysDB.GetCloudFileInfo(decomposed, false) != null)
            {
                return decomposed;
            }

            // Each component is chosen separately, so a path whose folders were stored in
            // different forms can still be matched.
            string[] composedParts = composed.Split('/');
            string[] decomposedParts = decomposed.Split('/');
            string result = "";
            // The loop starts at 1, which presumes s begins with "/" so that part 0 is empty; a
            // first component without a leading slash would be dropped. For example, "/Café/x",
            // where only the NFD "Café" folder exists, yields "/" plus NFD "Café", then "/x".
            for (int i = 1; i < composedParts.Length; i++)
            {
                // A component takes the decomposed form only when it differs and the prefix built
                // so far plus that form is in the database. Otherwise the composed form is used.
                if (!composedParts[i].Equals(decomposedParts[i]) && (FileSysDB.GetCloudFileInfo(result + "/" + decomposedParts[i], false) != null))
                {
                    result = result + "/" + decomposedParts[i];
                }
                else
                {
                    result = result + "/" + composedParts[i];
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the enum's ToString text, which for combined flags lists each set flag name.
        /// </summary>
        public static string GetAccessMaskString(AccessMask desiredAccess)
        {
            return desiredAccess.ToString();
        }

        /// <summary>
        /// Computes the rights for a path, taking the first source that answers. The order is: the
        /// root, the temp-file filter, the path's own open FCB, the container's open FCB (files
        /// only), the database record, and finally the container's FCB or database record.
        /// GLAD_PERM_NONE results only when none of these is found.
        /// </summary>
        public static AccessRight GetGrantedAccessRight(string FilePath, bool IsFolder)
        {
            // Empty paths count as the root.
            if (string.IsNullOrEmpty(FilePath) || FilePath == "/")
            {
                return mRootPermission;
            }

            // Temp files get full rights before any FCB or database lookup, so they are never
            // denied by the CreateFile subset check.
            if (FileFilters.IsTempFile(FilePath, IsFolder))
            {
                GTrace.TraceW("[h][grant]" + FilePath + ", temp, full");
                return mFullPermission;
            }

            lock (mFCBDict)
            {
                try
                {
                    // An open FCB's cached Permission overrides the database, so rights changed in
                    // the database do not apply to a path until its FCB leaves the table.
                    if (mFCBDict.ContainsKey(FilePath))
                    {
                        CloudFileFCB fcb = mFCBDict[FilePath];
                        if (fcb != null)
                        {
                            GTrace.TraceI("[h][grant]" + FilePath + ", fcb:" + fcb.Permission.ToString());
                            return fcb.Permission;
                        }
                    }
                }
                catch (Exception exgrnt)
                {

                }
            }

            // Folders are checked under their own path; files switch to their container below.
            string checkPath = FilePath;
            if (!IsFolder)
            {
                // A file directly under the root gets root rights. For example, "/a.txt" has
                // container "/", which returns mRootPermission.
                checkPath = CloudPath.GetContainer(FilePath);
                if (string.IsNullOrEmpty(checkPath) || checkPath == "/")
                {
                    return mRootPermission;
                }

                lock (mFCBDict)
                {
                    try
                    {
                        if (mFCBDict.ContainsKey(checkPath))
                        {
                            CloudFileFCB containerFcb = mFCBDict[checkPath];
                            if (containerFcb != null)
                            {
                                GTrace.TraceI("[h][grant]" + FilePath + ", container fcb:" + containerFcb.Permission.ToString());
                                return containerFcb.Permission;
                            }
                        }
                    }
                    catch (Exception exgrnt)
                    {

                    }
                }
            }

            // For a file this reads the container's record. For a folder it reads its own record,
            // for example "/A/B" itself.
            CloudFileInfo dbCFInfo = FileSysDB.GetCloudFileInfo(checkPath, false);
            // A miss falls back to the container of FilePath. For a new folder "/A/B" that is
            // "/A". For a file it is the same container, checked again with the second argument
            // set to true.
            if (dbCFInfo == null)
            {
                checkPath = CloudPath.GetContainer(FilePath);
                if (string.IsNullOrEmpty(checkPath) || checkPath == "/")
                {
                    return mRootPermission;
                }

                lock (mFCBDict)
                {
                    try
                    {
                        if (mFCBDict.ContainsKey(checkPath))
                        {
                            CloudFileFCB containerFcb = mFCBDict[checkPath];
                            if (containerFcb != null)
                            {
                                GTrace.TraceI("[h][grant]folder " + FilePath + ", container fcb:" + containerFcb.Permission.ToString());
                                return containerFcb.Permission;
                            }
                        }
                    }
                    catch (Exception exgrnt)
                    {

                    }
                }

                // If this lookup also fails, neither the path nor its container is known, and no
                // rights are granted.
                dbCFInfo = FileSysDB.GetCloudFileInfo(checkPath, true);
                if (dbCFInfo == null)
                {
                    GTrace.TraceW("[h][grant]" + FilePath + ", not found:" + AccessRight.GLAD_PERM_NONE.ToString());
                    return AccessRight.GLAD_PERM_NONE;
                }
            }

            // The record's Perms value is cast straight to AccessRight, so its bits must use the
            // same layout as the GLAD_PERM flags.
            AccessRight dbRight = (AccessRight)dbCFInfo.Perms;
            GTrace.TraceW("[h][grant][db]" + FilePath + ", db:" + dbRight.ToString() + "," + dbCFInfo.Perms.ToString() + "," + checkPath);
            return dbRight;
        }
    }
}
