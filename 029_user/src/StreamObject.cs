/*
 * Holds everything needed to serve one download: the open data stream, range and length details,
 * the web request and response, optional encryption settings, the user's security context, and
 * names kept for auditing. Close releases the stream, the response and the user context.
 */
using System;
using System.IO;
using System.Net;
using System.Diagnostics;

namespace user
{
    // Container for Multipart Downloads
    public class StreamObject
    {
        public Stream mStream = null;
        public bool mRanged = false;
        public long mLength = 0;
        public long mOffset = 0;
        public string mReason = null;
        public string mEncoding = "";
        public string mAcceptRange = null;
        public string mContentRange = null;

        public string mDarePwd = null;
        public DataAtRestEncryptor mEncryptor = null;

        public WebRequest mWebRequest = null;
        /// <summary>
        /// Stays InternalServerError until the code filling this object sets a real status.
        /// </summary>
        public HttpStatusCode mStatusCode = HttpStatusCode.InternalServerError;
        public WebResponse mResponse = null;

        public String mFile = "";
        public UserSecureContext mUserContext = null;
        /// <summary>
        /// Parameter for Auditing/Logging only
        /// </summary>
        public String EmailFile = null;
        public String EmailUser = null;
        public String DownloadUser = null;

        public Guid m_DomainId = Guid.Empty;
        public Guid m_UserId = Guid.Empty;

        /// <summary>
        /// Each resource is released in its own try so a failure on one does not stop the others,
        /// and each field is set to null so a second Close call does nothing.
        /// </summary>
        public void Close()
        {
            Trace.WriteLine("[StreamObject]Close:" + mFile);
            try
            {
                // The data stream is closed before the response it may have been read from.
                if (mStream != null)
                {
                    mStream.Close();
                    mStream.Dispose();
                    mStream = null;
                }
            }
            catch (Exception)
            {
            }
            try
            {
                if (mResponse != null)
                {
                    mResponse.Close();
                    mResponse.Dispose();
                    mResponse = null;
                }
            }
            catch (Exception)
            {
            }
            try
            {
                if (mUserContext != null)
                {
                    // The user context is released last, after the stream and response have been
                    // closed.
                    mUserContext.Release();
                    mUserContext = null;
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
