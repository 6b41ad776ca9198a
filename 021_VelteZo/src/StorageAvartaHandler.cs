/*
 * Serves a user's avatar as a PNG of the requested size, trying several sources in turn. For a
 * user GUID, it first fetches the image at the URL stored in the user's account settings. If
 * cluster settings allow third-party avatars, it then reads the thumbnailPhoto attribute from the
 * directory entry, using the user's own domain or the domain given in the request. SendBackImage
 * draws the chosen image, or nothing, onto a white canvas and writes the PNG bytes. A request that
 * has only an email address, or any lookup that fails or throws, gets a 1×1 white image.
 */
using System;
using System.Web;
using System.Net;
using System.IO;
using System.Drawing;
using System.DirectoryServices;

namespace VelteZo
{
    /// <summary>
    /// HTTP handler that returns avatar images as PNG, sized from the query with 96×96 as the
    /// default.
    /// </summary>
    public class StorageAvartaHandler : IHttpHandler
    {
        #region IHttpHandler Members

        public bool IsReusable
        {
            get { return false; }
        }


        /// <summary>
        /// Asks a public photo service for the email's profile JSON and cuts out the thumbnail URL
        /// by string search, without parsing the JSON.
        /// </summary>
        private string GetImageUrlFromEmail(string email)
        {

            try
            {
                // The email is appended to the request path without encoding.
                HttpWebRequest vRequest = (HttpWebRequest)WebRequest.Create("https://picasaweb.google.com/data/entry/api/user/" +
                email + "?alt=json");
                // These limits apply to the ServicePoint shared by all requests to the same host,
                // not only to this request.
                vRequest.ServicePoint.ConnectionLeaseTimeout = 20000;
                vRequest.ServicePoint.MaxIdleTime = 60000;

                vRequest.Method = "GET";

                using (HttpWebResponse response = (HttpWebResponse)vRequest.GetResponse())
                {
                    using (Stream reponseStream = response.GetResponseStream())
                    {
                        StreamReader sr = new StreamReader(reponseStream);
                        string jsonStr = sr.ReadToEnd();

                        // The URL is the text after "gphoto$thumbnail", from the first "http" up
                        // to the next double quote; if any of the three searches fails, the method
                        // returns null.
                        int iIdx = jsonStr.IndexOf("gphoto$thumbnail");
                        if (iIdx != -1)
                        {
                            jsonStr = jsonStr.Substring(iIdx);

                            iIdx = jsonStr.IndexOf("http");

                            if (iIdx != -1)
                            {
                                jsonStr = jsonStr.Substring(iIdx);
                                iIdx = jsonStr.IndexOf('\"');

                                if (iIdx != -1)
                                {
                                    sr.Close();
                                    reponseStream.Close();
                                    return jsonStr.Substring(0, iIdx);
                                }

                            }

                        }

                        sr.Close();
                        reponseStream.Close();

                    }
                }
            }
            catch (Exception)
            {


            }


            return null;

        }
        /// <summary>
        /// Looks up the thumbnail URL for the email and downloads it; it returns null if there is
        /// no URL or the download fails.
        /// </summary>
        private Image LoadAvartaFromEmail(string email)
        {
            string imageurl = GetImageUrlFromEmail(email);
            if (string.IsNullOrEmpty(imageurl)) return null;
            try
            {
                HttpWebRequest vRequest = (HttpWebRequest)WebRequest.Create(imageurl);

                vRequest.ServicePoint.ConnectionLeaseTimeout = 20000;
                vRequest.ServicePoint.MaxIdleTime = 60000;

                vRequest.Method = "GET";
                using (HttpWebResponse response = (HttpWebResponse)vRequest.GetResponse())
                {
                    using (Stream reponseStream = response.GetResponseStream())
                    {
                        Image bd = Image.FromStream(reponseStream);
                        reponseStream.Close();
                        return bd;

                    }
                }

            }
            catch (Exception)
            {


            }

            return null;
        }


        /// <summary>
        /// Downloads the avatar whose URL is stored in the user's "Avarta" account setting, or
        /// returns null when the setting is empty or the fetch fails.
        /// </summary>
        private Image LoadAvartaFromUserId(Guid UserId)
        {
            string URL = user.ClusterSettings.GetSingleUserSetting(UserId, "Avarta", "acct_info");
            if (!string.IsNullOrEmpty(URL))
            {
                if (!URL.StartsWith("http")) URL = @"http://localhost" + URL;
                try
                {
                    HttpWebRequest vRequest = (HttpWebRequest)WebRequest.Create(URL);

                    vRequest.ServicePoint.ConnectionLeaseTimeout = 20000;
                    vRequest.ServicePoint.MaxIdleTime = 60000;

                    vRequest.Method = "GET";
                    using (HttpWebResponse response = (HttpWebResponse)vRequest.GetResponse())
                    {
                        using (Stream reponseStream = response.GetResponseStream())
                        {
                            Image bd;
                            // Copying into a new Bitmap removes the image's tie to the response
                            // stream, which GDI+ would otherwise need to keep open.
                            using (Image src = Image.FromStream(reponseStream))
                                bd = new Bitmap(src);
                            reponseStream.Close();
                            return bd;

                        }
                    }

                }
                catch (Exception)
                {


                }

            }

            return null;
        }


        /// <summary>
        /// Writes a width-by-height PNG that holds the image stretched over a white background;
        /// with no image it writes a 1×1 white PNG. Any exception is swallowed, so nothing is
        /// written.
        /// </summary>
        private void SendBackImage(HttpContext context, Image bd, int iWidth, int iHeight, string email)
        {
            try
            {
                if (bd == null && !string.IsNullOrEmpty(email) && user.ClusterSettings.GetBooleanValue("ThirdPartyAvarta", false, "cluster_settings"))
                {
                }

                // A missing image shrinks the output to one pixel whatever size was asked for.
                if (bd == null)
                {
                    iHeight = 1;
                    iWidth = 1;
                }

                // The 24-bit RGB format has no alpha channel, so transparent parts of the source
                // show the white fill.
                Bitmap imageNew = new Bitmap(iWidth, iHeight, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                Graphics g = Graphics.FromImage(imageNew);

                SolidBrush brush = new SolidBrush(Color.White);
                Rectangle rect = new Rectangle(0, 0, iWidth, iHeight);
                g.FillRectangle(brush, rect);

                // DrawImage into the full rectangle scales the source to the exact size asked for,
                // without keeping its aspect ratio.
                if (bd != null)
                    g.DrawImage(bd, rect);

                MemoryStream memStreamDest = new MemoryStream();

                // The PNG is encoded into memory first and written to the response in one call.
                imageNew.Save(memStreamDest, System.Drawing.Imaging.ImageFormat.Png);
                byte[] DestBuffer = memStreamDest.GetBuffer();

                imageNew.Dispose();
                memStreamDest.Close();
                memStreamDest.Dispose();

                context.Response.BinaryWrite(DestBuffer);
            }
            catch (Exception)
            {


            }


        }

        /// <summary>
        /// Reads size w and h, user GUID u, email e and domain d from the request, and picks the
        /// avatar source in that order of priority.
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
            context.Response.AddHeader("Content-Type", "image/png");
            // Output is not buffered, so the image bytes go to the client as they are written.
            context.Response.BufferOutput = false;
            context.Response.Buffer = false;

            string sThumbWidth = context.Request.Params["w"];
            string sThumbHeight = context.Request.Params["h"];

            int iHeight = 96;
            int iWidth = 96;

            if (!string.IsNullOrEmpty(sThumbWidth))
            {
                // a size that is no number, not positive or above 1024 pixels keeps the default
                if (!Int32.TryParse(sThumbWidth, out iWidth) || iWidth <= 0 || iWidth > 1024)
                    iWidth = 96;
            }

            if (!string.IsNullOrEmpty(sThumbHeight))
            {
                if (!Int32.TryParse(sThumbHeight, out iHeight) || iHeight <= 0 || iHeight > 1024)
                    iHeight = 96;
            }

            // A '+' that arrives as ':' is mapped back before the text is parsed as a GUID; '|' is
            // mapped to '#' in the same way.
            string UserGuidText = null;
            if (!string.IsNullOrEmpty(context.Request.Params["u"]))
            {
                UserGuidText = context.Request.Params["u"];
                UserGuidText = UserGuidText.Replace(':', '+');
                UserGuidText = UserGuidText.Replace('|', '#');
            }

            // Without a user GUID, an email gets the blank 1×1 image and a request with neither
            // gets 400.
            if (string.IsNullOrEmpty(UserGuidText))
            {
                if (!string.IsNullOrEmpty(context.Request.Params["e"]))
                {
                    string email = context.Request.Params["e"];

                    SendBackImage(context, null, iWidth, iHeight, email);
                }
                else
                   context.Response.StatusCode = 400;
                
            }
            else
            {
                // When d is given, the directory lookup uses that domain and the raw GUID text,
                // instead of the user's own domain.
                string TargetDomain = context.Request.Params["d"];

                Image bd = null;

                user.SingleUser uObj = null;
                try
                {
                    // A malformed GUID throws here, and the catch below answers with a blank
                    // image.
                    uObj = user.FenlaLix.GetUserObject(new Guid(UserGuidText));

                    if (uObj != null)
                    {
                        bd = LoadAvartaFromUserId(uObj.UserGuid);
                        if (bd != null)
                        {
                            SendBackImage(context, bd, iWidth, iHeight, uObj.Email);
                            return;
                        }
                    }

                    // When the cluster setting is off, no directory lookup is made and bd is still
                    // null, so the blank image is sent.
                    if (!user.ClusterSettings.GetBooleanValue("ThirdPartyAvarta", false, "cluster_settings"))
                    {
                        SendBackImage(context, bd, iWidth, iHeight, uObj.Email);
                        return;
                    }


                    // With no domain parameter, the user's own domain's directory settings are
                    // used, which needs a known user object.
                    if (string.IsNullOrEmpty(TargetDomain))
                    {
                        if (uObj == null)
                        {
                            SendBackImage(context, null, iWidth, iHeight, null);
                            return;
                        }

                        // An invalid directory configuration, a missing entry or an empty photo
                        // attribute each end with the blank image.
                        user.GladLDAP _Config = new user.GladLDAP(uObj.DomainId);

                        if (!_Config.HasValidConfig)
                        {
                            SendBackImage(context, null, iWidth, iHeight, uObj.Email);
                            return;
                        }


                        DirectoryEntry user2 = _Config.GetDirectoryEntryByGuid(uObj.UserGuid.ToString());

                        if (user2 == null)
                        {
                            SendBackImage(context, null, iWidth, iHeight, uObj.Email);
                            return;
                        }

                        // The attribute is read as raw bytes and decoded by GDI+, then copied so
                        // the memory stream can be disposed.
                        byte[] imageData = user2.Properties["thumbnailPhoto"].Value as byte[];
                        if (imageData != null)
                        {
                            using (MemoryStream ms = new MemoryStream(imageData))
                            {
                                using (Image src = Image.FromStream(ms)) bd = new Bitmap(src);
                            }
                        }
                        else
                        {
                            SendBackImage(context, null, iWidth, iHeight, uObj.Email);
                            return;
                        }

                        SendBackImage(context, bd, iWidth, iHeight, uObj.Email);

                    }
                    else
                    {
                        // The email is passed on only so SendBackImage gets it; a user that cannot
                        // be resolved does not block the lookup in the given domain.
                        string email = null;

                        if (uObj != null)
                        {
                            email = uObj.Email;
                        }

                        // The d parameter must be a GUID; any other value throws, and the catch
                        // sends the blank image.
                        user.GladLDAP _Config = new user.GladLDAP(new Guid(TargetDomain));
                        if (!_Config.HasValidConfig)
                        {
                            SendBackImage(context, null, iWidth, iHeight, email);
                            return;
                        }


                        // The lookup uses the GUID text from the request after the character
                        // mapping, not a GUID read back from a user object.
                        DirectoryEntry user2 = _Config.GetDirectoryEntryByGuid(UserGuidText);

                        if (user2 == null)
                        {
                            SendBackImage(context, null, iWidth, iHeight, email);
                            return;
                        }

                        byte[] imageData = user2.Properties["thumbnailPhoto"].Value as byte[];
                        if (imageData != null)
                        {
                            using (MemoryStream ms = new MemoryStream(imageData))
                            {
                                using (Image src = Image.FromStream(ms)) bd = new Bitmap(src);
                            }
                        }
                        else
                        {
                            SendBackImage(context, null, iWidth, iHeight, email);
                            return;
                        }

                        SendBackImage(context, bd, iWidth, iHeight, email);



                    }
                }
                catch (Exception)
                {
                    // Every exception on this path still produces a blank PNG, with the user's
                    // email passed on when the user object was loaded.
                    if (uObj == null)
                        SendBackImage(context, null, iWidth, iHeight, null);
                    else
                        SendBackImage(context, null, iWidth, iHeight, uObj.Email);
                }


            }

        }


        #endregion
    }
}
