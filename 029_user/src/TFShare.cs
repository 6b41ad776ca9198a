/*
 * Holds the data for one share and turns it into display text and inline CSS style values, which
 * are either "display: none" or empty, so a view can show or hide parts of each share's row.
 * TFShareMgr fills instances from share listings or stored settings. The four-argument constructor
 * also builds the physical \\server\share path. Each derived property reads the current fields on
 * every access, so changing a field takes effect right away.
 */
using System;

namespace user
{
    public class TFShare
    {
        public String ServerName { get; set; }
        public String ShareName { get; set; }
        public String UNC { get; set; }
        public string HostName { get; set; }
        public string Desc { get; set; }
        public string Desc2 { get; set; }
    

        /// <summary>
        /// Null or empty is returned unchanged, so nothing is shown; otherwise "\\fs1\docs" becomes
        /// "(\\fs1\docs)".
        /// </summary>
        public string DisplayUNC
        {
            get
            {
                if (String.IsNullOrEmpty(UNC)) return UNC;
                else return "(" + UNC + ")";
            }
        }

        /// <summary>
        /// Hides the UNC row only when both UNC and Desc are empty; either one being set keeps it
        /// visible.
        /// </summary>
        public string UNCStyle
        {
            get
            {
                if (String.IsNullOrEmpty(UNC) && String.IsNullOrEmpty(Desc)) return "display: none";
                else return "";
            }


        }

        public bool Published { get; set; }

        /// <summary>
        /// Optional override for the shown name; null or empty means ShareName is used instead.
        /// </summary>
        private string _DisplayShareName = null;
        public string DisplayShareName
        {
            get
            {
                if (String.IsNullOrEmpty(_DisplayShareName)) return ShareName;
                else return _DisplayShareName;
            }
            set { _DisplayShareName = value; }
        }

        public string DisplayServerName
        {
            get
            {
                // The marker comparison is exact and case-sensitive. The host check is
                // case-insensitive because the name is lowered, but the returned first label keeps
                // its original case: "Acct.file.core.windows.net" gives the fixed prefix plus
                // "Acct".
                if (String.Compare(ServerName, "{Cloud File Server}") == 0) return "Cloud File Server";
                else if(ServerName.ToLower().Contains(".file.core.windows.net")){
                   String[] c = ServerName.Split(new []{'.'});
                   return "Azure Files: " + c[0];
                }
                else  return ServerName;
            }
        }

        public string DescStyle
        {
            get
            {
                if (String.IsNullOrEmpty(Desc)) return "display: none";
                else return "";
            }


        }

        public string UNCTextStyle
        {
            get
            {
                // Shares built by GetShareFromCloudStorage carry this marker server name, so their
                // UNC text is hidden.
                if (String.Compare(ServerName, "{Cloud File Server}") == 0) return "display: none";
                else return "";
            }


        }
        public string ShareStorageName { get; set; }

        public string PublishShareDisplay
        {
            get
            {
                // PublishShareDisplay and UnPublishShareDisplay always give opposite results, so
                // exactly one of the two controls is visible.
                if (!Published) return "display: none";
                else return "";
            }
        }

        public string MountDrive { get; set; }

        public string MountDriveLabel { get; set; }

        public string DisplayMountDrive
        {
            get
            {
                // A letter "Z" becomes "Z:"; null or empty shows the fixed home-drive text
                // instead.
                if (String.IsNullOrEmpty(MountDrive)) return "Home Drive";
                else return MountDrive + ":"; 
            }
        }

        public string UnPublishShareDisplay
        {
            get
            {
                if (Published) return "display: none";
                return "";
            }
        }

        public bool IsDFS { get; set; }
        public string PhysicalSharePath { get; set; }
        /// <summary>
        /// An explicit icon set here always wins over the icon derived from IsDFS and the server
        /// name.
        /// </summary>
        public string _ShareIcon = null;
        public string ShareIcon
        {
            get
            {
                if (!String.IsNullOrEmpty(_ShareIcon)) return _ShareIcon;
                else if (!IsDFS) return "v";//File share
                else if (ServerName.ToLower().Contains(".file.core.windows.net")) return "D"; //Azure share
                else return "&#xD5;";                
            }
            set { _ShareIcon = value; }
        }
        public string DeleteDisplay
        {
            get
            {
                // Visible only when Desc exactly matches, case-sensitively, one of the two markers
                // that TFShareMgr gives to Azure file server shares and to virtual shares.
                if (string.IsNullOrEmpty(Desc)) return "display:none";
                else if (String.Compare(Desc, "Azure File Server Share") == 0) return "";
                else if (String.Compare(Desc, "Virtual Share") == 0) return "";

                else return "display:none";
            }
        }

        public TFShare()
        {
        }

        public TFShare(string SvrName, string sn, string path, string d)
        {
            ShareName = sn;
            UNC = path;
            Desc = d;
            ServerName = SvrName;

            // ServerName "fs1" with share "docs" gives "\\fs1\docs". IsDFS is false, so ShareIcon
            // falls to the file-share icon unless it is set explicitly.
            PhysicalSharePath = @"\\" + SvrName + @"\" + sn;
            IsDFS = false;
        }


    }
}
