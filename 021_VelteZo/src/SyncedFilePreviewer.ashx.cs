/*
 * Serves a JPEG preview of one page of a stored file over HTTP. ProcessRequest reads the file path
 * from the "f" parameter, limits thumbnail requests per user through GrabLock and ReleaseLock, and
 * passes the path to GeneratePreview, which chooses a renderer by file extension. Documents,
 * spreadsheets, PDFs, slides and videos are loaded through the shared FileStreamMgr. The page
 * count goes back in an "x-glad-pagecount" cookie, and usually in a header too. The chosen page is
 * drawn into a fixed-size JPEG by SendImage or saved directly by the library, and failures end in
 * ShowError.
 */
using System;
using System.IO;
using System.Web;
using GemBox.Document;
using GemBox.Spreadsheet;
using GemBox.Email;
using Spire.Pdf;
using Spire.Pdf.Graphics;
using GemBox.Document.Tables;
using GemBox.Document.Lists;
using System.Web.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Web.Services;

using NReco.VideoConverter;
using System.Threading;
using System.Collections.Generic;
using user;

namespace VelteZo
{
    public class SyncedFilePreviewer : IHttpHandler
    {
        /// <summary>
        /// The current request and response are stored per instance so helper methods can read the
        /// parameters and write output. IsReusable returns false, so ASP.NET creates a new handler
        /// per request and these fields are never shared between requests; the static members below
        /// are shared.
        /// </summary>
        HttpResponse m_Response;
        HttpRequest m_Request;

        /// <summary>
        /// Shared across all requests; every exit path of ProcessRequest pairs BeginRequest with
        /// one EndRequest call, passing true on the error and rejection paths.
        /// </summary>
        public static RequestPerf m_Perf = new RequestPerf();
        /// <summary>
        /// Shared loader that GeneratePreview asks for document, spreadsheet, PDF and presentation
        /// objects; because they are shared, GeneratePreview locks each returned object while using
        /// it.
        /// </summary>
        public static FileStreamMgr m_StreamMgr = new FileStreamMgr();

        private long m_DataSize = 0;

        /// <summary>
        /// Maps a user id to a semaphore that limits how many thumbnail requests from that user
        /// render at once. Entries are added under lock(FlowCtrl) and stay for the life of the
        /// process, since nothing here removes them.
        /// </summary>
        private static Dictionary<string, Semaphore> FlowCtrl = new Dictionary<string, Semaphore>();

        /// <summary>
        /// When true, documents and spreadsheets are saved to JPEG directly by GemBox instead of
        /// being converted to a temporary PDF and rendered with Spire.
        /// </summary>
        public static bool m_DisablePreviewOpt = false;


        static SyncedFilePreviewer()
        {
            // Read once per application domain, when the type is first used; the setting defaults
            // to false when it is absent.
            m_DisablePreviewOpt = user.ClusterSettings.GetBooleanValue("DisablePreviewOptimization", false, "cluster_settings");
        }

        /// <summary>
        /// Returns true when the request may proceed. Id comes back non-null only when a semaphore
        /// slot was actually taken, so ReleaseLock(Id) releases only what was acquired.
        /// </summary>
        private static bool GrabLock(HttpRequest Request, ref string Id)
        {
            string m = Request.Params["m"];

            // Only requests carrying "m" are throttled; everything else proceeds at once with a
            // null Id, which makes the later ReleaseLock a no-op.
            if (string.IsNullOrEmpty(m))
            {
                Id = null;
                Trace.WriteLine("[GrabLock]Not thumbnail");
                return true;
            }

            Id = StorageUploadHelper.RequestUserId(Request);
            // Without a user id there is nothing to key the limit on, so the request runs
            // unthrottled.
            if (string.IsNullOrEmpty(Id))
            {
                Trace.WriteLine("[GrabLock]No SessionId");
                return true;
            }

            Trace.WriteLine("[GrabLock]wait:" + Id);

            Semaphore s = null;
            lock (FlowCtrl)
            {
                try
                {
                    if (!FlowCtrl.ContainsKey(Id))
                    {
                        // Initial count 2 means at most two requests per user render at once; the
                        // maximum of 10 is the ceiling Release may raise the count to before
                        // Semaphore throws.
                        s = new Semaphore(2, 10);
                        FlowCtrl[Id] = s;
                    }
                    else
                        s = FlowCtrl[Id];
                }
                catch (Exception)
                { }
            }

            if (s == null)
            {
                Trace.WriteLine("[GrabLock]No session counter:" + Id);
                Id = null;
                return true;
            }

            // Waits up to 30 seconds for a slot. On timeout Id is cleared and false is returned,
            // so ProcessRequest answers "Server busy" and its finally block releases nothing.
            if (s.WaitOne(30000))
            {
                Trace.WriteLine("[GrabLock]Got lock:" + Id);
                return true;
            }

            Trace.WriteLine("[GrabLock]No lock:" + Id);
            Id = null;
            return false;
        }

        /// <summary>
        /// Gives back the slot taken by GrabLock. Release returns the count before the increment,
        /// which is what gets traced; any exception from the lookup or the release is swallowed.
        /// </summary>
        private static void ReleaseLock(string Id)
        {
            if (string.IsNullOrEmpty(Id))
                return;

            Semaphore s = null;
            lock (FlowCtrl)
            {
                try
                {
                    if (FlowCtrl.ContainsKey(Id))
                    {
                        s = FlowCtrl[Id];
                        int ret = s.Release();
                        Trace.WriteLine("[GrabLock]Relese lock:" + Id+ "," +ret);
                    }
                }
                catch (Exception)
                { }
            }
        }

       
        /// <summary>
        /// The order is validate the path, throttle, check the format, then render. The finally
        /// block guarantees that a slot taken by GrabLock is released on every path, including
        /// early returns and exceptions.
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
            string pathToFile = null;

            string Id = null;

            m_Request = context.Request;
            m_Response = context.Response;

            m_Perf.BeginRequest();

            try
            {
                if (!string.IsNullOrEmpty(context.Request.Params["f"]))
                {
                    pathToFile = context.Request.Params["f"];
                    // Maps ':' back to '+' and '|' back to '#' in the incoming path before it is
                    // used to look up the file.
                    pathToFile = pathToFile.Replace(':', '+');
                    pathToFile = pathToFile.Replace('|', '#');
                }

                // A missing "f" gets a plain-text 400 before any slot is taken. Id is still null
                // at this point, so the finally block does nothing.
                if (string.IsNullOrEmpty(pathToFile))
                {
                    m_Perf.EndRequest(true, 0);
                    context.Response.AddHeader("Content-Type", "text/plain");
                    context.Response.Write("Please Set File");
                    context.Response.StatusCode = 400;
                    return;
                }

                if (!GrabLock(context.Request, ref Id))
                {
                    m_Perf.EndRequest(true, 0);
                    context.Response.AddHeader("Content-Type", "text/plain");
                    context.Response.Write("Server busy");
                    context.Response.StatusCode = 400;
                    return;
                }

                // Output is streamed unbuffered. The response may be cached privately, and
                // TimeSpan(1000, 2, 2) is a max-age of 1000 hours, 2 minutes and 2 seconds.
                context.Response.BufferOutput = false;
                context.Response.Buffer = false;
                context.Response.Cache.SetCacheability(System.Web.HttpCacheability.Private);
                context.Response.Cache.SetLastModified(DateTime.Now);
                context.Response.Cache.SetMaxAge(new TimeSpan(1000, 2, 2));

                // Unsupported formats get the ShowError placeholder rather than an exception.
                if (!user.TallanorAppMgr.IsSupportedPreviewFormat(pathToFile))
                {
                    m_Perf.EndRequest(true, 0);
                    ShowError();

                    return;
                }

                GeneratePreview(pathToFile);

                m_Perf.EndRequest(false, m_DataSize);
            }
            catch (System.Threading.ThreadAbortException)
            {
                m_Perf.EndRequest(true, m_DataSize);
            }
            catch (System.Exception)
            {
                m_Perf.EndRequest(true, 0);
                try
                {
                    ShowError();
                }
                catch (System.Exception)
                {
                }
            }
            finally
            {
                ReleaseLock(Id);
            }
        }

  

        /// <summary>
        /// For thumbnail requests (with "m") it only sets status 500. Otherwise it sets the
        /// "x-glad-pagecount" cookie to 1 and "x-glad-error" to 1 and writes a white JPEG.
        /// Exceptions are swallowed so the method can be called from catch blocks.
        /// </summary>
        private void ShowError()
        {
            try
            {
                string m = m_Request.Params["m"];

                if (!string.IsNullOrEmpty(m))
                {
                    m_Response.StatusCode = 500;
                    return;
                }

                int Width = 100;
                int Height = 100;

                string w = m_Request.Params["w"];
                if (!string.IsNullOrEmpty(w))
                {
                    // TryParse writes 0 into Width or Height when the text is not a number.
                    int.TryParse(w, out Width);
                }

                string h = m_Request.Params["h"];
                if (!string.IsNullOrEmpty(h))
                {
                    int.TryParse(h, out Height);
                }

                // These assignments replace whatever was parsed from "w" and "h", so the image
                // sent is always 1x1.
                Width = 1;
                Height = 1;

                m_Response.SetCookie(new System.Web.HttpCookie("x-glad-pagecount", "1"));
                m_Response.SetCookie(new System.Web.HttpCookie("x-glad-error", "1"));

                m_Response.AddHeader("Content-Type", StorageDownloadHandler.GetMimeType("a.jpg"));

                System.Drawing.Image bmp = new System.Drawing.Bitmap(Width, Height);
                System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bmp);
                g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighSpeed;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Low;

                System.Drawing.SolidBrush whiteBrush = new System.Drawing.SolidBrush(System.Drawing.Color.White);
                g.FillRectangle(whiteBrush, new System.Drawing.Rectangle(0, 0, Width, Height));

                // The using block closes the response output stream after the JPEG is written, so
                // nothing more can be sent in this response.
                using (System.IO.Stream outStream = m_Response.OutputStream)
                {
                    bmp.Save(outStream, System.Drawing.Imaging.ImageFormat.Jpeg);
                }
            }
            catch (System.Exception)
            {

            }
        }

        /// <summary>
        /// Builds GemBox document image options from "w", "h" and "p". A parameter that is present
        /// but not a number becomes 0, because TryParse sets value to 0. For example, "w=abc" gives
        /// Width 0, and an absent "p" leaves PageNumber at its default. PageNumber is later used
        /// directly as a page or slide index by every renderer, so 0 is the first page.
        /// </summary>
        private GemBox.Document.ImageSaveOptions GetDocSaveOption()
        {
            GemBox.Document.ImageSaveOptions iop = new GemBox.Document.ImageSaveOptions();

            int value = 0;
            string sw = m_Request.Params["w"];
            if (!string.IsNullOrEmpty(sw))
            {
                int.TryParse(sw, out value);
                iop.Width = value;
            }

            string sh = m_Request.Params["h"];
            if (!string.IsNullOrEmpty(sh))
            {
                int.TryParse(sh, out value);
                iop.Height = value;
            }

            string pg = m_Request.Params["p"];
            if (!string.IsNullOrEmpty(pg))
            {
                int.TryParse(pg, out value);
                iop.PageNumber = value;
            }

            iop.Format = GemBox.Document.ImageSaveFormat.Jpeg;

            return iop;
        }

        /// <summary>
        /// Builds spreadsheet image options from "w", "h" and "p". Without "p" it also counts the
        /// pages by rendering each one and reports the count in an "x-glad-pagecount" cookie and
        /// header.
        /// </summary>
        private GemBox.Spreadsheet.ImageSaveOptions GetXlsSaveOption(GemBox.Spreadsheet.ExcelFile ef)
        {
            GemBox.Spreadsheet.ImageSaveOptions iop = new GemBox.Spreadsheet.ImageSaveOptions();

            int value = 0;
            string sw = m_Request.Params["w"];
            if (!string.IsNullOrEmpty(sw))
            {
                int.TryParse(sw, out value);
                iop.Width = value;
            }

            string sh = m_Request.Params["h"];
            if (!string.IsNullOrEmpty(sh))
            {
                int.TryParse(sh, out value);
                iop.Height = value;
            }

            string pg = m_Request.Params["p"];
            if (!string.IsNullOrEmpty(pg))
            {
                int.TryParse(pg, out value);

                // With a page number, the worksheet at that same index is set to portrait; an
                // index past the last worksheet throws, and that is ignored.
                iop.SelectionType = SelectionType.EntireFile;
                iop.PageNumber = value;

                try
                {
                    GemBox.Spreadsheet.ExcelWorksheet es = ef.Worksheets[value];

                    es.PrintOptions.Portrait = true;
                }
                catch (Exception)
                { }
            }
            else
            {
                int i = 0;
                // Pages are rendered into this wrapper only to find out how many exist; nothing
                // from this loop is meant for the client.
                MyDummyResponseWrapper dummyStream = new MyDummyResponseWrapper(m_Response);

                iop.SelectionType = SelectionType.EntireFile;
                 i= 0;
                // Tries page 0, 1, 2 and so on until Save throws something other than
                // ArgumentNullException; an ArgumentNullException still counts the page and
                // continues. For example, if pages 0 to 2 save and page 3 throws, i ends at 3.
                while (true)
                {
                    try
                    {
                        iop.PageNumber = i;
                        ef.Save(dummyStream, "a.jpg", iop);
                    }
                    catch (System.ArgumentNullException)
                    {
                    }
                    catch (System.Exception)
                    {
                        break;
                    }
                    ++i;
                }

                // The count loop moved PageNumber past the last page, so it is reset to the first
                // page before the options are returned.
                iop.PageNumber = 0;
                m_Response.SetCookie(new System.Web.HttpCookie("x-glad-pagecount", i.ToString()));
                m_Response.AddHeader("x-glad-pagecount", i.ToString());
            }

            iop.Format = GemBox.Spreadsheet.ImageSaveFormat.Jpeg;

            return iop;
        }

        /// <summary>
        /// With optimization on, the workbook is saved to a temporary PDF, Spire renders the
        /// requested page to a bitmap, and SendImage scales it. The page and size come from
        /// GetDocSaveOption, not GetXlsSaveOption.
        /// </summary>
        protected void SaveExcelAsImage(HttpResponseBase h, GemBox.Spreadsheet.ExcelFile ef)
        {
            // The temporary directory is "glad_temp" under the system temp path and is created if
            // missing.
            string tempFileName = Path.GetTempPath() + "glad_temp";

            if (m_DisablePreviewOpt)
            {
                ef.Save(h, "a.jpg", GetXlsSaveOption(ef));
                return;
            }
           
            user.FileSys.EnsureDirExist(tempFileName);

            // The file name is the current tick count with a .pdf extension, and GemBox picks the
            // PDF format from that extension.
            tempFileName = System.IO.Path.Combine(tempFileName, DateTime.Now.Ticks + ".pdf");

            ef.Save(tempFileName);

            FileStream _inPut = new FileStream(tempFileName, FileMode.Open, FileAccess.Read);
            PdfDocument pdfDoc = new PdfDocument();
            try
            {
                pdfDoc.LoadFromStream(_inPut);

                System.Drawing.Image image = null;
                GemBox.Document.ImageSaveOptions iop = GetDocSaveOption();

                image = pdfDoc.SaveAsImage(iop.PageNumber, PdfImageType.Bitmap);

                SendImage(iop, image);
            }
            finally
            {
                pdfDoc.Dispose();
                _inPut.Close();
                user.FileSys.DelFile(tempFileName);
            }
        }

        /// <summary>
        /// Renders one page of a GemBox document: either directly to JPEG, or through a temporary
        /// PDF and Spire followed by SendImage. Before that, it shrinks the requested height for
        /// landscape pages.
        /// </summary>
        protected void SaveDocumentAsImage(HttpResponseBase h, GemBox.Document.DocumentModel document)
        {
            GemBox.Document.ImageSaveOptions iop = GetDocSaveOption();

            try
            {
                DocumentModelPage dmg = document.GetPaginator().Pages[iop.PageNumber];

                // For a wider-than-tall page, the output keeps the requested width and takes the
                // page's proportions. For example, a 842x595 page at width 200 gives height
                // 200*595/842, about 141. Errors, such as a page index out of range, leave the
                // options unchanged.
                if (dmg.Width > dmg.Height)
                {
                    iop.Height = iop.Width * dmg.Height / dmg.Width;
                }
            }
            catch (Exception)
            { }


            if (m_DisablePreviewOpt)
            {
                document.Save(h, "a.jpg", iop);
                return;
            }
            
            string tempFileName = Path.GetTempPath() + "glad_temp";
     
            user.FileSys.EnsureDirExist(tempFileName);

            // The temporary name here comes from Environment.TickCount, milliseconds since system
            // start, instead of DateTime ticks.
            tempFileName = System.IO.Path.Combine(tempFileName, System.Environment.TickCount + ".pdf");

            document.Save(tempFileName);

            FileStream _inPut = new FileStream(tempFileName, FileMode.Open, FileAccess.Read);
            PdfDocument pdfDoc = new PdfDocument();
            try
            {
                pdfDoc.LoadFromStream(_inPut);

                System.Drawing.Image image = null;

                image = pdfDoc.SaveAsImage(iop.PageNumber, PdfImageType.Bitmap);
                SendImage(iop, image);
            }
            finally
            {
                pdfDoc.Dispose();
                _inPut.Close();
                user.FileSys.DelFile(tempFileName);
            }
        }

        /// <summary>
        /// Path must end with an extension. The lowercased extension selects one branch, which
        /// loads the file through m_StreamMgr, reports the page count, and renders the page named
        /// by "p".
        /// </summary>
        public void GeneratePreview(string Path)
        {
            int pos = Path.LastIndexOf('.');
            // No dot means there is no extension to choose a renderer from, so the request ends
            // with status 500 and an empty body.
            if (pos == -1)
            {
                m_Response.StatusCode = 500;
                return;
            }

            string ext = Path.Substring(pos).ToLower();

            // The GemBox and Spire license setup must run before any document is loaded or saved.
            FileStreamMgr.SetLicenseInfo();

            // The library Save overloads need an HttpResponseBase, so the raw response is wrapped;
            // output written through the wrapper goes to the same client.
            HttpResponseBase h = new MyHttpResponseWrapper(m_Response);


            m_Response.AddHeader("Content-Type", StorageDownloadHandler.GetMimeType("a.jpg"));


            h.Buffer = false;
            h.BufferOutput = false;

            h.Cache.SetCacheability(System.Web.HttpCacheability.Private);
            h.Cache.SetLastModified(DateTime.Now);
            h.Cache.SetMaxAge(new TimeSpan(1000, 2, 2));

            if (ext == ".doc")
            {
                GemBox.Document.DocumentModel document = m_StreamMgr.GetDocument(m_Request, Path);

                // The lock makes concurrent requests that receive the same document object use it
                // one at a time while it is paginated and rendered.
                lock (document)
                {
                    m_Response.SetCookie(new System.Web.HttpCookie("x-glad-pagecount", document.GetPaginator().Pages.Count.ToString()));
                    m_Response.AddHeader("x-glad-pagecount", document.GetPaginator().Pages.Count.ToString());
                    SaveDocumentAsImage(h, document);
                }
            }
            else if (ext == ".docx")
            {
                GemBox.Document.DocumentModel document = m_StreamMgr.GetDocumentX(m_Request, Path);
                // The docx, rtf, eml and msg loaders are checked for null and fall back to the
                // placeholder; the .doc, .txt, .html and .log branches do not check.
                if (document == null)
                {
                    Trace.WriteLine("[StreamMgr]failed to get document object:" + Path);
                    ShowError();
                    return;
                }

                lock (document)
                {
                    m_Response.SetCookie(new System.Web.HttpCookie("x-glad-pagecount", document.GetPaginator().Pages.Count.ToString()));
                    m_Response.AddHeader("x-glad-pagecount", document.GetPaginator().Pages.Count.ToString());

                    SaveDocumentAsImage(h, document);
                }


            }
            else if (ext == ".rtf")
            {
                GemBox.Document.DocumentModel document = m_StreamMgr.GetDocumetByType(m_Request, Path, ".rtf");
                if (document == null)
                {
                    Trace.WriteLine("[StreamMgr]failed to get document object:" + Path);
                    ShowError();
                    return;
                }

                lock (document)
                {
                    m_Response.SetCookie(new System.Web.HttpCookie("x-glad-pagecount", document.GetPaginator().Pages.Count.ToString()));
                    m_Response.AddHeader("x-glad-pagecount", document.GetPaginator().Pages.Count.ToString());

                    SaveDocumentAsImage(h, document);
                }


            }
            else if (ext == ".eml")
            {
                GemBox.Document.DocumentModel document = m_StreamMgr.GetEmailDocument(m_Request, Path, GemBox.Email.MailMessageFormat.Eml);
                if (document == null)
                {
                    Trace.WriteLine("[StreamMgr]failed to get document object:" + Path);
                    ShowError();
                    return;
                }

                lock (document)
                {
                    m_Response.SetCookie(new System.Web.HttpCookie("x-glad-pagecount", document.GetPaginator().Pages.Count.ToString()));
                    m_Response.AddHeader("x-glad-pagecount", document.GetPaginator().Pages.Count.ToString());

                    SaveDocumentAsImage(h, document);
                }
            }
            else if (ext == ".msg")
            {
                GemBox.Document.DocumentModel document = m_StreamMgr.GetEmailDocument(m_Request, Path, GemBox.Email.MailMessageFormat.Msg);
                if (document == null)
                {
                    Trace.WriteLine("[StreamMgr]failed to get document object:" + Path);
                    ShowError();
                    return;
                }

                lock (document)
                {
                    m_Response.SetCookie(new System.Web.HttpCookie("x-glad-pagecount", document.GetPaginator().Pages.Count.ToString()));
                    m_Response.AddHeader("x-glad-pagecount", document.GetPaginator().Pages.Count.ToString());

                    SaveDocumentAsImage(h, document);
                }
            }
            else if (ext == ".txt")
            {
                GemBox.Document.DocumentModel document = m_StreamMgr.GetTextDocument(m_Request, Path);

                lock (document)
                {
                    m_Response.SetCookie(new System.Web.HttpCookie("x-glad-pagecount", document.GetPaginator().Pages.Count.ToString()));
                    m_Response.AddHeader("x-glad-pagecount", document.GetPaginator().Pages.Count.ToString());

                    SaveDocumentAsImage(h, document);
                }
            }
            else if (ext == ".htm" || ext == ".html" || ext == ".xml")
            {
                GemBox.Document.DocumentModel document = m_StreamMgr.GetDocumentHTML(m_Request, Path);

                // Despite its name, bFailed becomes true only after the HTML render finishes
                // without throwing. When it is still false, the file is loaded again as plain text
                // and rendered that way.
                bool bFailed = false;

                lock (document)
                {
                    try
                    {
                        m_Response.SetCookie(new System.Web.HttpCookie("x-glad-pagecount", document.GetPaginator().Pages.Count.ToString()));
                        m_Response.AddHeader("x-glad-pagecount", document.GetPaginator().Pages.Count.ToString());

                        SaveDocumentAsImage(h, document);
                        bFailed = true;
                    }
                    catch (Exception)
                    {
                    }
                }

                if (bFailed == false)
                {
                    document = m_StreamMgr.GetTextDocument(m_Request, Path);

                    lock (document)
                    {
                        m_Response.SetCookie(new System.Web.HttpCookie("x-glad-pagecount", document.GetPaginator().Pages.Count.ToString()));
                        m_Response.AddHeader("x-glad-pagecount", document.GetPaginator().Pages.Count.ToString());

                        SaveDocumentAsImage(h, document);
                    }
                }
            }
            else if (ext == ".log")
            {
                GemBox.Document.DocumentModel document = m_StreamMgr.GetTextDocument(m_Request, Path);

                lock (document)
                {
                    m_Response.SetCookie(new System.Web.HttpCookie("x-glad-pagecount", document.GetPaginator().Pages.Count.ToString()));
                    m_Response.AddHeader("x-glad-pagecount", document.GetPaginator().Pages.Count.ToString());

                    SaveDocumentAsImage(h, document);
                }
            }
            else if (ext == ".xls")
            {

                // For .xls every worksheet prints without headings or gridlines and is fitted to a
                // page. The page count reported is the number of worksheets, sent as a cookie
                // only.
                ExcelFile ef = m_StreamMgr.GetExcel(m_Request, Path, GemBox.Spreadsheet.LoadOptions.XlsDefault);

                lock (ef)
                {
                    for (int loop = 0; loop < ef.Worksheets.Count; loop++)
                    {

                        ef.Worksheets[loop].PrintOptions.PrintHeadings = false;
                        ef.Worksheets[loop].PrintOptions.PrintGridlines = false;
                        ef.Worksheets[loop].PrintOptions.FitToPage = true;
                    }

                    m_Response.SetCookie(new System.Web.HttpCookie("x-glad-pagecount", ef.Worksheets.Count.ToString()));
                    SaveExcelAsImage(h, ef);
                }
            }
            else if (ext == ".xlsx")
            {
                ExcelFile ef = m_StreamMgr.GetExcel(m_Request, Path, GemBox.Spreadsheet.LoadOptions.XlsxDefault);

                int value = 0;
              

                lock (ef)
                {
                    for (int loop = 0; loop < ef.Worksheets.Count; loop++)
                    {

                        ef.Worksheets[loop].PrintOptions.PrintHeadings = false;
                        
                        ef.Worksheets[loop].PrintOptions.PrintGridlines = false;
                        ef.Worksheets[loop].PrintOptions.FitToPage = true;
                        // Each .xlsx sheet is scaled to 2 pages across and to one page per 40 rows
                        // down, rounded up. For example, 95 rows gives 95/40 = 2, then 80 < 95
                        // raises it to 3. A sheet with no rows would give 0, which is raised to 1.
                        ef.Worksheets[loop].PrintOptions.Portrait = true;

                        int width = 0;
                        foreach (var col in ef.Worksheets[loop].Columns)
                        {
                            width += col.Width;
                        }

                        int vCount = ef.Worksheets[loop].Rows.Count;
                        int v = vCount / 40;
                        if (v * 40 < vCount) v++;

                        int hPages = 2;

                        if (v == 0) v = 1;

                        ef.Worksheets[loop].PrintOptions.FitWorksheetWidthToPages = hPages;
                        ef.Worksheets[loop].PrintOptions.FitWorksheetHeightToPages = v;
                    }

                    // GetXlsSaveOption already reports a count when "p" is missing; the block
                    // below can overwrite that cookie with a count of its own.
                    GemBox.Spreadsheet.ImageSaveOptions opt = GetXlsSaveOption(ef);
                    int pageNumber = opt.PageNumber;

                    // For page 0 at a width over 250, pages are rendered into Stream.Null until
                    // the first failure, stopping after 100. value is the number of pages that
                    // saved, for example 4 if page 4 throws, so it is capped at 100.
                    if (pageNumber == 0 && opt.Width > 250)
                    {
                        try
                        {
                            Stream dummyStream = Stream.Null;
                            int loop;
                            value = 0;
                            for (loop = 0; loop < 100; loop++)
                            {
                                opt.PageNumber = loop;
                                ef.Save(dummyStream, opt);
                                value++;
                            }
                        }
                        catch (Exception)
                        {

                        }

                        m_Response.SetCookie(new System.Web.HttpCookie("x-glad-pagecount", value.ToString()));
                    }
                    SaveExcelAsImage(h, ef);
                }
                // Returns here like the .csv branch; the remaining branches simply fall out of the
                // if chain, so the effect is the same.
                return;
            }
            else if (ext == ".ods")
            {

                ExcelFile ef = m_StreamMgr.GetExcel(m_Request, Path, GemBox.Spreadsheet.LoadOptions.OdsDefault);

                lock (ef)
                {
                    m_Response.SetCookie(new System.Web.HttpCookie("x-glad-pagecount", ef.Worksheets.Count.ToString()));
                    m_Response.AddHeader("x-glad-pagecount", ef.Worksheets.Count.ToString());
                    SaveExcelAsImage(h, ef);
                }
            }
            else if (ext == ".docxx")
            {
                return;
            }

            else if (ext == ".pdf")
            {
                // The "UseGhostScript" setting defaults to true. It selects the PdfPreview
                // renderer; otherwise Spire's PdfDocument is used. In both cases SendImage runs
                // outside the lock, since it only needs the finished bitmap.
                if (user.ClusterSettings.GetBooleanValue("UseGhostScript", true, "cluster_settings"))
                {
                    PdfPreview pdf = m_StreamMgr.GetPdfPreview(m_Request, Path);

                    GemBox.Document.ImageSaveOptions iop = GetDocSaveOption();
                    System.Drawing.Image image = null;

                    lock (pdf)
                    {
                        m_Response.SetCookie(new System.Web.HttpCookie("x-glad-pagecount", pdf.GetPageCount().ToString()));
                        m_Response.AddHeader("x-glad-pagecount", pdf.GetPageCount().ToString());
                        image = pdf.SaveAsImage(iop.PageNumber);
                    }

                    SendImage(iop, image);

                    // After the page is sent, a single-page session's preview object is purged.
                    if (pdf.SinglePageSession)
                        pdf.Purge();

                }
                else
                {
                    PdfDocument pdfDoc = m_StreamMgr.GetPDF(m_Request, Path);

                    GemBox.Document.ImageSaveOptions iop = GetDocSaveOption();

                    System.Drawing.Image image = null;

                    lock (pdfDoc)
                    {
                        m_Response.SetCookie(new System.Web.HttpCookie("x-glad-pagecount", pdfDoc.Pages.Count.ToString()));
                        m_Response.AddHeader("x-glad-pagecount", pdfDoc.Pages.Count.ToString());
                        image = pdfDoc.SaveAsImage(iop.PageNumber, PdfImageType.Bitmap);
                    }

                    SendImage(iop, image);
                }

            }

            else if (ext == ".pdfx")
            {
                PdfDocument pdfDoc = m_StreamMgr.GetPDF(m_Request, Path);

                GemBox.Document.ImageSaveOptions iop = GetDocSaveOption();
                
                System.Drawing.Image image = null;

                lock (pdfDoc)
                {
                    m_Response.SetCookie(new System.Web.HttpCookie("x-glad-pagecount", pdfDoc.Pages.Count.ToString()));
                    m_Response.AddHeader("x-glad-pagecount", pdfDoc.Pages.Count.ToString());
                    image = pdfDoc.SaveAsImage(iop.PageNumber, PdfImageType.Bitmap);
                }

                SendImage(iop, image);
            }
            else if (ext == ".pptx" || ext == ".ppt" || ext == ".ppsx" || ext == ".pps")
            {
                // Presentations use "p" as a zero-based slide index, and an index past the last
                // slide throws into ProcessRequest's catch.
                Spire.Presentation.Presentation presentationDoc = m_StreamMgr.GetPPT(m_Request, Path);

                GemBox.Document.ImageSaveOptions iop = GetDocSaveOption();

                System.Drawing.Image image = null;

                lock (presentationDoc)
                {
                    m_Response.SetCookie(new System.Web.HttpCookie("x-glad-pagecount", presentationDoc.Slides.Count.ToString()));
                    m_Response.AddHeader("x-glad-pagecount", presentationDoc.Slides.Count.ToString());
                    image = presentationDoc.Slides[iop.PageNumber].SaveAsImage();
                }

                SendImage(iop, image);
            }
            else if (ext == ".csv")
            {

                m_Response.AddHeader("Content-Type", StorageDownloadHandler.GetMimeType("a.jpg"));

                ExcelFile ef = m_StreamMgr.GetExcel(m_Request, Path, GemBox.Spreadsheet.LoadOptions.CsvDefault);

                 // For .csv the count is set before the lock, so only the render itself is
                 // serialized.
                 m_Response.SetCookie(new System.Web.HttpCookie("x-glad-pagecount", ef.Worksheets.Count.ToString()));
                 m_Response.AddHeader("x-glad-pagecount", ef.Worksheets.Count.ToString());
                lock (ef)
                {
                    SaveExcelAsImage(h, ef);
                }

                return;
            }


            else if (ext == ".mp4" || ext == ".avi")
            {
                m_Response.AddHeader("Content-Type", StorageDownloadHandler.GetMimeType("a.jpg"));

                GemBox.Document.ImageSaveOptions iop = GetDocSaveOption();

                // The token comes from the "x-glad-token" header, or else from the "y-glad-token"
                // cookie. Without a token no URL can be built, so the placeholder is sent.
                string token = m_Request.Headers["x-glad-token"];
                if (string.IsNullOrEmpty(token))
                {
                    System.Web.HttpCookie timeCookie = m_Request.Cookies["y-glad-token"];

                    if (timeCookie != null && string.IsNullOrEmpty(timeCookie.Value) == false)
                    {
                        token = timeCookie.Value;
                    }
                }

                if (string.IsNullOrEmpty(token))
                {
                    ShowError();
                    return;
                }

                // Path and token are joined with a newline and encrypted into the ticket that the
                // download URL carries.
                string encryuser = user.AccessTicket.Encrypt(Path + "\n" + token, 1);

                // Encrypted output characters "+", ".", "=" and "/" are swapped for "(", ")", "["
                // and "]" so the ticket can be used as one URL path segment; the extension is then
                // appended.
                encryuser = encryuser.Replace("+", "(").Replace(".", ")").Replace("=", "[").Replace("/", "]") + ext;
                // The download URL is derived from the local namespace server address by replacing
                // its service path segment with the storage download path.
                string url = LoadBalancer.LocalNamespaceServer.Replace("namespace/n.svc/", "storage/download.dn/mpid/") + encryuser;

                var ffMpeg = new FFMpegConverter();
                // FFmpeg reads the video from that URL and writes the thumbnail straight to the
                // response, without going through SendImage.
                ffMpeg.GetVideoThumbnail(url, m_Response.OutputStream);
                return;
            }

            else
            {
                ShowError();
                return;
            }
        }

        /// <summary>
        /// Fits the rendered page into a canvas of exactly the requested width and height, keeping
        /// its aspect ratio. It centres the page on white, writes a JPEG to the response and
        /// disposes the input image. The Bitmap constructor throws when either size is 0.
        /// </summary>
        private void SendImage(GemBox.Document.ImageSaveOptions iop, System.Drawing.Image image)
        {
            System.Drawing.Image result = new System.Drawing.Bitmap((int)iop.Width, (int)iop.Height);

            System.Drawing.GraphicsUnit unit = GraphicsUnit.World;
            int reqWidth = (int)iop.Width;
            int reqHeight = (int)iop.Height;

            System.Drawing.RectangleF b  = image.GetBounds(ref unit);

            // The longer side of the source fills the canvas. For example, an 800x600 page on a
            // 200x200 canvas gives reqHeight 200*600/800 = 150, and the rectangle starts at (0,
            // 25).
            if (b.Width > b.Height)
            {
                reqHeight =(int)(reqWidth * b.Height / b.Width);
            }
            else
            {
                reqWidth =(int)(reqHeight * b.Width / b.Height);
            }
           
            System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(result);
            g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighSpeed;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Low;

            // A "sid" parameter switches to high-quality drawing here and to JPEG quality 60
            // below; without it, fast drawing and quality 20 are used.
            if (!string.IsNullOrEmpty(m_Request.Params["sid"]))
            {
                g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.High;
            }

            System.Drawing.SolidBrush whiteBrush = new System.Drawing.SolidBrush(System.Drawing.Color.White);
            g.FillRectangle(whiteBrush, new System.Drawing.Rectangle(0, 0, (int)iop.Width, (int)iop.Height));


            System.Drawing.Rectangle r = new System.Drawing.Rectangle(((int)iop.Width-reqWidth)/2, ((int)iop.Height - reqHeight)/2, reqWidth, reqHeight);

            g.DrawImage(image, r);

            System.Drawing.Imaging.ImageCodecInfo jpegEncoder = GetEncoder(ImageFormat.Jpeg);
            System.Drawing.Imaging.Encoder encoderParameter = System.Drawing.Imaging.Encoder.Quality;
            System.Drawing.Imaging.EncoderParameters encoderParameterFinal = new System.Drawing.Imaging.EncoderParameters(1);
           

            System.Drawing.Imaging.EncoderParameter encparameter = new EncoderParameter(encoderParameter, 20L);

            if (!string.IsNullOrEmpty(m_Request.Params["sid"]))
            {
                encparameter = new EncoderParameter(encoderParameter, 60L);
            }

            
            encoderParameterFinal.Param[0] = encparameter;

            // The JPEG goes straight to the output stream; the GDI objects are released
            // afterwards, including the image passed in by the caller.
            result.Save(m_Response.OutputStream, jpegEncoder, encoderParameterFinal);
            result.Dispose();
            image.Dispose();
            encparameter.Dispose();
            whiteBrush.Dispose();
            g.Dispose();
            encoderParameterFinal.Dispose();
            
        }

        /// <summary>
        /// Returns the first codec whose FormatID matches the format's Guid, or null if none
        /// matches. The list searched is the one from GetImageDecoders.
        /// </summary>
        private ImageCodecInfo GetEncoder(ImageFormat format)
        {

            ImageCodecInfo[] codecs = ImageCodecInfo.GetImageDecoders();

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
        /// False means ASP.NET never reuses an instance, which keeps the per-request fields
        /// m_Request and m_Response separate between requests.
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
