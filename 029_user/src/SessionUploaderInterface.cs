/*
 * Declares an upload session that sends stream chunks with an offset and size and can be ended.
 * Upload calls return a FAILED_REASON, and the session can be saved to a string and restored from
 * one.
 */
using System;
using System.IO;

namespace user
{
    public interface SessionUploaderInterface
    {
        FAILED_REASON UploadChunk(Stream ChunkStream, long Offset, long Size, string config, Guid DomainId, string DstPwd);
        FAILED_REASON UploadSessionBlock(Stream ChunkStream, long Offset, long Size, string config, Guid DomainId, string DstPwd);
        FAILED_REASON EndSession(string config, Guid DomainId);

        bool IsStaled();
        string GetSessionId();

        void OnFileUploaded();

        string ToSessionString();
        void FromSessionString(string s);
    }
}
