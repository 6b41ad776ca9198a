/*
 * Loads files for preview from the download stream attached to a web request and turns them into
 * GemBox, Spire or PdfPreview objects, or into raw bytes. Each Get method reads the "sid" request
 * parameter. Without it, the file is downloaded, loaded and returned, and nothing is kept. With
 * it, the loaded object is cached in a dictionary keyed by sid, and later calls with that sid get
 * the cached object once the request's download session is checked against the user who created
 * the entry. Downloads go through DownloadFileStream, bounded by the byte limit from
 * GetPreviewSizeLimit. A thread started by the constructor purges stale entries every minute, and
 * every access to the dictionary holds a lock on it.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using user;


namespace VelteZo
{
    public class FileStreamMgr
    {
        /// <summary>
        /// Cache of loaded preview objects keyed by the request's sid value. It is shared between
        /// request threads and the purge thread, so every read and write locks this dictionary.
        /// </summary>
        private Dictionary<String, GladFileStream> m_Streams = new Dictionary<string, GladFileStream>();

        /// <summary>
        /// Cluster-wide preview threshold in kilobytes as read from settings; GetPreviewSizeLimit
        /// multiplies it by 1024. It is static, so all instances share it. A non-numeric setting
        /// makes TryParse set it to 0, which DownloadFileStream treats as no limit.
        /// </summary>
        public static long m_PreviewLimit = 0;
        /// <summary>
        /// Tenant threshold in kilobytes from the most recent request that found one;
        /// GetPreviewSizeLimit writes it, but nothing in this class reads it.
        /// </summary>
        public static long m_TenantPreviewLimit = 0;

        /// <summary>
        /// Thread running PurgeWorkFunc, started once per instance by the constructor.
        /// </summary>
        private Thread m_Thread = null;
        
        /// <summary>
        /// Reads the cluster threshold and records the settings change number it belongs to, so
        /// GetPreviewSizeLimit can later tell whether a re-read is needed; it then starts the purge
        /// loop on its own thread.
        /// </summary>
        public FileStreamMgr()
        {
            string limit = user.ClusterSettings.GetSingleSetting("PreviewThreshold", "cluster_settings");
            // An empty setting leaves m_PreviewLimit unchanged; a non-numeric one sets it to 0
            // through TryParse.
            if (!String.IsNullOrEmpty(limit)) Int64.TryParse(limit, out m_PreviewLimit);
            
            // Must be taken together with the read above; if the two fall out of step,
            // GetPreviewSizeLimit keeps serving a threshold that is older than the recorded number
            // suggests.
            m_LimitVer = user.GladCloudDomain.GetTeamConfigureChangeNo(user.Common.ClusterSettingId);

            ThreadStart del = new ThreadStart(PurgeWorkFunc);
            m_Thread = new Thread(del);
            m_Thread.Start();
        }

        /// <summary>
        /// Registers license keys with the GemBox email, document and spreadsheet components, with
        /// Spire and with the NReco video converter. It is static and is not called by the
        /// constructor, so the host calls it on its own.
        /// </summary>
        public static void SetLicenseInfo()
        {
            GemBox.Email.ComponentInfo.SetLicense("GEMBOX-EMAIL-LICENSE-KEY");       
            GemBox.Document.ComponentInfo.SetLicense("GEMBOX-DOCUMENT-LICENSE-KEY");
            GemBox.Spreadsheet.SpreadsheetInfo.SetLicense("GEMBOX-SPREADSHEET-LICENSE-KEY");

            //ppt
            Spire.License.LicenseProvider.SetLicenseKey("SPIRE-LICENSE-KEY");

            //nreco video
            NReco.VideoConverter.License.SetLicenseKey("NRECO-LICENSE-OWNER", "NRECO-LICENSE-KEY");

        }

        /// <summary>
        /// Settings change number at which m_PreviewLimit was last read. When
        /// GetTeamConfigureChangeNo returns the same value, the cached threshold is reused without
        /// reading settings again.
        /// </summary>
        long m_LimitVer = 0;
        /// <summary>
        /// Returns the preview size limit in bytes for this request. A threshold from the
        /// requesting user's domain group policy takes priority; otherwise the cluster threshold is
        /// used, re-read only when the change number has moved. Settings hold kilobytes, so "500"
        /// gives 500 * 1024 = 512000 bytes. A result of 0 means no limit to DownloadFileStream.
        /// </summary>
        private long GetPreviewSizeLimit(System.Web.HttpRequest Request)
        {
            bool tenantCheck = false;
            long tenantLimit = 0;
            try
            {
                // With no user id on the request, the tenant lookup is skipped and the cluster
                // threshold is used.
                String UserId = StorageUploadHelper.RequestUserId(Request);
                if (!String.IsNullOrEmpty(UserId))
                {
                    // A malformed id makes the Guid constructor throw; the catch below logs the
                    // error and the cluster threshold is used.
                    Guid UserGuid = new Guid(UserId);
                    user.DBUser dbUser = user.UserTable.GetUserByUserId(UserGuid);
                    if (dbUser != null)
                    { 
                        // The threshold is looked up by the user's domain, so all users of one
                        // domain share it.
                        string stringThreshold = user.ClusterSettings.GetSingleUserSetting(dbUser.DomainId, "PreviewThreshold", "group_policy");
                        if (!String.IsNullOrEmpty(stringThreshold))
                        {
                            // tenantCheck is set even when parsing fails. In that case TryParse
                            // leaves tenantLimit at 0, so the method returns 0 and the download is
                            // unlimited.
                            Int64.TryParse(stringThreshold, out tenantLimit);
                            tenantCheck = true;

                            m_TenantPreviewLimit = tenantLimit;
                        }
                    }
                }
            }
            catch (Exception ex)
            { 
                Trace.TraceError("[MFilePreviewer] Exception:" + ex.Message);
            }

            // Cluster path. It is reached when the user, the domain setting or the value is
            // missing, or when the lookup threw.
            if (tenantCheck == false)
            { 
                long NewTeamNo = user.GladCloudDomain.GetTeamConfigureChangeNo(user.Common.ClusterSettingId);

                // The multiplication by 1024 here must match the one in the final return, so both
                // paths return bytes.
                if (NewTeamNo == m_LimitVer) return m_PreviewLimit * 1024; //same, do not need to refresh from the database

                // The change number differs, so the threshold is re-read and the new number is
                // stored. An empty setting keeps the old m_PreviewLimit but still advances
                // m_LimitVer.
                string limit = user.ClusterSettings.GetSingleSetting("PreviewThreshold", "cluster_settings");
                if (!String.IsNullOrEmpty(limit)) Int64.TryParse(limit, out m_PreviewLimit);

                m_LimitVer = NewTeamNo;
            }
            // Reached either with a tenant threshold or right after a cluster re-read. For
            // example, a tenant value of "200" returns 204800.
            return (tenantCheck ? tenantLimit : m_PreviewLimit) * 1024;
        }

        /// <summary>
        /// Builds a snapshot of the cached entries for display: file path, sid, seconds since last
        /// access, user name and id, and byte count for entries that hold raw bytes. It runs
        /// entirely under the dictionary lock, so loaders and the purge thread wait while the user
        /// lookups below run.
        /// </summary>
        public List<user.PreviewCacheSession> GetPreviewSessions ()
        {
            List<user.PreviewCacheSession> LL = new List<user.PreviewCacheSession>();

            lock (m_Streams)
            {
                foreach (GladFileStream FS in m_Streams.Values)
                {
                    try
                    {
                        user.PreviewCacheSession cs = new user.PreviewCacheSession();
                        cs.FileName = FS.m_Path;
                        cs.SessionId = FS.m_Key;
                        // Whole seconds since last access; an entry last touched 90.7 s ago
                        // reports 90, because the cast truncates.
                        cs.SessionTime = (long)(DateTime.Now - FS.m_LastAccess).TotalSeconds;
                        cs.UserName = FS.m_User;
                        cs.SessionUserId = FS.m_RequestUserId;
                        // Only entries created by GetStream hold raw bytes. For document,
                        // spreadsheet, PDF and presentation entries, DataSize keeps its default.
                        if(FS.m_Stream != null) cs.DataSize = FS.m_Stream.Length;

                        // When no user name was stored but a user id was, the user object's email
                        // becomes the name. A malformed id or a failed lookup is swallowed, leaves
                        // the name empty, and the entry is still listed.
                        if (String.IsNullOrEmpty(cs.UserName) && (!String.IsNullOrEmpty(cs.SessionUserId)))
                        {
                            try
                            {
                                user.SingleUser su = user.FenlaLix.GetUserObject(new Guid(cs.SessionUserId));
                                if (su != null) cs.UserName = su.Email;
                            }
                            catch (Exception) { }
                        }
                        // Only entries built without an exception are added; an exception anywhere
                        // above skips that entry and does not stop the listing.
                        LL.Add(cs);
                    }
                    catch (Exception)
                    { }
                }
            }
            return LL;
        }

        /// <summary>
        /// Endless loop on the purge thread. Once a minute it collects the entries whose IsStaled
        /// returns true, then calls Purge on each and removes it by its own key, all under the
        /// dictionary lock. Because of the lock, no loader can hand out an entry while it is being
        /// purged.
        /// </summary>
        public void PurgeWorkFunc()
        {
            while (true)
            {
                try
                {
                    System.Threading.Thread.Sleep(60 * 1000); //every minute

                    // Stale entries are gathered into a separate list first, because removing from
                    // a Dictionary while enumerating its Values throws.
                    List<GladFileStream> TODEL = new List<GladFileStream>();
                    lock (m_Streams)
                    {
                        foreach (GladFileStream fs in m_Streams.Values)
                        {
                            if (fs.IsStaled()) TODEL.Add(fs);
                        }


                        foreach (GladFileStream fs in TODEL)
                        {
                            try
                            {
                                Trace.WriteLine("[StreamMgr]purge:" + fs.m_Path + "," + fs.m_Key);
                                // Purge runs before Remove. If Purge throws, the entry stays in
                                // the dictionary and is checked again on the next pass.
                                fs.Purge();
                                m_Streams.Remove(fs.m_Key);
                            }
                            catch (Exception)
                            { }
                        }
                    }
                }
                catch (System.Threading.ThreadAbortException)
                {
                    // Aborting the thread ends the loop. Any other exception is swallowed, and the
                    // loop sleeps and tries again.
                    return;
                }
                catch (Exception) { }
            }
        }
       
        /// <summary>
        /// Overload for callers that do not need the error text; it passes a local string and
        /// discards it.
        /// </summary>
        public GemBox.Document.DocumentModel GetDocumetByType(System.Web.HttpRequest Request, String Path, string Ext)
        {
            String friendlyError = String.Empty;
            return GetDocumetByType(Request, Path,Ext, ref friendlyError);
        }

        /// <summary>
        /// Loads an RTF, PDF or XML file into a GemBox DocumentModel, picking the load options from
        /// Ext. It follows the shared sid flow: a one-off load without sid, and cache lookup,
        /// download, load and insert with it.
        /// </summary>
        public GemBox.Document.DocumentModel GetDocumetByType(System.Web.HttpRequest Request, String Path, string Ext, ref String friendlyError)
        {
            String sid = Request.Params["sid"];
            Stream thisstream = null;

            GemBox.Document.DocumentModel document = null;

            // No sid, so the result is loaded for this call only and is never cached.
            if (String.IsNullOrEmpty(sid))
            {
                Trace.WriteLine("[StreamMgr]No session Id:" + Path);
                byte[] data = DownloadFileStream(Request, ref friendlyError, GetPreviewSizeLimit(Request));

                if (data == null)
                {
                    Trace.WriteLine("[StreamMgr]failed to download file:" + Path);
                    return null;
                }
                
                // A zero-byte download yields a document with one section holding one empty
                // paragraph, so callers get something renderable instead of a load error.
                if (data.Length == 0)
                {
                    Trace.WriteLine("[StreamMgr]empty file:" + Path);
                    document = new GemBox.Document.DocumentModel();
                    document.Sections.Add(new GemBox.Document.Section(document, new GemBox.Document.Paragraph(document, "")));
                    return document;
                }

                thisstream = new MemoryStream(data);

                // Ext is compared ignoring case, so ".PDF" also picks the PDF loader. Any other
                // extension runs no load, and document stays null.
                if (String.Compare(Ext, ".rtf", true) == 0) document = GemBox.Document.DocumentModel.Load(thisstream, GemBox.Document.LoadOptions.RtfDefault);
                else if (String.Compare(Ext, ".pdf", true) == 0) document = GemBox.Document.DocumentModel.Load(thisstream, GemBox.Document.LoadOptions.PdfDefault);
                else if (String.Compare(Ext, ".xml", true) == 0) document = GemBox.Document.DocumentModel.Load(thisstream, GemBox.Document.LoadOptions.XmlDefault);

                // The MemoryStream is closed only after Load has returned.
                thisstream.Close(); thisstream.Dispose();
                return document;
            }

            GladFileStream xstream = null;
            // A hit is returned only if HasValidDownloadSession accepts the request for the user
            // id stored when the entry was created. Otherwise the method returns null and leaves
            // the entry in place.
            lock (m_Streams)
            {
                if (m_Streams.ContainsKey(sid))
                {
                    xstream = m_Streams[sid];
                    if (xstream != null)
                    {
                        if (!StorageUploadHelper.HasValidDownloadSession(Request, xstream.m_RequestUserId))
                            return null;

                        // Touch runs on every hit, before the cached object is returned.
                        xstream.Touch();

                        Trace.WriteLine("[StreamMgr]from cache:" + Path + "," + sid);
                        // The lookup goes by sid alone, and this method returns the entry's
                        // m_Document field.
                        return xstream.m_Document;
                    }
                }
            }

            // Download and load run outside the lock, so two requests with the same sid can both
            // download; the later insert below wins. This overload keeps its own local error text,
            // so friendlyError stays as the caller passed it on this path.
            byte[] Bytes = DownloadFileStream(Request, GetPreviewSizeLimit(Request));

            if (Bytes == null)
            {
                Trace.WriteLine("[StreamMgr]failed to download:" + Path + "," + sid);
                return null; //SOS exception here
            }

            // An empty file is not cached, so each request with this sid downloads it again.
            if (Bytes.Length == 0)
            {
                Trace.WriteLine("[StreamMgr]empty file:" + Path);
                document = new GemBox.Document.DocumentModel();
                document.Sections.Add(new GemBox.Document.Section(document, new GemBox.Document.Paragraph(document, "")));
                return document;
            }

            thisstream = new MemoryStream(Bytes);

            if (String.Compare(Ext, ".rtf", true) == 0) document = GemBox.Document.DocumentModel.Load(thisstream, GemBox.Document.LoadOptions.RtfDefault);
            else if (String.Compare(Ext, ".pdf", true) == 0) document = GemBox.Document.DocumentModel.Load(thisstream, GemBox.Document.LoadOptions.PdfDefault);
            else if (String.Compare(Ext, ".xml", true) == 0) document = GemBox.Document.DocumentModel.Load(thisstream, GemBox.Document.LoadOptions.XmlDefault);

            thisstream.Close(); thisstream.Dispose();

            // The entry records the requesting user's id so that later hits can be checked against
            // the same download session.
            xstream = new GladFileStream(document, sid, Path);
            xstream.m_RequestUserId = StorageUploadHelper.RequestUserId(Request);

            // Any entry that another request inserted for this sid after the lookup above is
            // replaced by this one.
            lock (m_Streams)
            {
                if (m_Streams.ContainsKey(sid))
                    m_Streams.Remove(sid);

                m_Streams[sid] = xstream;
            }

            Trace.WriteLine("[StreamMgr]download:" + Path + "," + sid);
            return document;
        }

        public GemBox.Document.DocumentModel GetDocumentX(System.Web.HttpRequest Request, String Path)
        {
            String friendlyError = String.Empty;
            return GetDocumentX(Request, Path, ref friendlyError);
        }

        /// <summary>
        /// Same flow as GetDocumetByType, but the file is always loaded with DOCX options, and both
        /// download calls pass friendlyError through to the caller.
        /// </summary>
        public GemBox.Document.DocumentModel GetDocumentX(System.Web.HttpRequest Request, String Path, ref String friendlyError)
        {
            String sid = Request.Params["sid"];
            Stream thisstream = null;

            GemBox.Document.DocumentModel document = null;

            if (String.IsNullOrEmpty(sid))
            {
                Trace.WriteLine("[Preview][GetDocumentX]No session Id:" + Path);
                byte[] data = DownloadFileStream(Request, ref friendlyError, GetPreviewSizeLimit(Request));

                if (data == null)
                {
                    Trace.WriteLine("[Preview]failed to download file:" + Path);
                    return null;
                }

                
                if (data.Length == 0)
                {
                    Trace.WriteLine("[Preview][GetDocumentX]empty file:" + Path);
                    document = new GemBox.Document.DocumentModel();
                    document.Sections.Add(new GemBox.Document.Section(document, new GemBox.Document.Paragraph(document, "")));
                    return document;
                }
                // Logs the byte count after the path, for example ",2048" for a 2 KB file.
                Trace.WriteLine("[Preview][GetDocumentX]No session Id:" + Path+","+data.Length);
                thisstream = new MemoryStream(data);
                document = GemBox.Document.DocumentModel.Load(thisstream, GemBox.Document.LoadOptions.DocxDefault);
                thisstream.Close(); thisstream.Dispose();
                return document;
            }

            GladFileStream xstream = null;
            lock (m_Streams)
            {
                if (m_Streams.ContainsKey(sid))
                {
                    xstream = m_Streams[sid];
                    if (xstream != null)
                    {
                        if (!StorageUploadHelper.HasValidDownloadSession(Request, xstream.m_RequestUserId))
                            return null;

                        xstream.Touch();

                        Trace.WriteLine("[StreamMgr]from cache:" + Path + "," + sid);
                        return xstream.m_Document;
                    }
                }
            }

            
            byte[] Bytes = DownloadFileStream(Request, ref friendlyError, GetPreviewSizeLimit(Request));

            if (Bytes == null)
            {
                Trace.WriteLine("[StreamMgr]failed to download:" + Path + "," + sid);
                return null; //SOS exception here
            }

            if (Bytes.Length == 0)
            {
                Trace.WriteLine("[StreamMgr]empty file:" + Path);
                document = new GemBox.Document.DocumentModel();
                document.Sections.Add(new GemBox.Document.Section(document, new GemBox.Document.Paragraph(document, "")));
                return document;
            }
            thisstream = new MemoryStream(Bytes);
            // Load runs before the entry is created, so a file that fails to parse throws here and
            // nothing is cached for the sid.
            document = GemBox.Document.DocumentModel.Load(thisstream, GemBox.Document.LoadOptions.DocxDefault);
            thisstream.Close(); thisstream.Dispose();

            xstream = new GladFileStream(document, sid, Path);
            xstream.m_RequestUserId = StorageUploadHelper.RequestUserId(Request);

            lock (m_Streams)
            {
                if (m_Streams.ContainsKey(sid))
                    m_Streams.Remove(sid);

                m_Streams[sid] = xstream;
            }

            Trace.WriteLine("[StreamMgr]download:" + Path + "," + sid);
            return document;
        }

        public GemBox.Document.DocumentModel GetEmailDocument(System.Web.HttpRequest Request,string Path, GemBox.Email.MailMessageFormat fmt)
        {
            String friendlyError = String.Empty;
            return GetEmailDocument(Request, Path, fmt, ref friendlyError);
        }

        /// <summary>
        /// Loads a mail message in the given format and builds a new document from it: a plain-text
        /// block of From, To and Cc header lines, then the HTML body, or the text body when there
        /// is no HTML body. Empty-file handling and caching follow the same sid flow as the other
        /// loaders.
        /// </summary>
        public GemBox.Document.DocumentModel GetEmailDocument(System.Web.HttpRequest Request, string Path, GemBox.Email.MailMessageFormat fmt, ref String friendlyError)
        {
            String sid = Request.Params["sid"];
            Stream thisstream = null;

            GemBox.Document.DocumentModel document = null;
            string Header="";
            System.Diagnostics.Trace.TraceInformation("GetEmailDocument Load Email Message");
            GemBox.Email.MailMessage message;

            if (String.IsNullOrEmpty(sid))
            {
                Trace.WriteLine("[StreamMgr]No session Id:" + Path);
                
                byte[] data = DownloadFileStream(Request, ref friendlyError, GetPreviewSizeLimit(Request));

                if (data == null)
                {
                    Trace.WriteLine("[StreamMgr]failed to download file:" + Path);
                    return null;
                }

                if (data.Length == 0)
                {
                    Trace.WriteLine("[StreamMgr]empty file:" + Path);
                    document = new GemBox.Document.DocumentModel();
                    document.Sections.Add(new GemBox.Document.Section(document, new GemBox.Document.Paragraph(document, "")));
                    return document;
                }

                thisstream = new MemoryStream(data);

                message = GemBox.Email.MailMessage.Load(thisstream, fmt);
                // Each kept header becomes "name: body" plus a newline, with "name:" padded on the
                // left to 8 characters. A To header thus starts with five spaces, then "To:", then
                // a space. Headers keep their order in the message, and all other headers are
                // dropped.
                Header = String.Join("", message.MimeEntity.Headers
                                    .Where(header => header.Id == GemBox.Email.Mime.HeaderId.From || header.Id == GemBox.Email.Mime.HeaderId.To || header.Id == GemBox.Email.Mime.HeaderId.Cc)
                                    .Select(header => String.Format("{0} {1}\n", (header.Name + ":").PadLeft(8), header.Body)));

                document = new GemBox.Document.DocumentModel();

                //2013/9/25. tidy html problem, varticle header etc
                document.Content.End.LoadText(Header, GemBox.Document.LoadOptions.TxtDefault);
                // Both parts are appended at the end of the content, so the header block always
                // comes before the body. HTML is preferred whenever it is present.
                if (message.BodyHtml != null) document.Content.End.LoadText(message.BodyHtml, GemBox.Document.LoadOptions.HtmlDefault);
                else document.Content.End.LoadText(message.BodyText, GemBox.Document.LoadOptions.TxtDefault);

                // The stream is closed only after the message and its bodies have been read into
                // the document.
                thisstream.Close(); thisstream.Dispose();
                return document;
            }

            GladFileStream xstream = null;
            lock (m_Streams)
            {
                if (m_Streams.ContainsKey(sid))
                {
                    xstream = m_Streams[sid];
                    if (xstream != null)
                    {
                        if (!StorageUploadHelper.HasValidDownloadSession(Request, xstream.m_RequestUserId))
                             return null;

                        xstream.Touch();

                        Trace.WriteLine("[StreamMgr]from cache:" + Path + "," + sid);
                        return xstream.m_Document;
                    }
                }
            }

            byte[] Bytes;
            // This overload keeps its own local error text, so friendlyError is not updated when
            // the session download fails.
            Bytes = DownloadFileStream(Request, GetPreviewSizeLimit(Request));

             if (Bytes == null)
             {
                 Trace.WriteLine("[StreamMgr]failed to download:" + Path + "," + sid);
                 return null; //SOS exception here
             }

             if (Bytes.Length == 0)
             {
                 Trace.WriteLine("[StreamMgr]empty file:" + Path);
                 document = new GemBox.Document.DocumentModel();
                 document.Sections.Add(new GemBox.Document.Section(document, new GemBox.Document.Paragraph(document, "")));
                 return document;
             }

            thisstream = new MemoryStream(Bytes);

            // The message is parsed again for each new sid. Only the built document is cached, not
            // the message.
            message = GemBox.Email.MailMessage.Load(thisstream, fmt);
            Header = String.Join("", message.MimeEntity.Headers
                                    .Where(header => header.Id == GemBox.Email.Mime.HeaderId.From || header.Id == GemBox.Email.Mime.HeaderId.To || header.Id == GemBox.Email.Mime.HeaderId.Cc)
                                    .Select(header => String.Format("{0} {1}\n", (header.Name + ":").PadLeft(8), header.Body)));

            document = new GemBox.Document.DocumentModel();

            //2013/9/25. tidy html problem, varticle header etc
            document.Content.End.LoadText(Header, GemBox.Document.LoadOptions.TxtDefault);
            if (message.BodyHtml != null) document.Content.End.LoadText(message.BodyHtml, GemBox.Document.LoadOptions.HtmlDefault);
            else document.Content.End.LoadText(message.BodyText, GemBox.Document.LoadOptions.TxtDefault);

            thisstream.Close(); thisstream.Dispose();

            xstream = new GladFileStream(document, sid, Path);
            xstream.m_RequestUserId = StorageUploadHelper.RequestUserId(Request);

            lock (m_Streams)
            {
                if (m_Streams.ContainsKey(sid))
                    m_Streams.Remove(sid);

                m_Streams[sid] = xstream;
            }

            Trace.WriteLine("[StreamMgr]download:" + Path + "," + sid);
            
            return document; 
        }

        public GemBox.Document.DocumentModel GetDocumentHTML (System.Web.HttpRequest Request, String Path)
        {
            String friendlyError = String.Empty;
            return GetDocumentHTML(Request, Path, ref friendlyError);
        }

        /// <summary>
        /// Loads an HTML file into a DocumentModel using HTML load options. Unlike the DOCX, RTF
        /// and email loaders, it has no zero-length branch, so an empty download goes straight to
        /// Load.
        /// </summary>
        public GemBox.Document.DocumentModel GetDocumentHTML(System.Web.HttpRequest Request, String Path, ref String friendlyError)
        {
            String sid = Request.Params["sid"];
            Stream thisstream = null;

            GemBox.Document.DocumentModel document = null;

            if (String.IsNullOrEmpty(sid))
            {
                Trace.WriteLine("[StreamMgr]No session Id:" + Path);
                
                byte[] data = DownloadFileStream(Request, ref friendlyError, GetPreviewSizeLimit(Request));

                // A null download returns null; friendlyError holds the reason DownloadFileStream
                // gave.
                if (data == null) return null;
                thisstream = new MemoryStream(data);
                document = GemBox.Document.DocumentModel.Load(thisstream, GemBox.Document.LoadOptions.HtmlDefault);
                thisstream.Close(); thisstream.Dispose();
                return document;
            }
            

            GladFileStream xstream = null;
            lock (m_Streams)
            {
                if (m_Streams.ContainsKey(sid))
                {
                    xstream = m_Streams[sid];

                    if (xstream != null)
                    {
                        // The session check uses the user id stored with the entry, not the one on
                        // the current request.
                        if (!StorageUploadHelper.HasValidDownloadSession(Request, xstream.m_RequestUserId))
                            return null;

                        xstream.Touch();

                        Trace.WriteLine("[StreamMgr]from cache:" + Path + "," + sid);
                        return xstream.m_Document;
                    }
                }
            }

            byte[] Bytes = DownloadFileStream(Request, ref friendlyError, GetPreviewSizeLimit(Request));

            if (Bytes == null)
            {
                Trace.WriteLine("[StreamMgr]failed to download:" + Path + "," + sid);
                return null; //SOS exception here
            }

            thisstream = new MemoryStream(Bytes);

            document = GemBox.Document.DocumentModel.Load(thisstream, GemBox.Document.LoadOptions.HtmlDefault);

            thisstream.Close(); thisstream.Dispose();

            // The cached entry holds the parsed document; later hits return the same object to
            // every caller with this sid.
            xstream = new GladFileStream(document, sid, Path);
            xstream.m_RequestUserId = StorageUploadHelper.RequestUserId(Request);

            lock (m_Streams)
            {
                if (m_Streams.ContainsKey(sid))
                    m_Streams.Remove(sid);

                m_Streams[sid] = xstream;
            }

            Trace.WriteLine("[StreamMgr]download:" + Path + "," + sid);
            return document;
        }

        public GemBox.Document.DocumentModel GetDocument(System.Web.HttpRequest Request, String Path)
        {
            String friendlyError = String.Empty;
            return GetDocument(  Request, Path, ref friendlyError);
        }

        /// <summary>
        /// Same flow as GetDocumentHTML, but the file is loaded with DOC options and returned
        /// through the entry's m_Document field.
        /// </summary>
        public GemBox.Document.DocumentModel GetDocument(System.Web.HttpRequest Request, String Path, ref String friendlyError)
        {
            String sid = Request.Params["sid"];
            Stream thisstream = null;

            GemBox.Document.DocumentModel document = null;

            if (String.IsNullOrEmpty(sid))
            {
                Trace.WriteLine("[StreamMgr]No session Id:" + Path);
                
                byte[] data = DownloadFileStream(Request, ref friendlyError, GetPreviewSizeLimit(Request));

                if (data == null) return null;
                thisstream = new MemoryStream(data);
                // With no zero-length branch, an empty download goes straight to Load with DOC
                // options.
                document = GemBox.Document.DocumentModel.Load(thisstream, GemBox.Document.LoadOptions.DocDefault);
                thisstream.Close(); thisstream.Dispose();

                return document;
            }

            GladFileStream xstream = null;
            lock (m_Streams)
            {
                if (m_Streams.ContainsKey(sid))
                {
                    xstream = m_Streams[sid];

                    if (xstream != null)
                    {
                        if (!StorageUploadHelper.HasValidDownloadSession(Request, xstream.m_RequestUserId))
                            return null;

                        xstream.Touch();

                        Trace.WriteLine("[StreamMgr]from cache:" + Path + "," + sid);
                        return xstream.m_Document;
                    }
                }
            }

            byte[] Bytes = DownloadFileStream(Request, ref friendlyError, GetPreviewSizeLimit(Request));

            if (Bytes == null)
            {
                Trace.WriteLine("[StreamMgr]failed to download:" + Path + "," + sid);
                return null; //SOS exception here
            }

            thisstream = new MemoryStream(Bytes);
            document = GemBox.Document.DocumentModel.Load(thisstream, GemBox.Document.LoadOptions.DocDefault);
            thisstream.Close(); thisstream.Dispose();

            xstream = new GladFileStream(document, sid, Path);
            xstream.m_RequestUserId = StorageUploadHelper.RequestUserId(Request);

            lock (m_Streams)
            {
                if (m_Streams.ContainsKey(sid))
                    m_Streams.Remove(sid);

                m_Streams[sid] = xstream;
            }

            Trace.WriteLine("[StreamMgr]download:" + Path + "," + sid);
            return document;
        }

        public GemBox.Document.DocumentModel GetTextDocument(System.Web.HttpRequest Request, String Path)
        {
            String friendlyError = String.Empty;
            return GetTextDocument(Request, ref friendlyError, Path);
        }

        /// <summary>
        /// Loads plain text into a DocumentModel; note that friendlyError comes before Path here.
        /// The no-sid branch reads only the start of the file through DownloadFileStreamEx. The
        /// session branch downloads the whole file, subject only to the size limit, and caches it.
        /// </summary>
        public GemBox.Document.DocumentModel GetTextDocument(System.Web.HttpRequest Request, ref String friendlyError, String Path)
        {
            String sid = Request.Params["sid"];
            Stream thisstream = null;

            GemBox.Document.DocumentModel document = null;

            if (String.IsNullOrEmpty(sid))
            {
                Trace.WriteLine("[StreamMgr]No session Id:" + Path);
                
                // Capped at 10000 bytes. Non-chunked responses read exactly min(length, 10000)
                // bytes. Chunked ones stop after the first read that brings the total to 10000 or
                // more, so they can overshoot by less than one 8 KB buffer.
                byte[] data = DownloadFileStreamEx(Request, ref friendlyError, GetPreviewSizeLimit(Request), 10000);

                if (data == null) return null;
                thisstream = new MemoryStream(data);
                document = GemBox.Document.DocumentModel.Load(thisstream, GemBox.Document.LoadOptions.TxtDefault);
                thisstream.Close(); thisstream.Dispose();

                return document;
            }


            GladFileStream xstream = null;
            lock (m_Streams)
            {
                if (m_Streams.ContainsKey(sid))
                {
                    xstream = m_Streams[sid];

                    if (xstream != null)
                    {
                        if (!StorageUploadHelper.HasValidDownloadSession(Request, xstream.m_RequestUserId))
                            return null;

                        xstream.Touch();

                        Trace.WriteLine("[StreamMgr]from cache:" + Path + "," + sid);
                        return xstream.m_Document;
                    }
                }
            }

            // Unlike the no-sid branch, this read has no 10000-byte cap, so a cached text document
            // can be far larger than a one-off one.
            byte[] Bytes = DownloadFileStream(Request, ref friendlyError, GetPreviewSizeLimit(Request));

            if (Bytes == null)
            {
                Trace.WriteLine("[StreamMgr]failed to download:" + Path + "," + sid);
                return null; //SOS exception here
            }

            thisstream = new MemoryStream(Bytes);

            document = GemBox.Document.DocumentModel.Load(thisstream, GemBox.Document.LoadOptions.TxtDefault);

            thisstream.Close(); thisstream.Dispose();

            xstream = new GladFileStream(document, sid, Path);
            xstream.m_RequestUserId = StorageUploadHelper.RequestUserId(Request);

            lock (m_Streams)
            {
                if (m_Streams.ContainsKey(sid))
                    m_Streams.Remove(sid);

                m_Streams[sid] = xstream;
            }

            Trace.WriteLine("[StreamMgr]download:" + Path + "," + sid);
            return document;
        }

        public GemBox.Spreadsheet.ExcelFile GetExcel(System.Web.HttpRequest Request, String Path, GemBox.Spreadsheet.LoadOptions options)
        {
            String friendlyError = String.Empty;
            return GetExcel(Request, Path, options, ref friendlyError);
        }

        /// <summary>
        /// Loads a spreadsheet using GemBox LoadOptions supplied by the caller, and caches it in
        /// the entry's m_Excel field. The options affect only fresh loads: a cache hit returns the
        /// workbook as it was first loaded, whatever options this call passes.
        /// </summary>
        public GemBox.Spreadsheet.ExcelFile GetExcel(System.Web.HttpRequest Request, String Path, GemBox.Spreadsheet.LoadOptions options, ref String friendlyError)
        {
            String sid = Request.Params["sid"];
            Stream thisstream = null;

            GemBox.Spreadsheet.ExcelFile excel = null;

            if (String.IsNullOrEmpty(sid))
            {
                Trace.WriteLine("[StreamMgr]No session Id:" + Path);
                byte[] data = DownloadFileStream(Request, ref friendlyError, GetPreviewSizeLimit(Request));

                // No zero-length branch here; an empty download goes to ExcelFile.Load as is.
                if (data == null) return null;
                thisstream = new MemoryStream(data);
                excel = GemBox.Spreadsheet.ExcelFile.Load(thisstream, options);
                thisstream.Close(); thisstream.Dispose();
                return excel;
            }

            GladFileStream xstream = null;
            lock (m_Streams)
            {
                if (m_Streams.ContainsKey(sid))
                {
                    xstream = m_Streams[sid];

                    if (xstream != null)
                    {
                        if (!StorageUploadHelper.HasValidDownloadSession(Request, xstream.m_RequestUserId))
                            return null;

                        xstream.Touch();

                        Trace.WriteLine("[StreamMgr]from cache:" + Path + "," + sid);
                        return xstream.m_Excel;
                    }
                }
            }

            // This overload keeps its own local error text, so friendlyError is not updated on
            // this path.
            byte[] Bytes = DownloadFileStream(Request, GetPreviewSizeLimit(Request));

            if (Bytes == null)
            {
                Trace.WriteLine("[StreamMgr]failed to download:" + Path + "," + sid);
                return null; //SOS exception here
            }

            thisstream = new MemoryStream(Bytes);

            excel = GemBox.Spreadsheet.ExcelFile.Load(thisstream, options);
            thisstream.Close(); thisstream.Dispose();

            xstream = new GladFileStream(excel, sid, Path);
            xstream.m_RequestUserId = StorageUploadHelper.RequestUserId(Request);

            lock (m_Streams)
            {
                if (m_Streams.ContainsKey(sid))
                    m_Streams.Remove(sid);

                m_Streams[sid] = xstream;
            }

            Trace.WriteLine("[StreamMgr]download:" + Path + "," + sid);
            return excel;
        }

        public PdfPreview GetPdfPreview (System.Web.HttpRequest Request, String Path)
        {
            String friendlyError = String.Empty;
            return GetPdfPreview(Request, Path, ref friendlyError);
        }

        /// <summary>
        /// Wraps the downloaded bytes in a PdfPreview together with sid and Path, instead of
        /// parsing them with a PDF library here. The result is cached in the entry's m_PdfPreview
        /// field.
        /// </summary>
        public PdfPreview GetPdfPreview(System.Web.HttpRequest Request, String Path, ref String friendlyError)
        {
            String sid = Request.Params["sid"]; 
            Stream thisstream = null;

            PdfPreview pdfDocument = null;

            if (String.IsNullOrEmpty(sid))
            {
                Trace.WriteLine("[StreamMgr]No session Id:" + Path);

                byte[] data = DownloadFileStream(Request, ref friendlyError, GetPreviewSizeLimit(Request));

                if (data == null) return null;

                // sid is null or empty in this branch, and that value is passed on to PdfPreview
                // unchanged.
                pdfDocument = new PdfPreview(sid, data, Path);
                return pdfDocument;
            }

            GladFileStream xstream = null;
            lock (m_Streams)
            {
                if (m_Streams.ContainsKey(sid))
                {
                    xstream = m_Streams[sid];

                    if (xstream != null)
                    {
                        if (!StorageUploadHelper.HasValidDownloadSession(Request, xstream.m_RequestUserId))
                            return null;

                        xstream.Touch();

                        Trace.WriteLine("[StreamMgr]from cache:" + Path + "," + sid);
                        return xstream.m_PdfPreview;
                    }
                }
            }

            // Uses the overload with a local error text, so the caller's friendlyError is not set
            // when this download fails.
            byte[] Bytes = DownloadFileStream(Request, GetPreviewSizeLimit(Request));

            if (Bytes == null)
            {
                Trace.WriteLine("[StreamMgr]failed to download:" + Path + "," + sid);
                return null; //SOS exception here
            }

            // The byte array goes into the PdfPreview, and that same object is what the cache
            // entry keeps.
            pdfDocument = new PdfPreview(sid, Bytes, Path);

            xstream = new GladFileStream(pdfDocument, sid, Path);
            xstream.m_RequestUserId = StorageUploadHelper.RequestUserId(Request);

            lock (m_Streams)
            {
                if (m_Streams.ContainsKey(sid))
                    m_Streams.Remove(sid);

                m_Streams[sid] = xstream;
            }

            Trace.WriteLine("[StreamMgr]download:" + Path + "," + sid);
            return pdfDocument;
        }

        public Spire.Pdf.PdfDocument GetPDF(System.Web.HttpRequest Request, String Path)
        {
            String friendlyError = String.Empty;
            return GetPDF(Request, Path, ref friendlyError);
        }

        /// <summary>
        /// Loads a PDF with Spire.Pdf and caches it in the entry's m_PDF field. Trace lines before
        /// and after the download and the load show in the log which step a slow or failing request
        /// stopped at.
        /// </summary>
        public Spire.Pdf.PdfDocument GetPDF(System.Web.HttpRequest Request, String Path, ref String friendlyError)
        {
            String sid = Request.Params["sid"]; 
            Stream thisstream = null;

            Spire.Pdf.PdfDocument doc = null;

            Trace.WriteLine("[Preview]GetPDF:" + Path);
            if (String.IsNullOrEmpty(sid))
            {
                Trace.WriteLine("[StreamMgr]No session Id:" + Path);

                // The limit is computed before the download, which costs a user and settings
                // lookup on every uncached call.
                long SizeLimit = GetPreviewSizeLimit(Request);
                byte[] data = DownloadFileStream(Request, ref friendlyError, SizeLimit);

                if (data == null) return null;
                Trace.WriteLine("[Preview]GetPDF, downloaded:" + Path);
                thisstream = new MemoryStream(data);

                doc = new Spire.Pdf.PdfDocument();
                doc.LoadFromStream(thisstream);
                Trace.WriteLine("[Preview]GetPDF,loaded:" + Path);
                thisstream.Close(); thisstream.Dispose();
                return doc;               
            }

            GladFileStream xstream = null;
            lock (m_Streams)
            {
                if (m_Streams.ContainsKey(sid))
                {
                    xstream = m_Streams[sid];

                    if (xstream != null)
                    {
                        if (!StorageUploadHelper.HasValidDownloadSession(Request, xstream.m_RequestUserId))
                            return null;

                        xstream.Touch();

                        Trace.WriteLine("[StreamMgr]from cache:" + Path + "," + sid);
                        return xstream.m_PDF;
                    }
                }
            }

            Trace.WriteLine("[Preview]GetPDF, before load session:" + Path);
            // This overload keeps its own local error text, so friendlyError is not updated on
            // this path.
            byte[] Bytes = DownloadFileStream(Request, GetPreviewSizeLimit(Request));
            Trace.WriteLine("[Preview]session download:" + Path);

            if (Bytes == null)
            {
                Trace.WriteLine("[StreamMgr]failed to download:" + Path + "," + sid);
                return null; //SOS exception here
            }

            thisstream = new MemoryStream(Bytes);
            doc = new Spire.Pdf.PdfDocument();
            // LoadFromStream reads from the MemoryStream, which is closed only after loading
            // finishes.
            doc.LoadFromStream(thisstream);
            Trace.WriteLine("[Preview]GetPDF, session loaded:" + Path);
            thisstream.Close(); thisstream.Dispose();

            xstream = new GladFileStream(doc, sid, Path);
            xstream.m_RequestUserId = StorageUploadHelper.RequestUserId(Request);

            lock (m_Streams)
            {
                if (m_Streams.ContainsKey(sid))
                    m_Streams.Remove(sid);

                m_Streams[sid] = xstream;
            }

            Trace.WriteLine("[StreamMgr]download:" + Path + "," + sid);
            return doc;
        }

         public Spire.Presentation.Presentation GetPPT(System.Web.HttpRequest Request, String Path)
         {
             String friendlyError = String.Empty;
             return GetPPT(Request, Path, ref friendlyError);
        }

        /// <summary>
        /// Loads a presentation with Spire.Presentation, letting FileFormat.Auto detect the format
        /// from the content, and caches it in the entry's m_PPT field.
        /// </summary>
        public Spire.Presentation.Presentation GetPPT(System.Web.HttpRequest Request, String Path, ref String friendlyError)
        {
            String sid = Request.Params["sid"]; 
            Stream thisstream = null;

            Spire.Presentation.Presentation docx = null;

            if (String.IsNullOrEmpty(sid))
            {
                Trace.WriteLine("[StreamMgr]No session Id:" + Path);

                byte[] data = DownloadFileStream(Request, ref friendlyError, GetPreviewSizeLimit(Request));

                if (data == null) return null;
                thisstream = new MemoryStream(data);

                docx = new Spire.Presentation.Presentation();
                // Auto detection lets one method serve whichever presentation formats Spire
                // recognises, without an extension check.
                docx.LoadFromStream(thisstream, Spire.Presentation.FileFormat.Auto);
                thisstream.Close(); thisstream.Dispose();
                return docx;
            }

            GladFileStream xstream = null;
            lock (m_Streams)
            {
                if (m_Streams.ContainsKey(sid))
                {
                    xstream = m_Streams[sid];

                    if (xstream != null)
                    {
                        if (!StorageUploadHelper.HasValidDownloadSession(Request, xstream.m_RequestUserId))
                            return null;

                        xstream.Touch();

                        Trace.WriteLine("[StreamMgr]from cache:" + Path + "," + sid);
                        return xstream.m_PPT;
                    }
                }
            }

            // Unlike GetPdfPreview and GetPDF, the session download here passes friendlyError
            // through to the caller.
            byte[] Bytes = DownloadFileStream(Request, ref friendlyError, GetPreviewSizeLimit(Request));

            if (Bytes == null)
            {
                Trace.WriteLine("[StreamMgr]failed to download:" + Path + "," + sid);
                return null; //SOS exception here
            }

            thisstream = new MemoryStream(Bytes);

            docx = new Spire.Presentation.Presentation();
            docx.LoadFromStream(thisstream, Spire.Presentation.FileFormat.Auto);

            thisstream.Close(); thisstream.Dispose();

            xstream = new GladFileStream(docx, sid, Path);
            xstream.m_RequestUserId = StorageUploadHelper.RequestUserId(Request);

            lock (m_Streams)
            {
                if (m_Streams.ContainsKey(sid))
                    m_Streams.Remove(sid);

                m_Streams[sid] = xstream;
            }

            Trace.WriteLine("[StreamMgr]download:" + Path + "," + sid);
            return docx;
        }

        public Spire.Xls.Workbook GetWorkbook (System.Web.HttpRequest Request, String Path)
        {
            String friendlyError = String.Empty;
            return GetWorkbook(Request, Path, ref friendlyError);
        }

        /// <summary>
        /// Loads a workbook with Spire.Xls and caches it in the entry's m_WorkBook field. Otherwise
        /// it follows the same sid flow as the other loaders.
        /// </summary>
        public Spire.Xls.Workbook GetWorkbook(System.Web.HttpRequest Request, String Path, ref String friendlyError)
        {
            String sid = Request.Params["sid"];
            Stream thisstream = null;

            Spire.Xls.Workbook doc = null;

            if (String.IsNullOrEmpty(sid))
            {
                Trace.WriteLine("[StreamMgr]No session Id:" + Path);
                byte[] data = DownloadFileStream(Request, ref friendlyError, GetPreviewSizeLimit(Request));

                if (data == null) return null;
                thisstream = new MemoryStream(data);

                doc = new Spire.Xls.Workbook();
                // LoadFromStream is called without a format, so the format is taken from the
                // stream contents.
                doc.LoadFromStream(thisstream);
                thisstream.Close(); thisstream.Dispose();
                return doc;
            }

            GladFileStream xstream = null;
            lock (m_Streams)
            {
                if (m_Streams.ContainsKey(sid))
                {
                    xstream = m_Streams[sid];

                    if (xstream != null)
                    {
                        // A rejected session returns null without touching or removing the entry,
                        // so the owner's later requests still hit the cache.
                        if (!StorageUploadHelper.HasValidDownloadSession(Request, xstream.m_RequestUserId))
                            return null;

                        xstream.Touch();

                        Trace.WriteLine("[StreamMgr]from cache:" + Path + "," + sid);
                        return xstream.m_WorkBook;
                    }
                }
            }

             
            byte[] Bytes = DownloadFileStream(Request, ref friendlyError, GetPreviewSizeLimit(Request));

            if (Bytes == null)
            {
                Trace.WriteLine("[StreamMgr]failed to download:" + Path + "," + sid);
                return null; //SOS exception here
            }

            thisstream = new MemoryStream(Bytes);

            doc = new Spire.Xls.Workbook();
            doc.LoadFromStream(thisstream);

            thisstream.Close(); thisstream.Dispose();

            xstream = new GladFileStream(doc, sid, Path);
            xstream.m_RequestUserId = StorageUploadHelper.RequestUserId(Request);
            lock (m_Streams)
            {
                if (m_Streams.ContainsKey(sid))
                    m_Streams.Remove(sid);

                m_Streams[sid] = xstream;
            }

            Trace.WriteLine("[StreamMgr]download:"+Path+"," + sid);
            return doc;
        }

        public Stream GetStream(System.Web.HttpRequest Request, String fname)
        {
            String friendlyError = String.Empty;
            return GetStream(Request, fname, ref friendlyError);
        }

        /// <summary>
        /// Returns the file as a MemoryStream instead of a parsed object. The cache entry stores
        /// the downloaded byte array itself.
        /// </summary>
        public Stream GetStream(System.Web.HttpRequest Request, String fname, ref String friendlyError)
        {
            String sid = Request.Params["sid"];

            if (String.IsNullOrEmpty(sid))
            {
                Trace.WriteLine("[StreamMgr]No session Id:" + fname);
                byte[] data = DownloadFileStream(Request, ref friendlyError, GetPreviewSizeLimit(Request));

                if (data == null) return null;
                // The stream wraps the downloaded array directly and starts at position 0.
                return new MemoryStream(data);
            }

            GladFileStream xstream = null;
            lock (m_Streams)
            {
                if (m_Streams.ContainsKey(sid))
                {
                    xstream = m_Streams[sid];

                    if (xstream != null)
                    {
                        if (!StorageUploadHelper.HasValidDownloadSession(Request, xstream.m_RequestUserId))
                            return null;

                        xstream.Touch();

                        Trace.WriteLine("[StreamMgr]from cache:" + fname + "," + sid);
                        // Each hit gets its own MemoryStream over the shared cached array, so
                        // readers keep independent positions. The stream is fixed-size and cannot
                        // grow past the array.
                        return new MemoryStream(xstream.m_Stream);
                    }
                }
            }

            byte[] Bytes = DownloadFileStream(Request, ref friendlyError, GetPreviewSizeLimit(Request));

            if (Bytes == null)
            {
                Trace.WriteLine("[StreamMgr]failed to download:" + sid);
                return null; //SOS exception here
            }

            // GetPreviewSessions reports the length of these bytes as the entry's DataSize.
            xstream = new GladFileStream(Bytes, sid, fname);
            xstream.m_RequestUserId = StorageUploadHelper.RequestUserId(Request);

            lock (m_Streams)
            {
                if (m_Streams.ContainsKey(sid))
                    m_Streams.Remove(sid);

                m_Streams[sid] = xstream;
            }

            Trace.WriteLine("[StreamMgr]download:" + fname + "," + sid);
            // The returned stream and the cached entry share the same Bytes array.
            return new MemoryStream(Bytes);
        }

        /// <summary>
        /// Overload that drops the error text. The default SizeLimit of 0 means no limit.
        /// </summary>
        private byte[] DownloadFileStream(System.Web.HttpRequest Request, long SizeLimit = 0)
        {
            String friendlyError = "";
            return DownloadFileStream(Request, ref friendlyError, SizeLimit);
        }

        /// <summary>
        /// Reads the request's download stream fully into a byte array. It returns null with
        /// friendlyError set when no stream is available or the file is larger than SizeLimit; a
        /// non-empty "b" request parameter lifts the limit. Chunked responses are read in 8 KB
        /// pieces and checked against the limit as they grow. Other responses are copied into an
        /// array of the advertised length.
        /// </summary>
        private byte[] DownloadFileStream(System.Web.HttpRequest Request, ref String friendlyError, long SizeLimit = 0)
        {
            StreamObject streamHeaders =
            StorageUploadHelper.GetDownloadStreamFromRequest(Request, null, true);
            
            // Either no StreamObject or one without a stream counts as a failed download, reported
            // with a fixed message.
            if (streamHeaders == null || streamHeaders.mStream == null)
            {
                friendlyError = "Could not retrieve file from the server.";                
                return null;
            }

            // Up-front check on the advertised length. For example, SizeLimit 512000 and mLength
            // 600000 give "File exceeds the 500KB limit." when "b" is absent.
            if (SizeLimit != 0 && SizeLimit < streamHeaders.mLength)
            {
                String bypass = Request.Params["b"];
                if (String.IsNullOrEmpty(bypass))
                {
                    // Closed here because this early return skips the Close call at the end of the
                    // method.
                    streamHeaders.Close();

                    friendlyError = "File exceeds the " + (SizeLimit / 1024).ToString() + "KB limit.";
                    return null;
                }
            }


            // result stays null until the first bytes arrive, so a chunked response with no data
            // returns null rather than an empty array. Callers' zero-length branches therefore
            // apply only to non-chunked responses.
            byte[] result = null;

            try
            {
                // The using statement disposes mStream when the block exits; streamHeaders.Close
                // still runs afterwards.
                using (Stream dataStream = streamHeaders.mStream)
                {
                    String Encoding = streamHeaders.mEncoding;

                    // Compared ignoring case, so "Chunked" also takes this path.
                    if (!String.IsNullOrEmpty(Encoding) && String.Compare(Encoding, "chunked", true) == 0)
                    {
                        int buffsize = 8 * 1024;
                        byte[] buff = new byte[buffsize]; //problem 8k, in reality will be zero at the end.
                        int allread = 0;
                        while (true)
                        {
                            long buff_Length = buffsize;
                            int read;

                            try
                            {
                                // A read that throws is treated as the end of the data, and the
                                // bytes read so far are returned as the whole file.
                                read = dataStream.Read(buff, 0, (int)buff_Length);
                            }
                            catch (Exception)
                            {
                                read = 0;
                            }

                            if (read == 0)
                            {
                                break;
                            }

                            // Every read after the first allocates a new array of allread + read
                            // bytes, copies the old content in, then appends the new bytes at
                            // offset allread. For example, reads of 8192 and 100 bytes give an
                            // 8192-byte array, then an 8292-byte one with the 100 bytes at offset
                            // 8192.
                            if (result == null)
                            {
                                result = new byte[read];
                                Buffer.BlockCopy(buff, 0, result, 0, read);
                            }
                            else
                            {
                                //repair data
                                byte[] r = new byte[allread + read];
                                Buffer.BlockCopy(result, 0, r, 0, allread);

                                result = r;
                                Buffer.BlockCopy(buff, 0, result, allread, read);
                            }

                            allread += read;

                            // Chunked data has no length known in advance, so the limit is checked
                            // on the running total. Past the limit without "b", all bytes read so
                            // far are dropped and null is returned.
                            if (SizeLimit != 0 && allread > SizeLimit && String.IsNullOrEmpty(Request.Params["b"]))
                            {
                                friendlyError = "File exceeds the " + (SizeLimit / 1024).ToString() + "KB limit.";
                                result = null;
                                break;
                            }
                        }
                    }
                    else
                    {
                        // The array is sized to the advertised length and filled through a
                        // MemoryStream over it, so the copy can never write more than mLength
                        // bytes.
                        result = new byte[streamHeaders.mLength];
                        Stream dataStreamOut = new MemoryStream(result);

                        StorageUploadHelper.CopyStream(dataStream, dataStreamOut, streamHeaders.mLength);

                        dataStreamOut.Close();
                        dataStreamOut.Dispose();
                    }

                }
            }
            catch (Exception ex)
            {
                // Any exception stores its message in friendlyError. result keeps whatever array
                // it held at that moment, possibly null.
                friendlyError = ex.Message;
            }

            // Reached on every path after the up-front size check, whether the read succeeded or
            // not.
            streamHeaders.Close();
            return result;
        }


        /// <summary>
        /// Overload that drops the error text; the caller gets only the array or null.
        /// </summary>
        private byte[] DownloadFileStreamEx(System.Web.HttpRequest Request, long SizeLimit = 0, long MaxSize = 0)
        {
            String friendlyError = String.Empty;
            return DownloadFileStreamEx(Request, ref friendlyError, SizeLimit, MaxSize);
        }

        /// <summary>
        /// Like DownloadFileStream, but reads at most about MaxSize bytes, for previews that need
        /// only the start of a file. When no stream is available it returns null without setting
        /// friendlyError. Read errors are swallowed and leave no message.
        /// </summary>
        private byte[] DownloadFileStreamEx(System.Web.HttpRequest Request, ref String friendlyError, long SizeLimit = 0, long MaxSize = 0)
        {
            StreamObject streamHeaders;

            streamHeaders = StorageUploadHelper.GetDownloadStreamFromRequest(Request, null, true);

            if (streamHeaders == null || streamHeaders.mStream == null) return null;

            // Same up-front check as DownloadFileStream: the advertised length is compared with
            // SizeLimit, even though only MaxSize bytes would be read.
            if (SizeLimit != 0 && SizeLimit < streamHeaders.mLength)
            {
                String bypass = Request.Params["b"];
                if (String.IsNullOrEmpty(bypass))
                {
                    streamHeaders.Close();

                    friendlyError = "File exceeds the " + (SizeLimit / 1024).ToString() + "KB limit.";
                    return null;
                }
            }

            // As in DownloadFileStream, a chunked response with no data leaves result null.
            byte[] result = null;

            try
            {
                using (Stream dataStream = streamHeaders.mStream)
                {
                    String Encoding = streamHeaders.mEncoding;

                    if (!String.IsNullOrEmpty(Encoding) && String.Compare(Encoding, "chunked", true) == 0)
                    {
                        int buffsize = 8 * 1024;
                        byte[] buff = new byte[buffsize]; //problem 8k, in reality will be zero at the end.
                        int allread = 0;
                        while (true)
                        {
                            long buff_Length = buffsize;
                            int read;

                            try
                            {
                                // Read errors end the loop, and the bytes read so far are kept.
                                read = dataStream.Read(buff, 0, (int)buff_Length);
                            }
                            catch (Exception)
                            {
                                read = 0;
                            }

                            if (read == 0) break;

                            if (result == null)
                            {
                                result = new byte[read];
                                Buffer.BlockCopy(buff, 0, result, 0, read);
                            }
                            else
                            {
                                //repair data
                                byte[] r = new byte[allread + read];
                                Buffer.BlockCopy(result, 0, r, 0, allread);

                                result = r;
                                Buffer.BlockCopy(buff, 0, result, allread, read);
                            }

                            allread += read;
                            // Stops once the total reaches MaxSize. The final read can carry it
                            // past MaxSize by less than 8192 bytes, and that overshoot is kept.
                            if (allread >= MaxSize)
                                break;
                        }
                    }
                    else
                    {
                        // Reads min(mLength, MaxSize) bytes; for example, mLength 50000 and
                        // MaxSize 10000 give a 10000-byte array.
                        long read_allow = streamHeaders.mLength;
                        if (read_allow > MaxSize) read_allow = MaxSize;

                        result = new byte[read_allow];
                        Stream dataStreamOut = new MemoryStream(result);

                        StorageUploadHelper.CopyStream(dataStream, dataStreamOut, read_allow);

                        dataStreamOut.Close();
                        dataStreamOut.Dispose();
                    }
                }
            }
            catch (Exception)
            {
            }

            // Closed after the using block has disposed mStream, matching the order in
            // DownloadFileStream.
            streamHeaders.Close();
            return result;
        }       
    }

}
