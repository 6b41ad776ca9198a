/*
 * Parses the head of a multipart/form-data body from a stream. It reads the boundary from the
 * request's Content-Type, then reads parts one by one, storing each plain field as a name/value
 * pair until it reaches the first part that carries a filename. The constructor leaves the stream
 * at the first byte of that file's data and sets m_FileName and m_FileDataSize, so a caller can
 * copy just the file bytes afterwards. GetFormValue returns the stored fields.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Web;

namespace user
{
    public class StoragePostRequest
    {
        HttpRequest m_Req;
        string m_Boundary;
        public string m_FileName = null;
        Dictionary<string, string> m_Hdrs = new Dictionary<string, string>();
        /// <summary>
        /// Taken from the x_glad_size field when one is sent; otherwise it is computed in the
        /// constructor from the bytes remaining in the stream.
        /// </summary>
        public long m_FileDataSize = 0;
        /// <summary>
        /// Read up front, so the stream must support Length.
        /// </summary>
        long m_StreamLength = 0;
        public StoragePostRequest(Stream rs, HttpRequest req)
        {
            string s = req.ContentType;
            int iBnd = s.IndexOf("boundary=");
            if (iBnd == -1)
                throw new Exception("Bad form request");
            // The value 9 is the length of "boundary="; for 'multipart/form-data; boundary="abc";
            // x' the text is cut at the ';', the quotes are trimmed and m_Boundary becomes
            // "--abc".
            string sBnd = s.Substring(iBnd + 9);
            int iSemi = sBnd.IndexOf(';');
            if (iSemi != -1)
                sBnd = sBnd.Substring(0, iSemi);
            m_Boundary = "--" + sBnd.Trim().Trim('"');
            m_Req = req;
            m_StreamLength = rs.Length;
            // Each pass reads one part; the loop stops at the first file part and throws if the
            // stream ends first.
            while (!ReadPart(rs))
            {
            }
            long lPosDelta = m_StreamLength - rs.Position;
            if (m_FileDataSize == 0)
                m_FileDataSize = lPosDelta - m_Boundary.Length - 6;
        }

        /// <summary>
        /// Reads bytes up to a CR and discards the byte after it as the LF; a bare LF is kept as
        /// part of the line. Lines over 32 KB and a stream that ends mid-line both throw.
        /// </summary>
        private string ReadLine(Stream rs)
        {
            byte[] buf = new byte[32 * 1024];
            int iBufPos = 0;
            while (true)
            {
                int iNext = rs.ReadByte();
                if (iNext == -1)
                    throw new Exception("Bad request: line end is missing");
                if (iNext == '\r')
                {
                    rs.ReadByte();
                    break;
                }
                if (iBufPos >= buf.Length)
                    throw new Exception("Bad request: line is too long");
                buf[iBufPos++] = (byte)iNext;
            }

            return Encoding.UTF8.GetString(buf, 0, iBufPos);
        }

        private bool ReadPart(Stream rs)
        {
            bool bIsData = false;
            if (!FindAndSkipBoundary(rs, m_Boundary))
                throw new Exception("Bad form request: not valid part");

            // Consumes the CRLF that ends the boundary line.
            ReadLine(rs);
            string sContentDisposition = ReadLine(rs);

            // This line is either the optional Content-Type or the blank line that ends the part
            // headers; when it has text, one more line is read to consume that blank line.
            string sMimeType = ReadLine(rs);
            if (!string.IsNullOrEmpty(sMimeType))
            {
                sMimeType = ReadLine(rs);
                //Content-Type: application/octet-stream
            }

            string[] sArgs = sContentDisposition.Split(new char[] { ';' });
            string sPartName = null;

            foreach (string s in sArgs)
            {
                // A value that itself contains '=' splits into more than two pieces and is
                // skipped.
                string[] s2 = s.Split(new char[] { '=' });
                if (s2.Length != 2)
                    continue;
                if (string.Compare(s2[0].Trim(), "name", true) == 0)
                {
                    // A quoted value such as ' "file1"' splits into three pieces and the middle
                    // one is kept; an unquoted value is kept as is, including any spaces.
                    string[] s3 = s2[1].Split(new char[] { '"' });
                    if (s3.Length == 3)
                        sPartName = s3[1];
                    else
                        sPartName = s2[1];
                }
                else if (string.Compare(s2[0].Trim(), "filename", true) == 0)
                {
                    string[] s3 = s2[1].Split(new char[] { '"' });
                    if (s3.Length == 3)
                        m_FileName = s3[1];
                    else
                        m_FileName = s2[1];
                    bIsData = true;
                }
            }

            if (string.IsNullOrEmpty(sPartName))
                throw new Exception("Bad Request: No part name");

            if (!bIsData)
            {
                // A plain field's value is read as a single line directly after the part headers.
                string val = ReadLine(rs);
                m_Hdrs[sPartName] = val;

                // When present, this field supplies the file size, and the constructor then skips
                // its own computation.
                if (string.Compare(sPartName,"x_glad_size",true) == 0)
                {
                    m_FileDataSize = long.Parse( val);
                }
            }

            return bIsData;
        }

        /// <summary>
        /// Compares each byte as a char against the pattern, restarting the match on a mismatch; on
        /// success the stream sits just past the boundary, and it returns false if the stream ends
        /// first.
        /// </summary>
        private bool FindAndSkipBoundary(Stream s, string p)
        {
            int iCharIndex = 0;
            char[] src = p.ToCharArray();
            while (iCharIndex != src.Length)
            {
                int i = s.ReadByte();
                if (i == -1)
                    return false;
                char c = (char)i;
                if (c == src[iCharIndex])
                    iCharIndex++;
                else
                    iCharIndex = 0;
            }
            return true;
        }

        public string GetFormValue(string name)
        {
            if (m_Hdrs.ContainsKey(name))
                return m_Hdrs[name];
            return null;
        }
    }
}
