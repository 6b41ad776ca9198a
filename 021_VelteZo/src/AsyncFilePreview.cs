/*
 * Serves one page of an uploaded file as a JPEG preview over HTTP, through an IAsyncResult object
 * that an asynchronous handler can return. BeginPreview checks the "f" parameter and the format,
 * then either renders at once on the calling thread or, when "m" is present, hands the object to
 * the shared PreviewQueue. Failures and a full queue are answered with an already completed result
 * carrying 400, 500 or 503. Preview sets cache headers and calls GeneratePreview, which picks a
 * loader from FileStreamMgr by file extension. It writes the page count into "x-glad-pagecount"
 * and renders page "p" at "w"×"h", falling back to an empty-file or error image when rendering
 * throws. Complete records the outcome in the shared RequestPerf counter and fires the callback,
 * which is how the host learns the request is finished; the queue, counter, stream manager and
 * option flag are static and shared by every request.
 */
using System;
using System.Linq;
using System.Web;

using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;

namespace VelteZo
{
    /// <summary>
    /// One instance per preview request; it carries the HttpContext, the host's callback and state,
    /// and the file path and page that Preview later renders.
    /// </summary>
    public class AsyncFilePreview : IAsyncResult
    {
        /// <summary>
        /// Shared by all requests. BeginPreview consults IsQueueFull and AddPreviewWorkerItem, and
        /// raises the drop count whenever a queued request is turned away.
        /// </summary>
        public static PreviewQueue m_Queue;
        /// <summary>
        /// BeginRequest is called in the full constructor and EndRequest in Complete, so the
        /// counter spans each request from construction to completion.
        /// </summary>
        public static RequestPerf m_Perf;
        /// <summary>
        /// When true, SaveExcelAsImage and SaveDocumentAsImage let GemBox write the JPEG directly.
        /// When false, they convert to a temporary PDF and render the page with Spire.Pdf.
        /// </summary>
        public static Boolean m_DisablePreviewOpt;
        /// <summary>
        /// Supplies the loaded document objects for each format. GeneratePreview locks each object
        /// it gets while counting and rendering pages, so requests that receive the same object
        /// take turns on it.
        /// </summary>
        public static FileStreamMgr m_StreamMgr;

        /// <summary>
        /// Taken from the context in the full constructor; the parameterless constructor leaves
        /// both unset, and every rendering method dereferences them.
        /// </summary>
        HttpRequest m_Request;
        HttpResponse m_Response;

        /// <summary>
        /// Runs once per application domain before first use, so the cluster setting below is read
        /// only once and a later change to it is not seen until the domain restarts.
        /// </summary>
        static AsyncFilePreview()
        {
            m_Queue = new PreviewQueue();
            m_Perf = new RequestPerf();
            m_DisablePreviewOpt = false;
            m_StreamMgr = new FileStreamMgr();
            // Overrides the false assigned above with the "DisablePreviewOptimization" value from
            // "cluster_settings", defaulting to false when the setting is missing.
            m_DisablePreviewOpt = user.ClusterSettings.GetBooleanValue("DisablePreviewOptimization", false, "cluster_settings");

        }
       
        /// <summary>
        /// Returns the state object passed to BeginPreview, unchanged, so the host can match the
        /// result to its call.
        /// </summary>
        public object AsyncState
        {
            get { return m_SyncState; }
        }
        /// <summary>
        /// No wait handle is offered; completion is signalled only through the callback and
        /// IsCompleted.
        /// </summary>
        public System.Threading.WaitHandle AsyncWaitHandle
        {
            get { return null; }
        }
        /// <summary>
        /// Fixed at construction: true for results rendered inline or answered at once, false for
        /// queued ones.
        /// </summary>
        Boolean m_CompletedSynced = false;
        public Boolean CompletedSynchronously
        {
            get { return m_CompletedSynced; }
            set 
            {
                m_CompletedSynced = false;
            }
        }
        /// <summary>
        /// Set by the constructor and again by Complete; queued results start false and become true
        /// only when Complete runs.
        /// </summary>
        Boolean m_Completed = false;
        public Boolean IsCompleted
        {
            get { return m_Completed; }
            set
            {
                m_Completed = value; 
            }
        }

        /// <summary>
        /// The two try blocks are separate, so a failure while reading the status code or recording
        /// timing cannot stop the callback. A status of 200 is recorded as success; any other,
        /// including 400, 500 and 503, is recorded with the error flag set.
        /// </summary>
        public void Complete()
        {
            try
            {
                if (m_Context.Response.StatusCode == 200)
                    m_Perf.EndRequest(false, 0);
                else
                    m_Perf.EndRequest(true, 0);
            }
            catch (Exception)
            { }
            try
            {
                // Set before the callback, so the callback already sees IsCompleted as true.
                m_Completed = true;
                if (m_Callback != null)
                    m_Callback(this);
            }
            catch (Exception)
            { }
        }

        AsyncCallback m_Callback = null;
        object m_SyncState = null;
        HttpContext m_Context = null;

        /// <summary>
        /// m_Path holds the corrected file name from "f" (null for answered results); m_Page is the
        /// raw "p" string, used here only in trace output.
        /// </summary>
        public String m_Path = "";
        public String m_Page = "";

        public AsyncFilePreview()
        {
        }

        /// <summary>
        /// Starts the perf timing and copies the request and response out of the context; the
        /// inline and answered paths later pair this with EndRequest through Complete.
        /// </summary>
        public AsyncFilePreview(HttpContext context, Boolean Completed, Boolean SyncCompleted,  AsyncCallback cb, object State, String Path)
        {
            m_Context = context;
            m_Completed = Completed;
            m_SyncState = State;
            m_Callback = cb;
            m_CompletedSynced = SyncCompleted;

            m_Response = context.Response;
            m_Request = context.Request;

            m_Path = Path;
            m_Perf.BeginRequest();
            m_Page = m_Request.Params["p"];
        }

        // A request answered without a preview: the host ends it when the callback says so.
        static AsyncFilePreview Answered(HttpContext context, AsyncCallback cb, object State)
        {
            // Built with a null path and both completion flags true. Complete runs before the
            // return, so the host's callback fires while BeginPreview is still on the stack.
            AsyncFilePreview afp = new AsyncFilePreview(context, true, true, cb, State, null);
            afp.Complete();
            return afp;
        }

        /// <summary>
        /// Entry point for a preview request. It turns off response buffering, validates "f" and
        /// the format, then branches on "m": absent means render now, present means queue.
        /// Exceptions thrown after the validation block, for example from the queue calls, are not
        /// caught here and reach the caller.
        /// </summary>
        public static IAsyncResult BeginPreview(HttpContext context, AsyncCallback cb, object State)
        {
            string FileNameFromRequest = null;

            try
            {
                // With buffering off, the JPEG bytes written later go to the client as they are
                // produced.
                context.Response.BufferOutput = false;
                context.Response.Buffer = false;

                if (!string.IsNullOrEmpty(context.Request.Params["f"]))
                {
                    FileNameFromRequest = context.Request.Params["f"];

                    //Correct possible illegal virtual path -  '+', '#'
                    FileNameFromRequest = FileNameFromRequest.Replace(':', '+');
                    // The request uses ':' and '|' in place of '+' and '#'; for example
                    // "a:b|1.doc" becomes "a+b#1.doc".
                    FileNameFromRequest = FileNameFromRequest.Replace('|', '#');
                }

                // Only a missing or empty "f" reaches this branch, since the replacements cannot
                // empty a non-empty name.
                if (string.IsNullOrEmpty(FileNameFromRequest))
                {
                    context.Response.StatusCode = 400; //bad request
                    return Answered(context, cb, State);
                }

                // The format is checked by name before anything is loaded; an unsupported
                // extension gets 400 without touching FileStreamMgr.
                if (!user.TallanorAppMgr.IsSupportedPreviewFormat(FileNameFromRequest))
                {
                    context.Response.StatusCode = 400; //bad request
                    return Answered(context, cb, State);
                }
               
            }
            catch (Exception)
            {
                // Any exception while reading or checking the parameters is answered as 500 with a
                // completed result.
                context.Response.StatusCode = 500;
                return Answered(context, cb, State);
            }

            // "m" selects the mode: without it the page is rendered on this thread, with it the
            // work goes to the shared queue.
            String PreLoad = context.Request.Params["m"];
            if (String.IsNullOrEmpty(PreLoad) == true) //if m is not present
            {
                // Marked completed and synchronous before rendering; Preview runs to the end and
                // calls Complete, so the callback fires before this method returns.
                AsyncFilePreview afp = new AsyncFilePreview(context, true, true, cb, State, FileNameFromRequest);
                DateTime dtstart = DateTime.Now;
                afp.Preview();
                // Traces the path, the "p" value and the elapsed seconds of the inline render.
                System.Diagnostics.Trace.WriteLine("[PreviewQueue]Synced process queue:" + afp.m_Path + "," + afp.m_Page + ",     " + ((TimeSpan)(DateTime.Now - dtstart)).TotalSeconds);
                return afp;
            }
            else
            {
                // A full queue is rejected with 503 before a queued instance is built; the
                // answered result still passes through Complete and is counted as an error because
                // the status is not 200.
                if (m_Queue.IsQueueFull() == true)
                {
                    m_Queue.IncreaseDropCount();
                    context.Response.StatusCode = 503; // too busy leave me alone
                    return Answered(context, cb, State);
                }

                // Returned with IsCompleted false and nothing rendered yet; the response is
                // produced only when the queued item's Preview runs and calls Complete.
                AsyncFilePreview afp2 = new AsyncFilePreview(context, false, false, cb, State, FileNameFromRequest);              
                if (m_Queue.AddPreviewWorkerItem(afp2))
                    return afp2;
                else
                {
                    m_Queue.IncreaseDropCount();
                    context.Response.StatusCode = 503; // too busy leave me alone
                    return Answered(context, cb, State);
                }
            }
        }


        /// <summary>
        /// Sets private caching, renders through GeneratePreview and, if that throws, writes a
        /// fallback image chosen by the exception message. Complete is called afterwards in every
        /// case, so the host's callback fires whether or not rendering worked.
        /// </summary>
        public void Preview()
        {
            try
            {
              
                m_Response.Cache.SetCacheability(HttpCacheability.Private);
                m_Response.Cache.SetLastModified(DateTime.Now);
                // The TimeSpan is 1000 hours, 2 minutes and 2 seconds, that is 3,600,122 seconds
                // of max-age.
                m_Response.Cache.SetMaxAge(new System.TimeSpan(1000, 2, 2));


                System.Diagnostics.Trace.WriteLine("[Preview]before generate preview:" + m_Path);
                GeneratePreview(m_Path);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("[Preview]" + m_Path + "," + ex.ToString());

                try
                {
                    // The choice rests on message text: a message containing "empty", or exactly
                    // naming an index out of range, is shown as an empty file, and every other
                    // failure goes to ShowError.
                    if (ex.Message.Contains("empty") || ex.Message.Contains("Index was out of range."))
                    {
                        DisplayEmptyPage();
                    }
                    else
                    {

                         ShowError();

                    }
                }
                catch (Exception ex2)
                {
                    // A failure while writing the fallback image is only traced; the Complete call
                    // below still runs.
                    System.Diagnostics.Trace.WriteLine("[Preview][showerror]" + m_Path + "," + ex2.ToString());
                }
            }
           
            // Kept outside the first try so the request completes after both success and failure.
            try
            {
                Complete();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("[Preview][complete]ex:" + m_Path + "," + ex.ToString());
               
            }
        }

        /// <summary>
        /// Writes a white JPEG of "w"×"h" (100×100 by default) with the words "Empty File" and the
        /// error cookies. int.TryParse sets the value to 0 when parsing fails, so "w=abc" gives
        /// width 0; Bitmap then throws, and the catch in Preview traces it.
        /// </summary>
        void DisplayEmptyPage()
        {
            int width = 100;
            int height = 100;

            String WidthOrHeight = m_Request.Params["w"];
            if (!string.IsNullOrEmpty(WidthOrHeight))
            {
                int.TryParse(WidthOrHeight, out width);
            }
            WidthOrHeight = m_Request.Params["h"];
            if (!string.IsNullOrEmpty(WidthOrHeight))
            {
                int.TryParse(WidthOrHeight, out height);

            }

            m_Response.SetCookie(new HttpCookie("x-glad-pagecount", "1")); // when there is an error we set page count to 1
            m_Response.SetCookie(new HttpCookie("x-glad-error", "1")); // when there is an error we set page count to 1

            // The MIME type is looked up from a dummy ".jpg" name so it matches the JPEG saved
            // below.
            m_Response.AddHeader("Content-Type", StorageDownloadHandler.GetMimeType("a.jpg"));
            Image img = new Bitmap(width, height);
            Graphics g = Graphics.FromImage(img);	// graphics handle to our iamge
            g.CompositingQuality = CompositingQuality.HighSpeed;
            g.SmoothingMode = SmoothingMode.HighSpeed;
            g.InterpolationMode = InterpolationMode.Low;
            SolidBrush backGnd = new SolidBrush(Color.White);
            g.FillRectangle(backGnd, new Rectangle(0, 0, width, height));

            // Wider images shift the text right by half the width beyond 200; for example width
            // 600 gives x = 200. Narrower images use a fixed x of 50. In both cases y is half the
            // height, 50 for the default 100.
            if (width > 200)
            {
                float posx = (width - 200) / 2f;
                g.DrawString("Empty File", new Font("Arial", 12), new SolidBrush(Color.Black),
                new PointF(posx, height / 2f));
            }
            else
                g.DrawString("Empty File", new Font("Arial", 12), new SolidBrush(Color.Black),
              new PointF(50, height / 2f));

            // The using block disposes the response output stream once the JPEG has been saved.
            using (Stream SourceStream = m_Response.OutputStream)
            {
                img.Save(SourceStream, ImageFormat.Jpeg);
            }

        }


        /// <summary>
        /// For queued requests (with "m"), only sets status 500 and writes no body. For inline
        /// requests, writes a 1×1 white JPEG with the error cookies. Any exception inside is
        /// swallowed, so callers carry on to Complete.
        /// </summary>
        void ShowError()
        {
            try
            {
                if (string.IsNullOrEmpty(m_Request.Params["m"]) == false)
                {
                    System.Diagnostics.Trace.WriteLine("[Preview][Showerror]" + m_Path + ", not fro m preview");
                    m_Response.StatusCode = 500;
                    return;
                }


                int width = 100;
                int height = 100;

                String WidthOrHeight = m_Request.Params["w"];
                if (string.IsNullOrEmpty(WidthOrHeight) == false)
                {
                    int.TryParse(WidthOrHeight, out width);
                }
                WidthOrHeight = m_Request.Params["h"];
                if (string.IsNullOrEmpty(WidthOrHeight) == false)
                {

                    int.TryParse(WidthOrHeight, out height);
                }

                width = 1;
                height = 1;

                m_Response.SetCookie( new System.Web.HttpCookie("x-glad-pagecount", "1") ); // when there is an error we set page count to 1
                m_Response.SetCookie(new System.Web.HttpCookie("x-glad-error", "1")); // when there is an error we set page count to 1

                m_Response.AddHeader("Content-Type", StorageDownloadHandler.GetMimeType("a.jpg"));
                Image img = new Bitmap(width, height);
                Graphics g = Graphics.FromImage(img);	// graphics handle to our iamge
                g.CompositingQuality = CompositingQuality.HighSpeed;
                g.SmoothingMode = SmoothingMode.HighSpeed;
                g.InterpolationMode = InterpolationMode.Low;
                SolidBrush backGnd = new SolidBrush(Color.White);
                g.FillRectangle(backGnd, new Rectangle(0, 0, width, height));

                using (Stream SourceStream = m_Response.OutputStream)
                {
                    img.Save(SourceStream, ImageFormat.Jpeg);
                }
            }
            catch (Exception)
            {
            }
        }
 
 

        /// <summary>
        /// Renders the requested page of a spreadsheet. With the flag set, GemBox writes straight
        /// to the wrapped response. Otherwise the workbook is saved as a temporary PDF and
        /// Spire.Pdf renders the page as a bitmap, which SendImage scales into the requested box.
        /// </summary>
        protected void SaveExcelAsImage(HttpResponseBase h, GemBox.Spreadsheet.ExcelFile ef)
        {
            if (m_DisablePreviewOpt == true)
            {
                ef.Save(h, "a.jpg", GetXlsSaveOption(ef));
            }
            else
            {
                // Path.GetTempPath ends with a directory separator, so plain concatenation yields
                // a "glad_temp" folder inside the system temp directory.
                String xlsTempDir = System.IO.Path.GetTempPath() + "glad_temp";

                user.FileSys.EnsureDirExist(xlsTempDir);

                // Environment tick count plus a GUID without hyphens gives each call its own file,
                // so concurrent requests do not overwrite each other's PDF.
                var pdfTempFile = System.IO.Path.Combine(xlsTempDir, System.Environment.TickCount + "_" + Guid.NewGuid().ToString("N") + ".pdf");
                ef.Save(pdfTempFile);

                FileStream fs = new FileStream(pdfTempFile, FileMode.Open, FileAccess.Read);
                Spire.Pdf.PdfDocument pdf_document = new Spire.Pdf.PdfDocument();
                try
                {
                    pdf_document.LoadFromStream(fs);

                    Image image = null;
                    // Size and page index come from the document option parser, so "p" is used
                    // directly as the index of the PDF page to render.
                    GemBox.Document.ImageSaveOptions iop = GetDocSaveOption();
                    image = pdf_document.SaveAsImage(iop.PageNumber, Spire.Pdf.Graphics.PdfImageType.Bitmap);
                    SendImage(iop, image);
                    if (image != null)
                        image.Dispose();
                }
                finally
                {
                    pdf_document.Dispose();
                    fs.Close();
                    user.FileSys.DelFile(pdfTempFile);
                }
            }
        }


        /// <summary>
        /// Renders one page of a GemBox document, either directly or through a temporary PDF and
        /// Spire.Pdf as in SaveExcelAsImage. Landscape pages first have the target height reduced
        /// to keep the page's proportions.
        /// </summary>
        protected void SaveDocumentAsImage(HttpResponseBase h, GemBox.Document.DocumentModel document)
        {
            GemBox.Document.ImageSaveOptions iop = GetDocSaveOption();

            try
            {
                // For a wide page the height is scaled from the width; for example w = 400 and a
                // 842×595 page give 400 × 595 / 842 ≈ 282.7. If pagination or the page index
                // fails, the catch leaves the requested height unchanged.
                var page = document.GetPaginator().Pages[iop.PageNumber];
                if (page.Width > page.Height)
                {
                    iop.Height = (iop.Width * page.Height) / page.Width;
                }
            }
            catch (Exception)
            { }
            
            if (m_DisablePreviewOpt == true)
            {
                document.Save(h,"a.jpg", iop);
            }
            else
            {
                // The conversion and render below run under the en-US UI culture; the thread's
                // previous culture is saved here and restored in the finally block.
                var currentCulture = System.Threading.Thread.CurrentThread.CurrentUICulture;

                System.Diagnostics.Trace.WriteLine("[Preview]old culture:" + currentCulture.DisplayName +"," + currentCulture.NumberFormat);

                try
                {
                    System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("en-US");
                }
                catch (Exception exculture)
                {
                    System.Diagnostics.Trace.WriteLine("[Preview]set culture:" + exculture.ToString());
                }


                String xlsTempDir = System.IO.Path.GetTempPath() + "glad_temp";

                user.FileSys.EnsureDirExist(xlsTempDir);
                var pdfTempFile = System.IO.Path.Combine(xlsTempDir, System.Environment.TickCount + "_" + Guid.NewGuid().ToString("N") + ".pdf");
                document.Save(pdfTempFile);

                FileStream fs = new FileStream(pdfTempFile, FileMode.Open, FileAccess.Read);
                Spire.Pdf.PdfDocument pdf_document = new Spire.Pdf.PdfDocument();
                try
                {

                    pdf_document.LoadFromStream(fs);

                    Image image = null;
                    image = pdf_document.SaveAsImage(iop.PageNumber, Spire.Pdf.Graphics.PdfImageType.Bitmap);
                    SendImage(iop, image);
                    if (image != null)
                        image.Dispose();
                }
                finally
                {
                    // Cleanup runs even when loading or rendering throws: dispose the PDF, restore
                    // the saved culture, close the stream, delete the temporary file.
                    pdf_document.Dispose();
                    try
                    {
                        if (currentCulture != null)
                        {
                            System.Threading.Thread.CurrentThread.CurrentUICulture = currentCulture;
                        }
                    }
                    catch (Exception)
                    { }
                    fs.Close();
                    user.FileSys.DelFile(pdfTempFile);
                }
            }
        }

        /// <summary>
        /// Dispatches on the text after the last '.', lowercased; for example "report.Final.DOCX"
        /// gives ".docx". A path with no '.' gets status 500 and no body, and an extension matching
        /// no branch ends in ShowError.
        /// </summary>
        public void GeneratePreview(string Path)
        {
            int extIndex = Path.LastIndexOf('.');
            if (extIndex == -1) //not found
            {
                System.Diagnostics.Trace.WriteLine("[Preview]" + Path + ", no ext");
                m_Response.StatusCode = 500;
                return;
            }
             

            var ext = Path.Substring(extIndex).ToLower();

            // The wrapper presents the live response as an HttpResponseBase, which the GemBox save
            // calls take.
            HttpResponseBase h = new MyHttpResponseWrapper(m_Response);

            // Licence information is applied on every request before any document library is used.
            FileStreamMgr.SetLicenseInfo();

            m_Response.AddHeader("Content-Type", StorageDownloadHandler.GetMimeType("a.jpg"));

            h.Buffer = false;
            h.BufferOutput = false;
            h.Cache.SetCacheability(HttpCacheability.Private);
            h.Cache.SetLastModified(DateTime.Now);
            h.Cache.SetMaxAge(new System.TimeSpan(1000, 2, 2));

            if (ext == ".doc")
            {
                GemBox.Document.DocumentModel dm = m_StreamMgr.GetDocument(m_Request, Path);
                // The lock is held while the page count is read and the page is rendered, so only
                // one request at a time works on this document object.
                lock (dm)
                {
                    // The page count is sent both as a cookie and as a response header.
                    m_Response.SetCookie(new HttpCookie("x-glad-pagecount", dm.GetPaginator().Pages.Count + ""));
                    m_Response.AddHeader("x-glad-pagecount", dm.GetPaginator().Pages.Count + "");
                    SaveDocumentAsImage(h, dm);
                }
                return;
            }

            if (ext == ".docx")
            {
                GemBox.Document.DocumentModel dm = m_StreamMgr.GetDocumentX(m_Request, Path);
                if (dm == null)
                {
                   System.Diagnostics.Trace.WriteLine("[StreamMgr]failed to get document object:" + Path);
                   ShowError();
                   return;
                }

                lock (dm)
                {
                    // Errors while counting pages are ignored here so rendering is still
                    // attempted.
                    try
                    {
                        m_Response.SetCookie(new HttpCookie("x-glad-pagecount", dm.GetPaginator().Pages.Count + ""));
                        m_Response.AddHeader("x-glad-pagecount", dm.GetPaginator().Pages.Count + "");
                    }
                    catch (Exception )
                    { }
                    SaveDocumentAsImage(h, dm);
                }
                return;
            }

            if (ext == ".rtf")
            {
                GemBox.Document.DocumentModel dm = m_StreamMgr.GetDocumetByType(this.m_Request, Path,".rtf");
                if (dm == null)
                {
                    System.Diagnostics.Trace.WriteLine("[StreamMgr]failed to get document object:" + Path);
                    ShowError();
                    return;
                }
                lock (dm)
                {
                    m_Response.SetCookie(new HttpCookie("x-glad-pagecount", dm.GetPaginator().Pages.Count + ""));
                    m_Response.AddHeader("x-glad-pagecount", dm.GetPaginator().Pages.Count + "");
                    SaveDocumentAsImage(h, dm);
                }
                return;
            }

            if (ext == ".eml")
            {
                GemBox.Document.DocumentModel dm = m_StreamMgr.GetEmailDocument(m_Request, Path, GemBox.Email.MailMessageFormat.Eml);
                if (dm == null)
                {
                    System.Diagnostics.Trace.WriteLine("[StreamMgr]failed to get document object:" + Path);
                    ShowError();
                    return;
                }
                lock (dm)
                {
                    m_Response.SetCookie(new HttpCookie("x-glad-pagecount", dm.GetPaginator().Pages.Count + ""));
                    m_Response.AddHeader("x-glad-pagecount", dm.GetPaginator().Pages.Count + "");
                    SaveDocumentAsImage(h, dm);
                }
                return;
            }

            if (ext == ".msg")
            {
                GemBox.Document.DocumentModel dm = m_StreamMgr.GetEmailDocument(m_Request, Path, GemBox.Email.MailMessageFormat.Msg);
                if (dm == null)
                {
                    System.Diagnostics.Trace.WriteLine("[StreamMgr]failed to get document object:" + Path);
                    ShowError();
                    return;
                }
                lock (dm)
                {
                    m_Response.SetCookie(new HttpCookie("x-glad-pagecount", dm.GetPaginator().Pages.Count + ""));
                    m_Response.AddHeader("x-glad-pagecount", dm.GetPaginator().Pages.Count + "");
                    SaveDocumentAsImage(h, dm);
                }
                return;
            }

            if (ext == ".txt")
            {
                GemBox.Document.DocumentModel dm = m_StreamMgr.GetTextDocument(m_Request, Path);
                lock (dm)
                {
                    m_Response.SetCookie(new HttpCookie("x-glad-pagecount", dm.GetPaginator().Pages.Count + ""));
                    m_Response.AddHeader("x-glad-pagecount", dm.GetPaginator().Pages.Count + "");
                    SaveDocumentAsImage(h, dm);
                }
                return;
            }

            // The file is first loaded as HTML. If counting or rendering that version throws,
            // success stays false and the file is loaded again as plain text and rendered instead.
            // An exception from GetDocumentHTML itself is not caught here and goes back to
            // Preview.
            if (ext == ".htm" || ext == ".html" ||  ext == ".xml")
            {
                GemBox.Document.DocumentModel dm = m_StreamMgr.GetDocumentHTML(m_Request, Path);
                Boolean success = false;
                lock (dm)
                {
                    try
                    {
                        m_Response.SetCookie(new HttpCookie("x-glad-pagecount", dm.GetPaginator().Pages.Count + ""));
                        m_Response.AddHeader("x-glad-pagecount", dm.GetPaginator().Pages.Count + "");

               
                        SaveDocumentAsImage(h, dm);

                        success = true;
                    }
                    catch (Exception)
                    { }
                }
                if (success == false)
                {
                    dm = m_StreamMgr.GetTextDocument(m_Request, Path);
                    lock (dm)
                    {
                        m_Response.SetCookie(new HttpCookie("x-glad-pagecount", dm.GetPaginator().Pages.Count + ""));
                        m_Response.AddHeader("x-glad-pagecount", dm.GetPaginator().Pages.Count + "");
                        SaveDocumentAsImage(h, dm);
                    }
                }
                return;
            }

            if (ext == ".log")
            {
                GemBox.Document.DocumentModel dm = m_StreamMgr.GetTextDocument(m_Request, Path);
                lock (dm)
                {
                    m_Response.SetCookie(new HttpCookie("x-glad-pagecount", dm.GetPaginator().Pages.Count + ""));
                    m_Response.AddHeader("x-glad-pagecount", dm.GetPaginator().Pages.Count + "");
                    SaveDocumentAsImage(h, dm);
                }
                return;
            }

            // Every sheet is fitted to one page without headings or grid lines, and the page count
            // sent is the number of worksheets.
            if (ext == ".xls")
            {
                GemBox.Spreadsheet.ExcelFile ef = m_StreamMgr.GetExcel(m_Request, Path, GemBox.Spreadsheet.LoadOptions.XlsDefault);
                lock (ef)
                {
                    for (int i = 0; i < ef.Worksheets.Count; i++)
                    {
                        ef.Worksheets[i].PrintOptions.PrintHeadings = false;
                        ef.Worksheets[i].PrintOptions.PrintGridlines = false;
                        ef.Worksheets[i].PrintOptions.FitToPage = true;
                    }
                    m_Response.SetCookie(new HttpCookie("x-glad-pagecount", ef.Worksheets.Count + ""));

                    SaveExcelAsImage(h, ef);
                }
                return;
            }

            //xlsx
            if (ext == ".xlsx")
            {
                GemBox.Spreadsheet.ExcelFile ef = m_StreamMgr.GetExcel(m_Request, Path, GemBox.Spreadsheet.LoadOptions.XlsxDefault);
                lock (ef)
                {
                    GemBox.Spreadsheet.ExcelWorksheet worksheet = ef.Worksheets[0];
                    int ActualNumberOfPages = 0;
                    for (int i = 0; i < ef.Worksheets.Count; i++)
                    {
                        ef.Worksheets[i].PrintOptions.PrintHeadings = false;
                        ef.Worksheets[i].PrintOptions.PrintGridlines = false;
                        ef.Worksheets[i].PrintOptions.FitToPage = false;
                        ef.Worksheets[i].PrintOptions.Portrait = true;

                        int width = 0;
                        foreach (GemBox.Spreadsheet.ExcelColumn c in ef.Worksheets[i].Columns)
                        {
                            width += c.Width;
                        }

                        int RowCount = ef.Worksheets[i].Rows.Count;

                        int pageOfY = RowCount / 40;
                        if (pageOfY * 40 < RowCount)
                            pageOfY++;

                        int pageOfX = 2;
                        if (pageOfY == 0)
                            pageOfY = 1;
                        ef.Worksheets[i].PrintOptions.FitWorksheetWidthToPages = pageOfX;
                        ef.Worksheets[i].PrintOptions.FitWorksheetHeightToPages = pageOfY;

                    }

                    GemBox.Spreadsheet.ImageSaveOptions isg = GetXlsSaveOption(ef);

                    int PageNumber = isg.PageNumber;
                    // For the first page at widths above 250, pages are counted by saving pages 0
                    // to 99 into Stream.Null until one throws. If page 3 throws, the count is 3;
                    // if none does, it is 100. Only the cookie is set here, and PageNumber is put
                    // back afterwards.
                    if ((PageNumber == 0) && ( isg.Width > 250))
                    {
                        try
                        {
                            System.IO.Stream StreamNull = System.IO.Stream.Null;
                            for (int i = 0; i < 100; i++)
                            {
                                isg.PageNumber = i;

                                ef.Save(StreamNull, isg);
                                
                                ActualNumberOfPages++;
                            }
                         
                        }
                        catch (Exception)
                        {

                        }
                        m_Response.SetCookie(new HttpCookie("x-glad-pagecount", ActualNumberOfPages + ""));
                    }
                    isg.PageNumber = PageNumber;


                     SaveExcelAsImage(h, ef);
                }
                return;
            }

            // The page count sent for ODS is the number of worksheets.
            if (ext == ".ods")
            {
                GemBox.Spreadsheet.ExcelFile ef = m_StreamMgr.GetExcel(m_Request, Path, GemBox.Spreadsheet.LoadOptions.OdsDefault);
                lock (ef)
                {
                    m_Response.SetCookie(new HttpCookie("x-glad-pagecount", ef.Worksheets.Count + ""));
                    m_Response.AddHeader("x-glad-pagecount", ef.Worksheets.Count + "");

                    SaveExcelAsImage(h, ef);
                }
                return;
            }


            if (ext == ".docxx")
            {
                return;
            }


            if (ext == ".pdff")
            {
                PdfPreview pdf_document = m_StreamMgr.GetPdfPreview(m_Request, Path);
                GemBox.Document.ImageSaveOptions iop = GetDocSaveOption();
                Image image = null;
                lock (pdf_document)
                {
                    m_Response.SetCookie(new HttpCookie("x-glad-pagecount", pdf_document.GetPageCount() + ""));
                    m_Response.AddHeader("x-glad-pagecount", pdf_document.GetPageCount() + "");

                    image = pdf_document.SaveAsImage(iop.PageNumber);
                }
                
                
                SendImage(iop, image);
                if (image != null)
                    image.Dispose();
                
                return;
            }

            // "UseGhostScript" is read from cluster settings on every request, defaulting to true.
            // It chooses between the PdfPreview object and a Spire.Pdf document. In both cases the
            // page is rendered under the lock and sent after the lock is released.
            if (ext == ".pdf")
            {
                System.Diagnostics.Trace.WriteLine("[Preview]begin:" + Path);

                 if (user.ClusterSettings.GetBooleanValue("UseGhostScript", true, "cluster_settings") == true)
                {
                    PdfPreview pdf_document = m_StreamMgr.GetPdfPreview(m_Request, Path);
                    GemBox.Document.ImageSaveOptions iop = GetDocSaveOption();
                    Image image = null;

                    lock (pdf_document)
                    {
                        m_Response.SetCookie(new HttpCookie("x-glad-pagecount", pdf_document.GetPageCount() + ""));
                        m_Response.AddHeader("x-glad-pagecount", pdf_document.GetPageCount() + "");
                        image = pdf_document.SaveAsImage(iop.PageNumber);
                    }

                    SendImage(iop, image);
                    if (image != null)
                        image.Dispose();
                }
                else
                {
                    Spire.Pdf.PdfDocument pdf_document = m_StreamMgr.GetPDF(m_Request, Path);
                    GemBox.Document.ImageSaveOptions iop = GetDocSaveOption();
                    Image image = null;

                    lock (pdf_document)
                    {
                        m_Response.SetCookie(new HttpCookie("x-glad-pagecount", pdf_document.Pages.Count + ""));
                        m_Response.AddHeader("x-glad-pagecount", pdf_document.Pages.Count + "");
                        image = pdf_document.SaveAsImage(iop.PageNumber);
                    }

                    SendImage(iop, image);
                    if (image != null)
                        image.Dispose();
                }
                return;
            }

            // The slide at index "p" is rendered, and the slide count is sent as the page count.
            if (ext == ".pptx" || ext == ".ppt" || ext == ".ppsx" || ext == ".pps")
            {

                Spire.Presentation.Presentation pptdocument = m_StreamMgr.GetPPT(m_Request, Path);
                GemBox.Document.ImageSaveOptions iop = GetDocSaveOption();
                System.Drawing.Image image = null;

                lock (pptdocument)
                {
                    m_Response.SetCookie(new HttpCookie("x-glad-pagecount", pptdocument.Slides.Count + ""));
                    m_Response.AddHeader("x-glad-pagecount", pptdocument.Slides.Count + "");
                    image = pptdocument.Slides[iop.PageNumber].SaveAsImage();
                }

                SendImage(iop, image);
                if (image != null)
                    image.Dispose();
                // Without a "sid" parameter the presentation is disposed after the image is sent;
                // with one it is left undisposed.
                String SessionId = m_Request.Params["sid"];
                if (String.IsNullOrEmpty(SessionId) == true) //reuse
                {
                    pptdocument.Dispose();
                    pptdocument = null;
                }

                return;
            }

            // Unlike the other branches, the page count is written before the workbook is locked;
            // only the save runs under the lock.
            if (ext == ".csv")
            {
                m_Response.AddHeader("Content-Type", StorageDownloadHandler.GetMimeType("a.jpg"));
                GemBox.Spreadsheet.ExcelFile ef = m_StreamMgr.GetExcel(m_Request, Path, GemBox.Spreadsheet.LoadOptions.CsvDefault);
                m_Response.SetCookie(new HttpCookie("x-glad-pagecount", ef.Worksheets.Count + ""));
                m_Response.AddHeader("x-glad-pagecount", ef.Worksheets.Count + "");
                lock (ef)
                {
                    SaveExcelAsImage(h, ef);
                }
                return;
            }

            // Reached for any extension not handled above.
            ShowError();

        }
        /// <summary>
        /// Draws the rendered page centred on a white canvas of the requested size, keeping its
        /// aspect ratio. For example, canvas 200×300 and source 800×600 take the wide branch: h =
        /// 200 × 600 / 800 = 150, w = 200, and the image is placed at (0, 75). The JPEG goes to the
        /// output stream at quality 20, or 60 when "sid" is present. The source image is disposed
        /// by the caller.
        /// </summary>
        private void SendImage(GemBox.Document.ImageSaveOptions iop, Image s)
        {
            Image returnImage = new Bitmap((int)iop.Width, (int)iop.Height);

             GraphicsUnit units = GraphicsUnit.World;
            int w = (int)iop.Width;
            int h = (int)iop.Height;
            // With World units, GetBounds returns the source image's own width and height, which
            // set the scale.
            RectangleF sor = s.GetBounds(ref units);
            if (sor.Width > sor.Height)
            {
                h = (int)(w * sor.Height / sor.Width);
            }
            else
            {
                w = (int)(h * sor.Width / sor.Height);
            }
            Graphics g = Graphics.FromImage(returnImage);	// graphics handle to our iamge
            g.CompositingQuality = CompositingQuality.HighSpeed;
            g.SmoothingMode = SmoothingMode.HighSpeed;
            g.InterpolationMode = InterpolationMode.Low;
            SolidBrush backGnd = new SolidBrush(Color.White);
            g.FillRectangle(backGnd, new Rectangle(0, 0, (int)iop.Width, (int)iop.Height));

            //Set the stretch area
            Rectangle sr = new Rectangle((int)(iop.Width - w) / 2, (int)(iop.Height - h) / 2, w, h);
            g.DrawImage(s, sr);

            ImageCodecInfo jpgEncoder = GetEncoder(ImageFormat.Jpeg);
            System.Drawing.Imaging.Encoder myEncoder = System.Drawing.Imaging.Encoder.Quality;
            EncoderParameters myEncoderParameters = new EncoderParameters(1);
            EncoderParameter myEncoderParameter = new EncoderParameter(myEncoder, 20L);
            if (string.IsNullOrEmpty(this.m_Request.Params["sid"]) == false)
            {
                myEncoderParameter = new EncoderParameter(myEncoder, 60L);
            }
            myEncoderParameters.Param[0] = myEncoderParameter;

            returnImage.Save(m_Response.OutputStream, jpgEncoder, myEncoderParameters);

            returnImage.Dispose();
            myEncoderParameter.Dispose();
            backGnd.Dispose();
            g.Dispose();
            myEncoderParameters.Dispose();
        }

        /// <summary>
        /// Returns the codec whose FormatID matches the format's GUID, or null when none matches.
        /// </summary>
        private ImageCodecInfo GetEncoder(ImageFormat format)
        {
            ImageCodecInfo[] codecs = System.Drawing.Imaging.ImageCodecInfo.GetImageDecoders();

            foreach (ImageCodecInfo codec in codecs)
            {
                if (codec.FormatID == format.Guid)
                {
                    return codec;
                }
            }
            return null;
        }
         

        /// <summary>
        /// Builds GemBox document image options from "w", "h" and "p". A parameter that is present
        /// but not an integer sets its value to 0, since TryParse writes 0 on failure. A missing
        /// parameter leaves the library default. The format is always JPEG.
        /// </summary>
        private GemBox.Document.ImageSaveOptions GetDocSaveOption()
        {
            GemBox.Document.ImageSaveOptions iop = new GemBox.Document.ImageSaveOptions();

            int ret = 0;
            String WidthOrHeight = m_Request.Params["w"];
            if (string.IsNullOrEmpty(WidthOrHeight) == false)
            {
                int.TryParse(WidthOrHeight, out ret);
                iop.Width = ret;
            }
            WidthOrHeight = m_Request.Params["h"];
            if (string.IsNullOrEmpty(WidthOrHeight) == false)
            {
                int.TryParse(WidthOrHeight, out ret);
                iop.Height = ret;
            }

            String pagenum = m_Request.Params["p"];
            if (string.IsNullOrEmpty(pagenum) == false)
            {
                int.TryParse(pagenum, out ret);
                iop.PageNumber = ret;
            }
            iop.Format = GemBox.Document.ImageSaveFormat.Jpeg;

            return iop;
        }

        /// <summary>
        /// Same parsing as GetDocSaveOption for spreadsheets. The active sheet is always selected,
        /// and PageNumber is 0 when "p" is absent.
        /// </summary>
        private GemBox.Spreadsheet.ImageSaveOptions GetXlsSaveOption(GemBox.Spreadsheet.ExcelFile ef)
        {
            GemBox.Spreadsheet.ImageSaveOptions iop = new GemBox.Spreadsheet.ImageSaveOptions();


            int ret = 0;
            String WidthOrHeight = m_Request.Params["w"];
            if (string.IsNullOrEmpty(WidthOrHeight) == false)
            {
                int.TryParse(WidthOrHeight, out ret);
                iop.Width = ret;
            }
            WidthOrHeight = m_Request.Params["h"];
            if (string.IsNullOrEmpty(WidthOrHeight) == false)
            {
                int.TryParse(WidthOrHeight, out ret);
                iop.Height = ret;
            }

            String pagenum = m_Request.Params["p"];
            if (string.IsNullOrEmpty(pagenum) == false)
            {
                int.TryParse(pagenum, out ret);
                iop.SelectionType = GemBox.Spreadsheet.SelectionType.ActiveSheet;
                iop.PageNumber = ret;
            }
            else
            {
                iop.SelectionType = GemBox.Spreadsheet.SelectionType.ActiveSheet;
                iop.PageNumber = 0;
            }

            iop.Format = GemBox.Spreadsheet.ImageSaveFormat.Jpeg;
            return iop;
        }



    }
}
