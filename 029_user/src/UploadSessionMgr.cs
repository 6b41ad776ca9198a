/*
 * Entry points for chunked uploads. BeginUploadSession asks storage to create an upload session,
 * listing the multipart methods this side supports, and builds a file-server, S3, Swift or Azure
 * session object based on the returned NextStep; that object's serialized string becomes the
 * SessionId. The caller sends the string back with each UploadChunk and with EndUploadSession, and
 * GetUploadSessionFromString rebuilds the right class from its four-character prefix. UploadChunk
 * returns the updated string in Context, which must be used for the next chunk because the part
 * state moves on.
 */
using System;
using System.IO;
using VelteZo;

namespace user
{
    public class UploadSessionMgr
    {
        public static ChunkUploadSessionResult BeginUploadSession( string Token,
           string Path, string Size,
           string OrigSize,
           string LastModified,
            string config, Guid DomainId )
        {
            ChunkUploadSessionResult ret = new ChunkUploadSessionResult();
            WcfClientLibStorage cli = new WcfClientLibStorage(Token,config, DomainId);
            cli.x_glad_size = Size;
            // Tells storage which upload methods this side can handle; the NextStep it picks is
            // matched below.
            cli.x_glad_uploadcap = "s3multipart; swiftmultipart; azurepart; versionparts;filesvrmultipart;resessionupload";
            UploadResult ur = cli.Storage_CreateUploadSession(Path, "namespace");
            if (ur == null)
            {
                ret.Reason = "Failed to create upload session";
                return ret;
            }
            if (!ur.Success)
            {
                ret.Reason = ur.Reason;
                return ret;
            }
            if (string.IsNullOrEmpty(ur.NextStep))
            {
                ret.Reason = FAILED_REASON.MISSING_UPLOAD_RESTEP.ToString();
                return ret;
            }
            // The comparisons are case-sensitive; a NextStep matching none of the branches returns
            // with Success false and no Reason set.
            if (string.Compare(ur.NextStep, "filesvrmultipart") == 0)
            {
                ret.Success = true;
                ret.SessionId = AddFileSysSession(ur, Token, Path, Size, OrigSize, LastModified);
                // Only the file-server branch also hands the upload URL back to the caller.
                ret.Context = ur.Url;
            }
            else if (string.Compare(ur.NextStep, "s3multipart") == 0)
            {
                // The S3 constructor throws when it cannot get an upload ID; this method does not
                // catch that.
                ret.SessionId = AddS3Session(ur, Token, Path, Size, OrigSize, LastModified);
                ret.Success = true;
            }
            else if (string.Compare(ur.NextStep, "swiftmultipart") == 0)
            {
                ret.Success = true;
                ret.SessionId = AddOpenstackSession(ur, Token, Path, Size, OrigSize, LastModified);
            }
            else if (string.Compare(ur.NextStep, "azuremultipart") == 0 || string.Compare(ur.NextStep, "azurepart") == 0)
            {
                ret.Success = true;
                ret.ChunkSize = 4194304; //4 MB
                ret.SessionId = AddAzureSession(ur, Token, Path, Size, OrigSize, LastModified);
            }
            return ret;
        }


        public static Result UploadChunk(string SessionContext, Stream ChunkStream, long Offset, long Size, string config, Guid DomainId, string DstPwd)
        {
            Result ret = new Result();
            try
            {
                {
                    SessionUploaderInterface session = GetUploadSessionFromString(SessionContext);
                    if (session == null)
                    {
                        ret.Reason = "INVALID_UPLOAD_SESSION";
                        return ret;
                    }
                    FAILED_REASON res = session.UploadSessionBlock(ChunkStream, Offset, Size, config, DomainId , DstPwd);
                    if (res == FAILED_REASON.SUCCESS)
                    {
                        ret.Success = true;
                        // The session's part counter has advanced, so the caller must replace its
                        // context with this string.
                        ret.Context = session.ToSessionString();
                    }
                    return ret;
                }
            }
            catch (Exception)
            {
                // Every exception, including a session string that fails to decrypt or parse, is
                // reported as INVALID_TOKEN.
                ret.Reason = "INVALID_TOKEN";
                return ret;
            }
        }

        public static Result EndUploadSession(string SessionContext, string config , Guid DomainId)
        {
            Result ret = new Result();
            try
            {
                {
                    SessionUploaderInterface session = GetUploadSessionFromString(SessionContext);
                    if (session == null)
                    {
                        ret.Reason = FAILED_REASON.INVALID_SESSION.ToString();
                        return ret;
                    }

                    FAILED_REASON res = session.EndSession(config, DomainId);
                    if (res == FAILED_REASON.SUCCESS)
                    {
                        // Runs only after the storage-side finish succeeded.
                        session.OnFileUploaded();
                        ret.Success = true;
                    }
                    else
                    {
                        ret.Reason = res.ToString();
                    }
                }
            }
            catch (Exception e)
            {
                ret.Reason = e.Message + "\n" + e.StackTrace;
            }
            return ret;
        }


        /// <summary>
        /// Looks up a session string stored under SessionId in the cluster settings and rebuilds
        /// the session from it; it returns null when no string is stored.
        /// </summary>
        static SessionUploaderInterface GetUploadSession(string SessionId, bool Remove)
        {
            SessionUploaderInterface ss = null;
            string sessionString = ClusterSettings.GetSingleSetting(SessionId, "session_upload_session");
            if (!string.IsNullOrEmpty(sessionString))
            {
                return GetUploadSessionFromString(sessionString);
            }
            return null;
        }


        public static SessionUploaderInterface GetUploadSessionFromString(string s)
        {

            // Every ':' is turned back into '+' before the prefix check and decryption.
            s = s.Replace(":","+");
            if (s.StartsWith("[S3]"))
            {
                return S3UploadSession.GetSessionFromString(s.Substring(4));
            }
            else if (s.StartsWith("[OS]"))
            {
                return OpenStackUploadSession.GetSessionFromString(s.Substring(4));
            }
            else if (s.StartsWith("[AZ]"))
            {
                return AzureStackUploadSession.GetSessionFromString(s.Substring(4));
            }
            else if (s.StartsWith("[FS]"))
            {
                return FileSyskUploadSessionEx.GetSessionFromString(s.Substring(4));
            }
            // An unknown prefix yields null, which both callers report as an invalid session.
            return null;
        }

        /// <summary>
        /// Each Add helper only builds the session and returns its serialized string; nothing is
        /// stored on the server side.
        /// </summary>
        static string AddS3Session(UploadResult ur, string Token, string Path, string Size, string OrigSize, string LastModified)
        {
            SessionUploaderInterface sis = new S3UploadSession(ur, Token, Path, Size, OrigSize, LastModified);
            return sis.ToSessionString();
        }

        static string AddFileSysSession(UploadResult ur, string Token, string Path, string Size, string OrigSize, string LastModified)
        {
            SessionUploaderInterface sis = new FileSyskUploadSessionEx(ur, Token, Path, Size, OrigSize, LastModified);
            return sis.ToSessionString();
        }

        static string AddOpenstackSession(UploadResult ur, string Token, string Path, string Size, string OrigSize, string LastModified)
        {
            SessionUploaderInterface sis = new OpenStackUploadSession(ur, Token, Path, Size, OrigSize, LastModified);
            return sis.ToSessionString();
        }

        static string AddAzureSession(UploadResult ur, string Token, string Path, string Size, string OrigSize, string LastModified)
        {
            SessionUploaderInterface sis = new AzureStackUploadSession(ur, Token, Path, Size, OrigSize, LastModified);
            return sis.ToSessionString();
        }
    }
}
