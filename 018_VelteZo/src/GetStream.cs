using System;
using System.IO;
using System.Threading;
using System.Runtime.Remoting;
using System.Diagnostics;

namespace VelteZo
{
    /// <summary>
    /// Data Format
    /// File Total Length 4 bytes
    /// File Data Offset 4 bytes
    /// File Chunk Size 4 bytes
    /// ETag 4 bytes
    /// File Chunk Data N Bytes
    /// </summary>
    public class GetStream : Stream
    {
        int m_Length = 0;
        int m_offset = 0;

        byte[] m_CurrentBuffer = null ;

        int m_WaitTimeOut = 120000; // 2 minutes


        ManualResetEvent m_ReadEvent = new ManualResetEvent(false);
        ManualResetEvent m_WriteEvent = new ManualResetEvent(true);

        object m_Lock = new object();

        bool m_BadState = false;

        int m_Position = 0;

        public GetStream(int Length)
        {
            m_Length = Length;
        }

        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return false; }
        }

        public override void Flush()
        {
        }

        public override long Length
        {
            get { return m_Length; }
        }

        public override long Position
        {
            get
            {
                throw new NotSupportedException();
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        public bool AppendData(byte[] buffer)
        {
            if (m_BadState == true)
                return false;

            //wait for the WriteEvent, but timeout after 120 seconds
            if (m_WriteEvent.WaitOne(m_WaitTimeOut) == false)
            {
                m_BadState = true;
                return false;
            }

            Trace.WriteLine("GetStream : Receiving Data: " + buffer.Length);

            lock (m_Lock)
            {
                if (m_CurrentBuffer != null) //internal inconsistency
                {
                    m_BadState = true;
                    return false;
                }

                //ready for reading
                m_ReadEvent.Set();

                m_WriteEvent.Reset();


                m_CurrentBuffer = buffer;

                if ((m_offset + buffer.Length) >= m_Length)
                    return false;
            }

            return true;
        }

        //Sequential Read Only, don't want to deal with random seek at this point
        public override int Read(byte[] buffer, int offset, int count)
        {
            int ret_size = 0;
            int positionWithBuffer = 0;


            if (m_Position == m_Length)
            {
                Trace.WriteLine("GetStream : Get All Data:" + m_Position + " of " + m_Length);
                return 0;
            }

            if (m_BadState == true)
                throw new IOException();

            //wait for the ReadEvent, but timeout after 120 seconds
            if (m_ReadEvent.WaitOne(m_WaitTimeOut) == false)
            {
                throw new IOException();
            }

            lock (m_Lock)
            {
                if (m_CurrentBuffer == null) //internal inconsistency
                    throw new IOException();

                if ((m_offset+m_CurrentBuffer.Length) <= offset)
                    throw new IOException();

                positionWithBuffer = m_Position - m_offset;

                if (positionWithBuffer >= m_CurrentBuffer.Length)
                {
                    Trace.WriteLine("GetStream : Get All Data:0");

                    return 0;
                }

                ret_size = m_CurrentBuffer.Length - positionWithBuffer;

                if (ret_size > count)
                    ret_size = count;

                MemoryStream CopyStream = new MemoryStream(buffer, offset, ret_size);

                CopyStream.Write(m_CurrentBuffer, positionWithBuffer, ret_size);

                m_Position += ret_size;

                if (m_CurrentBuffer.Length == (positionWithBuffer + ret_size))
                {
                    //advance m_offset with the read
                    m_offset = m_offset + m_CurrentBuffer.Length;

                    m_CurrentBuffer = null;

                    m_ReadEvent.Reset();

                    m_WriteEvent.Set();
                }
            }
            Trace.WriteLine("GetStream : Get Data:" + m_Position + " of " + m_Length);

            return ret_size;
        }

        public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            throw new NotSupportedException();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

    }
}
