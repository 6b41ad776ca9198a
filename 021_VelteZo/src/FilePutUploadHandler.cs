using System;
using System.IO;
using System.Web;
using System.Diagnostics;
using user;

namespace VelteZo
{
    /// <summary>
    /// The file server's upload (storage/filesvr.up?t=ticket): writes the body, or the posted file,
    /// to the file that the one-time ticket of FileSysWorker.UploadFile names. With an x-glad-offset
    /// header the body is one chunk at that offset and offset -1 commits the chunks.
    /// </summary>
    public class FilePutUploadHandler : IHttpHandler
    {
        public static RequestPerf m_Perf = new RequestPerf();

        public bool IsReusable
        {
            get { return false; }
        }

        public void ProcessRequest(HttpContext context)
        {
            m_Perf.BeginRequest();
            FAILED_REASON ret = FAILED_REASON.INTERNAL_ERROR;
            long size = 0;
            try
            {
                string ticket = context.Request.QueryString["t"];
                string offset = context.Request.Headers["x-glad-offset"];
                Stream input;
                if (context.Request.ContentType.StartsWith("multipart/form-data") && context.Request.Files.Count > 0)
                {
                    input = context.Request.Files[0].InputStream;
                    size = context.Request.Files[0].ContentLength;
                }
                else
                {
                    input = context.Request.GetBufferlessInputStream();
                    size = context.Request.ContentLength;
                }

                if (string.IsNullOrEmpty(offset))
                    ret = UploadFilebyTicket(ticket, input, size, null, null, null);
                else
                    ret = UploadFilebyTicketWithOffset(ticket, input, size, offset, null);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[FilePutUpload]excep:" + ex.Message);
            }

            m_Perf.EndRequest(ret != FAILED_REASON.SUCCESS, ret == FAILED_REASON.SUCCESS ? size : 0);
            if (ret == FAILED_REASON.SUCCESS)
                return;

            context.Response.StatusCode = 500;
            if (ret == FAILED_REASON.INVALID_TICKET)
                context.Response.StatusCode = 401;
            else if (ret == FAILED_REASON.ACCESS_DENIED)
                context.Response.StatusCode = 403;
            else if (ret == FAILED_REASON.NOT_FOUND)
                context.Response.StatusCode = 404;
            context.Response.ContentType = "text/plain";
            context.Response.Write(ret.ToString());
        }

        /// <summary>
        /// Writes Size bytes of the stream as the whole file of the ticket and commits it. With a
        /// filter stack the bytes wait in a local temporary file until the filters pass them
        /// (VIRUS_DETECTED when they do not); the hash, when given, takes the bytes as they go.
        /// SessionId names the upload whose progress StorageProxiedPostUploadHandler reports.
        /// </summary>
        public static FAILED_REASON UploadFilebyTicket(string Ticket, Stream Source, long Size, string SessionId, GladFilterStack Filters, GITHash Hash)
        {
            FAILED_REASON ret;
            if (Filters == null)
            {
                ret = user.FileSys.UploadFilebyTicketWithOffset(Ticket, new CountingStream(Source, Hash, SessionId, Size), Size, "0");
            }
            else
            {
                string temp = Path.GetTempFileName();
                try
                {
                    using (FileStream held = new FileStream(temp, FileMode.Create, FileAccess.ReadWrite))
                    {
                        try
                        {
                            Size = StorageUploadHelper.CopyStream(new CountingStream(Source, null, SessionId, Size), held, Size, SessionId, Filters, Hash);
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine("[FilePutUpload]filter:" + ex.Message);
                            return FAILED_REASON.VIRUS_DETECTED;
                        }
                        held.Seek(0, SeekOrigin.Begin);
                        ret = user.FileSys.UploadFilebyTicketWithOffset(Ticket, held, Size, "0");
                    }
                }
                finally
                {
                    File.Delete(temp);
                }
            }

            if (ret != FAILED_REASON.SUCCESS)
                return ret;
            return user.FileSys.UploadFilebyTicketWithOffset(Ticket, null, 0, "-1");
        }

        /// <summary>
        /// One chunk of a chunked upload at Offset ("-1" commits), hashed on the way when a hash
        /// is given.
        /// </summary>
        public static FAILED_REASON UploadFilebyTicketWithOffset(string Ticket, Stream Source, long Size, string Offset, GITHash Hash)
        {
            if (Source != null && Hash != null)
                Source = new CountingStream(Source, Hash, null, Size);
            return user.FileSys.UploadFilebyTicketWithOffset(Ticket, Source, Size, Offset);
        }

        /// <summary>
        /// Passes reads through, hashing them and reporting the upload's progress.
        /// </summary>
        internal class CountingStream : Stream
        {
            Stream m_Source;
            GITHash m_Hash;
            string m_SessionId;
            long m_Total;
            long m_Read = 0;

            public CountingStream(Stream Source, GITHash Hash, string SessionId, long Total)
            {
                m_Source = Source;
                m_Hash = Hash;
                m_SessionId = SessionId;
                m_Total = Total;
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                int read = m_Source.Read(buffer, offset, count);
                if (read > 0 && m_Hash != null)
                    m_Hash.TransformBlock(buffer, offset, read, null, 0);
                m_Read += read;
                StorageProxiedPostUploadHandler.ReportUploadSessoion(m_SessionId, m_Read, m_Total);
                return read;
            }

            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return false; } }
            public override long Length { get { return m_Total; } }
            public override long Position { get { return m_Read; } set { throw new NotSupportedException(); } }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
            public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
        }
    }
}
