/*
 * Supplies an HTTP response body backed by an empty in-memory stream, handing the same stream
 * instance to both synchronous and asynchronous callers.
 */
using Amazon.Runtime.Internal.Transform;
using System.IO;
using System.Threading.Tasks;

namespace Amazon.S3
{
    public class FakeResponseBody : IHttpResponseBody
    {
        private MemoryStream ms = new MemoryStream();
        public void Dispose()
        {
            // Closes the shared stream, so any stream already returned becomes unusable.
            ms.Dispose();
        }

        public Stream OpenResponse()
        {
            return ms;
        }

        public Task<Stream> OpenResponseAsync()
        {
            return Task.FromResult<Stream>(ms);
        }
    }
}
