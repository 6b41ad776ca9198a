/*
 * Deletes one listed blob from a container and reports the outcome in a Result. Directory entries
 * return success with no action, and any exception is caught into Reason.
 */
using System;
using System.Linq;

using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;

namespace user
{
    public class AZureDeleteWorkItem : AsynTaskPoolItem
    {
        CloudBlobContainer mContainer = null;
        IListBlobItem mItem = null;

        public AZureDeleteWorkItem(CloudBlobContainer container, IListBlobItem item)
        {
            mContainer = container;
            mItem = item;
        }

        public Result DoWork()
        { 
            Result a = new Result();
            try
            {
                CloudBlobDirectory directory = mItem as CloudBlobDirectory;
                if (directory != null)
                {
                    a.Success = true;
                    return a;
                }

                CloudBlob blob = mItem as CloudBlob;
                if (blob != null)
                {
                    // The if covers only the reference swap; DeleteIfExists runs for every blob,
                    // and a blob that is already gone still counts as success.
                    if (blob.Uri.DnsSafeHost.Contains("test.com"))
                           blob = mContainer.GetBlobReference(blob.Name);              
                        blob.DeleteIfExists();
                    a.Success = true;
                    return a;
                }           

                // An item that is neither a directory nor a blob is rejected, and Success is not
                // set.
                a.Reason = "Unknown type";
                return a;
            }
            catch (System.Exception exp)
            {
                a.Reason = exp.Message;
                return a;
            }
        }
    }
}
