/*
 * Lets a signed-in user browse the folders on a device and mark one of them as excluded. On the
 * first request, the query string supplies the device id, a display name and a starting path.
 * LoadFolders then asks the device for that directory and binds its entries to the folder list.
 * Browsing and creating a folder both reload the listing for the path in the Location box. OK
 * sends that path to the device as an AddExcluded command and returns to the excluded-folder list.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using user;
using System.Web;
using Newtonsoft.Json;

namespace WelreTor
{
    public partial class AddExcludedFolder : BasePage
    {
        /// <summary>
        /// These are set only inside LoadFolders. The page object is rebuilt on each request, so on
        /// a postback that skips LoadFolders both hold empty strings.
        /// </summary>
        string m_Parent = "";
        string m_PrevParent = "";

        /// <summary>
        /// Kept in ViewState so it survives postbacks; it reads false until a successful listing
        /// has been loaded.
        /// </summary>
        public bool EmptyFolder
        {
            get
            {
                if (ViewState["EmptyFolder"] == null)
                {
                    return false;
                }

                return (bool)ViewState["EmptyFolder"];
            }
        }

        public string CurParent
        {
            get { return m_Parent; }
            set { m_Parent = value; }
        }

        public string PrevParent
        {
            get { return m_PrevParent; }
            set { m_PrevParent = value; }
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsValidSession)
            {
                Logout();
                return;
            }

            // On a postback the form posts back the Location, InstanceId and AttachFolderName
            // values, so the query string is read only on the first request.
            if (Page.IsPostBack)
                return;

            String path = Request.QueryString["path"];
            string id = Request.QueryString["id"];

            InstanceId.Value = id;
            AttachFolderName.Value = Request.QueryString["name"];

            if (path == null)
                path = "";
            else
            {
                // A path holding a double quote, an angle bracket or an asterisk is dropped
                // entirely, and browsing starts from the top level.
                if (path.IndexOf('\"') != -1 || path.IndexOf('<') != -1
                    || path.IndexOf('>') != -1 || path.IndexOf('*') != -1)
                    path = "";
            }

            // Collapses doubled backslashes, so a path sent as C:\\Data becomes C:\Data.
            path = path.Replace("\\\\", "\\");
            Location.Text = path;

            LoadFolders();
        }

        protected void LoadFolders()
        {
            String currentFolder = Location.Text;
            string deviceId = InstanceId.Value;

            if (String.IsNullOrEmpty(currentFolder))
                m_Parent = "";
            else
                m_Parent = currentFolder;
            OkBtn.Visible = true;

            GladDevice dev = new GladDevice(deviceId, "");
            DirResult dRes = dev.ListLocalDir(m_Parent);

            // The parent is everything before the last backslash: C:\Data\Sub gives C:\Data, and a
            // path with no backslash gives an empty parent.
            int index = m_Parent.LastIndexOf('\\');
            if (index == -1)
            {
                m_PrevParent = "";
            }
            else
            {
                m_PrevParent = m_Parent.Substring(0, index);
            }

            //the cur should end with \"
            if (!String.IsNullOrEmpty(m_Parent))
                m_Parent += "\\";

            // Collapsing first and then doubling leaves every separator escaped exactly once, so
            // C:\Data and C:\\Data both end up as C:\\Data.
            m_PrevParent = m_PrevParent.Replace("\\\\", "\\");
            m_PrevParent = m_PrevParent.Replace("\\", "\\\\");

            if (dRes != null && dRes.Success)
            {
                foreach (FileNode node in dRes.Contents)
                {
                    // Each entry's key gets the same collapse-then-double treatment before
                    // binding.
                    node.OrigKey = node.OrigKey.Replace("\\\\", "\\").Trim();
                    node.OrigKey = node.OrigKey.Replace("\\", "\\\\").Trim();
                }

                FolderList.DataSource = dRes.Contents;
                FolderList.DataBind();

                if (dRes.Contents.Count > 0)
                {
                    ViewState["EmptyFolder"] = false;
                }
                else
                {
                    ViewState["EmptyFolder"] = true;
                }
            }
            else
            {
                // A null result shows the generic load-failure text, while a failed result shows
                // the returned reason after the add-task failure text. In both cases the list is
                // left unbound.
                if (dRes == null)
                {
                    ErrorMsg.Text = LocFaiToLoaFol.Text;
                    return;
                }

                ErrorMsg.Text = LocFaiToAddTas.Text + ": " + dRes.Reason;
            }
        }

        protected void CreateButtonNow_Click(object sender, EventArgs e)
        {
            // The name is appended directly to the hidden field, so that field must already end
            // with a separator: C:\Data\ plus New gives C:\Data\New.
            string folderName = CurrentParentFolder.Value + NewFolderName.Text;
            NSClient.Storage_MkDir(folderName);
            LoadFolders();
        }

        protected void CancelBTn_Click(object sender, EventArgs e)
        {
            Response.Redirect("ExcludedFolderList.aspx?id=" + InstanceId.Value);
        }

        protected void Browse_Click(object sender, EventArgs e)
        {
            LoadFolders();
        }

        protected void OkBtn_Click(object sender, EventArgs e)
        {
            GladDevice dev = new GladDevice(InstanceId.Value, "");
            // Excludes the path exactly as it stands in the Location box, not the normalized
            // m_Parent.
            NodeResponseResult resp = dev.DeviceCmd("AddExcluded", Location.Text);

            if (resp == null)
            {
                ErrorMsg.Text = LocFaiToAddExcFol.Text;
                return;
            }

            if (!resp.Success)
            {
                ErrorMsg.Text = LocFaiToAddTas.Text+": " + resp.Reason;
                return;
            }

            Response.Redirect("ExcludedFolderList.aspx?id=" + InstanceId.Value);
        }
    }
}
