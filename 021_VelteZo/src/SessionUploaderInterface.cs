/*
 * Contract for one upload session: data is written at byte offsets with the caller's IP, the
 * session is ended, and its state can be saved to and restored from a string.
 */
using System.IO;

namespace VelteZo
{
    public interface SessionUploaderInterface
    {
        user.FAILED_REASON UploadChunk(System.IO.Stream ChunkStream, long Offset , long Size, string IPAddress);
        user.FAILED_REASON UploadSessionBlock(System.IO.Stream ChunkStream, long Offset, long Size, string IPAddress);
        user.FAILED_REASON EndSession(string IPAddress);

        bool IsStaled();
        string GetSessionId();

        void OnFileUploaded(string HostId, string ReqUser);

        string ToSessionString();
        void FromSessionString(string s);
    }
}
