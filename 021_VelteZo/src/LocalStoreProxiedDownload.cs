/*
 * Holds two separate pieces: a multipart/form-data parser and a proxying download handler.
 * StoragePostRequest reads a seekable request body part by part up to the first file part. It
 * keeps plain field values and leaves the stream at the first byte of file content, with
 * m_FileDataSize giving how many bytes to read. LocalStoreProxiedCloudDownload decodes a base64
 * target URL from the query string. File-server URLs are answered with a 302 redirect; any other
 * URL is fetched and its body streamed to the client, with extra request headers from an encrypted
 * parameter and optional decryption through DataAtRestStream.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;
using System.IO;
using System.Net;
using System.Diagnostics;
using user;




namespace VelteZo
{
    public class StoragePostRequest
    {                                    
        
        private HttpRequest m_Req = null;
        /// <summary>
        /// Content-Type boundary with "--" prepended, the form in which delimiters appear in the
        /// body.
        /// </summary>
        private string m_Boundary;
        private Dictionary<string, string> m_Hdrs = new Dictionary<string, string>();
        public string m_FileName = null;
        /// <summary>
        /// Taken from the x_glad_size field when one precedes the file, otherwise derived from the
        /// bytes left after the headers.
        /// </summary>
        public long m_FileDataSize = 0;
        private long m_StreamLength = 0;

        /// <summary>
        /// rs must support Length and Position. Example: Content-Type multipart/form-data;
        /// boundary="abc"; charset=x gives Bnd "abc" in quotes after cutting at ';' (Pos + 9 skips
        /// the nine characters of "boundary="), then the quotes are trimmed to make m_Boundary
        /// "--abc".
        /// </summary>
        public StoragePostRequest(Stream rs, HttpRequest req)
        {                   
            string ct = req.ContentType;
            int Pos = ct.IndexOf("boundary=");
            if (Pos == -1)
                throw new Exception("Bad form request");
            string Bnd = ct.Substring(Pos + 9);
            int Semi = Bnd.IndexOf(';');
            if (Semi != -1)
                Bnd = Bnd.Substring(0, Semi);
            m_Boundary = "--" + Bnd.Trim().Trim('"');
            m_Req = req;
            m_StreamLength = rs.Length;

            while (!ReadPart(rs)) ;


            // The bytes remaining from the current position: the file data plus the closing
            // delimiter.
            long BytesAlreadtyRead = m_StreamLength - rs.Position;

            // Assumes the body ends with CRLF, the delimiter, "--" and CRLF, i.e. 6 bytes plus the
            // boundary. Example: 1000 bytes remaining with "--abc" gives 1000 - 5 - 6 = 989.
            if (m_FileDataSize == 0)
                m_FileDataSize = BytesAlreadtyRead- m_Boundary.Length - 6;

        }

        /// <summary>
        /// Reads bytes up to CR, drops the next byte as the LF, and decodes as UTF-8. End of stream
        /// throws; a line over 32768 bytes runs past the buffer and throws
        /// IndexOutOfRangeException.
        /// </summary>
        private string ReadLine(Stream rs)
        {
            byte[] buf = new byte[32768];
            int len = 0;

           

            while (true)
            {
                int b = rs.ReadByte();
                if (b == -1)
                    throw new Exception("Bad request: line end is missing");
                if (b == (int)'\r')
                {
                    rs.ReadByte();
                    break;
                }

                buf[len++] = (byte)b;
            }

            return System.Text.Encoding.UTF8.GetString(buf, 0, len);
        }

        /// <summary>
        /// Reads one part's headers and returns true if it is the file part. For a plain part it
        /// also reads the value line.
        /// </summary>
        private bool ReadPart(Stream rs)
        {
            bool IsFile = false;
            if (!FindAndSkipBoundary(rs, m_Boundary))
                throw new Exception("Bad form request: not valid part");
            

            // Rest of the boundary line, normally just its CRLF.
            ReadLine(rs);
            string InfoLine = ReadLine(rs);
            
            // Should have content-type, but we don't need it
            string EmptyLine = ReadLine(rs);

            //With Chunck transfer, it can have X-Chunked header first
            if (!String.IsNullOrEmpty(EmptyLine))
            {
                // A non-empty line here is an extra header such as Content-Type, so the following
                // line is taken as the blank separator.
                EmptyLine = ReadLine(rs);
            }

            
            // Example: form-data; name="x_glad_size" splits on ';' and then '='. The first piece
            // has no '=' and is skipped; the quoted value splits on '"' into three pieces, the
            // middle one being the name. Pieces with no '=' or more than one are ignored, and
            // unquoted values are kept untrimmed.
            string[] PartInfo = InfoLine.Split(new char[] { ';' });
            string PartName = null;

            foreach (string Pi in PartInfo)
            {
                string[] Values = Pi.Split(new char[] { '=' });
                if (Values.Length != 2)
                    continue;

                if (string.Compare(Values[0].Trim(), "name", true) == 0)
                {
                    string[] NameParts = Values[1].Split(new char[] { '\"' });
                    if (NameParts.Length == 3)
                        PartName = NameParts[1];
                    else
                        PartName = Values[1];
                }

                if (string.Compare(Values[0].Trim(), "filename", true) == 0)
                {
                    string[] FileParts = Values[1].Split(new char[] { '\"' });
                    if (FileParts.Length == 3)
                        m_FileName = FileParts[1];
                    else
                        m_FileName = Values[1];
                    IsFile = true;
                }

            }

            if (String.IsNullOrEmpty(PartName))
                throw new Exception("Bad Request: No part name");

            if (!IsFile)
            {
                // Only the first line of the value is kept; the next boundary search skips any
                // remainder.
                string strValue = ReadLine(rs);
                m_Hdrs[PartName] = strValue;

                if (string.Compare(PartName, "x_glad_size", true) == 0)
                {
                    // A non-numeric size throws FormatException out of the constructor.
                    m_FileDataSize = long.Parse(strValue);
                }
            }
            return IsFile;
        }

        /// <summary>
        /// Consumes bytes until the whole delimiter has matched in a row, comparing each byte as a
        /// char; a mismatch resets the count to zero. Returns false at end of stream.
        /// </summary>
        private bool FindAndSkipBoundary(Stream s, string p)
        {
            int len = 0;
            char[] c = p.ToCharArray();

            while (len != c.Length)
            {
                int b = s.ReadByte();
                if (b == -1)
                    return false;

                char ch = (char)b;
                if (ch == c[len])
                    ++len;
                else
                    len = 0;

            }
            return true;
        }

        /// <summary>
        /// Null for a field that was not read; names match case-sensitively.
        /// </summary>
        public string GetFormValue(string name)
        {
            if (m_Hdrs.ContainsKey(name))
                return m_Hdrs[name];

            return null;
        }

    }


   


    public class LocalStoreProxiedCloudDownload : IHttpHandler
    {                
        HttpResponse m_Response = null;
        HttpRequest m_Request = null;
        const int m_MaxChunkSize = 16354;

        /// <summary>
        /// Stores the current request and response for ProxyCloudDownload; IsReusable is false, so
        /// these fields are never shared between requests.
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
            m_Request = context.Request;
            m_Response = context.Response;
            ProxyCloudDownload();

        }

        /// <summary>
        /// Query parameters: dl is the base64 target URL, name the download filename, extrapara
        /// encrypted extra headers, dp an encrypted data-at-rest key.
        /// </summary>
        public void ProxyCloudDownload()
        {   
            string QUrl = HttpUtility.UrlDecode(m_Request.Params["dl"]); //remote url to be downloaded
            string strFileName = HttpUtility.UrlDecode(m_Request.Params["name"]);   //local filename
            string ExtraParameters = HttpUtility.UrlDecode(m_Request.Params["extrapara"]);
            string DataAtRestKey = HttpUtility.UrlDecode(m_Request.Params["dp"]);
                
            string ClearDataAtRestKey = "";
  
            // Both dl and name are required; the rest are optional.
            if (String.IsNullOrEmpty(QUrl) || String.IsNullOrEmpty(strFileName))
            {
                m_Response.StatusCode = 400;
                m_Response.StatusDescription = "Missing required parameter.";
                return;
            }

            try
            {
                // ':' is turned back into '+' before decryption. A failed decryption is ignored
                // and leaves the clear key empty, so the body is then copied without
                // DataAtRestStream.
                if (String.IsNullOrEmpty(DataAtRestKey) == false)
                {
                    ClearDataAtRestKey = user.AccessTicket.Decrypt(DataAtRestKey.Replace(":", "+"), 1);
                }

            }
            catch (Exception)
            {

            }
            
            // UrlDecode turns '+' into a space, so '+' travels as ':' and is restored before
            // base64 decoding. Invalid base64 throws FormatException outside any try, out of the
            // handler.
            QUrl = QUrl.Replace(':', '+');
            byte[] QUrlBytes = Convert.FromBase64String(QUrl);
            QUrl = Encoding.UTF8.GetString(QUrlBytes);                         
                         
            // File-server URLs are not fetched: the client is redirected with fn and the
            // still-encrypted dp appended. Appending with '&' assumes the URL already has a query
            // string.
            if (QUrl.IndexOf("/storage/filesvr.dn") != -1)
            {                
                QUrl = QUrl + "&fn=" + HttpUtility.UrlEncode(strFileName);
                //pass the DataAtRest password
                if (!String.IsNullOrEmpty(DataAtRestKey))
                {
                    QUrl = QUrl + "&dp=" + DataAtRestKey;
                }

                this.m_Response.AddHeader("Content-Type", "text/plain");
                             
                this.m_Response.Write("<html><body>Redirecting, please click here <a href='" + QUrl + "'>here</a> if it doesn't redirect within few seconds</body></html>");
                this.m_Response.AddHeader("Location", QUrl);
                this.m_Response.StatusCode = 302;
              
                return;
            }
             
            // Keeps spaces literal instead of the '+' UrlEncode would emit. Example: "my file.txt"
            // becomes "my|file.txt", encodes to "my%7cfile.txt" (HttpUtility emits lowercase hex),
            // then "my file.txt". A literal '|' in the name also ends up as a space.
            string UrlEncodedEx = HttpUtility.UrlEncode(strFileName.Replace(" ", "|"), System.Text.Encoding.UTF8);
            UrlEncodedEx = UrlEncodedEx.Replace("%7c", " ");
                        


            // Firefox gets the filename*=UTF-8'' form; all other agents, including requests with
            // no User-Agent, get the encoded name in quotes.
            if (m_Request.UserAgent == null || m_Request.UserAgent.IndexOf("Firefox") == -1)
                m_Response.AddHeader("Content-Disposition", "attachment;filename=\"" + UrlEncodedEx + "\";");
            else
                m_Response.AddHeader("Content-Disposition", "attachment;filename*=UTF-8''" + UrlEncodedEx + ";");

            string strMimeType = StorageDownloadHandler.GetMimeType(strFileName);
            m_Response.AddHeader("Content-Type", strMimeType);
            // Unbuffered output so bytes reach the client as they arrive from the remote server.
            m_Response.BufferOutput = false;
            m_Response.Buffer = false;
                         
            try
            {
                int RedirectConnectionPos = QUrl.IndexOf("/storage/filesvr.dn");
                if (RedirectConnectionPos != -1)
                {
                    QUrl = "http://localhost" + QUrl.Substring(RedirectConnectionPos);

                }

                
                WebRequest wr = WebRequest.Create(QUrl);
                wr.Method = "GET";

                // Only http and https targets are fetched; any other scheme throws, and the catch
                // closes the response.
                if (wr.RequestUri.Scheme != Uri.UriSchemeHttps && wr.RequestUri.Scheme !=  Uri.UriSchemeHttp)
                    throw new Exception("bad requet");

                // Any URL containing "cloud.dn", in any letter case, is rejected the same way.
                if (QUrl.ToLower().Contains("cloud.dn"))
                    throw new Exception("bad requet");
                

                //let's extract extra headers via ExtraParameters
                if (!String.IsNullOrEmpty(ExtraParameters))
                {
                    // extrapara is base64, then UTF-8, then DynamicDes-encrypted text. It holds
                    // entries split by '\n' or NUL, each a name and value split by TAB or NUL.
                    // Example: "X-A\t1\nX-B\tnull" sets X-A to 1 and skips X-B. Entries that split
                    // into anything other than two pieces are ignored.
                    byte[] ParaBytes = Convert.FromBase64String(ExtraParameters);
                    ExtraParameters = Encoding.UTF8.GetString(ParaBytes);


                    ExtraParameters = user.DynamicDes.Decrypt(ExtraParameters);

                    char[] tSep = { '\n', (char)0 };
                    char[] bSep = { '\t', (char)0 };

                    string[] PartFields = ExtraParameters.Split(tSep);
                    for (int i = 0; i < PartFields.Length; ++i)
                    {
                        string[] ExtraHeaderName_Value = PartFields[i].Split(bSep);

                        if (ExtraHeaderName_Value.Length != 2)
                            continue;

                        if (string.Compare(ExtraHeaderName_Value[1], "null", true) == 0)
                            continue; // skip null value..

                        wr.Headers[ExtraHeaderName_Value[0]] = ExtraHeaderName_Value[1];
                    }
                }

                // Throws WebException for error statuses, which ends in the catch below.
                WebResponse response = wr.GetResponse();

                long CLen = response.ContentLength;                

                using (Stream rpr = m_Response.OutputStream)
                {

                    using (Stream csResponse = response.GetResponseStream())
                    {
                        // ContentLength is -1 when the remote server sends none; the header is
                        // then omitted and long.MaxValue is passed as the copy limit.
                        if (CLen >= 0)
                            this.m_Response.AddHeader("Content-Length", "" + CLen);
                        if (!String.IsNullOrEmpty(ClearDataAtRestKey))
                        {
                            // With a decrypted key, the body passes through DataAtRestStream on
                            // its way to the client.
                            StorageUploadHelper.CopyStream(csResponse, new DataAtRestStream(ClearDataAtRestKey, rpr), CLen >= 0 ? CLen : long.MaxValue);
                        }
                        else
                        {
                            StorageUploadHelper.CopyStream(csResponse, rpr, CLen >= 0 ? CLen : long.MaxValue);
                        }
                        Trace.WriteLine("complete write:" + QUrl);

                    }
                }
               
            }
            catch (System.Exception)
            {
                // Headers may already be sent, so no status is set; closing the response ends the
                // connection.
                m_Response.Close();                
            }

        }


        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
    }
}
