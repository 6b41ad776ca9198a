using System;
using System.IO;
using System.Security.Cryptography;

namespace user
{
    public static class StorageUploadHelper
    {
        /// <summary>
        /// Copies Size bytes (fewer when the source ends first) from Src to Dst. When given, every
        /// block also goes through the filter stack (a rejected block or a failed end of the filter
        /// session throws) and into the hash, which the caller finishes. SessionId names the upload
        /// session the bytes belong to. Returns the number of bytes copied.
        /// </summary>
        public static long CopyStream(Stream Src, Stream Dst, long Size, string SessionId = null, GladFilterStack Filters = null, HashAlgorithm Hash = null)
        {
            if (Filters != null)
                Filters.StartSession();
            byte[] buffer = new byte[256 * 1024];
            long copied = 0;
            while (copied < Size)
            {
                int read = Src.Read(buffer, 0, (int)Math.Min(buffer.Length, Size - copied));
                if (read <= 0)
                    break;
                if (Filters != null && !Filters.OnData(buffer, copied, read))
                    throw new Exception("Virus detected");
                if (Hash != null)
                    Hash.TransformBlock(buffer, 0, read, null, 0);
                Dst.Write(buffer, 0, read);
                copied += read;
            }
            Dst.Flush();
            if (Filters != null && !Filters.EndSession())
                throw new Exception("Virus detected");
            return copied;
        }
    }
}
