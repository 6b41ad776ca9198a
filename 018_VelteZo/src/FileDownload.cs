using System;
using System.Web;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace VelteZo
{
	public class FileDownload : IHttpHandler,GladResponseCallBack
	{
        HttpResponse m_Response;
        HttpRequest m_Request;
        bool m_StartSending;
        const int m_MaxChunkSize = 16354;

		public FileDownload()
		{
            m_StartSending = false;
        }

        public void ProcessRequest(HttpContext context)
        {
            m_Request = context.Request;
            m_Response = context.Response;

            String InstanceId = HttpUtility.UrlDecode(m_Request.Params["InstanceId"]);

            if (TallanorLocalStorage.IsValidRequest(InstanceId, "") == false)
            {
                m_Response.StatusCode = (int)(System.Net.HttpStatusCode.Forbidden);
                m_Response.StatusDescription = "Access to the specified instance is denied.";
                return;
            }

            if (String.Compare(InstanceId, "cloud", true) == 0)
            {
                ProxyCloudDownload();
                return;
            }
            ProxyLocalDownload(InstanceId);
        }

        public void ProxyCloudDownload()
        {
            String dl = HttpUtility.UrlDecode(m_Request.Params["dl"]);
            String name = HttpUtility.UrlDecode(m_Request.Params["name"]);
            String extrapara = HttpUtility.UrlDecode(m_Request.Params["extrapara"]);

            if (String.IsNullOrEmpty(dl) || String.IsNullOrEmpty(name))
            {
                m_Response.StatusCode = (int)(System.Net.HttpStatusCode.BadRequest);
                m_Response.StatusDescription = "Missing required parameter.";
                return;
            }

            dl = dl.Replace(':', '+');
            byte[] dlAsByte = Convert.FromBase64String(dl);
            dl = Encoding.UTF8.GetString(dlAsByte);

            m_Response.Buffer = false;

            if(m_Request.UserAgent.IndexOf("Firefox") == -1)
                m_Response.AddHeader("Content-Disposition", "inline; filename=\"" + HttpUtility.UrlEncode(name, Encoding.UTF8) + "\";");
            else
                m_Response.AddHeader("Content-Disposition", "inline; filename*=UTF-8''" + HttpUtility.UrlEncode(name, Encoding.UTF8) + ";");

            m_Response.AddHeader("Content-Type", GladCloudNodeMgr.gNodeMgr.GetMimeType(name));            

            try
            {
                Stream OutputStream = null;
                Int64 TotalSent = 0;
                Int64 ContentLength = 0;

                WebRequest TheRequest = WebRequest.Create(dl);

                if (TheRequest.RequestUri.Scheme != Uri.UriSchemeHttps && TheRequest.RequestUri.Scheme != Uri.UriSchemeHttp)
                    throw new Exception("bad request");

                TheRequest.Method = "GET";

                if (String.IsNullOrEmpty(extrapara) == false)
                {
                    byte[] extraparaAsByte = Convert.FromBase64String(extrapara);
                    extrapara = Encoding.UTF8.GetString(extraparaAsByte);
                    extrapara = user.DynamicDes.Decrypt(extrapara);
                    char[] crlf = { '\n', '\0' };
                    char[] tab = { '\t', '\0' };
                    String[] NVSets = extrapara.Split(crlf);
                    for (int i = 0; i < NVSets.Length; i++)
                    {
                        String[] NVPair = NVSets[i].Split(tab);
                        if (NVPair.Length != 2)
                            continue;
                        if (String.Compare(NVPair[1], "null", true) == 0)
                            continue;
                        TheRequest.Headers.Set(NVPair[0], NVPair[1]);
                    }
                }

                WebResponse wresponse = TheRequest.GetResponse();

                Stream receiveStream = wresponse.GetResponseStream();


                OutputStream = m_Response.OutputStream;

                ContentLength = wresponse.ContentLength;

                m_Response.AddHeader("Content-Length", "" + ContentLength);

                while (ContentLength != 0)
                {
                    int Size = (int)ContentLength;
                    int read = 0;

                    if (Size > m_MaxChunkSize)
                        Size = m_MaxChunkSize;

                    byte[] buf = new byte[Size];
                    BinaryWriter Writer = new BinaryWriter(new MemoryStream(buf));

                    while (read != Size)
                    {
                        int ret = receiveStream.Read(buf, read, Size - read);
                        if (ret == 0)
                        {
                            System.Diagnostics.Trace.WriteLine("read failed:" + dl);
                            m_Response.StatusCode = (int)(System.Net.HttpStatusCode.InternalServerError);
                            m_Response.StatusDescription = "Read Failed";
                            return;
                        }
                        read = read + ret;
                    }

                    TotalSent += Size;
                    ContentLength -= Size;


                    System.Diagnostics.Trace.WriteLine("read:" + dl + "," + TotalSent + "," + Size + "," + ContentLength);

                    OutputStream.Write(buf, 0, Size);
                    OutputStream.Flush();
                }
                System.Diagnostics.Trace.WriteLine("complete write:" + dl);
                OutputStream.Close();
                OutputStream = null;
            }
            catch (Exception e)
            {
                m_Response.StatusCode = (int)(System.Net.HttpStatusCode.InternalServerError);
                m_Response.StatusDescription = e.Message;
                return;
            }
        }
        
        public  void ProxyLocalDownload(String InstanceId)
        {
            String File = HttpUtility.UrlDecode(m_Request.Params["File"]);

            if (String.IsNullOrEmpty(File))
            {
                SetStatusCode(CloudRetCode.RESULT_ACCESS_DENIED);
                m_Response.AddHeader("Content-Length", "" + 0);
                return;
            }

            File = File.Replace(':', '+');
            byte[] FileAsByte = Convert.FromBase64String(File);
            File = Encoding.UTF8.GetString(FileAsByte);


            int index = File.LastIndexOf('/');
            String FileNameOnly = File.Substring(index + 1);

            m_Response.Buffer = false;

            if(m_Request.UserAgent.IndexOf("Firefox") == -1)
                m_Response.AddHeader("Content-Disposition", "inline; filename=\"" + HttpUtility.UrlEncode(FileNameOnly, Encoding.UTF8) + "\";");
            else
                m_Response.AddHeader("Content-Disposition", "inline; filename*=UTF-8''" + HttpUtility.UrlEncode(FileNameOnly, Encoding.UTF8) + ";");
            m_Response.AddHeader("Content-Type", GladCloudNodeMgr.gNodeMgr.GetMimeType(FileNameOnly));

            GladCloudResponse CloudResponse = GladCloudNodeMgr.gNodeMgr.NodeRequest(InstanceId, CloudCommand.CMD_GET, File, this);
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

        public void OnReceiveData(PendingRequest Req, CloudRetCode Cmd, CloudRetCode StatusCode, byte[] Content)
        {
            if (StatusCode != CloudRetCode.RESULT_SUCCESS || Content == null)
            {
                if (m_StartSending == true)
                {
                    //we can't commit error, do it with aborting the connection.
                    m_Response.Close();
                }
                else
                {
                    SetStatusCode(StatusCode);
                    m_Response.AddHeader("Content-Length", "" + 0);
                }
                Req.WaitEvent.Set();
                return;
            }

            BinaryReader Reader = new BinaryReader(new MemoryStream(Content));
            int TotalSize = (int)Reader.ReadUInt32();
            int Offset = (int)Reader.ReadUInt32();
            int DataSize = (int)Reader.ReadUInt32();
            uint ETag = Reader.ReadUInt32(); 


            if (Offset == 0)
            {
                 SetStatusCode(StatusCode);
                 m_Response.AddHeader("Content-Length", "" + TotalSize);
                 m_Response.AddHeader("ETag", "" + ETag);
            }
            
            if (DataSize != 0)
            {
                byte[] Data = Reader.ReadBytes(DataSize);
                try
                {
                    m_StartSending = true;
                    m_Response.BinaryWrite(Data);
                    if (Offset + DataSize == TotalSize)
                        Req.WaitEvent.Set();
                }
                catch (System.Exception)
                {
                    m_Response.Close();
                    GladCloudNodeMgr.gNodeMgr.ReleasePendingRequest(Req);
                }
            }
        }       	
	}
}
