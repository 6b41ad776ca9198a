/*
 * An HttpResponseWrapper whose output members do nothing. Headers, writes, flushes, redirects,
 * file transmits, cache removal, Clear, Close and End are all no-ops, and OutputStream returns
 * null. SetCookie still reaches the wrapped response, as do members that are not overridden, such
 * as StatusCode. Code given this wrapper therefore runs to completion while sending no body or
 * headers, and any caller that touches OutputStream must handle the null.
 */
using System;
using System.IO;
using System.Security.Permissions;
using System.Web;
using System.Web.Caching;
using System.Web.SessionState;

namespace VelteZo
{
    public class MyDummyResponseWrapper : HttpResponseWrapper
    {
        public MyDummyResponseWrapper(HttpResponse hs)
            : base(hs)
        {
        }

        public override void AddHeader(string name, string value)
        {
        }

        public override Stream OutputStream
        {
            get
            {
                // Null rather than a stream, so a caller writing to it without a check would
                // throw.
                return null;
            }
        }

        public override void BinaryWrite(byte[] buffer)
        {
        }

        public override void Clear()
        {
        }

        public override void ClearContent()
        {
        }

        public override void ClearHeaders()
        {
        }

        public override void Close()
        {
        }

        public override void DisableKernelCache()
        {
        }

        /// <summary>
        /// End does not stop execution here, so code after an End call keeps running.
        /// </summary>
        public override void End()
        {
        }

        public override void Flush()
        {
        }

        public override void Pics(string value)
        {
        }

        public override void Redirect(string url)
        {
        }

        public override void Redirect(string url, bool endResponse)
        {
        }

        public override void RedirectPermanent(string url)
        {
        }

        public override void RedirectPermanent(string url, bool endResponse)
        {
        }

        public override void RemoveOutputCacheItem(string path)
        {
        }

        public override void RemoveOutputCacheItem(string path, string providerName)
        {
        }

        public override void SetCookie(HttpCookie cookie)
        {
            // Unlike the other overrides, cookies pass through to the real response.
            base.SetCookie(cookie);
        }

        public override void TransmitFile(string filename)
        {
        }

        public override void TransmitFile(string filename, long offset, long length)
        {
        }

        public override void Write(char ch)
        {
        }

        public override void Write(object obj)
        {
        }

        public override void Write(string s)
        {
        }

        public override void Write(char[] buffer, int index, int count)
        {
        }

        public override void WriteFile(string filename)
        {
        }

        public override void WriteFile(string filename, bool readIntoMemory)
        {
        }

        public override void WriteFile(IntPtr fileHandle, long offset, long size)
        {
        }

        public override void WriteFile(string filename, long offset, long size)
        {
        }

        public override void WriteSubstitution(HttpResponseSubstitutionCallback callback)
        {
        }
    }
}
