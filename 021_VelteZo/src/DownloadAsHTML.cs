/*
 * Handles an HTTP request that renders a stored document as HTML for preview. ProcessRequest reads
 * and unescapes the f path and throttles requests carrying an m parameter through a per-user
 * semaphore. It then sets private caching and calls GeneratePreview, which chooses a loader by
 * lowercase extension and one of four save routines. Word-processing, text and email formats are
 * streamed straight into the response. PDF, presentation and spreadsheet formats are rendered to a
 * temporary folder, and the HTML is read back with asset links rewritten. The static FlowCtrl
 * table and m_StreamMgr are shared by all requests, while m_Request and m_Response belong to the
 * current one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

using GemBox.Document;
using System.Diagnostics;

using Spire.Presentation;
using Spire.Pdf;
using System.IO;
using user;
using GemBox.Email;

using Spire.Xls;
using Spire.Xls.Core.Spreadsheet;

using System.Threading;

namespace VelteZo
{
    public class DownloadAsHTML : IHttpHandler
    {
        public static RequestPerf m_Perf = new RequestPerf();
        /// <summary>
        /// Maps a user Id to that user's semaphore; every read and write happens inside
        /// lock(FlowCtrl).
        /// </summary>
        static Dictionary<string, Semaphore> FlowCtrl = new Dictionary<string, Semaphore>();

        private HttpResponse m_Response = null;
        private HttpRequest m_Request = null;
        private long m_DataSize = 0;

        /// <summary>
        /// The control is the Mobile or m variable in QueryString
        /// </summary>
        static bool GrabLock(HttpRequest Request, ref string Id)
        {
            // Returns true when the request may proceed, false only on a 30-second timeout. Id
            // comes back non-null only when a semaphore slot was actually taken, so ReleaseLock
            // later returns exactly what was acquired. Requests without m, or whose user Id is
            // empty, skip throttling entirely.
            string mStr = Request.Params["m"];
            if (string.IsNullOrEmpty(mStr))
            {
                Id = null;
                Trace.WriteLine("[GrabLock]Not thumbnail");
                return true; // Not a thumbnail
            }

            Id = StorageUploadHelper.RequestUserId(Request);
            if (string.IsNullOrEmpty(Id))
            {
                Trace.WriteLine("[GrabLock]No SessionId");
                return true;
            }

            Trace.WriteLine("[GrabLock]wait:" + Id);
            Semaphore ControlCounter = null;

            lock(FlowCtrl)
            {
                try
                {
                    if (FlowCtrl.ContainsKey(Id) == false)
                    {
                        // An initial count of 2 lets two throttled previews per user run at once;
                        // the maximum of 10 only limits how high Release can raise the count.
                        ControlCounter = new Semaphore(2, 10);
                        FlowCtrl[Id] = ControlCounter;
                    }
                    else
                        ControlCounter = FlowCtrl[Id];
                }
                catch (Exception)
                {
                }
            }

            if (ControlCounter == null)
            {
                Trace.WriteLine("[GrabLock]No session counter:" + Id);
                Id = null;
                return true; // Error
            }

            // A third concurrent request from the same user waits up to 30000 ms for a slot; on
            // timeout the caller answers "Server busy".
            bool gotSemaphoreInTime = ControlCounter.WaitOne(30000);
            if (gotSemaphoreInTime)
            {
                Trace.WriteLine("[GrabLock]Got lock:" + Id);
                return true;
            }

            Trace.WriteLine("[GrabLock]No lock:" + Id);
            Id = null;
            return false;
        }

        static void ReleaseLock(string Id)
        {
            if (string.IsNullOrEmpty(Id))
                return;

            Semaphore ControlCounter = null;
            
            lock(FlowCtrl)
            {
                try
                {
                    if (FlowCtrl.ContainsKey(Id) == true)
                    {
                        ControlCounter = FlowCtrl[Id];
                        // Release throws if the count is already at its maximum of 10; the
                        // surrounding catch swallows that, along with any other error.
                        int prevCount = ControlCounter.Release();

                        Trace.WriteLine("[GrabLock]Relese lock:" + Id + "," + prevCount);
                    }
                }
                catch (Exception)
                {
                }
            }
        }
 

        /// <summary>
        /// Every exit after BeginRequest reports to m_Perf exactly once, and the finally block
        /// returns any semaphore slot even when rendering throws.
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
            string Path = null;
            string Id = null;

            m_Request = context.Request;
            m_Response = context.Response;

            m_Perf.BeginRequest();


            try
            {
                if (string.IsNullOrEmpty(context.Request.Params["f"]) == false)
                {
                    Path = context.Request.Params["f"]; // Path
                    // Maps ':', '|' and '*' back to '+', '#' and '&', so "a:b|c*d.docx" becomes
                    // "a+b#c&d.docx".
                    Path = Path.Replace(':', '+');
                    Path = Path.Replace('|', '#');
                    Path = Path.Replace('*', '&');
                }

                if (string.IsNullOrEmpty(Path))
                {
                    m_Perf.EndRequest(true, 0);

                    context.Response.AddHeader("Content-Type", "text/plain");
                    context.Response.Write("Please Set File");
                    context.Response.StatusCode = 400;
                    return;
                }

                // The path check runs before throttling, so a request without a path never
                // occupies a slot.
                if (GrabLock(context.Request, ref Id) == false)
                {
                    m_Perf.EndRequest(true, 0);

                    // Server busy
                    context.Response.AddHeader("Content-Type", "text/plain");
                    context.Response.Write("Server busy");
                    context.Response.StatusCode = 400;
                    return;
                }

                // Buffering is turned off so rendered output reaches the client as it is written.
                context.Response.BufferOutput = false;
                context.Response.Buffer = false;
                context.Response.Cache.SetCacheability(HttpCacheability.Private);
                context.Response.Cache.SetLastModified(DateTime.Now);
                // TimeSpan(1000, 2, 2) is 1000 hours, 2 minutes and 2 seconds, about 41.7 days.
                context.Response.Cache.SetMaxAge(new TimeSpan(1000, 2, 2));

                GeneratePreview(Path);
                m_Perf.EndRequest(false, m_DataSize);
            }
            catch (ThreadAbortException)
            {
                // Okay - streaming aborted
                m_Perf.EndRequest(true, m_DataSize);
            }
            catch (Exception ex)
            {
                m_Perf.EndRequest(true, 0);

                try
                {
                    string friendlyError = "ERROR. Failed to generate document. " + ex.Message;
                    // ShowError HTML-encodes this text; for requests with m it sends only status
                    // 500.
                    ShowError(friendlyError);
                }
                catch (Exception) { }
            }
            finally
            {
                // Id is null unless a slot was taken, so this does nothing for unthrottled or
                // timed-out requests.
                ReleaseLock(Id);
            }
        }

        /// <summary>
        /// One loader shared by all requests; the objects it returns are locked while rendered.
        /// </summary>
        public static FileStreamMgr m_StreamMgr = new FileStreamMgr();

        public void GeneratePreview(string Path)
        {
            // generate document preview here

            int pos = Path.LastIndexOf('.');
            // A path with no dot gets a bare 500 with no body.
            if (pos == -1)
            {
                m_Response.StatusCode = 500;
                return;
            }

            // The extension keeps its dot and is lowercased, so "Report.DOCX" selects the ".docx"
            // branch.
            string Extension = Path.Substring(pos).ToLower();
            string strError = string.Empty;

            // License information is set before any document library is used.
            FileStreamMgr.SetLicenseInfo();
            // Content-Type is set once, before branching, so error text written by ShowError also
            // goes out as HTML.
            m_Response.AddHeader("Content-Type", StorageDownloadHandler.GetMimeType("a.html"));

            if (Extension == ".doc")
            {
                DocumentModel document = m_StreamMgr.GetDocument(m_Request, Path);
                if (document == null)
                {
                    Trace.WriteLine("[StreamMgr]failed to get document object:" + Path);
                    ShowError(strError);
                    return;
                }

                // Locking the loaded object keeps concurrent requests that receive the same
                // instance from rendering it at the same time.
                lock (document)
                {
                    SaveDocumentAsHtml(document);
                }
            }
            else if (Extension == ".docx")
            {
                DocumentModel document = m_StreamMgr.GetDocumentX(m_Request, Path, ref strError);
                if (document == null)
                {
                    Trace.WriteLine("[StreamMgr]failed to get document object:" + Path);
                    ShowError(strError);
                    return;
                }

                lock (document)
                {
                    SaveDocumentAsHtml(document);
                }
                

            }
            else if (Extension == ".rtf")
            {
                DocumentModel document = m_StreamMgr.GetDocumetByType(m_Request, Path, ".rtf", ref strError);
                if (document == null)
                {
                    Trace.WriteLine("[StreamMgr]failed to get document object:" + Path);
                    ShowError(strError);
                    return;
                }

                lock (document)
                {
                    SaveDocumentAsHtml(document);
                }
            }

            else if (Extension == ".xml")
            {
                DocumentModel document = m_StreamMgr.GetDocumetByType(m_Request, Path, ".xml", ref strError);
                if (document == null)
                {
                    Trace.WriteLine("[StreamMgr]failed to get document object:" + Path);
                    ShowError(strError);
                    return;
                }

                lock (document)
                {
                    SaveDocumentAsHtml(document);
                }
            }

            else if (Extension == ".eml")
            {
                // This overload takes no strError, so a failure here shows ShowError's default
                // message.
                DocumentModel document = m_StreamMgr.GetEmailDocument(m_Request, Path, MailMessageFormat.Eml);
                if (document == null)
                {
                    Trace.WriteLine("[StreamMgr]failed to get document object:" + Path);
                    ShowError(strError);
                    return;
                }

                lock (document)
                {
                    SaveDocumentAsHtml(document);
                }
            }
            else if (Extension == ".msg")
            {
                DocumentModel document = m_StreamMgr.GetEmailDocument(m_Request, Path, MailMessageFormat.Msg, ref strError);
                if (document == null)
                {
                    Trace.WriteLine("[StreamMgr]failed to get document object:" + Path);
                    ShowError(strError);
                    return;
                }

                lock (document)
                {
                    SaveDocumentAsHtml(document);
                }
            }
            else if (Extension == ".txt")
            {
                DocumentModel document = m_StreamMgr.GetTextDocument(m_Request, ref strError, Path);
                if (document == null)
                {
                    Trace.WriteLine("[StreamMgr]failed to get document object:" + Path);
                    ShowError(strError);
                    return;
                }

                lock (document)
                {
                    SaveDocumentAsHtml(document);
                }
            }
            else if (Extension == ".log")
            {
                DocumentModel document = m_StreamMgr.GetTextDocument(m_Request, ref strError, Path);
                if (document == null)
                {
                    Trace.WriteLine("[StreamMgr]failed to get document object:" + Path);
                    ShowError(strError);
                    return;
                }

                lock (document)
                {
                    // Only .log files report a page count, sent both as a cookie and a header; the
                    // paginator is built twice for this.
                    m_Response.SetCookie(new HttpCookie("x-glad-pagecount", document.GetPaginator().Pages.Count + ""));
                    m_Response.AddHeader("x-glad-pagecount", document.GetPaginator().Pages.Count + "");
                    SaveDocumentAsHtml(document);
                }
            }
            else if (Extension == ".pdf")
            {
                PdfDocument pdf = m_StreamMgr.GetPDF(m_Request, Path, ref strError);
                if (pdf == null)
                {
                    Trace.WriteLine("[StreamMgr]failed to get document object:" + Path);
                    ShowError(strError);
                    return;
                }

                lock (pdf)
                {
                    SavePDFAsHtml(pdf);
                }
            }
            else if (Extension == ".pptx" || Extension == ".ppt" || Extension == ".ppsx" || Extension == ".pps")
            {
                Presentation p = m_StreamMgr.GetPPT(m_Request, Path, ref strError);
                if (p == null)
                {
                    Trace.WriteLine("[StreamMgr]failed to get document object:" + Path);
                    ShowError(strError);
                    return;
                }

                lock (p)
                {
                    SavePPTAsHtml(p);
                }
            }
            else if (Extension == ".xls" || Extension == ".xlsx")
            {
                Workbook document = m_StreamMgr.GetWorkbook(m_Request, Path, ref strError);
                if (document == null)
                {
                    Trace.WriteLine("[StreamMgr]failed to get document object:" + Path);
                    ShowError(strError);
                    return;
                }

                lock (document)
                {
                    SaveWorkbookAsHtml(document);
                }
            }
            else
                ShowError("ERROR. Unsupported file type: \"" + Path + ".\"");
        }

        /// <summary>
        /// Only the first worksheet is rendered, so a workbook with several sheets previews sheet 0
        /// only.
        /// </summary>
        protected void SaveWorkbookAsHtml(Workbook  document)
        {
            string fileId = System.Guid.NewGuid().ToString();
            // A GUID-named folder per call keeps concurrent renders from overwriting each other's
            // files; nothing here deletes it.
            string fileDir = PdfPreview.TempRoot + @"glad" + fileId;
            try
            {
                user.FileSys.EnsureDirExist(fileDir);
            }
            catch (Exception ex)
            {
                // A failure to create the folder is only logged, and execution continues to the
                // save.
                Trace.WriteLine("[SavePDFAsHtml]" + fileDir + "," + ex.ToString());
            }

            string file = System.IO.Path.Combine(fileDir, fileId + ".html");
            Worksheet sheet = document.Worksheets[0];
            sheet.SaveToHtml(file);

            FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read);
            using (fs)
            {
                StreamReader sr = new StreamReader(fs);
                string c = sr.ReadToEnd();

                // Rewrites references to the side folder "<guid>.files" into the /storage/t.dn?s=
                // endpoint, using the glad folder name and a backslash, so the browser fetches
                // images and styles through that URL.
                c = c.Replace(fileId + ".files", "/storage/t.dn?s=" + "glad" + fileId + "\\" + fileId + ".files");
                m_Response.Write(c);
            } 
        }
        /// <summary>
        /// Renders directly into the response through MyHttpResponseWrapper with no temporary file.
        /// EmbedImages puts images inline in the HTML, so no side folder or link rewrite is needed.
        /// </summary>
        protected void SaveDocumentAsHtml(DocumentModel document)
        {
            HtmlSaveOptions htmlSaveOptions = SaveOptions.HtmlDefault;

            HttpResponseBase wr = new MyHttpResponseWrapper(m_Response);
            wr.Buffer = false;
            wr.BufferOutput = false;

            // Repeats on the wrapper the same cache settings ProcessRequest applied.
            wr.Cache.SetCacheability(HttpCacheability.Private);
            wr.Cache.SetLastModified(DateTime.Now);
            wr.Cache.SetMaxAge(new TimeSpan(1000, 2, 2));


            htmlSaveOptions.EmbedImages = true;
            document.Save(wr, "a.html", htmlSaveOptions);
        }

        protected void SavePPTAsHtml(Presentation ppt)
        {
            string fileId = System.Guid.NewGuid().ToString();
            string fileDir = PdfPreview.TempRoot +  @"glad" + fileId;
            try
            {
                user.FileSys.EnsureDirExist(fileDir);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[SavePDFAsHtml]" + fileDir + "," + ex.ToString());
            }

            string filePDF = System.IO.Path.Combine(fileDir, fileId + ".pdf");
            string fileHtml = System.IO.Path.Combine(fileDir, fileId + ".html");
            // Presentations take two conversions, PPT to PDF and then PDF to HTML, with both files
            // in the same temporary folder.
            ppt.SaveToFile(filePDF, Spire.Presentation.FileFormat.PDF);

            PdfDocument pdf = new PdfDocument();
            pdf.LoadFromFile(filePDF);
            // The layout is set on the reloaded PDF before the HTML export reads it.
            pdf.ViewerPreferences.PageLayout = PdfPageLayout.TwoPageLeft; 

            pdf.SaveToFile(fileHtml, Spire.Pdf.FileFormat.HTML);

            FileStream fs = new FileStream(fileHtml, FileMode.Open, FileAccess.Read);
            using (fs)
            {
                StreamReader sr = new StreamReader(fs);
                string c = sr.ReadToEnd();

                // Same asset-link rewrite as for workbooks and PDFs.
                c = c.Replace(fileId + ".files", "/storage/t.dn?s=" + "glad" + fileId + "\\" + fileId + ".files");
                m_Response.Write(c);
            } 
        }

        protected void SavePDFAsHtml(PdfDocument pdf)
        {
            string fileId = System.Guid.NewGuid().ToString();
            string fileDir = PdfPreview.TempRoot + @"glad" + fileId;


            try
            {
                user.FileSys.EnsureDirExist(fileDir);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[SavePDFAsHtml]" + fileDir + "," + ex.ToString());
            }

            string file = System.IO.Path.Combine(fileDir, fileId + ".html");
            pdf.SaveToFile(file, Spire.Pdf.FileFormat.HTML);
            
            FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read);
            using (fs)
            {
                StreamReader sr = new StreamReader(fs);
                string c = sr.ReadToEnd();
                
                c = c.Replace(fileId + ".files", "/storage/t.dn?s=" + "glad" + fileId + "\\" + fileId + ".files");

                // The threshold is checked against the generated file's length before rewriting:
                // 20*1024*1024 = 20,971,520 bytes. Larger output is re-encoded into memory and
                // sent in 8192-byte pieces instead of one Write.
                if (sr.BaseStream.Length > 20 * 1024 * 1024)
                {
                    MemoryStream mem = new MemoryStream();
                    StreamWriter mwr = new StreamWriter(mem);
                    mwr.Write(c);
                    mwr.Flush();
                    mem.Position = 0;

                    // For example, 20,000 bytes go out as 8192, 8192 and 3616, and the loop stops
                    // when lenToGo reaches 0.
                    int lenToGo = (int)mem.Length;
                    byte[] bytes = new byte[8192];
                    while (lenToGo > 0)
                    {
                        mem.Read(bytes, 0, bytes.Length);
                        int min = Math.Min(lenToGo, bytes.Length);
                        m_Response.OutputStream.Write(bytes, 0, min);

                        lenToGo = lenToGo - min;
                    }

                    // Flushing pushes the chunked bytes to the client, since output buffering is
                    // off.
                    m_Response.Flush();
                }
                else
                    m_Response.Write(c);
              
            } 
        }
        

        /// <summary>
        /// Requests carrying m get a bare status 500 and no body. Others get the HTML-encoded
        /// message, or a default text when it is empty, with the status left as it was. Every
        /// exception is swallowed, so the error path never throws.
        /// </summary>
        void ShowError(string friendlyMessage = "")
        {
            try
            {
                string mode = m_Request.Params["m"];
                if (string.IsNullOrEmpty(mode) == false)
                {
                    m_Response.StatusCode = 500;
                    return;
                }


                if (string.IsNullOrEmpty(friendlyMessage))
                {
                    friendlyMessage = "ERROR. Failed to generate document.";
                }

                m_Response.Write(HttpUtility.HtmlEncode(friendlyMessage));
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Returning false makes ASP.NET create a new handler for each request, which the
        /// per-request m_Request and m_Response fields depend on.
        /// </summary>
        public bool IsReusable
        {
            get
            {
                return false;
            }
        }

    }
}
