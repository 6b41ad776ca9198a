/*
 * Copies one object from key mSrc to key mDst within the one bucket named by the storage info, as
 * a pool work item; DoWork reports success, or the exception message as Reason.
 */
using System;
using Amazon.S3;
using Amazon.S3.Model;

namespace user
{
	public class S3CopyWorkItem_v4 : AsynTaskPoolItem
	{
		AmazonS3Client mClient = null;
		StorageInfo mSInfo = null;
		string mSrc = null;
		string mDst = null;

		public S3CopyWorkItem_v4(StorageInfo sInfo, string Src, string Dst, AmazonS3Client client)
		{
			mSInfo = sInfo;
			mSrc = Src;
			mDst = Dst;
			mClient = client;
		}
		public Result DoWork()
		{
			Result res = new Result();
			try
			{
				S3V4StorageWorker.CopyObject(mClient, mSInfo.bucket, mSrc, mSInfo.bucket, mDst);
				res.Success = true;
			}
			catch (Exception e)
			{
				res.Reason = e.Message;
			}

			return res;
		}
	}
}
