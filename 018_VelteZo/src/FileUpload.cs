using System;
using System.Web;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using System.Text;
using System.Collections.Specialized;
using System.Threading;

namespace VelteZo
{
	public class FileUpload : IHttpHandler
	{
        HttpResponse m_Response;
        HttpRequest m_Request;
        const int m_MaxChunkSize = 16354;
        private String m_Path = "";
        private String m_CloudPath = "";
        private String m_Token = "";
        private String m_HomeConfig = "";
        private String m_CloudRoot = "";
        private String m_StoreConfig = "";
        private String m_InstanceId = "";
        private bool m_LocalOnly = false;

        public FileUpload()
        {
        }

        private String m_CloudRelPath;

        public bool SetupCallingContext()
        {
            String rpath = null;

            String StoreConfig = m_Request.Headers["x-glad-storeconfig"];
            String HomeConfig = m_Request.Headers["x-glad-homeconfig"];
            m_Token = m_Request.Headers["x-glad-token"];

            rpath = HttpUtility.UrlDecode(m_Request.Params["File"]);

            //encoded
            if (String.IsNullOrEmpty(StoreConfig))
            {
                StoreConfig = HttpUtility.HtmlDecode(m_Request.Params["policy"]);
                StoreConfig = StoreConfig.Replace('^', '=');
                byte[] StoreConfigAsByte = Convert.FromBase64String(StoreConfig);
                StoreConfig = Encoding.UTF8.GetString(StoreConfigAsByte);
            }

            if (String.IsNullOrEmpty(HomeConfig))
            {
                HomeConfig = HttpUtility.HtmlDecode(m_Request.Params["acl"]);
                HomeConfig = HomeConfig.Replace('^', '=');
                byte[] HomeConfigAsByte = Convert.FromBase64String(HomeConfig);
                HomeConfig = Encoding.UTF8.GetString(HomeConfigAsByte);
            }

            if (String.IsNullOrEmpty(m_Token))
            {
               m_Token = m_Request.Params["AWSAccessKeyId"];
            }

            if (String.IsNullOrEmpty(StoreConfig))
                return false;

            if (String.IsNullOrEmpty(HomeConfig))
                return false;

            if (String.IsNullOrEmpty(rpath))
                return false;

            String newRPath = rpath.Substring(1);
            int ishareFolder = newRPath.IndexOf('/');
            if (ishareFolder == -1)
            {
               rpath = "";
            }
            else
            {
               rpath = newRPath.Substring(ishareFolder + 1);
            }


            m_HomeConfig = HomeConfig;
            m_StoreConfig = StoreConfig;

            NameTable nt = new NameTable();
            XmlNamespaceManager nsmgrOthers = new XmlNamespaceManager(nt);
            nsmgrOthers.AddNamespace("", "");

            String ShareName = null;
            XmlParserContext contextOthers = new XmlParserContext(null, nsmgrOthers, null, XmlSpace.None);
            XmlTextReader readerOthers = new XmlTextReader(StoreConfig, XmlNodeType.Element, contextOthers);
            readerOthers.XmlResolver = null;


            if (readerOthers.ReadToFollowing("Name") == false)
            {
                //that's a bad situation
                return false;
            }

            ShareName = readerOthers.ReadString();


            if (readerOthers.ReadToFollowing("HostId") == false)
            {
                //that's a bad situation
                return false;
            }   
          
            m_InstanceId = readerOthers.ReadString();

            if (readerOthers.ReadToFollowing("LocalMode") == false)
            {
                //that's a bad situation
                return false;
            }

            String LocalModeString = readerOthers.ReadString();
            if (String.Compare(LocalModeString, "Versioned") == 0)
                m_LocalOnly = false;
            else
                m_LocalOnly = true;

            m_CloudRoot = "43811DCD-8C5A-4EF9-B903-2EEA9CE88487/gsync_" + ShareName;

            if (rpath == "")
            {
                m_Path = "/" + ShareName;
                m_CloudPath = "43811DCD-8C5A-4EF9-B903-2EEA9CE88487/gsync_" + ShareName;
                m_CloudRelPath = "/";
            }
            else
            {
                m_Path = "/" + ShareName + "/" + rpath;
                m_CloudPath = "43811DCD-8C5A-4EF9-B903-2EEA9CE88487/gsync_" + ShareName + "/" + rpath;
                m_CloudRelPath = "/" + rpath;
            }
            readerOthers.Close();
             
           
            return true;
        }

		public void ProcessRequest (HttpContext context)
        {
            m_Request = context.Request;
            m_Response = context.Response;

            if (SetupCallingContext() == false)
            {
                m_Response.StatusCode = (int)(System.Net.HttpStatusCode.Forbidden);
                m_Response.StatusDescription = "Access to the specified instance is denied.";
                return;
            }

            if (m_LocalOnly == true)
                ProxyProcessRequest();
            else
                CloudProcessRequest();
        }

        public static user.Result UploadFilesToRemoteUrl(string url, string filefieldname, string filename, Stream inputStream)
        {
            user.Result rs = new user.Result();
            try
            {
                string boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");
                // 构造请求地址
                System.Net.HttpWebRequest webrequest = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
                webrequest.ContentType = "multipart/form-data; boundary=" + boundary;
                webrequest.Method = "POST";
                // 准备post数据
                using (Stream formDataStream = webrequest.GetRequestStream())
                {
                    byte[] boundarybytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");
                    // post数据编码
                    string formitemFormat = "Content-Disposition: form-data; name=\"{0}\";\r\n\r\n{1}";
                    NameValueCollection nvc = new NameValueCollection();
                    nvc.Add("title", filename);
                    nvc.Add("details", "Uploaded by Tallanor Cloud");
                    foreach (string key in nvc.Keys)
                    {
                        formDataStream.Write(boundarybytes, 0, boundarybytes.Length);
                        string formitem = string.Format(formitemFormat, key, nvc[key]);
                        byte[] formitembytes = System.Text.Encoding.UTF8.GetBytes(formitem);
                        formDataStream.Write(formitembytes, 0, formitembytes.Length);
                    }

                    // 文件上传头
                    formDataStream.Write(boundarybytes, 0, boundarybytes.Length);

                    string headerformat = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Type: {2}; charset=utf-8\r\n\r\n";
                    if (String.IsNullOrEmpty(filefieldname))
                    {
                        filefieldname = "File1";
                    }
                    string header = string.Format(headerformat, filefieldname, filename, GladCloudNodeMgr.gNodeMgr.GetMimeType(filename));
                    byte[] headerbytes = System.Text.Encoding.UTF8.GetBytes(header);

                    formDataStream.Write(headerbytes, 0, headerbytes.Length);

                    // 写入文件内容
                    byte[] buffer = new byte[1024];
                    int bytesRead = 0;
                    while ((bytesRead = inputStream.Read(buffer, 0, buffer.Length)) != 0)
                    {
                        formDataStream.Write(buffer, 0, bytesRead);
                    }



                    // 写入文件数据分割符
                    byte[] endbyte = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");
                    formDataStream.Write(endbyte, 0, endbyte.Length);
                    inputStream.Close();
                    formDataStream.Flush();
                    formDataStream.Close();
                }

                WebResponse webresponse = webrequest.GetResponse();

                webresponse.Close();
                rs.Success = true;

            }
            catch (Exception ex)
            {
                rs.Success = false;
                rs.Reason = ex.Message;
            }
            return rs;
        }

        void CloudProcessRequest()
        {
            int Len = m_Request.ContentLength;
            int TotalSize = 0;

            Stream ResponseStream = null;

            WebResponse wresp = null;

            try
            {
                Int64 CurrentVersion = TallanorLocalStorage.GetCurrentVersionNo();

                Stream s = m_Request.InputStream;
                if (String.Compare(m_Request.HttpMethod, "POST", true) == 0)
                {
                    if (m_Request.Files.Count == 0)
                    {
                        m_Response.Write("{\"success\": false,\"message\":\"bad request, no file attached\"}");
                        return;
                    }
                    HttpPostedFile postedFile = m_Request.Files[0];
                    s = postedFile.InputStream;
                    Len = (int)s.Length;

                    int pos = postedFile.FileName.LastIndexOf('\\');
                    if (m_CloudPath.LastIndexOf('/') == (m_CloudPath.Length - 1))
                    {
                        m_CloudPath = m_CloudPath + postedFile.FileName.Substring(pos + 1);
                    }
                    else
                    {
                        m_CloudPath = m_CloudPath + "/" + postedFile.FileName.Substring(pos + 1);
                    }

                    if (m_CloudRelPath.LastIndexOf('/') == (m_CloudRelPath.Length - 1))
                    {
                        m_CloudRelPath = m_CloudRelPath + postedFile.FileName.Substring(pos + 1);
                    }
                    else
                    {
                        m_CloudRelPath = m_CloudRelPath + "/" + postedFile.FileName.Substring(pos + 1);
                    }
                }

                String target = m_CloudPath + "@m#" + CurrentVersion.ToString();
                long folderstart = CurrentVersion / (Int64)100000;
                String ChangeLogCheckInPath = m_CloudRoot + "/ChangeLog/" + folderstart + "/" + CurrentVersion + ".###_{0F467944-2111-4F35-ACB1-D7E78894904D}_" + (uint)m_CloudPath.GetHashCode();
                String ChangeLog = ("Web" + '\t');
                ChangeLog = ChangeLog + m_Token;

                ChangeLog = ChangeLog + '\t';
                ChangeLog = ChangeLog + m_CloudRelPath + "@m#" + CurrentVersion.ToString();
                ChangeLog = ChangeLog + '\n';


                System.Diagnostics.Trace.WriteLine("opening request:" + target);
                user.UploadResult result = null;
                
                HttpWebRequest Req = TallanorLocalStorage.CreateStorageUploadRequest(m_Token, m_HomeConfig, target, Len, out result);
                if (Req == null)
                {
                    //see whether we have a new result
                    if (result.Success && result.NextStep == user.NEXT_STEP.NEXT_STEP_SUBPOST.ToString("f"))
                    {
                        //handle it.
                        using (s)
                        {
                            UploadFilesToRemoteUrl(result.Url, result.FormPostFileField, result.FormPostFileName, s);
                        }
                        m_Response.StatusCode = (int)(System.Net.HttpStatusCode.OK);
                        return;
                    }
                    m_Response.AddHeader("Content-Type", "text/plain");
                    m_Response.Write("Please Set Cookie");
                    m_Response.Status = "Unauthorized";
                    m_Response.StatusCode = (int)(System.Net.HttpStatusCode.Unauthorized);
                    return;
                }

                int TimeOut = Req.Timeout;
                Req.Timeout = 86400000; //1 day


                if (Req == null)
                {
                    System.Diagnostics.Trace.WriteLine("failed opening request:" + target);
                    m_Response.StatusCode = (int)(System.Net.HttpStatusCode.Forbidden);
                    m_Response.StatusDescription = "Access to the specified instance is denied.";
                    return;
                }

                ResponseStream = Req.GetRequestStream();

                while (Len != 0)
                {
                    int Size = Len;
                    int read = 0;

                    if (Size > m_MaxChunkSize)
                        Size = m_MaxChunkSize;

                    byte[] buf = new byte[Size];
                    BinaryWriter Writer = new BinaryWriter(new MemoryStream(buf));

                    try
                    {
                        while (read != Size)
                        {
                            int ret = s.Read(buf, read, Size - read);
                            if (ret == 0)
                            {
                                System.Diagnostics.Trace.WriteLine("read failed:" + target);
                                m_Response.StatusCode = (int)(System.Net.HttpStatusCode.InternalServerError);
                                m_Response.StatusDescription = "Read Failed";
                                return;
                            }

                            read = read + ret;
                        }
                    }
                    catch (System.Exception e)
                    {
                        System.Diagnostics.Trace.WriteLine("read failed:" + target+","+e.Message);
                        m_Response.StatusCode = (int)(System.Net.HttpStatusCode.InternalServerError);
                        m_Response.StatusDescription = "Read Failed";
                        return;
                    }
                    TotalSize += Size;
                    Len -= Size;

                    System.Diagnostics.Trace.WriteLine("read:" + target + "," + TotalSize + "," + Size + "," + Len);

                    ResponseStream.Write(buf, 0, Size);
                    ResponseStream.Flush();
                }

                System.Diagnostics.Trace.WriteLine("complete write:" + target);

                ResponseStream.Close();
                ResponseStream = null;

                System.Diagnostics.Trace.WriteLine("complete write, getting response:" + target);


                wresp = Req.GetResponse();

                HttpWebResponse wresponse = (HttpWebResponse)wresp;

                if (wresponse.StatusCode == HttpStatusCode.OK || wresponse.StatusCode == HttpStatusCode.Created)
                {
                    System.Diagnostics.Trace.WriteLine("completed:" + target);
                    String UloadStorageResult = "";
                    m_Response.StatusCode = (int)(System.Net.HttpStatusCode.OK);
                    m_Response.AddHeader("ETag", CurrentVersion.ToString());

                    TallanorLocalStorage.UploadStorgeData(m_Token, m_HomeConfig, ChangeLogCheckInPath, ChangeLog, out UloadStorageResult);
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("failed " + e.Message);
                m_Response.StatusCode = (int)(System.Net.HttpStatusCode.InternalServerError);
                m_Response.StatusDescription = "Read Failed";
                return;
            }
            finally
            {
                try
                {
                    if (ResponseStream != null)
                    {
                        ResponseStream.Close();
                    }

                    if (wresp != null)
                        wresp.Close();
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.WriteLine("failed " + e.Message);
                    m_Response.StatusCode = (int)(System.Net.HttpStatusCode.InternalServerError);
                    m_Response.StatusDescription = "Read Failed";
                }
            }
        }

        void ProxyProcessRequest()
        {
            String File = HttpUtility.UrlDecode(m_Request.Params["File"]);
            m_Response.ContentType = "text/html";
            File = "/" + File;
            try
            {
                PendingRequest Req = null;
                int Len = m_Request.ContentLength;
                int TotalSize = 0;

                UTF8Encoding utf = new UTF8Encoding();

                Stream s = m_Request.InputStream;

                if (String.Compare(m_Request.HttpMethod, "POST", true) == 0)
                {
                    if (m_Request.Files.Count == 0)
                    {
                        m_Response.Write("{\"success\": false,\"message\":\"bad request, no file attached\"}");
                        return;
                    }
                    HttpPostedFile postedFile = m_Request.Files[0];

                    int pos = postedFile.FileName.LastIndexOf('\\');
                    if (File.LastIndexOf('/') == (File.Length - 1))
                    {
                        File = File + postedFile.FileName.Substring(pos + 1);
                    }
                    else
                    {
                        File = File + "/" + postedFile.FileName.Substring(pos + 1);
                    }
                    s = postedFile.InputStream;
                    Len = (int)s.Length;
                }
                String Header = File + "\n" + Len;
                byte[] ToSend = utf.GetBytes(Header);

                Req = GladCloudNodeMgr.gNodeMgr.BeginNodeRequest(m_InstanceId, CloudCommand.CMD_PUT, CloudRetCode.RESULT_SUCCESS, ToSend, null);

                if (Req == null)
                {
                    m_Response.Write("{\"success\": false,\"message\":\"Unable to contact the instance\"}");
                    return;
                }

                while (Len != 0)
                {
                    int Size = Len;
                    int read = 0;

                    if (Size > m_MaxChunkSize)
                        Size = m_MaxChunkSize;

                    byte[] buf = new byte[Size];
                    BinaryWriter Writer = new BinaryWriter(new MemoryStream(buf));

                    TotalSize += Size;
                    Len -= Size;

                    try
                    {
                        while (read != Size)
                        {
                            int ret = s.Read(buf, read, Size - read);
                            if (ret == 0)
                            {
                                m_Response.Write("{\"success\": false,\"message\":\"Unable to read file\"}");
                                return;
                            }

                            read = read + ret;
                        }
                    }
                    catch (Exception re)
                    {
                        m_Response.Write("{\"success\": false,\"message\":\"failed to read file:" + re.Message + "\"}");
                        return;
                    }
                    CloudRetCode Ret = GladCloudNodeMgr.gNodeMgr.ContinueRequest(Req, buf);
                    if (Ret != CloudRetCode.RESULT_SUCCESS)
                    {
                        m_Response.Write("{\"success\": false,\"message\":\"request failed:" + Ret + ",file total size:" + Len + "," + Req.Node.Notes + "\"}");
                        return;
                    }
                }
                GladCloudResponse cResp = GladCloudNodeMgr.gNodeMgr.EndRequestAndGetResponse(Req);
                if (cResp.RetCode != CloudRetCode.RESULT_SUCCESS)
                {
                    m_Response.Write("{\"success\": false,\"message\":\"request failed:" + cResp.RetCode + "\"}");
                    return;
                }
            }
            catch (SocketException se)
            {
                m_Response.StatusCode = (int)(System.Net.HttpStatusCode.OK);
                m_Response.Write("{\"success\": false,\"message\":\"request failed:" + se.ErrorCode + "," + se.Message + "\"}");
                return;
            }
            catch (Exception e)
            {
                m_Response.StatusCode = (int)(System.Net.HttpStatusCode.OK);

                m_Response.Write("{\"success\": false,\"message\":\"request failed:" + e.Message + "\"}");
                return;
            }

            m_Response.Write("{\t\"success\": true}");
        }

        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
        void SetStatusCode(CloudRetCode RetCode)
        {
            switch (RetCode)
            {
                case CloudRetCode.RESULT_SUCCESS:
                    m_Response.StatusCode = 200;
                    break;
                case CloudRetCode.RESULT_NOT_FOUND:
                    m_Response.StatusCode = 404;
                    break;
                case CloudRetCode.RESULT_ACCESS_DENIED:
                    m_Response.StatusCode = 403;
                    break;
                case CloudRetCode.RESULT_BAD_PARA:
                    m_Response.StatusCode = 400;
                    break;
                case CloudRetCode.RESULT_FAIL:
                    m_Response.StatusCode = 500;
                    break;
                case CloudRetCode.RESULT_NODE_DOWN:
                    m_Response.StatusCode = 503;
                    break;
                case CloudRetCode.RESULT_SERVER_ERROR:
                    m_Response.StatusCode = 500;
                    break;
                case CloudRetCode.RESULT_TOO_MANY_REQUEST:
                    m_Response.StatusCode = 504;
                    break;
                default:
                    m_Response.StatusCode = 500;
                    break;
            }
        }             
	}
}
