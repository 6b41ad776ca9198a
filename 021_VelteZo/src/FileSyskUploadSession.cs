/*
 * Uploads a file in chunks by handing each one to FilePutUploadHandler under the session's upload
 * ticket, written at the offset the caller gives. EndSession makes the same call with no data and
 * offset "-1" to finish the upload. No part counter or list is kept because the caller supplies
 * offsets, so the saved session string holds only base-class state.
 */
using System;
using System.Web;
using user;
using System.IO;
using System.Text;
using System.Net;
using System.Xml.Serialization;
using System.Diagnostics;

namespace VelteZo
{
    public class FileSyskUploadSession : SessionUploaderBase
    {
        /// <summary>
        /// Used by GetSessionFromString before the saved state is loaded.
        /// </summary>
        public FileSyskUploadSession()
        {
        }

        public FileSyskUploadSession(UploadResult ur, string Token, string Path,
           string Size, string OrigSize, string LastModified)
            : base(ur, Token, Path, Size, OrigSize, LastModified)
        {

        }

      
        /// <summary>
        /// Touch runs before the transfer, so the session counts as active even if the write fails.
        /// The offset is passed as a decimal string, and the result code comes straight from
        /// UploadFilebyTicketWithOffset. A thrown exception becomes FileTransferFailed.
        /// </summary>
        public override FAILED_REASON UploadChunk(Stream ChunkStream, long Offset, long Size, string IPAddr)
        {
            try
            {
                Touch();
                return FilePutUploadHandler.UploadFilebyTicketWithOffset(m_UploadUr.Ticket, ChunkStream, Size, Offset + "", null);
            }
            catch (WebException webEx)
            {
                string respString = "";
                try
                {
                    // When the exception has no Response, the inner catch swallows the resulting
                    // error and respString stays empty.
                    Stream respStream = webEx.Response.GetResponseStream();
                    if (respStream != null)
                    {
                        StreamReader sr = new StreamReader(respStream);
                        respString = sr.ReadToEnd();
                        respString = respString.Replace("\n", "\n[Putup]  ");
                    }

                }
                catch (Exception ex)
                { }

                Trace.WriteLine("[PutUp]Get response call back,Web Excep:" + webEx.Message + "," + respString);
                return FAILED_REASON.FileTransferFailed; 
            }
            catch (Exception e)
            {
                return FAILED_REASON.FileTransferFailed; 
            }
        }

        public override FAILED_REASON EndSession(string IPAddress)
        {
            try
            {
                Touch();
                // The finishing call differs from a chunk only in its arguments: a null stream,
                // size 0 and offset "-1".
                return FilePutUploadHandler.UploadFilebyTicketWithOffset(m_UploadUr.Ticket, null, 0, "-1", null);
            }
            catch (WebException webEx)
            {
                string respString = "";
                try
                {
                    Stream respStream = webEx.Response.GetResponseStream();
                    if (respStream != null)
                    {
                        StreamReader sr = new StreamReader(respStream);
                        respString = sr.ReadToEnd();
                        respString = respString.Replace("\n", "\n[Putup]  ");
                    }

                }
                catch (Exception ex)
                { }

                Trace.WriteLine("[PutUp]Get response call back,Web Excep:" + webEx.Message + "," + respString);
                return FAILED_REASON.FileTransferFailed; 
            }
            catch (Exception e)
            {
                return FAILED_REASON.FileTransferFailed; 
            }
        }

        public override string ToSessionString()
        {
            StringBuilder sb = new StringBuilder();
            // A null base state becomes an empty line, so Encrypt always receives text; the "[FS]"
            // prefix marks this session type.
            sb.AppendLine(BaseToString() ?? "");
            
            return "[FS]" + AccessTicket.Encrypt(sb.ToString(), 1);
        }
        public override void FromSessionString(string s)
        {
            string decrypted = AccessTicket.Decrypt(s, 1);
            string[] items = decrypted.Replace("\r", "").Split('\n');

            // Only the first line is read, since ToSessionString writes a single line.
            BaseFromString(items[0]);
        }

        /// <summary>
        /// Rebuilds a session from text produced by ToSessionString.
        /// </summary>
        public static FileSyskUploadSession GetSessionFromString(string s)
        {
            FileSyskUploadSession session = new FileSyskUploadSession();
            session.FromSessionString(s);

            return session;
        }
    }

    
}
