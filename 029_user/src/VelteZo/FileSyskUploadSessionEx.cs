/*
 * Uploads a file to FileSys chunk by chunk through a ticket held in the base session, and turns
 * the session into an encrypted string and back so another thread can carry on with the upload.
 * UploadChunk refreshes the session with Touch and sends the stream returned by GetDareStream at
 * the chunk's offset. EndSession refreshes it again and sends a closing call with no data and
 * offset "-1". Exceptions are returned as FAILED_REASON.INTERNAL_ERROR, not thrown.
 */
using System;
using System.Text;
using System.IO;

using System.Diagnostics;
using user;

namespace VelteZo
{
    /*
       This Session can be cross threaded.
       This is important if Helper (User=>Service=>Helper need it),
       because creators of the Session are not doing the upload themself,
       they forward it to the helper.
   */
    public class FileSyskUploadSessionEx : SessionUploaderBase
    {
        public FileSyskUploadSessionEx() { }
        public FileSyskUploadSessionEx(UploadResult ur, string Token, string Path, string Size, string OrigSize, string LastModified)
            : base(ur, Token, Path, Size, OrigSize, LastModified) { }

        public override FAILED_REASON UploadChunk(Stream ChunkStream, long Offset, long Size, string config, Guid DomainId, string DstPwd)
        {
            try
            {
                this.Touch();
                
                if(!string.IsNullOrEmpty(DstPwd))
                    Trace.WriteLine("[FileSys][UploadChunk]" + m_Path + "," + Offset + "," + Size + ", encrypted");
                else
                    Trace.WriteLine("[FileSys][UploadChunk]" + m_Path + "," + Offset + "," + Size + ",not encrypted");
                
                Stream chunkStream = GetDareStream(ChunkStream, Offset, DstPwd);

                // The offset travels as text, e.g. 4096 becomes "4096"; any exception, including
                // one from GetDareStream, is returned as INTERNAL_ERROR.
                return FileSys.UploadFilebyTicketWithOffset(m_UploadUr.Ticket, chunkStream, Size, "" + Offset);
            }
            catch (Exception )
            {
                return FAILED_REASON.INTERNAL_ERROR;
            }
        }

        public override FAILED_REASON EndSession(string config, Guid DomainId)
        {
            try
            {
                this.Touch();

                // A null stream, size 0 and offset "-1" make up the closing call for the ticket.
                return FileSys.UploadFilebyTicketWithOffset(m_UploadUr.Ticket, null, 0, "-1");

            }
            catch (System.Net.WebException wenexp)
            {
                //We are going to perform some sort of diagnose of the WebException
                string output = "";
                try
                {
                    // Response is null when no reply arrived; the resulting exception is swallowed
                    // by the inner catch, which leaves output empty.
                    Stream stream = wenexp.Response.GetResponseStream();
                    if (stream != null)
                    {
                        StreamReader sr = new StreamReader(stream);
                        output = sr.ReadToEnd();
                        // Each line of the server reply is prefixed so that a multi-line body
                        // reads as part of the same trace entry.
                        output = output.Replace("\n", "\n[Putup]  ");

                    }

                }
                catch (Exception)
                {
                }

                Trace.WriteLine("[PutUp]Get response call back,Web Excep:" + wenexp.Message + "," + output);
                return FAILED_REASON.INTERNAL_ERROR;
            }
            catch (Exception)
            {               
                return FAILED_REASON.INTERNAL_ERROR;
            }
        }

        public override string ToSessionString()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine(BaseToString() + "");
            
            // The "[FS]" tag is prepended after encryption, so it stays readable in front of the
            // encrypted text.
            return "[FS]"+AccessTicket.Encrypt(sb.ToString(),1);
        }
        public override void FromSessionString(string s)
        {
            // Carriage returns are dropped and only the first line is used, matching the single
            // AppendLine in ToSessionString.
            string[] sA = AccessTicket.Decrypt(s,1).Replace("\r","").Split(new char[]{'\n'});

            BaseFromString(sA[0]);

        }


       
        /// <summary>
        /// Builds an empty session and fills it from the string; it uses the parameterless
        /// constructor, so nothing runs before FromSessionString.
        /// </summary>
        public static FileSyskUploadSessionEx GetSessionFromString(string s)
        {
            FileSyskUploadSessionEx ss = new FileSyskUploadSessionEx();
            ss.FromSessionString(s);
            return ss;
        }
    }

}
