/*
 * Wraps two S3 object operations as work items that hold a client and their arguments until DoWork
 * runs them: deleting one key, and copying one key to another within a bucket. Each DoWork reports
 * through a Result. Success is set once the call returns without throwing. If the call throws, the
 * exception's message goes into Reason instead of propagating to the caller.
 */
using System;
using Amazon.S3;
using Amazon.S3.Model;

namespace user
{
    public class GoogleStorDeleteWorkitem : AsynTaskPoolItem
    {
        Amazon.S3.AmazonS3Client mClient;
        String mBucketName;
        String mKey;

        public GoogleStorDeleteWorkitem(Amazon.S3.AmazonS3Client client, String BucketName, String Key)
        {
            mClient = null;
            mBucketName = null;
            mKey = null;

            mClient = client;
            mBucketName = BucketName;
            mKey = Key;
        }

        public Result DoWork()
        {
            Result Ret = new Result();

            try
            {
                DeleteObjectRequest DelRqst = new DeleteObjectRequest();

                DelRqst.BucketName = mBucketName;
                DelRqst.Key = mKey;
                // DelRsp is never read, so any returned response counts as success. A failure only
                // reaches Reason if the client throws.
                DeleteObjectResponse DelRsp = mClient.DeleteObject(DelRqst);

                Ret.Success = true;
            }
            catch (Exception e)
            {
                Ret.Reason = e.Message;
            }

            return Ret;
        }
    }

    public class GoogleStorCopyWorkItem : AsynTaskPoolItem
    {
        Amazon.S3.AmazonS3Client mClient;
        StorageInfo mSInfo;
        String mSrc;
        String mDst;

        public GoogleStorCopyWorkItem(StorageInfo sInfo, String Src, String Dst, Amazon.S3.AmazonS3Client client)
        {
            mSInfo = null;
            mSrc = null;
            mDst = null;
            mClient = null;

            mSInfo = sInfo;
            mSrc = Src;
            mDst = Dst;
            mClient = client;
        }

        public Result DoWork()
        {
            Result Ret = new Result();

            try
            {
                // Source and destination both use the bucket from the StorageInfo given to the
                // constructor, so this item only copies within that one bucket.
                GoogleStorWorker.CopyObject(mClient, mSInfo.bucket, mSrc, mSInfo.bucket, mDst);

                Ret.Success = true;
            }
            catch (Exception e)
            {
                Ret.Reason = e.Message;
            }

            return Ret;
        }
    }
}
