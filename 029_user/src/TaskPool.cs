/*
 * Task-pool work items that each perform one S3 call with the client captured at construction.
 * DoWork turns the call's outcome into a Result: Success when the call returns, and the exception
 * message as Reason when it throws, so no exception leaves DoWork.
 */
using System;
using System.Runtime.Serialization.Json;
using System.Web;
using System.Collections.Concurrent;

using Amazon.S3;
using Amazon.S3.Model;
namespace user
{
    /// <summary>
    /// Deletes one key from one bucket when run; the delete response is not inspected.
    /// </summary>
    public class DeleteWorkitem : AsynTaskPoolItem
    {
        Amazon.S3.AmazonS3Client mClient = null;
        string mBucketName = null;
        string mKey = null;


        public DeleteWorkitem(Amazon.S3.AmazonS3Client client, string BucketName, string Key)
        {
            this.mClient = null;
            mBucketName = null;
            mKey = null;
            

            this.mClient = client;
            mBucketName = (BucketName);
            mKey = (Key);
        

        }

      

        public Result DoWork()
        {
            Result result = new Result();
            try
            {

                Amazon.S3.Model.DeleteObjectRequest deletereq = new Amazon.S3.Model.DeleteObjectRequest();
                deletereq.BucketName = mBucketName;
                deletereq.Key = mKey;
                Amazon.S3.Model.DeleteObjectResponse delresult = mClient.DeleteObject(deletereq);


                result.Success = true;

            }
            catch (Exception ex)
            {
                result.Reason = ex.Message;

            }

            return result;
        }

    }


    /// <summary>
    /// Copies mSrc to mDst within the single bucket held in the StorageInfo, through
    /// WasabiWorker.CopyObject; source and destination always share that bucket.
    /// </summary>
    public class WasabiCopyWorkItem : AsynTaskPoolItem
    {
        Amazon.S3.AmazonS3Client mClient = null;
        StorageInfo mSInfo  = null;
        string mSrc = null;
        string mDst = null;
       

        public WasabiCopyWorkItem(StorageInfo sInfo, string Src, string Dst, Amazon.S3.AmazonS3Client client)
        {
            this.mClient = null;
            mSInfo = null;
            mSrc = null;
            mDst = null;


            mSInfo = sInfo;
            mSrc = Src;
            mDst = Dst;
            this.mClient = client;
        }

        public Result DoWork()
        {
            Result result = new Result();
            try
            {
                WasabiWorker.CopyObject(this.mClient, mSInfo.bucket, mSrc,
                                                     mSInfo.bucket, mDst);


                result.Success = true;

            }
            catch (Exception ex)
            {
                result.Reason = ex.Message;

            }

            return result;
        }

    }
}
