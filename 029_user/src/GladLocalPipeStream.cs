/*
 * Connects an anonymous pipe within one process, so bytes written to WriteStream come out of
 * ReadStream.
 */
using System;
using System.IO;
using System.IO.Pipes;

namespace user
{
    public class GladLocalPipeStream : IDisposable
    {
        AnonymousPipeServerStream mServerStream =null;
        AnonymousPipeClientStream mClientStream = null;

        public GladLocalPipeStream()
        {
             // The client end is opened from the server's handle string in this same process, so
             // the handle does not need to be inheritable.
             mServerStream = new AnonymousPipeServerStream(PipeDirection.Out, HandleInheritability.None);// Create connected pipe streams  
             mClientStream = new AnonymousPipeClientStream(PipeDirection.In, mServerStream.GetClientHandleAsString());
        }

        public Stream WriteStream
        {
            get
            {
                return mServerStream;
            }
        }

        public Stream ReadStream
        {
            get
            {
                return mClientStream;
            }
        }

        public void Dispose()
        {
            if (mServerStream !=null)
            mServerStream.Dispose();
            if (mClientStream !=null)
            mClientStream.Dispose();
        }
    }
}
