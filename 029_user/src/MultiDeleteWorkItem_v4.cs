/*
 * Wraps one S3 multi-object delete request as a pool work item whose DoWork sends it through the
 * stored client and reports the outcome in a Result. An empty object list returns at once without
 * sending anything.
 */
using System;
using System.Linq;
using Amazon.S3;
using Amazon.S3.Model;

namespace user
{
    public class MultiDeleteWorkItem_v4 : AsynTaskPoolItem
    {
        AmazonS3Client mClient;
        DeleteObjectsRequest multiObjectDeleteRequest;

        public MultiDeleteWorkItem_v4(AmazonS3Client client, DeleteObjectsRequest Req)
        {
            mClient = null;
            multiObjectDeleteRequest = null;
            mClient = client;
            multiObjectDeleteRequest = Req;
        }
        public Result DoWork()
        {
            Result res = new Result();
            try
            {
                int nitems = multiObjectDeleteRequest.Objects.Count;
                // With zero keys, no request is made and Success is never set here.
                if (nitems == 0)
                    return res;
                try
                {
                    var response = mClient.DeleteObjects(multiObjectDeleteRequest);
                }
                catch(Exception ex)
                {
                    // A failure whose message contains "does not exist" is swallowed, so the batch
                    // still counts as successful; any other exception is rethrown to the outer
                    // handlers.
                    if (ex.Message.Contains("does not exist"))
                    {

                    }
                    else
                        throw ex;
                }
                res.Success = true;               
            }
            catch (DeleteObjectsException doe)
            {
                // Only the message is kept; Success is not set.
                res.Reason = doe.Message;
            }
            catch (Exception e)
            {
                res.Reason = e.Message;
            }

            return res;
        }
    }
}
