/*
 * Serves the endpoints of the local management console. Start binds each /mmc/ path to a static
 * handler on LocalWebServer. Most handlers read input from the HttpListenerContext, call one of
 * the client's folder, lock, settings, cache or scheduler managers, and reply through
 * LocalWebServer.SendResponse with a WebResultCode and either compact JSON or a serialized
 * WebError. The stylesheet and script endpoints instead write raw text through OutputToResponse.
 * JSON request bodies go through ParsePostData, while the scheduler and sub-task endpoints read
 * the raw body text as a task ID.
 */
using System.Net;
using System.Text;
using System.IO;
using System.Collections.Concurrent;
using System.Diagnostics;
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;


namespace PelleNex
{
  /// <summary>
  /// Has only static members and no fields, so handlers keep no state of their own between
  /// requests. Each handler receives just the HttpListenerContext of one request, and every value
  /// it reports is read from the managers at that moment.
  /// </summary>
  public class MMCHandlers
  {
    /// <summary>
    /// Binds each console path to its handler through LocalWebServer.AddRequestHandler. This method
    /// is the only route table in the class, so a new endpoint needs both a handler method and a
    /// registration here. A handler whose path is not registered is never reached through this
    /// class.
    /// </summary>
    public static void Start()
    {
      // These three routes return text/css or text/javascript through OutputToResponse rather than
      // a SendResponse reply, so the page loads them as a stylesheet or script.
      LocalWebServer.AddRequestHandler("/mmc/main.css", HandleGetCCS);
      LocalWebServer.AddRequestHandler("/mmc/session.js", HandleSessionJS);
      LocalWebServer.AddRequestHandler("/mmc/branding.js", HandleBrandingJS);

      //Dashboard
      LocalWebServer.AddRequestHandler("/mmc/dashboard_info.js", HandleGetDashboardInfo);
      // The dashboard info and status routes map to handlers that reply with an empty success and
      // read no state.
      LocalWebServer.AddRequestHandler("/mmc/dashboard_status_info.js", HandleGetDashboardStatusInfo);
      LocalWebServer.AddRequestHandler("/mmc/dashboard_purge_cache.js", HandlePurgeCache);
      LocalWebServer.AddRequestHandler("/mmc/sys_info.js", HandleSysInfo);

      //Files
      LocalWebServer.AddRequestHandler("/mmc/attached_folders.js", HandleGetAttachedFolders);
      // The attached-folder actions all take a JSON body naming the folder. The GET-style list
      // route takes no body.
      LocalWebServer.AddRequestHandler("/mmc/add_attached_folder.js", HandleAddAttachedFolder);
      LocalWebServer.AddRequestHandler("/mmc/stop_attached_folder.js", HandleStopAttachedFolder);
      LocalWebServer.AddRequestHandler("/mmc/detach_folder.js", HandleDetachedFolder);

      LocalWebServer.AddRequestHandler("/mmc/excluded_folders.js", HandleGetExcludedFolders);
      LocalWebServer.AddRequestHandler("/mmc/add_excluded_folder.js", HandleAddExcludedFolder);

      // The offline-folder routes pass a folderPath in a JSON body, except the list route, which
      // reads nothing from the request.
      LocalWebServer.AddRequestHandler("/mmc/offline_folders.js", HandleGetOfflineFolders);
      LocalWebServer.AddRequestHandler("/mmc/add_offline_folder.js", HandleAddOfflineFolder);
      LocalWebServer.AddRequestHandler("/mmc/delete_offline_folder.js", HandleDeleteOfflineFolder);
      LocalWebServer.AddRequestHandler("/mmc/download_offline_folder.js", HandleDownloadOfflineFolder);

      // Locked and pending check-in lists share the FileLock output shape. Check-out and check-in
      // take a filePath in a JSON body.
      LocalWebServer.AddRequestHandler("/mmc/locked_files.js", HandleGetLockedFiles);
      LocalWebServer.AddRequestHandler("/mmc/delete_lock.js", HandleDeleteLock);
      LocalWebServer.AddRequestHandler("/mmc/pending_checkins.js", HandleGetPendingCheckinFiles);

      LocalWebServer.AddRequestHandler("/mmc/check_out.js", HandleCheckOut);
      LocalWebServer.AddRequestHandler("/mmc/check_in.js", HandleCheckIn);

      //Settings
      LocalWebServer.AddRequestHandler("/mmc/settings.js", HandleGetSettings);
      // One setting is saved per request. The name CanTrace is handled apart from policy settings
      // inside HandleSaveSetting.
      LocalWebServer.AddRequestHandler("/mmc/save_setting.js", HandleSaveSetting);

      //Activities
      LocalWebServer.AddRequestHandler("/mmc/sync_status.js", HandleGetSyncStatus);
      // The handler name HandlePasuSync is spelled as it stands, and this route reaches it.
      LocalWebServer.AddRequestHandler("/mmc/pause_sync.js", HandlePasuSync);
      LocalWebServer.AddRequestHandler("/mmc/resume_sync.js", HandleResumeSync);
      LocalWebServer.AddRequestHandler("/mmc/startnow_sync.js", HandleStartNowSync);
      // This path has no .js suffix and reaches HandleGetSystemTaskSummary, the overall progress
      // view of the system sync task. It is distinct from /mmc/subtasks_summary.js, which maps to
      // HandleGetSubTasksSummary and counts sub-task states for a task ID sent in the body.
      LocalWebServer.AddRequestHandler("/mmc/get_subtasks_summary", HandleGetSystemTaskSummary);

      //schedule tasks
      LocalWebServer.AddRequestHandler("/mmc/refresh_scheduled_tasks.js", HandleGetScheduledTasks);
      LocalWebServer.AddRequestHandler("/mmc/start_scheduled_task.js", HandleStartScheduledTask);
      LocalWebServer.AddRequestHandler("/mmc/pause_scheduled_task.js", HandlePauseScheduledTask);
      LocalWebServer.AddRequestHandler("/mmc/resume_scheduled_task.js", HandleResumeScheduledTask);
      LocalWebServer.AddRequestHandler("/mmc/subtasks_summary.js", HandleGetSubTasksSummary);
      LocalWebServer.AddRequestHandler("/mmc/running_subtasks.js", HandleGetRunningSubTasks);
      LocalWebServer.AddRequestHandler("/mmc/pending_subtasks.js", HandleGetPendingSubTasks);
      LocalWebServer.AddRequestHandler("/mmc/failed_subtasks.js", HandleGetFailedSubTasks);
      LocalWebServer.AddRequestHandler("/mmc/delete_subtask.js", HandleDeleteSubtask);
    }

    /// <summary>
    /// Builds the console stylesheet from the product colour. A six-character hex string is split
    /// into two-digit red, green and blue parts, and each part is parsed in base 16. The resulting
    /// "r,g,b" triple is then placed into rgba() rules at fixed opacities for the background,
    /// border, text, hover/focus, button and inset-shadow classes.
    /// </summary>
    private static void HandleGetCCS(HttpListenerContext context)
    {
      string r = "";
      string g = "";
      string b = "";
      string color = ""; 


      // get from constant define first
      string productColor = BrandingMgrBase.ProductColodCode;
      // A null colour keeps the empty string, which the length check below replaces with the
      // default.
      if (productColor != null)
      {
        color = productColor;
      }

      // if still cannot get
      if (color.Length != 6)
      {
        color = "0063b1";
      }

      // The chosen colour is traced so a wrong brand colour can be spotted in the trace output.
      System.Diagnostics.Trace.WriteLine("[cshell][websvr]HandleGetCCS:"+color);

      // Example: "ff8000" gives r="ff", g="80" and b="00". These parse to 255, 128 and 0, so rgb
      // becomes "255,128,0".
      r = color.Substring(0, 2);
      g = color.Substring(2, 2);
      b = color.Substring(4, 2);

      // The {0:0} format prints each byte as a plain integer without decimals, which is the form
      // rgba() accepts for its colour channels.
      string rgb = String.Format("{0:0},{1:0},{2:0}", Convert.ToByte(r, 16), Convert.ToByte(g, 16), Convert.ToByte(b, 16));

      StringBuilder strResult = new StringBuilder();

      // Each class suffix names the alpha it uses: mainbgcolor50 uses 0.50, mainbgcolor8 uses
      // 0.08, and the unsuffixed class is fully opaque. The trailing \n\n only adds blank lines
      // between the groups.
      strResult.AppendLine(".mainbgcolor {  background-color: rgba(" + rgb + ",1) !important;}");
      strResult.AppendLine(".mainbgcolor98 {  background-color: rgba(" + rgb + ",0.98) !important;}");

      strResult.AppendLine(".mainbgcolor75 {  background-color: rgba(" + rgb + ",0.75) !important;}");
      strResult.AppendLine(".mainbgcolor64 {  background-color: rgba(" + rgb + ",0.64) !important;}");
      strResult.AppendLine(".mainbgcolor50 {  background-color: rgba(" + rgb + ",0.50) !important;}");
      strResult.AppendLine(".mainbgcolor32 {  background-color: rgba(" + rgb + ",0.32) !important;}");
      strResult.AppendLine(".mainbgcolor16 {  background-color: rgba(" + rgb + ",0.16) !important;}");
      strResult.AppendLine(".mainbgcolor10 {  background-color: rgba(" + rgb + ",0.10) !important;}");
      strResult.AppendLine(".mainbgcolor8 {  background-color: rgba(" + rgb + ",0.08) !important;}");
      strResult.AppendLine(".mainbgcolor2 {  background-color: rgba(" + rgb + ",0.02) !important;}\n\n");

      // Border classes follow the same alpha steps as the background ones, except that no 10
      // variant exists here.
      strResult.AppendLine(".mainbordercolor {  border-color: rgba(" + rgb + ",1) !important;}");
      strResult.AppendLine(".mainbordercolor98 {  border-color: rgba(" + rgb + ",0.98) !important;}");

      strResult.AppendLine(".mainbordercolor75 {  border-color: rgba(" + rgb + ",0.75) !important;}");
      strResult.AppendLine(".mainbordercolor64 {  border-color: rgba(" + rgb + ",0.64) !important;}");
      strResult.AppendLine(".mainbordercolor50 {  border-color: rgba(" + rgb + ",0.50) !important;}");
      strResult.AppendLine(".mainbordercolor32 {  border-color: rgba(" + rgb + ",0.32) !important;}");
      strResult.AppendLine(".mainbordercolor16 {  border-color: rgba(" + rgb + ",0.16) !important;}");
      strResult.AppendLine(".mainbordercolor8 {  border-color: rgba(" + rgb + ",0.08) !important;}");
      strResult.AppendLine(".mainbordercolor2 {  border-color: rgba(" + rgb + ",0.02) !important;}\n\n");

      // Text colour classes use the same alpha steps as the border classes.
      strResult.AppendLine(".maintextcolor {  color: rgba(" + rgb + ",1) !important;}");
      strResult.AppendLine(".maintextcolor98 {  color: rgba(" + rgb + ",0.98) !important;}");

      strResult.AppendLine(".maintextcolor75 {  color: rgba(" + rgb + ",0.75) !important;}");
      strResult.AppendLine(".maintextcolor64 {  color: rgba(" + rgb + ",0.64) !important;}");
      strResult.AppendLine(".maintextcolor50 {  color: rgba(" + rgb + ",0.50) !important;}");
      strResult.AppendLine(".maintextcolor32 {  color: rgba(" + rgb + ",0.32) !important;}");
      strResult.AppendLine(".maintextcolor16 {  color: rgba(" + rgb + ",0.16) !important;}");
      strResult.AppendLine(".maintextcolor8 {  color: rgba(" + rgb + ",0.08) !important;}");
      strResult.AppendLine(".maintextcolor2 {  color: rgba(" + rgb + ",0.02) !important;}");


      // These rules apply only while the element is hovered or focused. The 40 variants use alpha
      // 0.40, a level that none of the plain classes above produce.
      strResult.AppendLine(".mainbgcolor10onhover:hover {  background-color: rgba(" + rgb + ",0.10) !important;}");
      strResult.AppendLine(".mainbgcolor10onfocus:focus {  background-color: rgba(" + rgb + ",0.10) !important;}");
      strResult.AppendLine(".mainbordercolor40onhover:hover {  border-color: rgba(" + rgb + ",0.40) !important;}");
      strResult.AppendLine(".mainbordercolor40onfocus:focus {  border-color: rgba(" + rgb + ",0.40) !important;}");
      strResult.AppendLine(".mainborderbottomcolor40onhover:hover {  border-bottom-color: rgba(" + rgb + ",0.40) !important;}");
      strResult.AppendLine(".mainborderbottomcolor40onfocus:focus {  border-bottom-color: rgba(" + rgb + ",0.40) !important;}");
      strResult.AppendLine(".mainborderbottomcoloronhover:hover {  border-bottom-color: rgba(" + rgb + ",1) !important;}");
      strResult.AppendLine(".maintextcolor50onhover:hover {  color: rgba(" + rgb + ",0.50) !important;}");
      strResult.AppendLine(".maintextcolor50onfocus:focus {  color: rgba(" + rgb + ",0.50) !important;}"); 

      // This is the one rule that does not use the product colour. It only sets the sidebar font
      // weight.
      strResult.AppendLine(".sidebarfontwt {  font-weight: 400 !important;}");

      // The button shows the product colour as text on a white background.
      strResult.AppendLine(".gladbtn {  color: rgba(" + rgb + ",1) !important; background-color:white;}");

      // The inset shadow is repeated with the -webkit- and -moz- prefixes, so browsers that only
      // know a prefixed property draw the same 1px inner outline at alpha 0.15.
      strResult.AppendLine(".insideboxshadowmaincolor {-webkit-box-shadow:inset 0px 0px 0px 1px rgba("+ rgb + ",0.15);-moz-box-shadow:inset 0px 0px 0px 1px rgba("+ rgb + ",0.15);box-shadow:inset 0px 0px 0px 1px rgba("+ rgb + ",0.15);}");
      strResult = strResult.Replace("{0}", rgb);

      // Sent as text/css so the browser applies it as a stylesheet.
      OutputToResponse(context, "text/css", strResult.ToString());
    }



    //Branding
    private static void HandleBrandingJS(HttpListenerContext context)
    {
      // Emits a script that declares global variables for the page. These are the access point,
      // the session user name, the product name, and login and logout titles built from the
      // product name. Every value is read at request time, so reloading the script picks up a
      // changed session or branding.
      StringBuilder sb = new StringBuilder();
      sb.AppendLine("var accesspoint=\"" + ClientCtrl.AccessPoint + "\";");
      sb.AppendLine("var username=\"" + ClientCtrl.SessionUserName + "\";");
      sb.AppendLine("var productname=\"" + BrandingMgrBase.ProductName + "\";");
      sb.AppendLine("var logintitle=\"Log in to " + BrandingMgrBase.ProductName + "\";");
      sb.AppendLine("var logouttitle=\"Logging out of " + BrandingMgrBase.ProductName + "\";");

      OutputToResponse(context, "text/javascript", sb.ToString());
    }

    private static void HandleSessionJS(HttpListenerContext context)
    {
      // Emits the session globals as script. It declares the same accesspoint and username
      // variables as the branding script, plus instanceId and userId from ClientCtrl.
      StringBuilder sb = new StringBuilder();
      sb.AppendLine("var accesspoint=\"" + ClientCtrl.AccessPoint + "\";");
      sb.AppendLine("var username=\"" + ClientCtrl.SessionUserName + "\";");
      sb.AppendLine("var instanceId=\"" + ClientCtrl.InstanceId + "\";");
      sb.AppendLine("var userId=\"" + ClientCtrl.SessionUserId + "\";");
      OutputToResponse(context, "text/javascript", sb.ToString());
    }

    private static string SanitizeForOutput(string str)
    {
      if (str == null) return "";

      str = str.Replace("\"", "&quot;");
      str = str.Replace("\r", "\n");
      str = str.Replace("\n", " ");
      str = str.Replace("<", "&lt;");
      str = str.Replace(">", "&gt;");
      return str;
    }

    /// <summary>
    /// Writes a whole text body in one call. ContentLength64 is set from the UTF-8 byte count, not
    /// the string length, because non-ASCII characters take several bytes; for example, "é" is one
    /// char but two bytes. Closing the output stream completes the response, so nothing more can be
    /// written to this context afterwards.
    /// </summary>
    public static void OutputToResponse(HttpListenerContext context, string mimeType, string str)
    {
      HttpListenerResponse response = context.Response;
      byte[] buffer = System.Text.Encoding.UTF8.GetBytes(str);
      response.ContentType = mimeType;
      response.ContentLength64 = buffer.Length;
      System.IO.Stream output = response.OutputStream;
      output.Write(buffer, 0, buffer.Length);
      output.Close();
    }

    //Dashboard
    private static void HandleGetDashboardInfo(HttpListenerContext context)
    {
      // Replies with success and an empty WebError, and reads nothing from the request or from any
      // dashboard state.
      LocalWebServer.SendResponse(context, WebResultCode.Success, new WebError().ToString());
    }

    private static void HandleGetDashboardStatusInfo(HttpListenerContext context)
    {
      // Sends the same empty success reply as the dashboard info endpoint.
      LocalWebServer.SendResponse(context, WebResultCode.Success, new WebError().ToString());
    }

    /// <summary>
    /// Empties the local cache through ClientFileSystem.PurgeCache. Any exception is traced with
    /// its full text, and only its message is returned to the page in a WebError marked Fail.
    /// </summary>
    private static void HandlePurgeCache(HttpListenerContext context)
    {
      GTrace.TraceI("[websvr]HandlePurgeCache");

      try
      {
        ClientFileSystem.PurgeCache();
        // The success body is an empty string rather than a serialized WebError, unlike the
        // placeholder endpoints above.
        LocalWebServer.SendResponse(context, WebResultCode.Success, "");
      }
      catch (Exception e)
      {
        GTrace.TraceE("[websvr][HandlePurgeCache]ex:" + e.ToString());
        LocalWebServer.SendResponse(context, WebResultCode.Fail, new WebError(e.Message).ToString());
      }
    }

    //Files - Attached Folder
    private static void HandleAddAttachedFolder(HttpListenerContext context)
    {
      // Expects a JSON body with the keys cloudName and folderPath. If a key is missing, json[...]
      // yields null and ToString throws; the catch below then reports Fail with the exception
      // message.
      WebError err = new WebError();
      try
      {
        HttpListenerRequest request = context.Request;
        if (request.HasEntityBody)
        {
          JObject json = ParsePostData(request);
          string path = json["cloudName"].ToString();
          string local_path = json["folderPath"].ToString();

          GTrace.TraceI("[websvr]HandleAddAttachedFolder: " + path + "," + local_path);

          // Access is checked before the manager is called, so a local folder the client cannot
          // reach is refused without touching the attached-folder list.
          if (!LocalOSFileSys.HasFolderAccess(local_path))
          {
            err.Message = "Failed to access the folder, please check permissions.";
            LocalWebServer.SendResponse(context, WebResultCode.Fail, err.ToString());
            return;
          }

          // The manager reports failure through a WOSRESULT rather than an exception. Its Reason
          // is passed to the page unchanged as the WebError message.
          WOSRESULT ret = AttachedFolderMgr.AddNewAttachedFoler(path, local_path);

          if (ret.Success)
          {
            err.Message = "";
            LocalWebServer.SendResponse(context, WebResultCode.Success, err.ToString());
          }
          else
          {
            err.Message = ret.Reason;
            LocalWebServer.SendResponse(context, WebResultCode.Fail, err.ToString());
          }
        }
        else
        {
          // HasEntityBody is false for a request without a body, so this branch never calls
          // ParsePostData.
          err.Message = "Missing folder name and path";
          LocalWebServer.SendResponse(context, WebResultCode.Fail, err.ToString());
        }
      }
      catch (Exception e)
      {
        GTrace.TraceE("[websvr][HandleAddAttachedFolder]ex:" + e.ToString());
        err.Message = e.Message;
        LocalWebServer.SendResponse(context, WebResultCode.Fail, err.ToString());
      }
    }

    /// <summary>
    /// Returns the attached-folder collection as compact JSON. When the collection is empty, the
    /// reply is an empty WebError rather than "[]", so the page must accept either shape. This
    /// method has no try block, so an exception from the Count read or from serialization leaves
    /// this method.
    /// </summary>
    private static void HandleGetAttachedFolders(HttpListenerContext context)
    {
      WebError err;
      if (AttachedFolderMgr.AttachedFolders.Count == 0)
      {
        GTrace.TraceI("[websvr]HandleGetAttachedFolders:empty");
        err = new WebError();
        err.Message = "";
        LocalWebServer.SendResponse(context, WebResultCode.Success, err.ToString());
        return;
      }

      string jsonResponse = JsonConvert.SerializeObject(AttachedFolderMgr.AttachedFolders, Formatting.None);
      GTrace.TraceI("[websvr]HandleGetAttachedFolders:jsonResponse: " + jsonResponse);
      LocalWebServer.SendResponse(context, WebResultCode.Success, jsonResponse);
    }

    /// <summary>
    /// Detaches the folder named by folderName in the JSON body. Success and failure are both
    /// traced, and the manager's Reason is sent back on failure.
    /// </summary>
    private static void HandleDetachedFolder(HttpListenerContext context)
    {
      WebError err = new WebError();

      try
      {
        HttpListenerRequest request = context.Request;

        if (request.HasEntityBody)
        {
          JObject json = ParsePostData(request);
          string name = json["folderName"].ToString();

          WOSRESULT ret = AttachedFolderMgr.DetachFolder(name);

          if (ret.Success)
          {
            GTrace.TraceI("[websvr][HandleDetachedFolder]" + name + ", succeed");

            err.Message = "";
            LocalWebServer.SendResponse(context, WebResultCode.Success, err.ToString());
          }
          else
          {
            GTrace.TraceE("[websvr][HandleDetachedFolder]" + name + ", failed:" + ret.Reason);

            err.Message = ret.Reason;
            LocalWebServer.SendResponse(context, WebResultCode.Fail, err.ToString());
          }
        }
        else
        {
          err.Message = "Missing folder name";
          LocalWebServer.SendResponse(context, WebResultCode.Fail, err.ToString());
        }
      }
      catch (Exception e)
      {
        GTrace.TraceE("[websvr][HandleDetachedFolder]ex:" + e.ToString());
        err.Message = e.Message;
        LocalWebServer.SendResponse(context, WebResultCode.Fail, err.ToString());
      }
    }

    /// <summary>
    /// Uses the same request shape and replies as HandleDetachedFolder, but calls
    /// StopSyncAttachFolder, which leaves the folder attached.
    /// </summary>
    private static void HandleStopAttachedFolder(HttpListenerContext context)
    {
      WebError err = new WebError();

      try
      {
        HttpListenerRequest request = context.Request;

        if (request.HasEntityBody)
        {
          JObject json = ParsePostData(request);
          string name = json["folderName"].ToString();

          WOSRESULT ret = AttachedFolderMgr.StopSyncAttachFolder(name);

          if (ret.Success)
          {
            GTrace.TraceI("[websvr][HandleStopAttachedFolder]" + name + ", succeed");

            err.Message = "";
            LocalWebServer.SendResponse(context, WebResultCode.Success, err.ToString());
          }
          else
          {
            GTrace.TraceE("[websvr][HandleStopAttachedFolder]" + name + ", failed:" + ret.Reason);
            err.Message = ret.Reason;
            LocalWebServer.SendResponse(context, WebResultCode.Fail, err.ToString());
          }
        }
        else
        {
          err.Message = "Missing folder name";
          LocalWebServer.SendResponse(context, WebResultCode.Fail, err.ToString());
        }
      }
      catch (Exception e)
      {
        GTrace.TraceE("[websvr][HandleStopAttachedFolder]ex:" + e.ToString());
        err.Message = e.Message;
        LocalWebServer.SendResponse(context, WebResultCode.Fail, err.ToString());
      }
    }

    //Files - Excluded Folder
    private static void HandleAddExcludedFolder(HttpListenerContext context)
    {
      // Replies with success and an empty WebError without reading the request body or changing
      // any exclusion list.
      LocalWebServer.SendResponse(context, WebResultCode.Success, new WebError().ToString());
    }

    private static void HandleGetExcludedFolders(HttpListenerContext context)
    {
      // Replies with success and an empty WebError, the same reply the excluded-folders list gives
      // when it is empty.
      LocalWebServer.SendResponse(context, WebResultCode.Success, new WebError().ToString());
    }

    //Files - Offline Folder
    private static void HandleGetOfflineFolders(HttpListenerContext context)
    {
      // Reads the offline-folder list from FileSysDB. A database exception is only traced, which
      // leaves container as the empty list created above, so the client still receives success
      // with an empty WebError.
      GTrace.TraceI("[websvr]HandleGetOfflineFolders");

      List<user.NamedValue> container = new List<user.NamedValue>();

      try
      {
        container = FileSysDB.GetOfflineFolders();
      }
      catch (Exception e)
      {
        GTrace.TraceE("[websvr]HandleGetOfflineFolders: ex: " + e.ToString());
      }

      // A null list and an empty list both mean that no folder is marked offline.
      if (container == null || (container != null && container.Count == 0))
      {
        LocalWebServer.SendResponse(context, WebResultCode.Success, new WebError().ToString());
      }
      else
      {
        List<user.NamedValue> orderByData = new List<user.NamedValue>();
        // Sorted by Name with OrderBy, which uses the default culture-aware string comparison and
        // keeps the database order for equal names.
        orderByData = container.OrderBy(o => o.Name).ToList();
        string jsonResponse = JsonConvert.SerializeObject(orderByData, Formatting.None);
        GTrace.TraceI("[websvr]HandleGetOfflineFolders:jsonResponse: " + jsonResponse);

        LocalWebServer.SendResponse(context, WebResultCode.Success, JsonConvert.SerializeObject(orderByData, Formatting.None));
      }
    }

    private static void HandleAddOfflineFolder(HttpListenerContext context)
    {
      // Marks the folder offline in FileSysDB with flag 1. Only when that update succeeds does it
      // queue a sync item to fetch the folder's content. A tray notification reports either
      // outcome.
      GTrace.TraceI("[websvr]HandleAddOfflineFolder");
      WebError err = new WebError();

      try
      {
        HttpListenerRequest request = context.Request;

        if (request.HasEntityBody)
        {
          JObject json = ParsePostData(request);
          // folderPath is used as is, both as the database key and as the sync item's path.
          string path = json["folderPath"].ToString();

          // The database flag is set first, so a failed update never queues a download for a
          // folder the database does not mark offline.
          if (FileSysDB.UpdateItemOfflineflag(path, 1))
          {
            // The item starts at the folder itself, with OfflineParent equal to ItemPath, so
            // everything fetched under it is tied back to this offline root.
            ClientFileSystem.mOfflineMonitor.AddSyncItem(new SyncItem()
            {
              ItemPath = path,
              IsFolder = true, // can only do folder level
              IncludeSubtree = true, // always send one layer... let punit replace
              OfflineParent = path,
              ShowProgress = true
            });
            WebUICmdCenter.SysTrayNotify("Offline available enabled", path, true);
            LocalWebServer.SendResponse(context, WebResultCode.Success, "");
          }
          else
          {
            WebUICmdCenter.SysTrayNotify("Failed", "Unable to allow Offline Folder access for " + path, true);
            err.Message = "Failed to enable Offline Folder access";
            LocalWebServer.SendResponse(context, WebResultCode.Fail, err.ToString());
          }
        }
        else
        {
          err.Message = "Missing offline folder name";
          LocalWebServer.SendResponse(context, WebResultCode.Fail, err.ToString());
        }
      }
      catch (Exception e)
      {
        GTrace.TraceE("[websvr][HandleAddOfflineFolder]ex: " + e.ToString());
        err.Message = e.Message;
        LocalWebServer.SendResponse(context, WebResultCode.Fail, err.ToString());
      }
    }

    private static void HandleDeleteOfflineFolder(HttpListenerContext context)
    {
      // Reverses the add. It clears the flag to 0, then removes the WOSSettings entry keyed
      // "Offline;" plus the path; for path C:\Docs the key is "Offline;C:\Docs". No sync item is
      // queued or removed here.
      GTrace.TraceI("[websvr]HandleDeleteOfflineFolder");
      WebError err = new WebError();

      try
      {
        HttpListenerRequest request = context.Request;

        if (request.HasEntityBody)
        {
          JObject json = ParsePostData(request);
          string path = json["folderPath"].ToString();

          if (FileSysDB.UpdateItemOfflineflag(path, 0))
          {
            WebUICmdCenter.SysTrayNotify("Offline available disabled", path, true);
            // Runs only after the database update succeeds, so a failed update leaves the setting
            // in place.
            WOSSettings.Delete("Offline;" + path);
            LocalWebServer.SendResponse(context, WebResultCode.Success, "");
          }
          else
          {
            WebUICmdCenter.SysTrayNotify("Failed", "Unable to remove Offline Folder access for " + path, true);
            err.Message = "Failed to remove Offline Folder access";
            LocalWebServer.SendResponse(context, WebResultCode.Fail, err.ToString());
          }
        }
        else
        {
          err.Message = "Missing offline folder name";
          LocalWebServer.SendResponse(context, WebResultCode.Fail, err.ToString());
        }
      }
      catch (Exception e)
      {
        GTrace.TraceE("[websvr][HandleDeleteOfflineFolder]ex: " + e.ToString());
        err.Message = e.Message;
        LocalWebServer.SendResponse(context, WebResultCode.Fail, err.ToString());
      }
    }

    private static void HandleDownloadOfflineFolder(HttpListenerContext context)
    {
      // Queues the same sync item as HandleAddOfflineFolder, but does not change the database flag
      // and shows no tray notice. The folder's offline state therefore stays as it was while its
      // content is fetched.
      GTrace.TraceI("[websvr]HandleDownloadOfflineFolder");
      WebError err = new WebError();

      try
      {
        HttpListenerRequest request = context.Request;

        if (request.HasEntityBody)
        {
          JObject json = ParsePostData(request);
          string path = json["folderPath"].ToString();
          ClientFileSystem.mOfflineMonitor.AddSyncItem(new SyncItem()
          {
            ItemPath = path,
            IsFolder = true, // can only do folder level
            IncludeSubtree = true, // always send one layer... let punit replace
            OfflineParent = path,
            ShowProgress = true
          });
          LocalWebServer.SendResponse(context, WebResultCode.Success, "");
        }
        else
        {
          err.Message = "Missing offline folder name";
          LocalWebServer.SendResponse(context, WebResultCode.Fail, err.ToString());
        }

      }
      catch (Exception e)
      {
        GTrace.TraceE("[websvr][HandleDownloadOfflineFolder]ex: " + e.ToString());
        err.Message = e.Message;
        LocalWebServer.SendResponse(context, WebResultCode.Fail, err.ToString());
      }
    }

    //Files - Locked Files
    private static void HandleGetLockedFiles(HttpListenerContext context)
    {
      // Converts each CloudFileLock into a FileLock for the page. Each entry holds the cloud path,
      // an icon code derived from the file extension, and the lock's age in whole minutes.
      GTrace.TraceI("[websvr]HandleGetLockedFiles");
      // The list is read before the try block, so an exception from LockedFileList itself is not
      // caught by this handler.
      System.Collections.Generic.List<CloudFileLock> lockedFiles = CloudFileLockMgr.LockedFileList;
      WebError err = new WebError();

      try
      {
        // An empty or null lock list replies with an empty WebError, not a JSON array.
        if (lockedFiles == null || lockedFiles.Count == 0)
        {
          err.Message = "";
          LocalWebServer.SendResponse(context, WebResultCode.Success, err.ToString());
        }
        else
        {
          List<FileLock> container = new List<FileLock>();

          foreach (CloudFileLock cLock in lockedFiles)
          {
            FileLock item = new FileLock();
            item.FileUri = cLock.CloudFilePath;
            // Path.GetExtension returns the dot and suffix, such as ".docx", or an empty string
            // when the path has none. FileIcon maps that text to the IconCode sent as FileExt.
            FileIcon fIcon = new FileIcon(Path.GetExtension(item.FileUri));
            item.FileExt = fIcon.IconCode;
            // The cast truncates: a lock created 2.9 minutes ago reports 2, and one under a minute
            // old reports 0. The subtraction uses local DateTime.Now, so it assumes CreationTime
            // is on the same local clock.
            item.LockedMinutesAgo = (int)(DateTime.Now - cLock.CreationTime).TotalMinutes;
            container.Add(item);
          }

          string jsonResponse = JsonConvert.SerializeObject(container, Formatting.None);
          GTrace.TraceI("[websvr][HandleGetLockedFiles]jsonResponse:" + jsonResponse);
          LocalWebServer.SendResponse(context, WebResultCode.Success, jsonResponse);
        }

      }
      catch (Exception e)
      {
        GTrace.TraceE("[websvr][HandleGetLockedFiles]ex:" + e.ToString());
        err.Message = e.Message;
        LocalWebServer.SendResponse(context, WebResultCode.Fail, err.ToString());
      }
    }

    private static void HandleDeleteLock(HttpListenerContext context)
    {
      // Replies with success and an empty WebError without reading which lock to remove.
      LocalWebServer.SendResponse(context, WebResultCode.Success, new WebError().ToString());
    }

    private static void HandleGetPendingCheckinFiles(HttpListenerContext context)
    {
      // Lists the files awaiting check-in, reusing FileLock as the output shape with only FileUri
      // and FileExt set. Unlike the locked-files endpoint, an empty or null list replies with
      // "[]", a JSON array, instead of an empty WebError.
      GTrace.TraceI("[websvr]HandleGetPendingCheckinFiles");
      // The list is fetched before the try block, so an exception from GetAllPendingCheckinFiles
      // is not caught here.
      System.Collections.Generic.List<PendingCheckinFile> pendingCheckinFiles = PendingCheckInMgr.GetAllPendingCheckinFiles();
      WebError err = new WebError();

      try
      {
        if (pendingCheckinFiles == null || pendingCheckinFiles.Count == 0)
        {
          GTrace.TraceI("[websvr][HandleGetPendingCheckinFiles] No Checked Out files");
          LocalWebServer.SendResponse(context, WebResultCode.Success, "[]");
        }
        else
        {
          List<FileLock> container = new List<FileLock>();

          foreach (PendingCheckinFile cIn in pendingCheckinFiles)
          {
            FileLock item = new FileLock();
            item.FileUri = cIn.FileUri;
            FileIcon fIcon = new FileIcon(Path.GetExtension(item.FileUri));
            item.FileExt = fIcon.IconCode;
            container.Add(item);
          }

          string jsonResponse = JsonConvert.SerializeObject(container, Formatting.None);
          GTrace.TraceI("[websvr][HandleGetPendingCheckinFiles]jsonResponse:" + jsonResponse);
          LocalWebServer.SendResponse(context, WebResultCode.Success, jsonResponse);
        }

      }
      catch (Exception e)
      {
        GTrace.TraceE("[websvr][HandleGetPendingCheckinFiles]ex:" + e.ToString());
        err.Message = e.Message;
        LocalWebServer.SendResponse(context, WebResultCode.Fail, err.ToString());
      }

    }

    private static void HandleCheckOut(HttpListenerContext context)
    {
      // Checks out the file named by filePath in the JSON body through
      // PendingCheckInMgr.CheckoutFile. Success sends an empty body, and failure sends the
      // manager's Reason in a WebError.
      WebError err = new WebError();

      try
      {
        HttpListenerRequest request = context.Request;
        if (request.HasEntityBody)
        {
          JObject json = ParsePostData(request);
          string name = json["filePath"].ToString();

          WOSRESULT ret = PendingCheckInMgr.CheckoutFile(name);

          if (ret.Success)
          {
            GTrace.TraceI("[websvr][HandleCheckOut] " + name + ", succeed");
            LocalWebServer.SendResponse(context, WebResultCode.Success, "");
          }
          else
          {
            GTrace.TraceE("[websvr][HandleCheckOut] " + name + ", failed: " + ret.Reason);
            err.Message = ret.Reason;
            LocalWebServer.SendResponse(context, WebResultCode.Fail, err.ToString());
          }
        }
        else
        {
          err.Message = "Missing file name";
          LocalWebServer.SendResponse(context, WebResultCode.Fail, err.ToString());
        }
      }
      catch (Exception e)
      {
        GTrace.TraceE("[websvr][HandleCheckOut]ex: " + e.ToString());
        err.Message = e.Message;
        LocalWebServer.SendResponse(context, WebResultCode.Fail, err.ToString());
      }
    }

    private static void HandleCheckIn(HttpListenerContext context)
    {
      // Mirrors HandleCheckOut but calls CheckinFile. The two share the same request shape and the
      // same replies.
      WebError err = new WebError();

      try
      {
        HttpListenerRequest request = context.Request;
        if (request.HasEntityBody)
        {
          JObject json = ParsePostData(request);
          string name = json["filePath"].ToString();

          WOSRESULT ret = PendingCheckInMgr.CheckinFile(name);

          if (ret.Success)
          {
            GTrace.TraceI("[websvr][HandleCheckIn] " + name + ", succeed");
            LocalWebServer.SendResponse(context, WebResultCode.Success, "");
          }
          else
          {
            GTrace.TraceE("[websvr][HandleCheckIn] " + name + ", failed: " + ret.Reason);
            err.Message = ret.Reason;
            LocalWebServer.SendResponse(context, WebResultCode.Fail, err.ToString());
          }
        }
        else
        {
          err.Message = "Missing file name";
          LocalWebServer.SendResponse(context, WebResultCode.Fail, err.ToString());
        }
      }
      catch (Exception e)
      {
        GTrace.TraceE("[websvr][HandleCheckIn]ex: " + e.ToString());
        err.Message = e.Message;
        LocalWebServer.SendResponse(context, WebResultCode.Fail, err.ToString());
      }
    }

    //common helper
    private static JObject ParsePostData(HttpListenerRequest request)
    {
      // Reads the whole body using the request's declared ContentEncoding and parses it as a JSON
      // object. Both the stream and the reader are disposed here, so the body cannot be read a
      // second time. Invalid JSON, or a body that is not a JSON object, makes JObject.Parse throw,
      // which the callers that have a try block turn into a Fail reply.
      String buf = "";
      using (Stream body = request.InputStream)
      {
        using (var reader = new System.IO.StreamReader(body, request.ContentEncoding))
        {
          buf = reader.ReadToEnd();
        }
      }
      return JObject.Parse(buf);
    }

    //Settings
    private static void HandleSaveSetting(HttpListenerContext context)
    {
      // Saves one setting from a JSON body with the keys name and value. The value is trimmed, so
      // " 30 " is stored as "30". This method has no try block, so a parse error or a missing key
      // is not caught here.
      HttpListenerRequest request = context.Request;
      if (request.HasEntityBody)
      {
        user.Result result = new user.Result();
        JObject json = ParsePostData(request);
        string name = json["name"].ToString();
        string value = json["value"].ToString().Trim();
        WebResultCode code = WebResultCode.Success;

        // Name and value are traced through System.Diagnostics.Trace rather than GTrace, so they
        // are written even when GTrace debug tracing is off.
        System.Diagnostics.Trace.WriteLine("[cshell][websvr]HandleSaveSetting: json.name: " + name);
        System.Diagnostics.Trace.WriteLine("[cshell][websvr]HandleSaveSetting: json.value: " + value);

        // CanTrace is not a policy setting. It toggles debug tracing through GTrace, and a
        // successful toggle shows a tray notice built from the new mTraceEnabled state.
        if (name != "CanTrace")
        {
          result = ClientPolicySettings.SetPolicySetting(name, value);
        }
        else
        {
          result = GTrace.ToggleDebugTrace(value);
          if (result.Success)
          {
            WebUICmdCenter.SysTrayNotify("Trace", "Debug traces " + (GTrace.mTraceEnabled ? "enabled" : "disabled"), true);
          }
        }

        // A null result counts as failure. The body is an empty WebError whatever the outcome, so
        // only the code tells the page whether the save worked. The download progress bar is
        // cleared only after a successful save of HideDownloadTrack with the exact, case-sensitive
        // value "True".
        if (result == null || (result != null && !result.Success))
        {
          code = WebResultCode.Fail;
        }
        else if (name == "HideDownloadTrack" && value == "True")
        {
          // to clear the progress bar
          WebUICmdCenter.AddWebUICmd("downprogress", "done", "", "");
        }

        LocalWebServer.SendResponse(context, code, new WebError().ToString());
      }
    }

    private static void HandleGetSettings(HttpListenerContext context)
    {
      // Returns the device policy settings as a JSON array of NamedValue, with a CanTrace entry
      // appended from the current trace state. An exception while reading the policies is traced
      // and then handled like an empty list.
      System.Diagnostics.Trace.WriteLine("[cshell][websvr]HandleGetSettings");

      user.MetaResult metaResult = new user.MetaResult();

      try
      {
        metaResult = ClientPolicySettings.GetDevicePolicySettings();
      }
      catch (Exception e)
      {
        GTrace.TraceE("[cshell][websvr]HandleGetSettings:ex: " + e.ToString());
      }

      // With no policies, the reply is an empty WebError, so CanTrace is not reported in that
      // case.
      if (metaResult == null || (metaResult != null && (metaResult.MetaList == null || metaResult.MetaList.Count == 0)))
      {
        LocalWebServer.SendResponse(context, WebResultCode.Success, new WebError().ToString());
        return;
      }
      // The items are copied into a new list so the extra CanTrace entry is not added to the
      // MetaList returned by ClientPolicySettings.
      List<user.NamedValue> container = new List<user.NamedValue>();

      foreach (user.NamedValue item in metaResult.MetaList)
      {
        container.Add(item);
      }

      // better be at end of list
      user.NamedValue oValue = new user.NamedValue("CanTrace", GTrace.IsTraceEnabled().ToString());
      container.Add(oValue);

      string jsonResponse = JsonConvert.SerializeObject(container, Formatting.None);
      GTrace.TraceI("[websvr][HandleGetSettings]jsonResponse:" + jsonResponse);

      LocalWebServer.SendResponse(context, WebResultCode.Success, jsonResponse);
    }

    //Activities
    private static void HandleGetScheduledTasks(HttpListenerContext context)
    {
      try
      {
        // A null task list is replaced by an empty one, so a successful reply is a JSON array,
        // "[]" when there are no tasks.
        List<WOSCheduledTask> otherTask = TaskScheduler.GetScheduleTasks();

        if (otherTask == null)
        {
          otherTask = new List<WOSCheduledTask>();
        }
        string jsonResponse = JsonConvert.SerializeObject(otherTask, Formatting.None);
        GTrace.TraceI("[websvr][HandleGetScheduledTasks]jsonResponse:" + jsonResponse);
        LocalWebServer.SendResponse(context, WebResultCode.Success, jsonResponse);
      }
      catch (Exception e)
      {
        GTrace.TraceE("[websvr][HandleGetScheduledTasks][Full]" + e);
      }
    }

    private static void HandleResumeScheduledTask(HttpListenerContext context)
    {
      // The body is read whole as the task ID, using the StreamReader default of UTF-8 and without
      // trimming, so a trailing newline becomes part of the ID. A failed WOSRESULT replies Fail
      // with a fixed message, and its Reason is not forwarded.
      WebError err = new WebError();

      try
      {
        StreamReader reader = new StreamReader(context.Request.InputStream);
        string taskID = reader.ReadToEnd();
        GTrace.TraceI("[websvr]HandleResumeScheduledTask, taskID:" + taskID);
        WOSRESULT ret = TaskScheduler.ResumeScheduledTask(taskID);

        if (!ret.Success)
        {
          GTrace.TraceI("[websvr]HandleResumeScheduledTask, failed");
          err.Message = "Unable to resume sync";
          LocalWebServer.SendResponse(context, WebResultCode.Fail, err.ToString());
        }
        else
        {
          GTrace.TraceI("[websvr]HandleResumeScheduledTask, done");
          err.Message = "";
          LocalWebServer.SendResponse(context, WebResultCode.Success, err.ToString());
        }
      }
      catch (Exception e)
      {
        GTrace.TraceE("[websvr][HandleResumeScheduledTask]ex:" + e.ToString());
        err.Message = e.Message;
        LocalWebServer.SendResponse(context, WebResultCode.Fail, err.ToString());
      }
    }

    private static void HandleStartScheduledTask(HttpListenerContext context)
    {
      // Reads the body the same way as HandleResumeScheduledTask, calls StartNowScheduledTask, and
      // replies with an empty body on success.
      WebError err = new WebError();

      try
      {
        StreamReader reader = new StreamReader(context.Request.InputStream);
        string taskID = reader.ReadToEnd();
        GTrace.TraceI("[websvr]HandleStartScheduledTask, taskID:" + taskID);
        WOSRESULT ret = TaskScheduler.StartNowScheduledTask(taskID);

        if (!ret.Success)
        {
          GTrace.TraceI("[websvr]HandleStartScheduledTask, failed");
          err.Message = "Unable to pause sync";
          LocalWebServer.SendResponse(context, WebResultCode.Fail, err.ToString());
        }
        else
        {
          GTrace.TraceI("[websvr]HandleStartScheduledTask, done");
          LocalWebServer.SendResponse(context, WebResultCode.Success, "");
        }
      }
      catch (Exception e)
      {
        GTrace.TraceE("[websvr][HandleStartScheduledTask]ex:" + e.ToString());
        err.Message = e.Message;
        LocalWebServer.SendResponse(context, WebResultCode.Fail, err.ToString());
      }
    }

    private static void HandlePauseScheduledTask(HttpListenerContext context)
    {
      // Same as HandleStartScheduledTask, except that it calls PauseScheduledTask.
      WebError err = new WebError();

      try
      {
        StreamReader reader = new StreamReader(context.Request.InputStream);
        string taskID = reader.ReadToEnd();
        GTrace.TraceI("[websvr]HandlePauseScheduledTask, taskID:" + taskID);
        WOSRESULT ret = TaskScheduler.PauseScheduledTask(taskID);

        if (!ret.Success)
        {
          GTrace.TraceI("[websvr]HandlePauseScheduledTask, failed");
          err.Message = "Unable to pause sync";
          LocalWebServer.SendResponse(context, WebResultCode.Fail, err.ToString());
        }
        else
        {
          GTrace.TraceI("[websvr]HandlePauseScheduledTask, done");
          LocalWebServer.SendResponse(context, WebResultCode.Success, "");
        }
      }
      catch (Exception e)
      {
        GTrace.TraceE("[websvr][HandlePauseScheduledTask]ex:" + e.ToString());
        err.Message = e.Message;
        LocalWebServer.SendResponse(context, WebResultCode.Fail, err.ToString());
      }
    }

    private static void HandleSysInfo(HttpListenerContext context)
    {
      try
      {
        // Collects the product name, user, client version, storage use against quota, cache size
        // and a display label for the sync task into a ClientUISysInfo, which is sent as JSON.
        ClientUISysInfo sysInfo = new ClientUISysInfo();
        sysInfo.ProductName = BrandingMgrBase.ProductName;
        sysInfo.CurrentUserName = ClientCtrl.SessionUserName;
        sysInfo.ClientVer = ClientOSEnv.ClientVersion;

        // The saved quota is read from the acct_info user settings. An empty value or "0" is shown
        // as "<used>/Unlimited"; any other value shows both used space and quota formatted by
        // FormatBytes, as "<used>/<quota>".
        string quotalimit = CSSettings.GetSingleUserSetting("SavedQuota", "acct_info");
        if (String.IsNullOrEmpty(quotalimit) || quotalimit == "0")
        {
          sysInfo.StorageQuota = CommonUtilsShared.FormatBytes(ClientFileSystem.DriveUsed) + "/Unlimited";
        }
        else
        {
          sysInfo.StorageQuota = CommonUtilsShared.FormatBytes(ClientFileSystem.DriveUsed) + "/" + CommonUtilsShared.FormatBytes(ClientFileSystem.DriveQuota);
        }

        sysInfo.CacheSize = CommonUtilsShared.FormatBytes(ClientFileSystem.mCacheMgr.GetCacheSize());

        // This uses the same TaskInfo source as HandleGetSyncStatus, but here a missing task does
        // not fail the request.
        TaskInfo ti = TaskScheduler.GetSyncTaskInfo();

        // Without task info, the label is Unknown and the sync is reported as not paused.
        if (ti == null)
        {
          sysInfo.SyncTaskStatus = "Unknown";
          sysInfo.Paused = false;
        }
        else
        {
          sysInfo.SyncTaskStatus = ti.TaskState.ToString();
          // Paused is checked before the switch, so it takes priority over any other state label.
          sysInfo.Paused = ti.TaskState == SyncTaskStatus.Paused;

          if (sysInfo.Paused)
          {
            sysInfo.SyncTaskStatus = "Paused";
          }
          else
          {
            // The three failure states all collapse to Error. Any state not listed, apart from
            // Paused handled above, shows as Syncing.
            switch (ti.TaskState)
            {
              case SyncTaskStatus.Pending:
                sysInfo.SyncTaskStatus = "Pending";
                break;

              case SyncTaskStatus.FAILED_NO_RETRY:
              case SyncTaskStatus.FAILED:
              case SyncTaskStatus.INVALID_TASK:
                sysInfo.SyncTaskStatus = "Error";
                break;

              case SyncTaskStatus.Completed:
                sysInfo.SyncTaskStatus = "Completed";
                break;

              default:
                sysInfo.SyncTaskStatus = "Syncing";
                break;
            }
          }
        }

        string jsonResponse = JsonConvert.SerializeObject(sysInfo, Formatting.None);
        GTrace.TraceI("[websvr][HandleSysInfo]jsonResponse:" + jsonResponse);
        LocalWebServer.SendResponse(context, WebResultCode.Success, jsonResponse);
      }
      catch (Exception e)
      {
        GTrace.TraceE("[websvr][HandleSysInfo]ex:" + e.ToString());
        WebError err = new WebError();
        err.Message = e.Message;
        LocalWebServer.SendResponse(context, WebResultCode.Fail, err.ToString());
      }
    }

    private static void HandleGetSyncStatus(HttpListenerContext context)
    {
      GTrace.TraceI("[websvr]HandleGetSyncStatus");
      WebError err = new WebError();

      try
      {
        // A null TaskInfo is a Fail reply rather than an empty success, unlike HandleSysInfo,
        // which shows Unknown. A TaskInfo that is present is serialized as is, so the page sees
        // all of its public properties.
        TaskInfo ti = TaskScheduler.GetSyncTaskInfo();

        if (ti == null)
        {
          err.Message = "Unable to get sync task status";
          GTrace.TraceI("[websvr][HandleGetSyncStatus]failed");
          LocalWebServer.SendResponse(context, WebResultCode.Fail, err.ToString());
        }
        else
        {
          string jsonResponse = JsonConvert.SerializeObject(ti, Formatting.None);
          GTrace.TraceI("[websvr][HandleGetSyncStatus]jsonResponse:" + jsonResponse);
          LocalWebServer.SendResponse(context, WebResultCode.Success, jsonResponse);
        }
      }
      catch (Exception e)
      {
        GTrace.TraceE("[websvr][HandleGetSyncStatus]ex:" + e.ToString());
        err.Message = e.Message;
        LocalWebServer.SendResponse(context, WebResultCode.Fail, err.ToString());
      }
    }

    private static void HandleStartNowSync(HttpListenerContext context)
    {
      GTrace.TraceI("[websvr]HandleStartNowSync");
      WebError err = new WebError();
      try
      {
        // Starts the sync task immediately through ClientOSEnv.DeviceTaskScheduler, not the static
        // TaskScheduler used elsewhere here. Success replies with the literal text "done".
        ClientOSEnv.DeviceTaskScheduler.StartNowSyncTask();

        GTrace.TraceI("[websvr][HandleStartNowSync]:done");
        LocalWebServer.SendResponse(context, WebResultCode.Success, "done");
      }
      catch (Exception e)
      {

        GTrace.TraceE("[websvr][HandleStartNowSync]ex:" + e.ToString());
        err.Message = e.Message;
        LocalWebServer.SendResponse(context, WebResultCode.Fail, err.ToString());
      }
    }

    private static void HandleResumeSync(HttpListenerContext context)
    {
      WebError err = new WebError();

      try
      {
        // TaskScheduler.ResumeSync returns only a bool, so a failure reply carries a fixed message
        // and no reason.
        if (!TaskScheduler.ResumeSync())
        {
          GTrace.TraceI("[websvr]HandleResumeSync, failed");
          err.Message = "Unable to resume sync";
          LocalWebServer.SendResponse(context, WebResultCode.Fail, err.ToString());
        }
        else
        {
          GTrace.TraceI("[websvr]HandleResumeSync, done");
          err.Message = "";
          LocalWebServer.SendResponse(context, WebResultCode.Success, err.ToString());
        }
      }
      catch (Exception e)
      {
        GTrace.TraceE("[websvr][HandleResumeSync]ex:" + e.ToString());
        err.Message = e.Message;
        LocalWebServer.SendResponse(context, WebResultCode.Fail, err.ToString());
      }
    }

    private static void HandlePasuSync(HttpListenerContext context)
    {
      WebError err = new WebError();

      try
      {
        // Counterpart of HandleResumeSync using PauseSync, with the same fixed-message failure
        // reply.
        if (!TaskScheduler.PauseSync())
        {
          GTrace.TraceI("[websvr]HandlePasuSync, failed");
          err.Message = "Unable to pause sync";
          LocalWebServer.SendResponse(context, WebResultCode.Fail, err.ToString());
        }
        else
        {
          GTrace.TraceI("[websvr]HandlePasuSync, done");
          err.Message = "";
          LocalWebServer.SendResponse(context, WebResultCode.Success, err.ToString());
        }
      }
      catch (Exception e)
      {
        GTrace.TraceE("[websvr][HandlePasuSync]ex:" + e.ToString());
        err.Message = e.Message;
        LocalWebServer.SendResponse(context, WebResultCode.Fail, err.ToString());
      }
    }

    private static void HandleGetSubTasksSummary(HttpListenerContext context)
    {
      GTrace.TraceI("[websvr]HandleGetSubTasksSummary");
      try
      {
        HttpListenerRequest request = context.Request;

        int nRunning = 0;
        int nPending = 0;
        int nSuccess = 0;
        int nFailed = 0;
        int nWaiting = 0;
        int nTempError = 0;


        // The raw body is the task ID. Only the system sync and system sync-down IDs are accepted;
        // any other ID gets Fail with the plain text "Invalid Task ID" rather than a WebError.
        string taskID = new StreamReader(request.InputStream).ReadToEnd();
        GTrace.TraceI("[websvr]HandleGetSubTasksSummary, taskID:" + taskID);

        if (taskID == TaskScheduler.SystemSyncTaskId || taskID == TaskScheduler.SystemSyncDownTaskId)
        {
          // The counters are filled through ref parameters and start at 0, so a task with no
          // sub-tasks reports zeros.
          TaskScheduler.GetSingleTaskStateEx(taskID, ref nRunning, ref nPending, ref nWaiting, ref nSuccess, ref nFailed, ref nTempError);

          // The anonymous object fixes the JSON property names the page reads: running, pending,
          // tempError, failed and success.
          var data = new { running = nRunning, pending = nPending, tempError = nTempError, failed = nFailed, success = nSuccess };

          string jsonResponse = JsonConvert.SerializeObject(data, Formatting.None);
          GTrace.TraceI("[websvr][HandleGetSubTasksSummary]jsonResponse:" + jsonResponse);
          LocalWebServer.SendResponse(context, WebResultCode.Success, jsonResponse);
        }
        else
        {
          GTrace.TraceI("[websvr][HandleGetSubTasksSummary]failed");
          LocalWebServer.SendResponse(context, WebResultCode.Fail, "Invalid Task ID");
        }
      }
      catch (Exception e)
      {
        GTrace.TraceE("[HandleGetSubTasksSummary][ex]" + e.ToString());
        LocalWebServer.SendResponse(context, WebResultCode.Fail, e.ToString());
      }
    }

    private static void HandleGetRunningSubTasks(HttpListenerContext context)
    {

      try
      {
        HttpListenerRequest request = context.Request;

        // The task ID is the raw body. Whatever SubTaskMgr.GetRunningTasks returns for it is
        // serialized directly.
        string taskID = new StreamReader(request.InputStream).ReadToEnd();
        GTrace.TraceI("[websvr]HandleGetRunningSubTasks, taskID:" + taskID);

        string jsonResponse = JsonConvert.SerializeObject(SubTaskMgr.GetRunningTasks(taskID), Formatting.None);
        GTrace.TraceI("[websvr][HandleGetRunningSubTasks]jsonResponse:" + jsonResponse);
        LocalWebServer.SendResponse(context, WebResultCode.Success, jsonResponse);
      }
      catch (Exception e)
      {
        GTrace.TraceE("[HandleGetRunningSubTasks][ex]" + e.ToString());
        LocalWebServer.SendResponse(context, WebResultCode.Fail, e.ToString());
      }
    }

    private static void HandleGetPendingSubTasks(HttpListenerContext context)
    {

      try
      {
        HttpListenerRequest request = context.Request;

        string taskID = new StreamReader(request.InputStream).ReadToEnd();
        GTrace.TraceI("[websvr]HandleGetPendingSubTasks, taskID:" + taskID);

        // A null list is replaced by an empty one, so the reply is "[]" rather than "null".
        List<SubTask> container = SubTaskMgr.GetPendingTasks(taskID);
        if (container == null)
        {
          container = new List<SubTask>();
        }
        string jsonResponse = JsonConvert.SerializeObject(container, Formatting.None);
        GTrace.TraceI("[websvr][HandleGetPendingSubTasks]jsonResponse:" + jsonResponse);
        LocalWebServer.SendResponse(context, WebResultCode.Success, jsonResponse);
      }
      catch (Exception e)
      {
        GTrace.TraceE("[HandleGetPendingSubTasks][ex]" + e.ToString());
        LocalWebServer.SendResponse(context, WebResultCode.Fail, e.ToString());
      }
    }

    private static void HandleGetFailedSubTasks(HttpListenerContext context)
    {

      try
      {
        HttpListenerRequest request = context.Request;

        string taskID = new StreamReader(request.InputStream).ReadToEnd();
        GTrace.TraceI("[websvr]HandleGetFailedSubTasks, taskID:" + taskID);

        // Follows the same null-to-empty rule as the pending sub-task list.
        List<SubTask> container = SubTaskMgr.GetFailedTasks(taskID);
        if (container == null)
        {
          container = new List<SubTask>();
        }
        string jsonResponse = JsonConvert.SerializeObject(container, Formatting.None);
        GTrace.TraceI("[websvr][HandleGetFailedSubTasks]jsonResponse:" + jsonResponse);
        LocalWebServer.SendResponse(context, WebResultCode.Success, jsonResponse);
      }
      catch (Exception e)
      {
        GTrace.TraceE("[HandleGetFailedSubTasks][ex]" + e.ToString());
        LocalWebServer.SendResponse(context, WebResultCode.Fail, e.ToString());
      }
    }

    private static void HandleDeleteSubtask(HttpListenerContext context)
    {

      try
      {
        HttpListenerRequest request = context.Request;

        string result = new StreamReader(request.InputStream).ReadToEnd();
        GTrace.TraceI("[websvr]HandleDeleteSubtask, taskID:" + result);
        // The body carries two lines: the task ID, a newline, then the sub-task index. Example:
        // "abc\n3" splits into "abc" and "3" and deletes index 3 of task abc. A trailing newline,
        // as in "abc\n3\n", yields three parts and is refused as Bad parameter.
        string[] items = result.Split('\n');
        if (items.Length != 2)
        {
          LocalWebServer.SendResponse(context, WebResultCode.Fail, "Bad parameter");
          return;
        }

        string taskID = items[0];
        // Convert.ToInt64 throws on a non-numeric or out-of-range index. The catch then replies
        // Fail with the exception text.
        long index = Convert.ToInt64(items[1]);

        if (SubTaskMgr.DeleteSubTask(taskID, index))
        {
          GTrace.TraceI("[websvr][HandleDeleteSubtask]:done");
          LocalWebServer.SendResponse(context, WebResultCode.Success, "done");
        }
        else
        {
          GTrace.TraceI("[websvr][HandleDeleteSubtask]:failed");
          // The failure text echoes both raw parts back, so the page can show which task and index
          // could not be deleted.
          LocalWebServer.SendResponse(context, WebResultCode.Fail, "Cannot delete sub-task " + items[0] + " at index " + items[1]);
        }
      }
      catch (Exception e)
      {
        GTrace.TraceE("[HandleDeleteSubtask][ex]" + e.ToString());
        LocalWebServer.SendResponse(context, WebResultCode.Fail, e.ToString());
      }
    }

    private static void HandleGetSystemTaskSummary(HttpListenerContext context)
    {
      try
      {
        // Builds the overall progress view of the system sync task. It reports how many sub-tasks
        // are pending, the name and size of the current item, the remaining bytes, and progress as
        // a fraction from 0 to 1.
        int nRunning, nPending, nSuccess, nFailed, nWaiting, nTempError;
        nRunning = nPending = nSuccess = nFailed = nWaiting = nTempError = 0;
        string runningDisplayName = "";
        double progressPercentage = 0;
        long bytesLeft = 0, bytesToDo = 0, bytesDone = 0, finishedBytesDone = 0;

        // The counts for the system sync task decide whether any detail is gathered. With no
        // pending sub-tasks, every byte figure stays 0 and the reply shows 0 progress with an
        // empty current name.
        TaskScheduler.GetSingleTaskStateEx(TaskScheduler.SystemSyncTaskId, ref nRunning, ref nPending, ref nWaiting, ref nSuccess, ref nFailed, ref nTempError);

        if (nPending > 0)
        {
          List<SubTask> container_running = SubTaskMgr.GetRunningTasks(TaskScheduler.SystemSyncTaskId);
          if (container_running.Count > 0)
          {
            // The first running sub-task supplies the display name and current size. bytesLeft
            // starts as the total size of all running sub-tasks.
            runningDisplayName = container_running[0].Para1;
            bytesToDo = container_running[0].TotalSize;
            bytesLeft = container_running.Sum(subTask => subTask.TotalSize);
          }

          List<SubTask> container_pending = SubTaskMgr.GetPendingTasks(TaskScheduler.SystemSyncTaskId);
          if (container_pending.Count > 0)
          {
            // Pending sub-tasks supply the name only when no running sub-task did. Their sizes are
            // added to bytesLeft in either case.
            if (String.IsNullOrEmpty(runningDisplayName))
            {
              runningDisplayName = container_pending[0].Para1;
              bytesToDo = container_pending[0].TotalSize;
            }
            bytesLeft += container_pending.Sum(subTask => subTask.TotalSize);
          }

          List<SubTask> container_failed = SubTaskMgr.GetFailedTasks(TaskScheduler.SystemSyncTaskId);
          if (container_failed.Count > 0)
          {
            // Failed sub-tasks count as remaining bytes as well, so progress does not reach 1
            // while any of them are listed.
            bytesLeft += container_failed.Sum(subTask => subTask.TotalSize);
          }

          // When the scheduler reports live running tasks, the entry returned by Last() replaces
          // the name, the current size and bytesDone. finishedBytesDone becomes the sum of
          // ProgressSize over all live tasks.
          ConcurrentDictionary<string, SubTask> runningTasks = TaskScheduler.GetRunningTasks();
          if (runningDisplayName != null && runningTasks.Count > 0)
          {
            var singleTask = runningTasks.Last();
            if (singleTask.Value != null)
            {
              runningDisplayName = singleTask.Value.Para1;
              bytesToDo = singleTask.Value.TotalSize;
              bytesDone = singleTask.Value.ProgressSize;
              finishedBytesDone = runningTasks.Values.Sum(subTask => subTask.ProgressSize);
              GTrace.TraceI("[websvr][HandleGetSystemTaskSummary] runningTasks");
            }
          }
        }

        // Worked example: running sizes of 100, pending 300 and failed 0 give bytesLeft 400.
        // Progress sizes of 60 and 40 give finishedBytesDone 100, so bytes_to_be_done is 300 and
        // progress is Math.Round(100/400, 2) = 0.25.
        long bytes_to_be_done = bytesLeft - finishedBytesDone;
        // The bytesLeft > 0 check keeps the division from running on zero. Math.Round to two
        // places yields a fraction such as 0.25, not a percentage.
        if (bytesLeft > 0)
        {
          progressPercentage = bytesLeft > 0 ? Math.Round((double)finishedBytesDone / (double)bytesLeft, 2) : 0;
        }
        // localFilesETA shows "..." while bytesDone is 0, and otherwise the formatted bytes done
        // on the current item.
        string bytesLoadingStr = "...";
        if (bytesDone != 0)
        {
          bytesLoadingStr = CommonUtilsShared.FormatBytes(bytesDone);
        }
        // These property names are what the page reads. cloudFilesETA, localFilesETA and
        // totalFilesSize carry formatted byte counts, not times.
        var data = new
        {
          activityTotal = nPending,
          activityCurrent = runningDisplayName,
          cloudFilesETA = CommonUtilsShared.FormatBytes(bytes_to_be_done),
          progress = progressPercentage,
          localFilesETA = bytesLoadingStr,
          totalFilesSize = CommonUtilsShared.FormatBytes(bytesToDo)
        };
        string jsonResponse = JsonConvert.SerializeObject(data, Formatting.None);
        GTrace.TraceI("[websvr][HandleGetSystemTaskSummary]jsonResponse:" + jsonResponse);
        LocalWebServer.SendResponse(context, WebResultCode.Success, jsonResponse);
      }
      catch (Exception e)
      {
        GTrace.TraceE("[websvr][HandleGetSystemTaskSummary][ex]" + e.ToString());
        // Failures reply with only the exception message, unlike the sub-task endpoints above,
        // which send the full exception text.
        LocalWebServer.SendResponse(context, WebResultCode.Fail, e.Message);
      }
    }
  }    
}
