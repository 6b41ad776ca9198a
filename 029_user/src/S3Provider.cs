/*
 * Work items for an asynchronous task pool that delete everything under an S3 key prefix and copy
 * one object to another key in the same bucket. A listing item reads one prefix level page by
 * page, queues a new listing item for each sub-prefix and a batch delete item for each page's
 * objects, so the deletion spreads across the pool. The copy item copies the object, optionally
 * with AES256 server-side encryption, then copies its file metadata. Each DoWork returns a Result
 * whose Success is set only after its steps finish.
 */
using System;

using user;
using userlib;

using Amazon.S3;
using Amazon.S3.Model;

namespace user
{
    public class MultiDeleteWorkItem : AsynTaskPoolItem
    {
        public MultiDeleteWorkItem(Amazon.S3.AmazonS3Client client, DeleteObjectsRequest Req)
        {
            mClient = null;
            multiObjectDeleteRequest = null;
            mClient = client;
            multiObjectDeleteRequest = Req;
        }

        public Result DoWork()
        {
            Result r = new Result();
            try
            {
                int DeleteCount = multiObjectDeleteRequest.Keys.Count;
                // An empty batch skips the service call but still reports success, as happens for
                // a page that held only sub-prefixes.
                if (DeleteCount != 0)
                {
                    try
                    {
                        DeleteObjectsResponse response = mClient.DeleteObjects(multiObjectDeleteRequest);
                    }
                    catch (Exception ex)
                    {
                        // Errors whose message contains "does not exist" are swallowed, so keys
                        // already gone count as deleted; any other error is rethrown to the outer
                        // catch and lands in Reason.
                        if (!ex.Message.Contains("does not exist"))
                            throw ex;
                    }
                }
                r.Success = true;
            }
            catch (Amazon.S3.Model.DeleteObjectsException ex)
            {
                r.Reason = ex.Message;
            }
            catch (Exception ex)
            {
                r.Reason = ex.Message;
            }
            return r;
        }
    }

    public class ListForDeleteWorkItem : AsynTaskPoolItem
    {
        private AsynTaskPoolEx mTaskMan;
        private string mKey;
        private string mBucket = null;

        public ListForDeleteWorkItem(AsynTaskPoolEx TaskMan, string Key, Amazon.S3.AmazonS3Client client, string Bucket)
        {
            mTaskMan = null;
            mKey = null;
            mBucket = null;
            mClient = null;
            mTaskMan = TaskMan;
            mBucket = Bucket;
            mKey = Key;
            mClient = client;
        }

        public Result DoWork()
        {
            Result r = new Result();
            Amazon.S3.Model.ListObjectsRequest request = new Amazon.S3.Model.ListObjectsRequest();
            request.WithBucketName(mBucket);
            // With "/" as delimiter each listing returns only one level; deeper keys come back as
            // CommonPrefixes and are handled by the items queued below.
            request.WithDelimiter("/");
            request.WithPrefix(mKey);

            Amazon.S3.Model.ListObjectsResponse response;
            do
            {
            response = mClient.ListObjects(request);

            if (response.CommonPrefixes != null && response.CommonPrefixes.Count != 0)
            {
                foreach (string SubKey in response.CommonPrefixes)
                {
                    // Each sub-prefix goes to the same pool as its own item, so the recursion runs
                    // through the pool rather than the call stack.
                    mTaskMan.AddTaskItem(new ListForDeleteWorkItem(mTaskMan, SubKey, mClient, mBucket));
                }
            }

            // A fresh request per page keeps each delete batch to that page's keys; Quiet asks S3
            // to report only failed keys.
            Amazon.S3.Model.DeleteObjectsRequest multiObjectDeleteRequest = new Amazon.S3.Model.DeleteObjectsRequest();
            multiObjectDeleteRequest.BucketName = mBucket;
            multiObjectDeleteRequest.Quiet = true;

            foreach (Amazon.S3.Model.S3Object entry in response.S3Objects)
            {
                multiObjectDeleteRequest.AddKey(entry.Key);
            }

            // This is queued even when the page had no objects; the delete item then makes no
            // call.
            mTaskMan.AddTaskItem(new MultiDeleteWorkItem(mClient, multiObjectDeleteRequest));
            // Paging continues from NextMarker while IsTruncated; with no try block here, a
            // listing error escapes DoWork instead of filling Reason.
            request.WithMarker(response.NextMarker);
            } while (response.IsTruncated);
            r.Success = true;
            return r;
        }
    }

    public class S3CopyWorkItem : AsynTaskPoolItem
    {
        private StorageInfo mSInfo = null;
        private string mSrc = null;
        private string mDst = null;

        public S3CopyWorkItem(StorageInfo sInfo, string Src, string Dst, Amazon.S3.AmazonS3Client client)
        {
            mClient = null;
            mSInfo = null;
            mSrc = null;
            mDst = null;
            mSInfo = sInfo;
            mSrc = Src;
            mDst = Dst;
            mClient = client;
        }

        public Result DoWork()
        {
            Result r = new Result();
            try
            {
                Amazon.S3.Model.CopyObjectRequest request = new Amazon.S3.Model.CopyObjectRequest();
                request.WithSourceBucket(mSInfo.bucket);
                // Source and destination share the bucket, so only the key changes, and the source
                // object is left in place.
                request.WithDestinationBucket(mSInfo.bucket);
                request.WithSourceKey(mSrc);
                request.WithDestinationKey(mDst);
                if (mSInfo.GSD.DataAtRestEncryption == true)
                {
                    GladTrace.WriteLine("[S3Worker]Enable Dare");
                    request.WithServerSideEncryptionMethod(Amazon.S3.Model.ServerSideEncryptionMethod.AES256);
                }

                Amazon.S3.Model.CopyObjectResponse response = mClient.CopyObject(request);
                // An error element in the response XML counts as failure and returns before the
                // metadata copy.
                if (response.ResponseXml.IndexOf("<Error>") != -1)
                {
                    r.Reason = "Failed to rename file:" + mSrc;
                    return r;
                }

                GladDBFileMeta.CopyFileMetas("s3", mSInfo.bucket, mSrc, mDst);

                r.Success = true;
            }
            catch (Exception ex)
            {
                r.Reason = ex.Message;
            }

            return r;
        }
    }
}
