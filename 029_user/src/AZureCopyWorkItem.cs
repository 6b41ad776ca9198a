/*
 * Copies one listed blob to a new path in the same container, waits for the server-side copy to
 * finish, then copies its metadata records. If asked, it also deletes the source blob and its
 * metadata. A caller builds the item with the container, the listed item, the old and new path
 * prefixes, a delete flag and the storage info. DoWork then reports the outcome in a Result
 * instead of throwing.
 */
using System;
using System.Linq;

using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;

namespace user
{
    public class AZureCopyWorkItem : AsynTaskPoolItem
    {
        CloudBlobContainer mContainer = null;
        IListBlobItem mItem = null;
        string mOldPath = null;
        string mNewPath = null;
        bool mDeleteSrc = false;
        StorageInfo mStorageInfo = null;

        public AZureCopyWorkItem(CloudBlobContainer container, IListBlobItem item, string OldPath, string NewPath, bool DelSrc, StorageInfo StorageInfo)
        {
            mContainer = container;
            mItem = item;
            mOldPath = OldPath;
            mNewPath = NewPath;
            mDeleteSrc = DelSrc;
            mStorageInfo = StorageInfo;
        }

        public Result DoWork()
        { 
            Result a = new Result();
            try
            {
                // Directory entries from a listing have nothing to copy, so they report success
                // without doing anything.
                CloudBlobDirectory directory = mItem as CloudBlobDirectory;
                if (directory != null)
                {
                    a.Success = true;
                    return a;
                }

                CloudBlob blob = mItem as CloudBlob;
                if (blob != null)
                {
                    // When the blob's host contains this string, the listed reference is replaced
                    // by a fresh one taken from mContainer by name.
                    if (blob.Uri.DnsSafeHost.Contains("test.com"))
                    {
                           blob = mContainer.GetBlobReference(blob.Name);

                    }

                    // The part of the name after the old prefix is kept. For example, mOldPath
                    // "a/", mNewPath "b/" and blob "a/x.txt" give NewPath "b/x.txt" and OldPath
                    // "a/x.txt". A name shorter than mOldPath makes Substring throw, which ends in
                    // the catch.
                    string NewPath = mNewPath + blob.Name.Substring(mOldPath.Length);
                    string OldPath = mOldPath + blob.Name.Substring(mOldPath.Length);

                    CloudBlockBlob srcBlob = mContainer.GetBlockBlobReference(blob.Name);
                    CloudBlockBlob newBlob = mContainer.GetBlockBlobReference(NewPath);

                    // StartCopy only starts the copy, so the target's attributes are polled once a
                    // second while the state is Pending. A null CopyState counts as finished.
                    newBlob.StartCopy(srcBlob);
                    newBlob.FetchAttributes();
                    while (newBlob.CopyState != null && newBlob.CopyState.Status == CopyStatus.Pending)
                    {
                        System.Threading.Thread.Sleep(1000);
                        newBlob.FetchAttributes();
                    }
                    if (newBlob.CopyState != null && newBlob.CopyState.Status != CopyStatus.Success)
                    {
                        a.Reason = "Copy not completed: " + newBlob.CopyState.Status;
                        return a;
                    }

                    // Metadata is copied only after the blob copy succeeded, and the source is
                    // deleted only after that. A failed copy therefore leaves the source and its
                    // metadata in place.
                    GladDBFileMeta.CopyFileMetas("azure", mStorageInfo.bucket, OldPath, NewPath);
                    if (mDeleteSrc)
                    {
                        blob.DeleteIfExists();
                        GladDBFileMeta.DeleteFileAllMeta("azure", mStorageInfo.bucket, OldPath);
                    }

                    a.Success = true;
                    return a;
                }

                a.Reason = "Unknown type";
                return a;
            }
            catch (System.Exception exp)
            {

                System.Diagnostics.Trace.WriteLine("[AsynTaskPoolEx]Copy excep:" + exp.Message);
                a.Reason = exp.Message;
                return a;
            }
        }
    }
}
